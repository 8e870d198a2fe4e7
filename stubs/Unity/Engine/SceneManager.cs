// Stand-in for UnityEngine.SceneManagement: scenes composed by host builders (Driver.RegisterScene), loaded by name or path.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }

    internal sealed class SceneData
    {
        static int _nextHandle;
        public readonly int Handle = ++_nextHandle;
        public string Name, Path;
        public bool IsLoaded, Valid = true;
        public readonly List<GameObject> Roots = new List<GameObject>();
    }

    public struct Scene
    {
        internal readonly SceneData _data;
        internal Scene(SceneData data) { _data = data; }

        public string name => _data?.Name;
        public string path => _data?.Path;
        public bool isLoaded => _data != null && _data.Valid && _data.IsLoaded;
        public bool IsValid() => _data != null && _data.Valid;
        public GameObject[] GetRootGameObjects() => _data == null ? new GameObject[0] : _data.Roots.Where(g => !g._destroyed).ToArray();

        public static bool operator ==(Scene a, Scene b) => ReferenceEquals(a._data, b._data);
        public static bool operator !=(Scene a, Scene b) => !(a == b);
        public override bool Equals(object obj) => obj is Scene s && s == this;
        public override int GetHashCode() => _data?.Handle ?? 0;
    }

    /// <summary>
    /// No sceneLoaded, sceneUnloaded or activeSceneChanged events exist here, so handlers that
    /// Unity would call on loads, unloads and active-scene changes get no call.
    /// </summary>
    public static class SceneManager
    {
        static readonly Dictionary<string, (string name, string path, Action<Scene> build)> _builders =
            new Dictionary<string, (string, string, Action<Scene>)>();
        static readonly List<SceneData> _loaded = new List<SceneData>();
        static readonly List<(SceneData scene, LoadSceneMode mode, Action<Scene> build, AsyncOperation op, bool unload)> _pending =
            new List<(SceneData, LoadSceneMode, Action<Scene>, AsyncOperation, bool)>();
        static SceneData _active, _building, _dontDestroy;

        internal static SceneData DontDestroyScene => _dontDestroy ??= new SceneData { Name = "DontDestroyOnLoad", IsLoaded = true };

        internal static SceneData CreationScene
        {
            get
            {
                if (_building != null) return _building;
                if (_active == null)
                {
                    _active = new SceneData { Name = "Untitled", Path = "", IsLoaded = true };
                    _loaded.Add(_active);
                }
                return _active;
            }
        }

        internal static IEnumerable<SceneData> AllLive() => _loaded.Concat(_dontDestroy != null ? new[] { _dontDestroy } : new SceneData[0]).ToArray();

        internal static void Register(string nameOrPath, Action<Scene> build)
        {
            bool isPath = nameOrPath.Contains('/');
            string name = isPath ? System.IO.Path.GetFileNameWithoutExtension(nameOrPath) : nameOrPath;
            string path = isPath ? nameOrPath : $"Assets/Scenes/{nameOrPath}.unity";
            var entry = (name, path, build);
            _builders[name] = entry;
            _builders[path] = entry;
        }

        internal static bool HasBuilder(string nameOrPath) => nameOrPath != null && _builders.ContainsKey(nameOrPath);

        public static Scene GetActiveScene() => new Scene(_active);

        public static bool SetActiveScene(Scene scene)
        {
            if (!scene.isLoaded) return false;
            _active = scene._data;
            return true;
        }

        public static Scene GetSceneByName(string name) =>
            new Scene(_loaded.Concat(_pending.Where(p => !p.unload).Select(p => p.scene)).FirstOrDefault(s => s.Name == name));

        public static Scene GetSceneByPath(string scenePath) =>
            new Scene(_loaded.Concat(_pending.Where(p => !p.unload).Select(p => p.scene)).FirstOrDefault(s => s.Path == scenePath));

        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            if (go == null || !scene.IsValid() || go.transform.parent != null) return;
            Engine.RemoveRoot(go);
            go._scene = scene._data;
            Engine.AddRoot(go);
        }

        public static void LoadScene(string sceneName, LoadSceneMode mode = LoadSceneMode.Single) => Queue(sceneName, mode, null);

        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            var op = new AsyncOperation();
            return Queue(sceneName, mode, op) ? op : null;
        }

        static bool Queue(string key, LoadSceneMode mode, AsyncOperation op)
        {
            if (!HasBuilder(key))
            {
                Debug.LogError($"Scene '{key}' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded.");
                return false;
            }
            var b = _builders[key];
            _pending.Add((new SceneData { Name = b.name, Path = b.path }, mode, b.build, op, false));
            return true;
        }

        public static AsyncOperation UnloadSceneAsync(string sceneName) => UnloadSceneAsync(GetSceneByName(sceneName));

        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            // Any loaded scene is queued for unloading here, the last loaded one included, which
            // Unity refuses.
            if (!scene.isLoaded) return null;
            var op = new AsyncOperation();
            _pending.Add((scene._data, LoadSceneMode.Additive, null, op, true));
            return op;
        }

        /// <summary>Runs the loads and unloads requested before this frame.</summary>
        internal static void ProcessPending()
        {
            var now = _pending.ToArray();
            foreach (var p in now)
            {
                if (p.op != null && !p.op.allowSceneActivation)
                {
                    p.op.progress = 0.9f;
                    continue;
                }
                _pending.Remove(p);
                if (p.unload) Unload(p.scene);
                else Load(p.scene, p.mode, p.build);
                p.op?.Complete();
            }
        }

        internal static void LoadNow(string key, LoadSceneMode mode)
        {
            var b = _builders[key];
            Load(new SceneData { Name = b.name, Path = b.path }, mode, b.build);
        }

        static void Load(SceneData data, LoadSceneMode mode, Action<Scene> build)
        {
            if (mode == LoadSceneMode.Single)
            {
                foreach (var s in _loaded.ToArray()) Unload(s);
                Time._levelLoadTime = Time.time;
            }
            _loaded.Add(data);
            if (mode == LoadSceneMode.Single || _active == null) _active = data;
            var scene = new Scene(data);
            Engine._suspend++;
            _building = data;
            try { build(scene); }
            catch (Exception e) { Debug.LogException(e); }
            finally
            {
                _building = null;
                Engine._suspend--;
            }
            data.IsLoaded = true;
            Driver.RaiseBeforeSceneAwake(scene);
            Engine.RefreshActive(data.Roots);
        }

        static void Unload(SceneData data)
        {
            foreach (var root in data.Roots.ToArray()) Engine.DestroyNow(root);
            data.IsLoaded = false;
            data.Valid = false;
            _loaded.Remove(data);
            if (_active == data) _active = _loaded.FirstOrDefault();
        }

        internal static void Reset()
        {
            _builders.Clear();
            _loaded.Clear();
            _pending.Clear();
            _active = _building = _dontDestroy = null;
        }
    }
}
