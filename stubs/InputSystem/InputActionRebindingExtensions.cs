// Stand-in for Unity's Input System InputActionRebindingExtensions: GetBindingDisplayString, and the interactive rebinding operation, which takes the next button a caller presses
// (not an excluded one; the canceling one cancels) as the override of the target binding.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public static class InputActionRebindingExtensions
    {
        // Each binding's display string, a composite's parts joined by "/", the bindings by " | ".
        public static string GetBindingDisplayString(this InputAction action)
        {
            var shown = new List<string>();
            foreach (InputBinding binding in action.bindings)
            {
                if (binding.isComposite)
                    shown.Add("");
                else if (binding.isPartOfComposite && shown.Count > 0)
                    shown[shown.Count - 1] += (shown[shown.Count - 1].Length > 0 ? "/" : "") + binding.ToDisplayString();
                else
                    shown.Add(binding.ToDisplayString());
            }
            return string.Join(" | ", shown);
        }

        public static RebindingOperation PerformInteractiveRebinding(this InputAction action, int bindingIndex = -1)
            => new RebindingOperation(action).WithTargetBinding(bindingIndex);

        public sealed class RebindingOperation : IDisposable
        {
            readonly InputAction action;
            readonly List<string> excluded = new List<string>();
            string cancelingPath;
            int bindingIndex = -1;
            float waitForAnother;
            Action<RebindingOperation> onComplete;
            Action<RebindingOperation> onCancel;
            bool started;

            internal RebindingOperation(InputAction action)
            {
                this.action = action;
            }

            public RebindingOperation WithControlsExcluding(string path)
            {
                excluded.Add(path);
                return this;
            }

            public RebindingOperation WithCancelingThrough(string binding)
            {
                cancelingPath = binding;
                return this;
            }

            public RebindingOperation WithTargetBinding(int bindingIndex)
            {
                this.bindingIndex = bindingIndex;
                return this;
            }

            // The stand-in has no competing controls to wait for: a match completes at once.
            public RebindingOperation OnMatchWaitForAnother(float seconds)
            {
                waitForAnother = seconds;
                return this;
            }

            public RebindingOperation OnComplete(Action<RebindingOperation> callback)
            {
                onComplete = callback;
                return this;
            }

            public RebindingOperation OnCancel(Action<RebindingOperation> callback)
            {
                onCancel = callback;
                return this;
            }

            /// <summary>
            /// Starts even while the action is enabled, whereas Unity's Input System refuses to
            /// rebind an enabled action and throws.
            /// </summary>
            public RebindingOperation Start()
            {
                if (!started)
                {
                    started = true;
                    InputControl.Changed += OnControlChanged;
                }
                return this;
            }

            public void Dispose()
            {
                if (started)
                {
                    started = false;
                    InputControl.Changed -= OnControlChanged;
                }
            }

            void OnControlChanged(InputControl control)
            {
                if (!(control is ButtonControl button) || !button.isPressed)
                    return;
                string path = control.bindingPath;
                if (path == cancelingPath)
                {
                    Dispose();
                    onCancel?.Invoke(this);
                    return;
                }
                if (excluded.Any(e => path.Contains(e.Trim('<', '>'))))
                    return;
                int index = bindingIndex >= 0 ? bindingIndex : action.bindingList.FindIndex(b => !b.isComposite);
                if (index < 0 || index >= action.bindingList.Count)
                    return;
                InputBinding binding = action.bindingList[index];
                binding.overridePath = path;
                action.bindingList[index] = binding;
                Dispose();
                onComplete?.Invoke(this);
            }
        }
    }
}
