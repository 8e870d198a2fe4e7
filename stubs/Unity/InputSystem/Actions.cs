// Stand-in for Unity Input System actions: InputActionAsset, InputActionMap, InputAction, InputBinding.
// Actions read the controls their binding paths name on the devices they may use, once per input update,
// and raise started/performed/canceled like Unity's Button and Value actions. The default asset (the
// project's .inputactions is not shipped) is built from the table in InputActionAsset.Defaults.
using System;
using System.Collections.Generic;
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

        // The game's default actions. One line per action: "Map/Action|Type|binding|binding...".
        // A binding is "path@group" or a composite "2DVector(up=path,down=path,...)@group".
        private static readonly string[] Defaults =
        {
            "Player/Move|Vector2|2DVector(up=<Keyboard>/w,down=<Keyboard>/s,left=<Keyboard>/a,right=<Keyboard>/d)@Keyboard&Mouse|<Gamepad>/leftStick@Gamepad",
            "Player/Look|Vector2|<Mouse>/delta@Keyboard&Mouse|<Gamepad>/rightStick@Gamepad",
            "Player/Attack|Button|<Mouse>/leftButton@Keyboard&Mouse|<Gamepad>/rightTrigger@Gamepad",
            "Player/Jump|Button|<Keyboard>/space@Keyboard&Mouse|<Gamepad>/buttonSouth@Gamepad",
            "Player/Carry|Button|<Keyboard>/f@Keyboard&Mouse|<Gamepad>/buttonWest@Gamepad",
            "Player/Action|Button|<Keyboard>/r@Keyboard&Mouse|<Gamepad>/buttonEast@Gamepad",
            "Player/Destroy|Button|<Mouse>/rightButton@Keyboard&Mouse|<Gamepad>/leftTrigger@Gamepad",
            "Player/SwitchHellmet|Button|<Keyboard>/tab@Keyboard&Mouse|<Gamepad>/buttonNorth@Gamepad",
            "Player/SwitchTask|Button|<Keyboard>/leftShift@Keyboard&Mouse|<Gamepad>/dpad/down@Gamepad",
            "Player/RotateCamLeft|Button|<Keyboard>/q@Keyboard&Mouse|<Gamepad>/leftShoulder@Gamepad",
            "Player/RotateCamRight|Button|<Keyboard>/e@Keyboard&Mouse|<Gamepad>/rightShoulder@Gamepad",
            "Player/RotateVehicleTop|Axis|1DAxis(negative=<Keyboard>/leftArrow,positive=<Keyboard>/rightArrow)@Keyboard&Mouse|1DAxis(negative=<Gamepad>/rightStick/left,positive=<Gamepad>/rightStick/right)@Gamepad",
            "Player/AimVehicleTop|Axis|1DAxis(negative=<Keyboard>/downArrow,positive=<Keyboard>/upArrow)@Keyboard&Mouse|1DAxis(negative=<Gamepad>/rightStick/down,positive=<Gamepad>/rightStick/up)@Gamepad",
            "Player/Menu|Button|<Keyboard>/escape@Keyboard&Mouse|<Gamepad>/start@Gamepad",
        };

        internal static InputActionAsset CreateDefault()
        {
            var asset = CreateInstance<InputActionAsset>();
            asset.name = "DefaultActions";
            foreach (string line in Defaults)
            {
                string[] fields = line.Split('|');
                int slash = fields[0].IndexOf('/');
                string mapName = fields[0].Substring(0, slash);
                InputActionMap map = asset.FindActionMap(mapName);
                if (map == null)
                {
                    map = new InputActionMap(mapName) { _asset = asset };
                    asset._maps.Add(map);
                }
                var action = new InputAction(fields[0].Substring(slash + 1), Enum.Parse<InputAction.Kind>(fields[1]));
                for (int i = 2; i < fields.Length; i++)
                {
                    int at = fields[i].LastIndexOf('@');
                    string path = fields[i].Substring(0, at), group = fields[i].Substring(at + 1);
                    int open = path.IndexOf('(');
                    if (open < 0)
                    {
                        action.AddBinding(new InputBinding { name = string.Empty, path = path, groups = group });
                        continue;
                    }
                    string composite = path.Substring(0, open);
                    action.AddBinding(new InputBinding { name = composite, path = composite, groups = string.Empty, isComposite = true });
                    foreach (string part in path.Substring(open + 1, path.Length - open - 2).Split(','))
                    {
                        string[] nameAndPath = part.Split('=');
                        action.AddBinding(new InputBinding { name = nameAndPath[0], path = nameAndPath[1], groups = group, isPartOfComposite = true });
                    }
                }
                map.Add(action);
            }
            return asset;
        }
    }
}
