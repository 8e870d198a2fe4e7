// Stand-in for Unity Input System actions: InputActionAsset, InputActionMap, InputAction, InputBinding.
// Actions read the controls their binding paths name on the devices they may use, once per input update,
// and raise started/performed/canceled like Unity's Button and Value actions. The actions themselves are the
// project's data (src/Resources/Input/Controls.inputactions), read by InputActionAsset.FromJson.
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public struct InputBinding
    {
        public string name { get; set; }
        public string path { get; set; }
        public string groups { get; set; }
        public bool isComposite { get; set; }
        public bool isPartOfComposite { get; set; }
        /// <summary>
        /// Always gives path here, while Unity gives the binding's overridePath when one is set.
        /// </summary>
        public string effectivePath => path;
    }

    public class InputAction
    {
        internal enum Kind { Button, Axis, Vector2 }

        private readonly List<InputBinding> _bindings = new();
        private readonly Kind _kind;
        internal InputActionMap _map;
        private Vector2 _value;
        private bool _inProgress, _pressed;
        private int _pressedUpdate = -1, _performedUpdate = -1;

        internal InputAction(string name, Kind kind)
        {
            this.name = name;
            _kind = kind;
        }

        public string name { get; }
        public IReadOnlyList<InputBinding> bindings => _bindings;
        public bool enabled => _map != null && _map.enabled;
        public bool triggered => _performedUpdate == InputRuntime.UpdateCount;

        public event Action<CallbackContext> started;
        public event Action<CallbackContext> performed;
        public event Action<CallbackContext> canceled;

        public TValue ReadValue<TValue>() where TValue : struct
        {
            if (typeof(TValue) == typeof(Vector2)) return (TValue)(object)_value;
            // A float read from a Vector2 action gives its length here, and an Axis action gives
            // x, where Unity throws InvalidOperationException for a value type that does not match
            // the action's controls.
            if (typeof(TValue) == typeof(float)) return (TValue)(object)(_kind == Kind.Vector2 ? _value.magnitude : _value.x);
            throw new InvalidOperationException($"Cannot read value of type '{typeof(TValue).Name}' from action '{name}'");
        }

        public bool WasPressedThisFrame() => _pressedUpdate == InputRuntime.UpdateCount;

        public struct CallbackContext
        {
            internal CallbackContext(InputAction action) { this.action = action; }
            public InputAction action { get; }
            public TValue ReadValue<TValue>() where TValue : struct => action.ReadValue<TValue>();
        }

        internal void AddBinding(InputBinding binding) => _bindings.Add(binding);

        // Reads the bound controls: the binding (or composite) with the largest actuation wins.
        private float Evaluate(out bool tapped)
        {
            tapped = false;
            float best = 0f;
            Vector2 bestValue = Vector2.zero;
            for (int i = 0; i < _bindings.Count; i++)
            {
                InputBinding binding = _bindings[i];
                if (binding.isPartOfComposite) continue;
                if (binding.isComposite)
                {
                    float up = 0, down = 0, left = 0, right = 0, negative = 0, positive = 0;
                    for (int j = i + 1; j < _bindings.Count && _bindings[j].isPartOfComposite; j++)
                    {
                        float v = 0f;
                        foreach (InputControl control in InputRuntime.Resolve(_bindings[j].effectivePath, _map?._asset?._devices))
                        {
                            if (control.PressedThisFrame) tapped = true;
                            v = Mathf.Max(v, control.Magnitude);
                        }
                        switch (_bindings[j].name)
                        {
                            case "up": up = Mathf.Max(up, v); break;
                            case "down": down = Mathf.Max(down, v); break;
                            case "left": left = Mathf.Max(left, v); break;
                            case "right": right = Mathf.Max(right, v); break;
                            case "negative": negative = Mathf.Max(negative, v); break;
                            case "positive": positive = Mathf.Max(positive, v); break;
                        }
                    }
                    Vector2 value = binding.path == "1DAxis"
                        ? new Vector2(positive - negative, 0f)
                        : new Vector2(right - left, up - down);
                    // A composite's vector is only shortened when it is longer than 1, using each
                    // part's actuation, while Unity's 2DVector composite in its default
                    // DigitalNormalized mode treats parts as on or off and normalizes any non-zero
                    // vector.
                    if (value.magnitude > 1f) value = value.normalized;
                    if (value.magnitude > best) { best = value.magnitude; bestValue = value; }
                    continue;
                }
                foreach (InputControl control in InputRuntime.Resolve(binding.effectivePath, _map?._asset?._devices))
                {
                    if (control.PressedThisFrame) tapped = true;
                    if (control.Magnitude > best) { best = control.Magnitude; bestValue = control.Vector; }
                }
            }
            _value = bestValue;
            return best;
        }

        internal void Prime()
        {
            float magnitude = Evaluate(out _);
            _pressed = magnitude >= 0.5f;
            _inProgress = _kind == Kind.Button ? _pressed : magnitude > 0f;
        }

        internal void Cancel()
        {
            bool was = _inProgress;
            _inProgress = _pressed = false;
            _value = Vector2.zero;
            if (was) Raise(canceled);
        }

        internal void Update()
        {
            int now = InputRuntime.UpdateCount;
            Vector2 old = _value;
            float magnitude = Evaluate(out bool tapped);
            bool pressedNow = magnitude >= 0.5f;
            bool pressEdge = !_pressed && (pressedNow || tapped);
            if (pressEdge) _pressedUpdate = now;
            _pressed = pressedNow;

            if (_kind == Kind.Button)
            {
                if (!_inProgress && pressEdge)
                {
                    _inProgress = true;
                    _performedUpdate = now;
                    Raise(started);
                    Raise(performed);
                }
                if (_inProgress && !pressedNow)
                {
                    _inProgress = false;
                    Raise(canceled);
                }
                return;
            }

            bool actuated = magnitude > 0f;
            if (!_inProgress && actuated)
            {
                _inProgress = true;
                _performedUpdate = now;
                Raise(started);
                Raise(performed);
            }
            else if (_inProgress && actuated && _value != old)
            {
                _performedUpdate = now;
                Raise(performed);
            }
            else if (_inProgress && !actuated)
            {
                _inProgress = false;
                Raise(canceled);
            }
        }

        private void Raise(Action<CallbackContext> handlers)
        {
            if (handlers == null) return;
            try
            {
                handlers(new CallbackContext(this));
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
            }
        }
    }

    public class InputActionMap
    {
        private readonly List<InputAction> _actions = new();
        internal InputActionAsset _asset;

        internal InputActionMap(string name) { this.name = name; }

        public string name { get; }
        public IReadOnlyList<InputAction> actions => _actions;
        public bool enabled { get; private set; }

        public InputAction this[string actionName] =>
            FindAction(actionName) ?? throw new KeyNotFoundException($"Cannot find action '{actionName}' in map '{name}'");

        public InputAction FindAction(string actionName, bool throwIfNotFound = false)
        {
            foreach (InputAction action in _actions)
            {
                if (string.Equals(action.name, actionName, StringComparison.OrdinalIgnoreCase)) return action;
            }
            if (throwIfNotFound) throw new ArgumentException($"No action named '{actionName}' in map '{name}'");
            return null;
        }

        public void Enable()
        {
            if (enabled) return;
            InputRuntime.EnsureInit();
            enabled = true;
            foreach (InputAction action in _actions) action.Prime();
            InputRuntime.EnabledMaps.Add(this);
        }

        public void Disable()
        {
            if (!enabled) return;
            enabled = false;
            InputRuntime.EnabledMaps.Remove(this);
            foreach (InputAction action in _actions) action.Cancel();
        }

        internal void Forget() => enabled = false;

        internal void Add(InputAction action)
        {
            action._map = this;
            _actions.Add(action);
        }
    }

    public class InputActionAsset : ScriptableObject
    {
        private readonly List<InputActionMap> _maps = new();
        internal List<InputDevice> _devices; // null: every device; PlayerInput restricts it to its paired devices


        public InputAction this[string actionNameOrId] =>
            FindAction(actionNameOrId) ?? throw new KeyNotFoundException($"Cannot find action '{actionNameOrId}'");

        // "Map/Action" or a plain action name (first map that has it).
        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            // Only names are matched here, by map and action; Unity also accepts an action's or
            // map's id.
            int slash = actionNameOrId.IndexOf('/');
            InputAction found = null;
            if (slash >= 0)
            {
                found = FindActionMap(actionNameOrId.Substring(0, slash))?.FindAction(actionNameOrId.Substring(slash + 1));
            }
            else
            {
                foreach (InputActionMap map in _maps)
                {
                    found = map.FindAction(actionNameOrId);
                    if (found != null) break;
                }
            }
            if (found == null && throwIfNotFound) throw new ArgumentException($"No action '{actionNameOrId}' in asset");
            return found;
        }

        public InputActionMap FindActionMap(string nameOrId, bool throwIfNotFound = false)
        {
            foreach (InputActionMap map in _maps)
            {
                if (string.Equals(map.name, nameOrId, StringComparison.OrdinalIgnoreCase)) return map;
            }
            if (throwIfNotFound) throw new ArgumentException($"No action map '{nameOrId}' in asset");
            return null;
        }

        public void Enable() { foreach (InputActionMap map in _maps) map.Enable(); }
        public void Disable() { foreach (InputActionMap map in _maps) map.Disable(); }

        // Reads the project's .inputactions JSON: maps, their actions (type; a Value action's expectedControlType,
        // Vector2 or Axis) and bindings (path, groups, action, and composites followed by their parts).
        public static InputActionAsset FromJson(string json)
        {
            // Interactions and processors in the JSON are not read here, so none are applied,
            // unlike Unity.
            var asset = CreateInstance<InputActionAsset>();
            JObject root = JObject.Parse(json);
            asset.name = (string)root["name"];
            foreach (JToken mapJson in root["maps"])
            {
                var map = new InputActionMap((string)mapJson["name"]) { _asset = asset };
                asset._maps.Add(map);
                foreach (JToken actionJson in mapJson["actions"])
                {
                    // Any action whose type is not Button, PassThrough included, becomes a
                    // Value-style action here, with no pass-through behavior.
                    InputAction.Kind kind = (string)actionJson["type"] == "Button" ? InputAction.Kind.Button
                        : (string)actionJson["expectedControlType"] == "Vector2" ? InputAction.Kind.Vector2 : InputAction.Kind.Axis;
                    map.Add(new InputAction((string)actionJson["name"], kind));
                }
                foreach (JToken binding in mapJson["bindings"])
                {
                    map.FindAction((string)binding["action"], true).AddBinding(new InputBinding
                    {
                        name = (string)binding["name"] ?? string.Empty,
                        path = (string)binding["path"],
                        groups = (string)binding["groups"] ?? string.Empty,
                        isComposite = (bool?)binding["isComposite"] ?? false,
                        isPartOfComposite = (bool?)binding["isPartOfComposite"] ?? false,
                    });
                }
            }
            return asset;
        }
    }
}
