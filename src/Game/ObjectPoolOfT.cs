/*
 * Pools MonoBehaviour objects across three collections: a queue of inactive free objects, a map
 * from byte entity ids to allocated objects, and a map from prediction ids to objects allocated
 * before their entity id is known. Register and both Release methods deactivate an object and
 * queue it, and the Allocate methods dequeue and activate it. TryConfirmPredictedObject moves a
 * predicted object under its entity id. Allocating or peeking with an empty queue throws, because
 * Queue.Dequeue and Peek throw InvalidOperationException.
 */
using System.Collections.Generic;
using System.Linq;
using Elbevo.Core.ECS.Entities;
using Elbevo.Core.ECS.Types;
using UnityEngine;

namespace Elbevo.Game
{
    public class ObjectPool<T, State>
        where T : MonoBehaviour, IPoolObject<State>
        where State: IEntity
    {
        /// <summary>
        /// Only drops references: objects are neither reset nor deactivated, and they must be
        /// registered again to be reused.
        /// </summary>
        public void Clear()
        {
            _entityObjects.Clear();
            _freeObjects.Clear();
            _predictedObjects.Clear();
        }
        
        public void Register(T obj)
        {
            obj.gameObject.SetActive(false);
            _freeObjects.Enqueue(obj);
        }

        /// <summary>
        /// Fails and changes nothing when the prediction id is unknown or the entity id is already
        /// bound; on success the object stays active and only changes maps.
        /// </summary>
        public bool TryConfirmPredictedObject(PredictionId predictionId, byte id)
        {
            if (!_predictedObjects.TryGetValue(predictionId, out T obj) || _entityObjects.ContainsKey(id))
            {
                return false;
            }
            _predictedObjects.Remove(predictionId);
            _entityObjects[id] = obj;
            return true;
        }

        public T GetById(byte id)
        {
            // The indexer throws KeyNotFoundException for an unbound id; TryGetById is the
            // non-throwing form.
            return _entityObjects[id];
        }

        public bool TryGetById(byte id, out T obj)
        {
            return _entityObjects.TryGetValue(id, out obj);
        }

        public T PeekFreeObject()
        {
            return _freeObjects.Peek();
        }

        public T AllocateFreePredictedObject(PredictionId key)
        {
            T obj = _freeObjects.Dequeue();
            obj.gameObject.SetActive(true);
            // Indexer assignment replaces any object already stored under this key, and the
            // replaced object is no longer tracked by either map.
            _predictedObjects[key] = obj;
            return obj;
        }

        public bool TryGetByPredictionId(PredictionId key, out T result)
        {
            return _predictedObjects.TryGetValue(key, out result);
        }

        public T AllocateFreeObject(byte id)
        {
            T obj = _freeObjects.Dequeue();
            obj.gameObject.SetActive(true);
            _entityObjects[id] = obj;
            return obj;
        }

        public void Release(byte id)
        {
            T obj = _entityObjects[id];
            // Reset runs before the object is queued, so the next allocation gets it already
            // reset.
            obj.Reset();
            obj.gameObject.SetActive(false);
            _freeObjects.Enqueue(obj);
            _entityObjects.Remove(id);
        }

        public void ReleasePredicted(PredictionId key)
        {
            T obj = _predictedObjects[key];
            obj.Reset();
            obj.gameObject.SetActive(false);
            _freeObjects.Enqueue(obj);
            _predictedObjects.Remove(key);
        }

        public List<(byte id, T obj)> GetAllActive()
        {
            // Returns a copied list, so callers can Release entries while iterating it.
            return _entityObjects.Select(m => (m.Key, m.Value)).ToList();
        }

        public List<(PredictionId id, T obj)> GetAllLocalActive()
        {
            return _predictedObjects.Select(m => (m.Key, m.Value)).ToList();
        }

        private readonly Dictionary<byte, T> _entityObjects = new Dictionary<byte, T>();
        private readonly Queue<T> _freeObjects = new Queue<T>();
        private readonly Dictionary<PredictionId, T> _predictedObjects = new Dictionary<PredictionId, T>();
    }
}
