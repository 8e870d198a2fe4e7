// Part of the UnityEngine stand-in: the main-thread SynchronizationContext, pumped once per frame by Driver.Step.
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace UnityEngine
{
    internal sealed class MainThreadContext : SynchronizationContext
    {
        readonly ConcurrentQueue<(SendOrPostCallback cb, object state)> _queue = new ConcurrentQueue<(SendOrPostCallback, object)>();
        internal readonly int ThreadId = Environment.CurrentManagedThreadId;

        public override void Post(SendOrPostCallback d, object state) => _queue.Enqueue((d, state));

        public override void Send(SendOrPostCallback d, object state)
        {
            if (Environment.CurrentManagedThreadId == ThreadId) { d(state); return; }
            using var done = new ManualResetEventSlim();
            Post(s => { try { d(s); } finally { done.Set(); } }, state);
            done.Wait();
        }

        public override SynchronizationContext CreateCopy() => this;

        /// <summary>Runs the callbacks queued so far; ones they post run next frame.</summary>
        internal void Pump()
        {
            for (int n = _queue.Count; n > 0 && _queue.TryDequeue(out var item); n--)
            {
                try { item.cb(item.state); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }
}
