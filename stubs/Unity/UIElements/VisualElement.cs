// Stand-in for UnityEngine.UIElements VisualElement, Focusable, IPanel and FocusController: the element tree,
// class list, enabled state, inline/resolved style, focus (FocusIn/FocusOut bubble), and the one runtime panel
// that every live UIDocument's root is attached to.
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Focus moves only through FocusController.SwitchFocus, which sends FocusOut to the old
    /// element before FocusIn to the new one. Focus first checks canGrabFocus, which needs the
    /// element to be focusable, enabled through all its ancestors, not hidden or undisplayed, and
    /// under the runtime panel's root. An element counts as on the panel only when walking up its
    /// parents reaches RuntimePanel.Instance.visualTree. Detaching a subtree from the panel clears
    /// focus inside it without events, but Insert skips that step when it moves an element within
    /// the panel, so focus survives the move.
    /// </summary>
    public abstract class Focusable : CallbackEventHandler
    {
        public virtual bool focusable { get; set; }
        public virtual bool canGrabFocus => focusable;
        public abstract FocusController focusController { get; }
        public abstract void Focus();
        public abstract void Blur();
    }

    public interface IPanel
    {
        VisualElement visualTree { get; }
        FocusController focusController { get; }
    }

    public class FocusController
    {
        public Focusable focusedElement { get; private set; }

        public void IgnoreEvent(EventBase evt) => evt._ignoredByFocus = true;

        internal void SwitchFocus(VisualElement next)
        {
            var old = focusedElement as VisualElement;
            if (old == next) return;
            if (old != null) EventDispatcher.Send(old, new FocusOutEvent { relatedTarget = next });
            focusedElement = next;
            if (next != null) EventDispatcher.Send(next, new FocusInEvent { relatedTarget = old });
        }

        /// <summary>Focus is dropped without events when the focused element leaves the panel.</summary>
        internal void OnDetached(VisualElement subtree)
        {
            if (focusedElement is VisualElement f && (f == subtree || subtree.Contains(f))) focusedElement = null;
        }
    }

    internal sealed class RuntimePanel : IPanel
    {
        public static readonly RuntimePanel Instance = new RuntimePanel();
        public VisualElement visualTree { get; } = new VisualElement();
        public FocusController focusController { get; } = new FocusController();
    }

    public class VisualElement : Focusable
    {
        private readonly List<VisualElement> _children = new();
        private readonly List<string> _classes = new();
        private readonly InlineStyle _style = new();
        private ResolvedStyle _resolved;
        private Scheduler _scheduler;
        private bool _enabledSelf = true;
        internal List<Uss.Rule> _styleRules;

        public string name { get; set; }
        public object userData { get; set; }
        public PickingMode pickingMode { get; set; }
        public VisualElement parent { get; private set; }
        public Rect layout { get; internal set; }
        /// <summary>
        /// Here worldBound is just layout, unlike Unity, where it is the element's box in panel
        /// coordinates after parent offsets and transforms.
        /// </summary>
        public Rect worldBound => layout;

        public IStyle style => _style;
        public IResolvedStyle resolvedStyle => _resolved ??= new ResolvedStyle(this);
        internal ResolvedStyle Resolved => (ResolvedStyle)resolvedStyle;
        public IVisualElementScheduler schedule => _scheduler ??= new Scheduler(this);

        public IPanel panel
        {
            get
            {
                var e = this;
                while (e.parent != null) e = e.parent;
                return e == RuntimePanel.Instance.visualTree ? RuntimePanel.Instance : null;
            }
        }

        // ---- tree ----
        public int childCount => _children.Count;
        public VisualElement this[int index] => _children[index];
        public IEnumerable<VisualElement> Children() => _children.ToArray();

        public void Add(VisualElement child) => Insert(_children.Count, child);

        /// <summary>Inserts child at index (counted without child); moving within the panel keeps focus.</summary>
        internal void Insert(int index, VisualElement child)
        {
            if (child == null) return;
            if (child.parent != null && (panel == null || child.panel == null)) child.RemoveFromParent();
            else if (child.parent != null) { child.parent._children.Remove(child); child.parent = null; }
            _children.Insert(System.Math.Min(index, _children.Count), child);
            child.parent = this;
        }

        internal void RemoveFromParent()
        {
            if (parent == null) return;
            if (panel != null) RuntimePanel.Instance.focusController.OnDetached(this);
            parent._children.Remove(this);
            parent = null;
        }

        public void Clear()
        {
            foreach (var c in _children.ToArray()) c.RemoveFromParent();
        }

        /// <summary>True when child is a descendant of this element.</summary>
        public bool Contains(VisualElement child)
        {
            for (var e = child?.parent; e != null; e = e.parent)
                if (e == this) return true;
            return false;
        }

        // ---- classes ----
        public void AddToClassList(string className)
        {
            if (!_classes.Contains(className)) _classes.Add(className);
        }

        public void RemoveFromClassList(string className) => _classes.Remove(className);

        public void EnableInClassList(string className, bool enable)
        {
            if (enable) AddToClassList(className); else RemoveFromClassList(className);
        }

        public bool ClassListContains(string cls) => _classes.Contains(cls);

        // ---- enabled state ----
        public bool enabledSelf => _enabledSelf;
        public bool enabledInHierarchy => _enabledSelf && (parent == null || parent.enabledInHierarchy);
        public void SetEnabled(bool value) => _enabledSelf = value;

        // ---- focus ----
        public override FocusController focusController => panel?.focusController;

        public override bool canGrabFocus => focusable && panel != null && enabledInHierarchy && IsShown();

        public override void Focus()
        {
            if (canGrabFocus) RuntimePanel.Instance.focusController.SwitchFocus(this);
        }

        public override void Blur()
        {
            var fc = focusController;
            if (fc != null && fc.focusedElement == this) fc.SwitchFocus(null);
        }

        /// <summary>Displayed (self and ancestors) and visible; with opaque, also opacity above zero throughout.</summary>
        internal bool IsShown(bool opaque = false)
        {
            if (Resolved.visibility == Visibility.Hidden) return false;
            for (var e = this; e != null; e = e.parent)
                if (e.Resolved.display == DisplayStyle.None || (opaque && e.Resolved.opacity <= 0f)) return false;
            return true;
        }

        /// <summary>Text shown by this element for Driver.VisibleText, or null.</summary>
        internal virtual string ShownText => null;
    }
}
