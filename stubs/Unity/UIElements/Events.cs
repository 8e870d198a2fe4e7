// Stand-in for UnityEngine.UIElements events: EventBase, the event types src/ registers for, and the
// dispatcher (trickle-down from the root, at target, bubble-up to the root).
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public delegate void EventCallback<in TEventType>(TEventType evt);

    public enum TrickleDown { NoTrickleDown = 0, TrickleDown = 1 }

    public abstract class EventBase
    {
        public IEventHandler target { get; internal set; }
        internal bool isPropagationStopped { get; private set; }
        internal bool _ignoredByFocus;
        internal virtual bool Bubbles => true;

        public void StopPropagation() => isPropagationStopped = true;
    }

    public interface IEventHandler { }

    public abstract class CallbackEventHandler : IEventHandler
    {
        private readonly List<(Type type, Delegate callback, TrickleDown phase, Action<EventBase> invoke)> _callbacks = new();

        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where TEventType : EventBase
        {
            foreach (var c in _callbacks)
                if (c.type == typeof(TEventType) && c.callback.Equals(callback) && c.phase == useTrickleDown) return;
            _callbacks.Add((typeof(TEventType), callback, useTrickleDown, e => callback((TEventType)e)));
        }

        public void UnregisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where TEventType : EventBase
        {
            _callbacks.RemoveAll(c => c.type == typeof(TEventType) && c.callback.Equals(callback) && c.phase == useTrickleDown);
        }

        internal void Invoke(EventBase evt, bool trickle, bool bubble)
        {
            foreach (var c in _callbacks.ToArray())
            {
                if (c.type != evt.GetType()) continue;
                if (c.phase == TrickleDown.TrickleDown ? !trickle : !bubble) continue;
                c.invoke(evt);
            }
        }
    }

    internal static class EventDispatcher
    {
        /// <summary>Sends evt to target: trickle-down callbacks root to target, then bubble-up target to root.</summary>
        public static void Send(VisualElement target, EventBase evt)
        {
            evt.target = target;
            var path = new List<VisualElement>();
            for (var e = target; e != null; e = e.parent) path.Add(e);
            for (int i = path.Count - 1; i >= 1 && !evt.isPropagationStopped; i--) path[i].Invoke(evt, true, false);
            if (!evt.isPropagationStopped) target.Invoke(evt, true, true);
            if (!evt.Bubbles) return;
            for (int i = 1; i < path.Count && !evt.isPropagationStopped; i++) path[i].Invoke(evt, false, true);
        }
    }

    public class ChangeEvent<T> : EventBase
    {
        /// <summary>
        /// previousValue is internal in this stub, whereas Unity's ChangeEvent exposes it as a
        /// public getter.
        /// </summary>
        internal T previousValue { get; set; }
        public T newValue { get; internal set; }
    }

    public class NavigationMoveEvent : EventBase
    {
        public enum Direction { None, Left, Up, Right, Down, Next, Previous }
        public Direction direction { get; internal set; }
    }

    public class NavigationSubmitEvent : EventBase { }
    public class NavigationCancelEvent : EventBase { }
    public class FocusInEvent : EventBase { public Focusable relatedTarget { get; internal set; } }
    public class FocusOutEvent : EventBase { public Focusable relatedTarget { get; internal set; } }
    public class PointerEnterEvent : EventBase { internal override bool Bubbles => false; }
    public class PointerLeaveEvent : EventBase { internal override bool Bubbles => false; }
    public class PointerDownEvent : EventBase { }
    public class ClickEvent : EventBase { }
}
