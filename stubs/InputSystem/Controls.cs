// Stand-in for Unity's Input System controls (UnityEngine.InputSystem, UnityEngine.InputSystem.Controls): InputControl, ButtonControl, KeyControl, Vector2Control.
// No device is read: a control only changes when a caller sends it input through the stand-in-only Press(), Release() and Set(value).
// "This frame" lasts until the end of the engine stand-in's next frame.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public abstract class InputControl
    {
        static readonly List<InputControl> changedThisFrame = new List<InputControl>();

        // Raised when a caller sends input to any control: the actions bound to it and a running rebind listen here.
        internal static event Action<InputControl> Changed;

        static InputControl()
        {
            EngineLoop.FrameEnded += () =>
            {
                InputControl[] changed = changedThisFrame.ToArray();
                changedThisFrame.Clear();
                InputAction.ClearThisFrame();
                foreach (InputControl control in changed)
                    control.EndFrame();
            };
        }

        internal InputControl(string deviceName, string name)
        {
            this.deviceName = deviceName;
            this.name = name;
        }

        internal readonly string deviceName;
        public string name { get; }

        // The control's binding path, as "<Keyboard>/escape".
        internal string bindingPath => "<" + deviceName + ">/" + name;

        internal abstract object Value { get; }

        // What "this frame" meant for the control ends with the frame.
        internal abstract void EndFrame();

        internal static void OnChanged(InputControl control, bool thisFrame = true)
        {
            if (thisFrame && !changedThisFrame.Contains(control))
                changedThisFrame.Add(control);
            Changed?.Invoke(control);
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl : InputControl
    {
        internal ButtonControl(string deviceName, string name) : base(deviceName, name)
        {
        }

        public bool isPressed { get; private set; }
        public bool wasPressedThisFrame { get; private set; }
        public bool wasReleasedThisFrame { get; private set; }

        public bool IsPressed() => isPressed;

        internal override object Value => isPressed ? 1f : 0f;

        // Stand-in only: a caller presses the button.
        public void Press()
        {
            if (isPressed) return;
            isPressed = wasPressedThisFrame = true;
            OnChanged(this);
        }

        // Stand-in only: a caller lets the button go.
        public void Release()
        {
            if (!isPressed) return;
            isPressed = false;
            wasReleasedThisFrame = true;
            OnChanged(this);
        }

        internal override void EndFrame() => wasPressedThisFrame = wasReleasedThisFrame = false;

        internal void Reset() => isPressed = wasPressedThisFrame = wasReleasedThisFrame = false;
    }

    public class KeyControl : ButtonControl
    {
        internal KeyControl(string name) : base("Keyboard", name)
        {
        }
    }

    public class Vector2Control : InputControl
    {
        readonly bool isDelta;
        Vector2 value;

        internal Vector2Control(string deviceName, string name, bool isDelta = false) : base(deviceName, name)
        {
            this.isDelta = isDelta;
        }

        public Vector2 ReadValue() => value;

        internal override object Value => value;

        // Stand-in only: a caller sets the value (a pointer position; a scroll delta, which goes back to zero at the end of the frame).
        public void Set(Vector2 newValue)
        {
            value = newValue;
            OnChanged(this, isDelta);
        }

        internal override void EndFrame()
        {
            if (!isDelta || value == Vector2.zero) return;
            value = Vector2.zero;
            OnChanged(this, false);
        }
    }
}
