using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Mitevel.InputManaging
{
    /// <summary>
    /// Reads the player's input actions each frame and hands them, by name, to the interpreter of
    /// the current input context: a press to InterpretInput, every frame it is held to
    /// InterpretHeldInput, the release to InterpretUpInput. The context last subscribed is the
    /// current one, so each scene's interpreter takes over when it subscribes. Input locks are not
    /// applied here: each interpreter checks GameFlowManager's lock level itself.
    /// </summary>
    public class InputManager : MonoBehaviour
    {
        [SerializeField] private PlayerInput _playerInput;

        private readonly Dictionary<InputContextOptions, IInputInterpreter> _interpreters = new Dictionary<InputContextOptions, IInputInterpreter>();
        private readonly Dictionary<InputContextOptions, Dictionary<string, string>> _contextLabels = new Dictionary<InputContextOptions, Dictionary<string, string>>();
        private InputContextOptions _currentContext = InputContextOptions.NONE;

        public static Vector2 CursorScreenPosition => Mouse.current.position.ReadValue();

        public static Vector2 CursorWorldPosition => Camera.main.ScreenToWorldPoint(CursorScreenPosition);

        /// <summary>
        /// The wheel's movement this frame, one unit a notch: positive away from the player.
        /// </summary>
        public float MouseWheelDelta { get; private set; }

        /// <summary>
        /// The labels' values are the names of the actions the interpreter is given.
        /// </summary>
        public void AddInputInterpreter(InputContextOptions inputContext, IInputInterpreter inputInterpreter, Dictionary<string, string> contextLabels)
        {
            _interpreters[inputContext] = inputInterpreter;
            _contextLabels[inputContext] = contextLabels;
            _currentContext = inputContext;
        }

        public InputAction GetInputAction(string input)
        {
            return _playerInput.actions.FindAction(input);
        }

        private void Update()
        {
            MouseWheelDelta = Mathf.Clamp(Mouse.current.scroll.ReadValue().y, -1f, 1f);

            InputContextOptions context = _currentContext;
            if (!_interpreters.TryGetValue(context, out IInputInterpreter interpreter))
            {
                return;
            }

            // A copy, since an input may load a scene whose interpreter subscribes at once.
            foreach (string input in _contextLabels[context].Values.ToList())
            {
                if (_currentContext != context)
                {
                    return;
                }

                InputAction action = GetInputAction(input);
                if (action == null)
                {
                    continue;
                }
                if (action.WasPressedThisFrame())
                {
                    interpreter.InterpretInput(input);
                }
                if (action.IsPressed())
                {
                    interpreter.InterpretHeldInput(input);
                }
                if (action.WasReleasedThisFrame())
                {
                    interpreter.InterpretUpInput(input);
                }
            }
        }

        /// <summary>
        /// Releases that happened while the window had no focus were never read, so the current
        /// interpreter is told to let go of what it holds.
        /// </summary>
        private void OnApplicationFocus(bool hasFocus)
        {
            if (hasFocus && _interpreters.TryGetValue(_currentContext, out IInputInterpreter interpreter))
            {
                interpreter.OnRefocusApp();
            }
        }
    }
}
