// Part of the UnityEngine stand-in: Instantiate — clones a hierarchy with its components and serialized fields,
// remapping references into the clone and sharing asset references.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal static class Cloner
    {
        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        internal static Object Instantiate(Object original, Transform parent, bool worldSpace, Vector3? position, Quaternion? rotation)
        {
            if (ReferenceEquals(original, null) || original._destroyed)
                throw new ArgumentException("The Object you want to instantiate is null.");
            var srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null)
            {
                var copy = original.CloneAsset();
                copy._instanceId = new Object()._instanceId;
                copy._destroyed = copy._destroyQueued = false;
                copy.name = original.name + "(Clone)";
                return copy;
            }

            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject root;
            Engine._suspend++;
            try
            {
                root = CloneObject(srcGo, map);
                var pairs = new List<(Component src, Component dst)>();
                foreach (var kv in map)
                    if (kv.Key is Component sc && !(sc is Transform)) pairs.Add((sc, (Component)kv.Value));
                foreach (var (src, dst) in pairs) CopyFields(src, dst, map);
                root.name = srcGo.name + "(Clone)";
                var rt = root.transform;
                var st = srcGo.transform;
                if (parent == null || worldSpace)
                {
                    rt.localPosition = st.position;
                    rt.localRotation = st.rotation;
                    rt.localScale = st.lossyScale;
                }
                if (parent != null) rt.SetParent(parent, worldSpace);
                if (position.HasValue) rt.position = position.Value;
                if (rotation.HasValue) rt.rotation = rotation.Value;
            }
            finally { Engine._suspend--; }
            Engine.RefreshActive(root);
            return (Object)map[original];
        }

        static GameObject CloneObject(GameObject src, Dictionary<object, object> map)
        {
            var go = new GameObject(src.name) { layer = src.layer, tag = src.tag, hideFlags = src.hideFlags };
            go.SetActive(src.activeSelf);
            map[src] = go;
            map[src.transform] = go.transform;
            go.transform.CopyLocal(src.transform);
            foreach (var c in src._components)
            {
                if (c is Transform || c._destroyed) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                copy._gameObject = go;
                copy.hideFlags = c.hideFlags;
                go._components.Add(copy);
                if (c is Behaviour b) ((Behaviour)copy).enabled = b.enabled;
                map[c] = copy;
            }
            foreach (var child in src.transform._children)
                CloneObject(child.gameObject, map).transform.SetParent(go.transform, false);
            return go;
        }

        static bool IsStub(Type t) => t.Assembly == typeof(Object).Assembly;

        static void CopyFields(object src, object dst, Dictionary<object, object> map, int depth = 0)
        {
            for (var t = src.GetType(); t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour)
                 && t != typeof(Component) && t != typeof(Object) && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
            {
                bool stub = IsStub(t);
                foreach (var f in t.GetFields(Fields))
                {
                    if (f.IsLiteral || typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                    if (!stub && !IsSerialized(f)) continue;
                    f.SetValue(dst, Map(f.GetValue(src), map, depth));
                }
            }
        }

        internal static bool IsSerialized(FieldInfo f) =>
            !f.IsInitOnly && !f.IsNotSerialized && (f.IsPublic || f.IsDefined(typeof(SerializeField), false));

        static object Map(object value, Dictionary<object, object> map, int depth)
        {
            switch (value)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out var m) ? m : o;
                case string _: return value;
                case Array arr:
                {
                    var copy = Array.CreateInstance(arr.GetType().GetElementType(), arr.Length);
                    for (int i = 0; i < arr.Length; i++) copy.SetValue(Map(arr.GetValue(i), map, depth), i);
                    return copy;
                }
            }
            var type = value.GetType();
            if (type.IsPrimitive || type.IsEnum || depth > 10) return value;
            if (value is IList list && type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var copy = (IList)Activator.CreateInstance(type);
                foreach (var item in list) copy.Add(Map(item, map, depth));
                return copy;
            }
            // Dictionaries with a parameterless constructor are copied here entry by entry, keys
            // kept and values remapped; Unity does not serialize dictionary fields, so its clone
            // keeps whatever the field initializer or constructor set.
            if (value is IDictionary dict && type.GetConstructor(Type.EmptyTypes) != null)
            {
                var copy = (IDictionary)Activator.CreateInstance(type);
                foreach (DictionaryEntry e in dict) copy[e.Key] = Map(e.Value, map, depth);
                return copy;
            }
            if (type.IsSerializable && !IsStub(type) && type.Namespace?.StartsWith("System") != true)
            {
                var copy = type.IsValueType ? value
                    : type.GetConstructor(Fields, null, Type.EmptyTypes, null) != null ? Activator.CreateInstance(type, true)
                    : System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(type);
                CopyFields(value, copy, map, depth + 1);
                return copy;
            }
            return value;
        }
    }
}
