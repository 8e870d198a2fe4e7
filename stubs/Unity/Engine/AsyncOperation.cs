// Stand-in for UnityEngine.AsyncOperation / ResourceRequest: completion on the main thread, `completed` event, awaitable.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public class AsyncOperation : YieldInstruction
    {
        readonly List<Action> _continuations = new List<Action>();
        event Action<AsyncOperation> _completed;

        public bool isDone { get; private set; }
        public float progress { get; internal set; }
        public bool allowSceneActivation { get; set; } = true;

        public event Action<AsyncOperation> completed
        {
            add { if (isDone) value(this); else _completed += value; }
            remove => _completed -= value;
        }

        /// <summary>Marks the operation done and runs its handlers (called on the main thread).</summary>
        internal void Complete()
        {
            if (isDone) return;
            isDone = true;
            progress = 1f;
            try { _completed?.Invoke(this); }
            catch (Exception e) { Debug.LogException(e); }
            _completed = null;
            var conts = _continuations.ToArray();
            _continuations.Clear();
            foreach (var c in conts) c();
        }

        /// <summary>
        /// Unity's AsyncOperation is not awaitable; this stub adds an awaiter whose continuations
        /// run inside Complete.
        /// </summary>
        public Awaiter GetAwaiter() => new Awaiter(this);

        public readonly struct Awaiter : INotifyCompletion
        {
            readonly AsyncOperation _op;
            internal Awaiter(AsyncOperation op) { _op = op; }
            public bool IsCompleted => _op.isDone;
            public void OnCompleted(Action continuation)
            {
                if (_op.isDone) continuation();
                else _op._continuations.Add(continuation);
            }
            public void GetResult() { }
        }
    }

    public class ResourceRequest : AsyncOperation
    {
        public Object asset { get; internal set; }
    }
}
