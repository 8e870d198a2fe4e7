// Stand-in for Unity Input System devices (InputDevice, Keyboard, Mouse, Pointer, Gamepad, DualShockGamepad).
// Devices live in InputRuntime's list; `.current` is the most recently added or used device of its kind.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public class InputDevice : InputControl
    {
        private readonly Dictionary<string, InputControl> _controls = new(StringComparer.OrdinalIgnoreCase);
        internal bool _acted;        // a button went down or a stick/trigger was pushed since the last commit
        internal bool _actedThisFrame;

        public double lastUpdateTime { get; internal set; }
        internal override float Magnitude => 0f;

        // The layout names this device answers to in binding paths ("<Gamepad>", "<Pointer>", ...).
        internal virtual bool IsLayout(string layout) => string.Equals(layout, GetType().Name, StringComparison.OrdinalIgnoreCase);

        internal T Add<T>(string controlName, T control) where T : InputControl
        {
            control._name = controlName;
            control._device = this;
            _controls[controlName] = control;
            if (control is StickControl stick)
            {
                Add(controlName + "/up", stick.up)._stick = stick;
                Add(controlName + "/down", stick.down)._stick = stick;
                Add(controlName + "/left", stick.left)._stick = stick;
                Add(controlName + "/right", stick.right)._stick = stick;
            }
            else if (control is DpadControl dpad)
            {
                Add(controlName + "/up", dpad.up);
                Add(controlName + "/down", dpad.down);
                Add(controlName + "/left", dpad.left);
                Add(controlName + "/right", dpad.right);
            }
            return control;
        }

        internal virtual InputControl Find(string controlPath) =>
            _controls.TryGetValue(controlPath, out InputControl control) ? control : null;

        internal IEnumerable<InputControl> Controls => _controls.Values;

        internal void Commit()
        {
            foreach (InputControl control in _controls.Values) control.Commit();
            _actedThisFrame = _acted;
            _acted = false;
        }
    }

    public class Keyboard : InputDevice
    {
        public static Keyboard current => InputRuntime.Current<Keyboard>();

        // Keys are made on first use, so every "<Keyboard>/x" path resolves.
        internal override InputControl Find(string controlPath) =>
            base.Find(controlPath) ?? Add(controlPath, new ButtonControl());

        /// <summary>
        /// Any name becomes a key on first lookup, so a misspelled path also binds to a new key;
        /// Unity's Keyboard has a fixed set of keys, and a path naming none of them matches no
        /// control.
        /// </summary>
        private ButtonControl Key(string key) => (ButtonControl)Find(key);

        public ButtonControl spaceKey => Key("space");
        public ButtonControl qKey => Key("q");
        public ButtonControl eKey => Key("e");
        public ButtonControl cKey => Key("c");
        public ButtonControl hKey => Key("h");
        public ButtonControl periodKey => Key("period");
        public ButtonControl leftArrowKey => Key("leftArrow");
        public ButtonControl rightArrowKey => Key("rightArrow");
        public ButtonControl upArrowKey => Key("upArrow");
        public ButtonControl downArrowKey => Key("downArrow");
    }

    public class Pointer : InputDevice
    {
        public Vector2Control position { get; }
        public Vector2Control delta { get; }

        public Pointer()
        {
            position = Add("position", new Vector2Control());
            delta = Add("delta", new Vector2Control { _resetEachFrame = true });
        }

        internal override bool IsLayout(string layout) => layout == "Pointer" || base.IsLayout(layout);
    }

    public class Mouse : Pointer
    {
        public static Mouse current => InputRuntime.Current<Mouse>();

        public Vector2Control scroll { get; }
        public ButtonControl leftButton { get; }
        public ButtonControl rightButton { get; }

        /// <summary>
        /// Only scroll and the left and right buttons are added here; Unity's Mouse also has
        /// middleButton, forwardButton, backButton and more.
        /// </summary>
        public Mouse()
        {
            scroll = Add("scroll", new Vector2Control { _resetEachFrame = true });
            leftButton = Add("leftButton", new ButtonControl());
            rightButton = Add("rightButton", new ButtonControl());
        }
    }

    public class Gamepad : InputDevice
    {
        public static Gamepad current => InputRuntime.Current<Gamepad>();

        public ButtonControl buttonSouth { get; }
        public ButtonControl buttonWest { get; }
        public ButtonControl buttonNorth { get; }
        public ButtonControl leftShoulder { get; }
        public ButtonControl rightShoulder { get; }
        public ButtonControl leftTrigger { get; }
        public ButtonControl rightTrigger { get; }
        public ButtonControl selectButton { get; }
        public DpadControl dpad { get; }

        /// <summary>
        /// buttonEast, start, the stick presses and both sticks are registered for binding paths
        /// but not exposed as properties here, unlike Unity's Gamepad, which has buttonEast,
        /// startButton, leftStickButton, rightStickButton, leftStick and rightStick.
        /// </summary>
        public Gamepad()
        {
            buttonSouth = Add("buttonSouth", new ButtonControl());
            Add("buttonEast", new ButtonControl());
            buttonWest = Add("buttonWest", new ButtonControl());
            buttonNorth = Add("buttonNorth", new ButtonControl());
            leftShoulder = Add("leftShoulder", new ButtonControl());
            rightShoulder = Add("rightShoulder", new ButtonControl());
            leftTrigger = Add("leftTrigger", new ButtonControl());
            rightTrigger = Add("rightTrigger", new ButtonControl());
            Add("start", new ButtonControl());
            selectButton = Add("select", new ButtonControl());
            Add("leftStickPress", new ButtonControl());
            Add("rightStickPress", new ButtonControl());
            Add("leftStick", new StickControl());
            Add("rightStick", new StickControl());
            dpad = Add("dpad", new DpadControl());
        }

        internal override bool IsLayout(string layout) => layout == "Gamepad" || base.IsLayout(layout);
    }
}

namespace UnityEngine.InputSystem.DualShock
{
    public class DualShockGamepad : Gamepad
    {
    }
}
