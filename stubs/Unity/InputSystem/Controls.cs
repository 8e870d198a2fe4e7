// Stand-in for Unity Input System controls (InputControl, ButtonControl, Vector2Control, DpadControl).
// Values are written by UnityEngine.Driver (Driver.Input.cs); frame edges are committed once per frame.
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public abstract class InputControl
    {
        internal string _name;
        internal InputDevice _device;

        // Actuation used by actions (button value or vector length) and the vector value itself.
        internal abstract float Magnitude { get; }
        internal virtual Vector2 Vector => new Vector2(Magnitude, 0f);
        internal virtual void Commit() { }
        internal virtual bool PressedThisFrame => false;
    }

    public abstract class InputControl<TValue> : InputControl
    {
        public abstract TValue ReadValue();
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl : InputControl<float>
    {
        /// <summary>
        /// The press point is fixed at 0.5; Unity's defaults to 0.5 but follows
        /// InputSettings.defaultButtonPressPoint and per-control press point settings.
        /// </summary>
        private const float PressPoint = 0.5f;
        private float _value;
        internal StickControl _stick; // set for a stick's up/down/left/right half-axis
        private bool _downPending, _down;

        public override float ReadValue() => _value;
        public bool isPressed => _value >= PressPoint;
        public bool wasPressedThisFrame => _down;

        internal override float Magnitude => _value;
        internal override bool PressedThisFrame => _down;

        internal void Set(float value)
        {
            bool was = isPressed;
            _value = value;
            if (!was && isPressed) _downPending = true;
        }

        internal override void Commit()
        {
            _down = _downPending;
            _downPending = false;
        }
    }

    /// <summary>
    /// Has no x and y child controls here, unlike Unity's Vector2Control, so paths such as
    /// "&lt;Mouse&gt;/position/x" find nothing.
    /// </summary>
    public class Vector2Control : InputControl<Vector2>
    {
        internal Vector2 _value;
        internal bool _resetEachFrame;
        private bool _setSinceCommit;

        public override Vector2 ReadValue() => _value;
        internal override float Magnitude => _value.magnitude;
        internal override Vector2 Vector => ReadValue();

        internal virtual void Set(Vector2 value)
        {
            _value = value;
            _setSinceCommit = true;
        }

        internal override void Commit()
        {
            // Deltas (mouse delta, scroll) hold for the frame after they were fed, then fall back to zero.
            if (_resetEachFrame && !_setSinceCommit) _value = Vector2.zero;
            _setSinceCommit = false;
        }
    }

    // A stick: its up/down/left/right half-axes are buttons that follow the vector.
    internal sealed class StickControl : Vector2Control
    {
        internal readonly ButtonControl up = new ButtonControl(), down = new ButtonControl(),
            left = new ButtonControl(), right = new ButtonControl();

        internal override void Set(Vector2 value)
        {
            base.Set(value);
            up.Set(Mathf.Max(0f, value.y));
            down.Set(Mathf.Max(0f, -value.y));
            left.Set(Mathf.Max(0f, -value.x));
            right.Set(Mathf.Max(0f, value.x));
        }

        internal void SetPart(ButtonControl part, float value)
        {
            Vector2 v = _value;
            if (part == up) v.y = value;
            else if (part == down) v.y = -value;
            else if (part == left) v.x = -value;
            else if (part == right) v.x = value;
            Set(v);
        }
    }

    public class DpadControl : Vector2Control
    {
        public ButtonControl up { get; } = new ButtonControl();
        public ButtonControl down { get; } = new ButtonControl();
        public ButtonControl left { get; } = new ButtonControl();
        public ButtonControl right { get; } = new ButtonControl();

        public override Vector2 ReadValue() =>
            new Vector2(right.ReadValue() - left.ReadValue(), up.ReadValue() - down.ReadValue());
        internal override float Magnitude => ReadValue().magnitude;

        internal override void Set(Vector2 value)
        {
            up.Set(Mathf.Max(0f, value.y));
            down.Set(Mathf.Max(0f, -value.y));
            left.Set(Mathf.Max(0f, -value.x));
            right.Set(Mathf.Max(0f, value.x));
        }
    }
}
