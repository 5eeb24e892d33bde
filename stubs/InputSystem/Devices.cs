// Stand-in for Unity's Input System devices (UnityEngine.InputSystem): the one Keyboard and one Mouse, with the controls the game reads, and InputSystem.actions (the project-wide actions).
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public abstract class InputDevice
    {
        // Every control of the device, by name, for binding paths.
        internal readonly Dictionary<string, InputControl> controls = new Dictionary<string, InputControl>();

        internal virtual InputControl FindControl(string controlName)
            => controls.TryGetValue(controlName, out InputControl control) ? control : null;

        // A control of the device by its name, as "escape" or "leftButton": how a caller reaches the control it sends input to.
        public InputControl this[string path] => FindControl(path);

        internal void Reset()
        {
            foreach (InputControl control in controls.Values)
                if (control is ButtonControl button) button.Reset();
                else if (control is Vector2Control vector) vector.Set(Vector2.zero);
        }

        internal static InputDevice Find(string deviceName)
            => deviceName == "Keyboard" ? Keyboard.current : deviceName == "Mouse" ? Mouse.current : null;

        static InputDevice()
        {
            EngineLoop.Cleared += () =>
            {
                Keyboard.current.Reset();
                Mouse.current.Reset();
                InputSystem.actions = null;
            };
        }
    }

    public class Keyboard : InputDevice
    {
        public static Keyboard current { get; } = new Keyboard();

        // A key of the keyboard by its control name ("a", "escape", "leftCtrl"...), made the first time it is asked for.
        internal override InputControl FindControl(string controlName)
        {
            if (string.IsNullOrEmpty(controlName)) return null;
            if (!controls.TryGetValue(controlName, out InputControl key))
                controls[controlName] = key = new KeyControl(controlName);
            return key;
        }

        KeyControl Key(string controlName) => (KeyControl)FindControl(controlName);

        public KeyControl escapeKey => Key("escape");
        public KeyControl spaceKey => Key("space");
        public KeyControl leftCtrlKey => Key("leftCtrl");
        public KeyControl gKey => Key("g");
        public KeyControl hKey => Key("h");
        public KeyControl qKey => Key("q");
        public KeyControl rKey => Key("r");
        public KeyControl uKey => Key("u");
    }

    public class Mouse : InputDevice
    {
        public static Mouse current { get; } = new Mouse();

        Mouse()
        {
            foreach (string button in new[] { "leftButton", "rightButton", "middleButton" })
                controls[button] = new ButtonControl("Mouse", button);
            controls["position"] = new Vector2Control("Mouse", "position");
            controls["scroll"] = new Vector2Control("Mouse", "scroll", true);
        }

        public ButtonControl leftButton => (ButtonControl)controls["leftButton"];
        public ButtonControl rightButton => (ButtonControl)controls["rightButton"];
        public ButtonControl middleButton => (ButtonControl)controls["middleButton"];
        public Vector2Control position => (Vector2Control)controls["position"];
        public Vector2Control scroll => (Vector2Control)controls["scroll"];
    }

    public static class InputSystem
    {
        static InputActionAsset projectActions;

        // The project-wide actions: the .inputactions JSON shipped as Assets/Resources/InputSystem_Actions, else an asset with no actions.
        public static InputActionAsset actions
        {
            get
            {
                if (projectActions == null)
                {
                    TextAsset file = Resources.Load<TextAsset>("InputSystem_Actions");
                    projectActions = file != null ? InputActionAsset.FromJson(file.text) : ScriptableObject.CreateInstance<InputActionAsset>();
                }
                return projectActions;
            }
            set => projectActions = value;
        }
    }
}
