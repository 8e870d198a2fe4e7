// Stand-in for UnityEngine.Component and UnityEngine.Behaviour: component lookup on the owner, its children and parents.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject _gameObject;
        internal bool _awoken;

        public GameObject gameObject => _gameObject;
        public Transform transform => _gameObject.transform;

        public override string name { get => _gameObject != null ? _gameObject.name : base.name; set { if (_gameObject != null) _gameObject.name = value; else base.name = value; } }

        public T GetComponent<T>()
        {
            // A T that is neither a Component nor an interface gives default here; Unity throws an
            // ArgumentException for such a type.
            foreach (var c in _gameObject._components) if (!c._destroyed && c is T t) return t;
            return default;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (var c in _gameObject._components) if (!c._destroyed && c is T t) list.Add(t);
            return list.ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(transform, includeInactive, list, true);
            return list.Count > 0 ? list[0] : default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(transform, includeInactive, list, false);
            return list.ToArray();
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = transform; t != null; t = t._parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                foreach (var c in t.gameObject._components) if (!c._destroyed && c is T r) return r;
            }
            return default;
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        static bool Collect<T>(Transform t, bool includeInactive, List<T> list, bool firstOnly)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return false;
            foreach (var c in t.gameObject._components)
                if (!c._destroyed && c is T r)
                {
                    list.Add(r);
                    if (firstOnly) return true;
                }
            foreach (var child in t._children)
                if (Collect(child, includeInactive, list, firstOnly) && firstOnly) return true;
            return false;
        }
    }

    public class Behaviour : Component
    {
        bool _enabled = true;
        internal bool _enabledCalled;   // OnEnable was the last of OnEnable/OnDisable to run

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                Engine.RefreshEnabled(this);
            }
        }

        public bool isActiveAndEnabled => _enabled && _gameObject != null && _gameObject.activeInHierarchy;
    }
}
