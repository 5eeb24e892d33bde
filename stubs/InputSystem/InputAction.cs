// Stand-in for Unity's Input System actions (UnityEngine.InputSystem): InputActionAsset (read from .inputactions JSON) with its maps, InputAction, InputBinding with
// binding overrides (saved and loaded as JSON). An enabled action follows the controls its bindings name ("<Keyboard>/escape", "<Mouse>/leftButton", a "2DVector"
// composite of up/down/left/right parts): it is pressed from the moment a caller's input actuates one (a button half way, a value at all) until none does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    internal enum InputActionType
    {
        Value,
        Button
    }

    public struct InputBinding
    {
        public string name { get; set; }
        public string id { get; set; }
        public string path { get; set; }
        public string overridePath { get; set; }
        public string action { get; set; }
        public bool isComposite { get; set; }
        public bool isPartOfComposite { get; set; }

        public string effectivePath => string.IsNullOrEmpty(overridePath) ? path : overridePath;

        // The control's name made readable: "<Keyboard>/leftCtrl" gives "Left Ctrl".
        public string ToDisplayString()
        {
            string control = effectivePath ?? "";
            control = control.Substring(control.LastIndexOf('/') + 1);
            var text = new System.Text.StringBuilder();
            foreach (char c in control)
            {
                if (char.IsUpper(c) && text.Length > 0) text.Append(' ');
                text.Append(text.Length == 0 ? char.ToUpperInvariant(c) : c);
            }
            return text.ToString();
        }

        internal InputControl Control
        {
            get
            {
                string p = effectivePath ?? "";
                int slash = p.IndexOf('/');
                if (!p.StartsWith("<") || slash < 0) return null;
                return InputDevice.Find(p.Substring(1, slash - 2))?.FindControl(p.Substring(slash + 1));
            }
        }
    }

    public class InputAction
    {
        static readonly List<InputAction> changedThisFrame = new List<InputAction>();

        internal readonly List<InputBinding> bindingList = new List<InputBinding>();
        internal bool active;
        bool pressedThisFrame;
        bool releasedThisFrame;

        internal InputAction(string name, InputActionType type)
        {
            this.name = name;
            this.type = type;
        }

        public string name { get; }
        internal InputActionType type { get; }
        internal string id { get; set; } = Guid.NewGuid().ToString();
        internal InputActionMap actionMap { get; set; }
        public IReadOnlyList<InputBinding> bindings => bindingList;
        bool enabled;

        public void Enable()
        {
            if (enabled) return;
            enabled = true;
            InputControl.Changed += OnControlChanged;
        }

        public void Disable()
        {
            if (!enabled) return;
            enabled = false;
            active = false;
            InputControl.Changed -= OnControlChanged;
        }

        public TValue ReadValue<TValue>() where TValue : struct
        {
            object value = CurrentValue();
            if (value is TValue typed) return typed;
            // Unity's Input System throws when the requested type does not match the control's
            // value type, but this stub converts instead: a Vector2 of (3, 4) read as float gives
            // 5, a float f read as Vector2 gives (f, 0), and any other mismatch gives the type's
            // default.
            if (typeof(TValue) == typeof(float) && value is Vector2 v) return (TValue)(object)v.magnitude;
            if (typeof(TValue) == typeof(Vector2) && value is float f) return (TValue)(object)new Vector2(f, 0f);
            return default;
        }

        public bool IsPressed() => enabled && active;
        public bool WasPressedThisFrame() => pressedThisFrame;
        public bool WasReleasedThisFrame() => releasedThisFrame;

        internal static void ClearThisFrame()
        {
            foreach (InputAction action in changedThisFrame)
                action.pressedThisFrame = action.releasedThisFrame = false;
            changedThisFrame.Clear();
        }

        // A composite gives the sum of its parts' directions; otherwise the strongest of the bound controls.
        object CurrentValue()
        {
            Vector2 composite = Vector2.zero;
            bool hasComposite = false;
            object best = null;
            foreach (InputBinding binding in bindingList)
            {
                if (binding.isComposite) continue;
                object value = binding.Control?.Value;
                if (value == null) continue;
                if (binding.isPartOfComposite)
                {
                    hasComposite = true;
                    float pressed = value is float f ? f : 0f;
                    switch (binding.name)
                    {
                        case "up": composite.y += pressed; break;
                        case "down": composite.y -= pressed; break;
                        case "left": composite.x -= pressed; break;
                        case "right": composite.x += pressed; break;
                    }
                }
                else if (best == null || Magnitude(value) > Magnitude(best))
                    best = value;
            }
            // The composite here is the plain sum of its parts, so up and right together give (1,
            // 1) with a length of about 1.41; Unity's 2DVector composite normalizes by default and
            // gives about (0.71, 0.71).
            if (hasComposite && (best == null || composite.magnitude >= Magnitude(best)))
                return composite;
            return best ?? (type == InputActionType.Button ? (object)0f : null);
        }

        static float Magnitude(object value) => value is Vector2 v ? v.magnitude : value is float f ? Math.Abs(f) : 0f;

        void OnControlChanged(InputControl control)
        {
            if (!bindingList.Any(b => !b.isComposite && b.Control == control)) return;
            // A button acts from its press point (half way); a value, as soon as it is not zero.
            float magnitude = Magnitude(CurrentValue());
            bool nowActive = type == InputActionType.Button ? magnitude >= 0.5f : magnitude > 0f;
            if (nowActive == active)
                return;
            active = nowActive;
            if (active) pressedThisFrame = true;
            else releasedThisFrame = true;
            changedThisFrame.Add(this);
        }

    }

    internal class InputActionMap
    {
        internal readonly List<InputAction> actionList = new List<InputAction>();

        internal InputActionMap(string name)
        {
            this.name = name;
        }

        internal string name { get; }

        internal InputAction FindAction(string actionNameOrId)
            => actionList.Find(a => string.Equals(a.name, actionNameOrId, StringComparison.OrdinalIgnoreCase) || a.id == actionNameOrId);
    }

    public class InputActionAsset : ScriptableObject, IEnumerable<InputAction>
    {
        internal readonly List<InputActionMap> mapList = new List<InputActionMap>();

        // Reads an .inputactions file: {"maps":[{"name":..,"actions":[{"name":..,"type":..,"id":..}],"bindings":[{"name":..,"id":..,"path":..,"action":..,"isComposite":..,"isPartOfComposite":..}]}]}.
        public static InputActionAsset FromJson(string json)
        {
            var asset = CreateInstance<InputActionAsset>();
            JsonNode root = JsonNode.Parse(json);
            asset.name = (string)root?["name"] ?? "";
            foreach (JsonNode mapNode in root?["maps"]?.AsArray() ?? new JsonArray())
            {
                var map = new InputActionMap((string)mapNode["name"]);
                foreach (JsonNode actionNode in mapNode["actions"]?.AsArray() ?? new JsonArray())
                {
                    // When the type text is missing or cannot be parsed, TryParse leaves type at
                    // Value; this includes "PassThrough", which Unity's Input System supports and
                    // this stub lacks.
                    Enum.TryParse((string)actionNode["type"], out InputActionType type);
                    var action = new InputAction((string)actionNode["name"], type) { actionMap = map };
                    if (actionNode["id"] != null) action.id = (string)actionNode["id"];
                    map.actionList.Add(action);
                }
                foreach (JsonNode bindingNode in mapNode["bindings"]?.AsArray() ?? new JsonArray())
                {
                    var binding = new InputBinding
                    {
                        name = (string)bindingNode["name"] ?? "",
                        id = (string)bindingNode["id"] ?? Guid.NewGuid().ToString(),
                        path = (string)bindingNode["path"] ?? "",
                        action = (string)bindingNode["action"] ?? "",
                        isComposite = (bool?)bindingNode["isComposite"] ?? false,
                        isPartOfComposite = (bool?)bindingNode["isPartOfComposite"] ?? false,
                    };
                    map.FindAction(binding.action)?.bindingList.Add(binding);
                }
                asset.mapList.Add(map);
            }
            return asset;
        }

        // An action by name, id or "map/action".
        public InputAction FindAction(string actionNameOrId)
        {
            int slash = actionNameOrId?.IndexOf('/') ?? -1;
            return slash > 0
                ? mapList.Find(m => m.name == actionNameOrId.Substring(0, slash))?.FindAction(actionNameOrId.Substring(slash + 1))
                : mapList.Select(m => m.FindAction(actionNameOrId)).FirstOrDefault(a => a != null);
        }

        public void Enable()
        {
            foreach (InputAction action in this)
                action.Enable();
        }

        // The overridden bindings only, as {"bindings":[{"action":"map/action","id":..,"path":..,"interactions":"","processors":""}]}.
        public string SaveBindingOverridesAsJson()
        {
            var list = new JsonArray();
            foreach (InputAction action in this)
                foreach (InputBinding binding in action.bindingList)
                    if (!string.IsNullOrEmpty(binding.overridePath))
                        list.Add(new JsonObject
                        {
                            ["action"] = action.actionMap.name + "/" + action.name,
                            ["id"] = binding.id,
                            ["path"] = binding.overridePath,
                            ["interactions"] = "",
                            ["processors"] = "",
                        });
            return new JsonObject { ["bindings"] = list }.ToJsonString();
        }

        public void LoadBindingOverridesFromJson(string json, bool removeExisting = true)
        {
            if (removeExisting)
                foreach (InputAction action in this)
                    for (int i = 0; i < action.bindingList.Count; i++)
                    {
                        InputBinding binding = action.bindingList[i];
                        binding.overridePath = null;
                        action.bindingList[i] = binding;
                    }
            if (string.IsNullOrEmpty(json)) return;
            foreach (JsonNode node in JsonNode.Parse(json)?["bindings"]?.AsArray() ?? new JsonArray())
            {
                InputAction action = FindAction((string)node["action"]);
                int index = action?.bindingList.FindIndex(b => b.id == (string)node["id"]) ?? -1;
                if (index < 0) continue;
                InputBinding binding = action.bindingList[index];
                binding.overridePath = (string)node["path"];
                action.bindingList[index] = binding;
            }
        }

        public IEnumerator<InputAction> GetEnumerator() => mapList.SelectMany(m => m.actionList).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
