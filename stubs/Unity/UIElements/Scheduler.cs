// Stand-in for UnityEngine.UIElements scheduling (IVisualElementScheduler / IVisualElementScheduledItem) and
// RuntimePanelUtils. Items run on the frame clock (Time.unscaledTime) from Driver.AfterUpdate, only while their
// element is in a panel; Execute without delay runs on the next tick.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public interface IVisualElementScheduler
    {
        IVisualElementScheduledItem Execute(Action timerUpdateEvent);
    }

    public interface IVisualElementScheduledItem
    {
        IVisualElementScheduledItem Every(long intervalMs);
        IVisualElementScheduledItem StartingIn(long delayMs);
        void Pause();
        void Resume();
    }

    internal sealed class Scheduler : IVisualElementScheduler
    {
        private static readonly List<Item> _active = new();
        private readonly VisualElement _element;

        static Scheduler() { Driver.AfterUpdate += Tick; }

        public Scheduler(VisualElement element) { _element = element; }

        private static long Now => (long)(Time.unscaledTime * 1000.0);

        public IVisualElementScheduledItem Execute(Action timerUpdateEvent)
        {
            var item = new Item { _element = _element, _action = timerUpdateEvent };
            item.Resume();
            return item;
        }

        private static void Tick()
        {
            long now = Now;
            foreach (var item in _active.ToArray())
            {
                if (!_active.Contains(item) || item._element.panel == null || now < item._nextMs) continue;
                if (item._intervalMs > 0) item._nextMs = Math.Max(item._nextMs + item._intervalMs, now);
                else _active.Remove(item);
                try { item._action?.Invoke(); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        private sealed class Item : IVisualElementScheduledItem
        {
            internal VisualElement _element;
            internal Action _action;
            internal long _delayMs, _intervalMs, _nextMs;

            public IVisualElementScheduledItem Every(long intervalMs) { _intervalMs = intervalMs; return this; }

            public IVisualElementScheduledItem StartingIn(long delayMs)
            {
                _delayMs = delayMs;
                _nextMs = Now + delayMs;
                return this;
            }

            public void Pause() => _active.Remove(this);

            public void Resume()
            {
                _nextMs = Now + _delayMs;
                if (!_active.Contains(this)) _active.Add(this);
            }
        }
    }

    public static class RuntimePanelUtils
    {
        /// <summary>Panel scale is 1, so panel coordinates equal the (already y-flipped) screen position.</summary>
        public static Vector2 ScreenToPanel(IPanel panel, Vector2 screenPosition) => screenPosition;
    }
}
