// Stand-in for UnityEngine.GameObject: a Transform plus an ordered component list, active state, scene membership.
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> _components = new List<Component>();
        internal SceneData _scene;        // meaningful for roots only
        internal bool _isAsset;           // prefab asset root: never gets messages, belongs to no scene
        internal bool _activeState;       // activeInHierarchy as last seen by the message dispatcher
        bool _activeSelf = true;

        public GameObject(string name)
        {
            this.name = name;
            var t = new Transform();
            t._gameObject = this;
            _components.Add(t);
            Engine.Register(this);
        }

        public Transform transform => (Transform)_components[0];

        /// <summary>
        /// Layer and tag take any value here; Unity reports an error for a layer outside 0 to 31
        /// and throws for a tag that is not defined.
        /// </summary>
        public int layer { get; set; }
        /// <summary>Read by Camera.main ("MainCamera"); set by the host's scene builders.</summary>
        public string tag { get; set; } = "Untagged";

        public bool activeSelf => _activeSelf;

        public bool activeInHierarchy
        {
            get
            {
                if (!_activeSelf) return false;
                var p = transform._parent;
                return p == null || p.gameObject.activeInHierarchy;
            }
        }

        internal GameObject Root
        {
            get
            {
                var t = transform;
                while (t._parent != null) t = t._parent;
                return t.gameObject;
            }
        }

        internal bool IsAsset => Root._isAsset;

        public Scene scene => IsAsset ? default : new Scene(Root._scene);

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            _activeSelf = value;
            Engine.RefreshActive(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        internal Component AddComponent(Type type)
        {
            foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var rt in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                    if (rt != null && GetComponent(rt) == null) AddComponent(rt);
            if (typeof(Transform).IsAssignableFrom(type)) return ReplaceTransform(type);
            var c = (Component)Activator.CreateInstance(type, true);
            c._gameObject = this;
            _components.Add(c);
            Engine.OnComponentAdded(c);
            return c;
        }

        // Like Unity, a RectTransform takes the place of the plain Transform (same parent, children and pose).
        Transform ReplaceTransform(Type type)
        {
            var old = transform;
            if (type.IsInstanceOfType(old)) return old;
            var t = (Transform)Activator.CreateInstance(type, true);
            t._gameObject = this;
            t._parent = old._parent;
            if (old._parent != null) old._parent._children[old._parent._children.IndexOf(old)] = t;
            t._children.AddRange(old._children);
            foreach (var child in t._children) child._parent = t;
            t.localPosition = old.localPosition;
            t.localRotation = old.localRotation;
            t.localScale = old.localScale;
            _components[0] = t;
            return t;
        }

        internal Component GetComponent(Type type)
        {
            foreach (var c in _components) if (!c._destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }

        public T GetComponent<T>() => transform.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => transform.TryGetComponent(out component);
        public T[] GetComponents<T>() => transform.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => transform.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => transform.GetComponentInParent<T>(includeInactive);

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            go.AddComponent<MeshRenderer>();
            // Every primitive gets a MeshCollider and a new Mesh with only its name set; Unity
            // gives a sphere a SphereCollider and a cube a BoxCollider, along with built-in
            // geometry.
            go.AddComponent<MeshCollider>();
            return go;
        }
    }

    public enum PrimitiveType { Sphere = 0, Cube = 3, Quad = 5 }
}
