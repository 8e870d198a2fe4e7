// Part of the UnityEngine stand-in: finds script messages (private ones too) by reflection and calls them.
using System;
using System.Collections.Concurrent;
using System.Reflection;

namespace UnityEngine
{
    internal static class MessageTable
    {
        static readonly ConcurrentDictionary<(Type, string), MethodInfo> _cache = new ConcurrentDictionary<(Type, string), MethodInfo>();
        static readonly ConcurrentDictionary<Type, int> _order = new ConcurrentDictionary<Type, int>();

        const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        public static MethodInfo Find(Type type, string name) => _cache.GetOrAdd((type, name), k =>
        {
            for (var t = k.Item1; t != null && t != typeof(MonoBehaviour) && t != typeof(object); t = t.BaseType)
                foreach (var m in t.GetMethods(Flags))
                    if (m.Name == k.Item2 && m.GetParameters().Length <= 1) return m;
            return null;
        });

        public static bool Has(Type type, string name) => Find(type, name) != null;

        public static void Call(object target, string name)
        {
            var m = Find(target.GetType(), name);
            if (m == null || m.GetParameters().Length != 0) return;
            try { m.Invoke(target, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }

        public static int ExecutionOrder(Type type) => _order.GetOrAdd(type, t =>
            t.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0);
    }
}
