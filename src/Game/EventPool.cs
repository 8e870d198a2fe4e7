/*
 * Pools scene objects so they can be reused. Registered objects start inactive in a free queue.
 * AllocateFreeObject activates one and tracks it as in use. Release resets an object, deactivates
 * it and queues it again. GetAllActive returns a copy of the in-use list, so callers can release
 * objects while iterating over it.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Elbevo.Core.ECS.Entities;

namespace Elbevo.Game
{
    public class EventPool<T, State>
        where T : MonoBehaviour, IEventObject<State>
        where State : IEvent
    {
        private readonly Queue<T> _freeObjects = new();
        private readonly List<T> _eventObjects = new();

        public void Register(T obj)
        {
            obj.gameObject.SetActive(false);
            _freeObjects.Enqueue(obj);
        }

        public void Clear()
        {
            _eventObjects.Clear();
            _freeObjects.Clear();
        }

        public T AllocateFreeObject()
        {
            // Queue.Dequeue throws InvalidOperationException when no free object is left, because
            // the pool never grows on its own.
            T obj = _freeObjects.Dequeue();
            obj.gameObject.SetActive(true);
            _eventObjects.Add(obj);
            return obj;
        }

        public void Release(T obj)
        {
            obj.Reset();
            obj.gameObject.SetActive(false);
            _freeObjects.Enqueue(obj);
            _eventObjects.Remove(obj);
        }

        public List<T> GetAllActive()
        {
            return _eventObjects.ToList();
        }
    }
}
