// Driver of the UnityEngine stand-in (no Unity counterpart): what only the host and tests call — start, scenes, frames.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static partial class Driver
    {
        static MainThreadContext _context;
        static string _dataPath;

        /// <summary>Folder of persistentDataPath and the PlayerPrefs file; settable (tests use temp dirs).</summary>
        public static string DataPath
        {
            get => _dataPath ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "Elbevo");
            set => _dataPath = value;
        }

        /// <summary>Set by Application.Quit; the host ends its loop.</summary>
        public static bool QuitRequested { get; internal set; }

        public static event Action<Scene> BeforeSceneAwake;
        public static event Action BeforeUpdate;
        public static event Action AfterUpdate;

        internal static void RaiseBeforeSceneAwake(Scene scene) => BeforeSceneAwake?.Invoke(scene);
        internal static void RaiseBeforeUpdate() => BeforeUpdate?.Invoke();

        /// <summary>Starts a clean engine on the calling thread (the main thread): installs the main-thread
        /// SynchronizationContext and runs the [RuntimeInitializeOnLoadMethod] methods up to BeforeSceneLoad.</summary>
        public static void Start(params Assembly[] assemblies)
        {
            Engine.Reset();
            SceneManager.Reset();
            Time.Reset();
            Resources.ClearCache();
            UnityEngine.InputSystem.InputRuntime.Reset();
            UnityEngine.UIElements.UIDocument.DetachAll();
            QuitRequested = false;
            _context = new MainThreadContext();
            SynchronizationContext.SetSynchronizationContext(_context);
            var methods = assemblies.Distinct()
                .SelectMany(a => a.GetTypes())
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Select(m => (m, attr: m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>()))
                .Where(x => x.attr != null).ToList();
            foreach (var phase in new[] { RuntimeInitializeLoadType.SubsystemRegistration, RuntimeInitializeLoadType.BeforeSceneLoad })
                foreach (var x in methods.Where(x => x.attr.loadType == phase))
                {
                    try { x.m.Invoke(null, null); }
                    catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
                }
        }

        /// <summary>Registers the builder that creates a scene's root objects ("Name" or "Assets/.../Name.unity").</summary>
        public static void RegisterScene(string nameOrPath, Action<Scene> build) => SceneManager.Register(nameOrPath, build);

        /// <summary>Loads a scene as Unity's first scene (Single), at once.</summary>
        public static void LoadFirstScene(string name) => SceneManager.LoadNow(name, LoadSceneMode.Single);

        /// <summary>A prefab asset: a GameObject in no scene that never gets messages; Instantiate it.</summary>
        public static GameObject NewPrefab(string name)
        {
            Engine._suspend++;
            try
            {
                var go = new GameObject(name);
                Engine.RemoveRoot(go);
                go._isAsset = true;
                go._scene = null;
                return go;
            }
            finally { Engine._suspend--; }
        }

        /// <summary>One frame.</summary>
        public static void Step(float dt = 1f / 60f)
        {
            Time.Advance(dt);
            SceneManager.ProcessPending();
            Engine.RunNextFrameWork();
            Engine.RunStartAndUpdate();
            Engine.RunInvokes();
            Engine.StepCoroutines(false);
            AfterUpdate?.Invoke();
            Engine.RunLateUpdate();
            Engine.StepCoroutines(true);
            Engine.ProcessDestroys();
            _context?.Pump();
        }
    }
}
