// Stand-in for the UnityEngine.UIElements controls src/ uses: TextElement, Label, Button, BaseField (value setter
// raises ChangeEvent, SetValueWithoutNotify does not), Toggle, Slider, ScrollView, Image.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine.UIElements
{
    public class TextElement : VisualElement
    {
        public virtual string text { get; set; } = "";
        internal override string ShownText => text;
    }

    public class Label : TextElement
    {
        public Label() { }
        public Label(string text) { this.text = text; }
    }

    public class Button : TextElement
    {
        public event Action clicked;

        public Button() { focusable = true; }
        public Button(Action clickEvent) : this() { clicked += clickEvent; }

        internal void RaiseClicked() => clicked?.Invoke();
    }

    public interface INotifyValueChanged<T>
    {
        T value { get; set; }
        void SetValueWithoutNotify(T newValue);
    }

    public static class INotifyValueChangedExtensions
    {
        public static bool RegisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (!(control is CallbackEventHandler handler)) return false;
            handler.RegisterCallback(callback);
            return true;
        }
    }

    public abstract class BaseField<TValueType> : VisualElement, INotifyValueChanged<TValueType>
    {
        private TValueType _value;
        internal string _label = "";

        protected BaseField() { focusable = true; }

        public virtual TValueType value
        {
            get => _value;
            set
            {
                var previous = _value;
                SetValueWithoutNotify(value);
                if (EqualityComparer<TValueType>.Default.Equals(previous, _value)) return;
                if (panel != null) EventDispatcher.Send(this, new ChangeEvent<TValueType> { previousValue = previous, newValue = _value });
            }
        }

        public virtual void SetValueWithoutNotify(TValueType newValue) => _value = newValue;

        /// <summary>Sets the value from its text form (UXML value attribute, Driver.Set).</summary>
        internal abstract void SetFromText(string text, bool notify);
    }

    public class Toggle : BaseField<bool>
    {
        internal override string ShownText => (value ? "[x] " : "[ ] ") + _label;

        internal override void SetFromText(string text, bool notify)
        {
            bool v = text == "1" || string.Equals(text, "true", StringComparison.OrdinalIgnoreCase) || string.Equals(text, "on", StringComparison.OrdinalIgnoreCase);
            if (notify) value = v; else SetValueWithoutNotify(v);
        }
    }

    public class Slider : BaseField<float>
    {
        internal float _lowValue;
        internal float _highValue = 10f;

        public override void SetValueWithoutNotify(float newValue) =>
            base.SetValueWithoutNotify(Mathf.Clamp(newValue, Mathf.Min(_lowValue, _highValue), Mathf.Max(_lowValue, _highValue)));

        internal override string ShownText => (_label.Length > 0 ? _label + ": " : "") + value.ToString("0.##", CultureInfo.InvariantCulture);

        internal override void SetFromText(string text, bool notify)
        {
            float v = float.Parse(text, CultureInfo.InvariantCulture);
            if (notify) value = v; else SetValueWithoutNotify(v);
        }
    }

    public enum ScrollViewMode { Vertical }

    public class ScrollView : VisualElement
    {
        public ScrollView() { }
        /// <summary>
        /// The mode argument is ignored in this stub, unlike Unity's ScrollView, where it sets the
        /// scroll direction.
        /// </summary>
        public ScrollView(ScrollViewMode scrollViewMode) { }
        public Vector2 scrollOffset { get; set; }
    }

    public class Image : VisualElement
    {
        public Texture image { get; set; }
        public ScaleMode scaleMode { get; set; }
    }
}
