// Stand-in for UnityEngine.Resources and TextAsset: reads the "Resources" folder next to the running assembly.
// <path>.json fills an asset of the caller's type (fields by serialized name, [FormerlySerializedAs] honoured;
// a string in an Object-typed field is the Resources path of another asset), <path>.txt is a TextAsset,
// <path>.inputactions an InputActionAsset.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;
using UnityEngine.Serialization;

namespace UnityEngine
{
    public class TextAsset : Object
    {
        internal TextAsset(string text) { this.text = text; }
        public string text { get; }
    }

    public static class Resources
    {
        static readonly Dictionary<string, Object> _cache = new Dictionary<string, Object>();
        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        static string Root => Path.Combine(AppContext.BaseDirectory, "Resources");

        internal static void ClearCache() => _cache.Clear();

        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;

        public static T[] LoadAll<T>(string path) where T : Object
        {
            var dir = Path.Combine(Root, path);
            if (!Directory.Exists(dir)) return new T[0];
            // Only .json and .txt files are listed, so LoadAll never returns the InputActionAssets
            // that Load can read from .inputactions files.
            return Directory.GetFiles(dir, "*.*", SearchOption.AllDirectories)
                .Where(f => f.EndsWith(".json") || f.EndsWith(".txt"))
                .OrderBy(f => f, StringComparer.Ordinal)
                .Select(f => Path.GetRelativePath(Root, f).Replace('\\', '/'))
                .Select(f => Load(f.Substring(0, f.LastIndexOf('.')), typeof(T)) as T)
                .Where(a => a != null).ToArray();
        }

        public static ResourceRequest LoadAsync<T>(string path) where T : Object
        {
            var request = new ResourceRequest();
            Engine.NextFrame.Add(() =>
            {
                request.asset = Load<T>(path);
                request.Complete();
            });
            return request;
        }

        static Object Load(string path, Type type)
        {
            // The cache holds one asset per path, so once one type has been loaded from a path, a
            // Load of an unrelated type at that path gives null, whereas Unity returns the asset
            // of the asked type.
            if (_cache.TryGetValue(path, out var cached)) return cached && type.IsInstanceOfType(cached) ? cached : null;
            var file = Path.Combine(Root, path);
            Object asset = null;
            // A .json file is never read as a TextAsset here, unlike Unity, which imports .json
            // files as TextAssets.
            if (File.Exists(file + ".json") && !typeof(TextAsset).IsAssignableFrom(type))
            {
                asset = Create(type, Path.GetFileName(path));
                if (asset == null) return null;
                _cache[path] = asset;    // before filling, so references back to it resolve
                var json = JObject.Parse(File.ReadAllText(file + ".json"));
                if (asset is GameObject prefab) AddChildren(prefab, json);
                else Fill(asset, json, 0);
            }
            else if (File.Exists(file + ".inputactions") && type.IsAssignableFrom(typeof(InputSystem.InputActionAsset)))
                asset = InputSystem.InputActionAsset.FromJson(File.ReadAllText(file + ".inputactions"));
            else if (File.Exists(file + ".txt") && type.IsAssignableFrom(typeof(TextAsset)))
                asset = new TextAsset(File.ReadAllText(file + ".txt")) { name = Path.GetFileName(path) };
            if (asset != null) _cache[path] = asset;
            return asset;
        }

        // A prefab file names its children and their components: {"children": [{"name": "Helmet",
        // "components": ["SkinnedMeshRenderer"]}]}. Meshes are blank placeholders for the missing art.
        static void AddChildren(GameObject prefab, JObject json)
        {
            foreach (var child in json["children"] ?? new JArray())
            {
                var go = new GameObject((string)child["name"]);
                go.transform.SetParent(prefab.transform, false);
                foreach (var typeName in child["components"] ?? new JArray())
                {
                    var c = go.AddComponent(typeof(Object).Assembly.GetTypes().First(t => t.Name == (string)typeName && typeof(Component).IsAssignableFrom(t)));
                    if (c is SkinnedMeshRenderer skinned) skinned.sharedMesh = new Mesh { name = go.name };
                    if (c is MeshFilter filter) filter.sharedMesh = new Mesh { name = go.name };
                }
            }
        }

        static Object Create(Type type, string name)
        {
            if (type.IsAbstract) return null;
            Object o;
            if (typeof(ScriptableObject).IsAssignableFrom(type)) o = ScriptableObject.CreateInstance(type);
            else if (type == typeof(GameObject)) o = Driver.NewPrefab(name);
            else
            {
                var ctor = type.GetConstructors(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .OrderBy(c => c.GetParameters().Length).FirstOrDefault();
                if (ctor == null) return null;
                o = (Object)ctor.Invoke(ctor.GetParameters().Select(p => p.ParameterType.IsValueType ? Activator.CreateInstance(p.ParameterType) : null).ToArray());
            }
            o.name = name;
            return o;
        }

        static void Fill(object target, JObject json, int depth)
        {
            for (var t = target.GetType(); t != null && t != typeof(ScriptableObject) && t != typeof(Object) && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
                foreach (var f in t.GetFields(Fields))
                {
                    if (f.IsLiteral || !(Cloner.IsSerialized(f) || t.Assembly == typeof(Object).Assembly)) continue;
                    var token = json[f.Name];
                    if (token == null)
                        foreach (var alias in f.GetCustomAttributes<FormerlySerializedAsAttribute>())
                            if ((token = json[alias.oldName]) != null) break;
                    if (token != null) f.SetValue(target, Convert(token, f.FieldType, depth));
                }
        }

        static object Convert(JToken token, Type type, int depth)
        {
            if (token.Type == JTokenType.Null) return type.IsValueType ? Activator.CreateInstance(type) : null;
            if (typeof(Object).IsAssignableFrom(type))
            {
                if (token.Type != JTokenType.String) return null;
                var path = (string)token;
                if (string.IsNullOrEmpty(path)) return null;
                var asset = Load(path, type);
                if (asset == null && !typeof(ScriptableObject).IsAssignableFrom(type) && type != typeof(TextAsset))
                {
                    asset = Create(type, Path.GetFileName(path));   // blank placeholder for missing art
                    if (asset is AudioClip clip) clip.samples = clip.frequency * 180;   // three minutes of silence
                    if (asset != null) _cache[path] = asset;
                }
                return asset;
            }
            if (type.IsArray)
            {
                var items = ((JArray)token).Select(x => Convert(x, type.GetElementType(), depth)).ToArray();
                var arr = Array.CreateInstance(type.GetElementType(), items.Length);
                for (int i = 0; i < items.Length; i++) arr.SetValue(items[i], i);
                return arr;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type);
                foreach (var x in (JArray)token) list.Add(Convert(x, type.GetGenericArguments()[0], depth));
                return list;
            }
            if (type.IsEnum)
                return token.Type == JTokenType.String ? Enum.Parse(type, (string)token, true) : Enum.ToObject(type, (long)token);
            if (token is JObject obj && depth < 10 && (type.IsSerializable || type.Assembly == typeof(Object).Assembly) && !type.IsPrimitive)
            {
                object value = type.IsValueType ? Activator.CreateInstance(type)
                    : type.GetConstructor(Fields, null, Type.EmptyTypes, null) != null ? Activator.CreateInstance(type, true)
                    : System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(type);
                if (type == typeof(Color) && obj["a"] == null) obj["a"] = 1f;
                Fill(value, obj, depth + 1);
                return value;
            }
            return token.ToObject(type);
        }
    }
}
