// Stand-in for Reflex's Unity integration (ProjectScope/SceneScope): one root container from the root
// installers, and per loaded scene a child container from the IInstaller components of the scene,
// whose [Inject] fields of every MonoBehaviour are filled before Awake (UnityEngine.Driver.BeforeSceneAwake).
using System;
using System.Linq;
using Reflex.Extensions;
using Reflex.Injectors;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Reflex.Core
{
    public static class ProjectScope
    {
        private static Container _root;

        /// <summary>
        /// Builds the root container (eager singletons included) and injects every scene loaded from now on.
        /// The host calls this after Driver.Start and before the first scene, with the root installer
        /// taken from a prefab (Driver.NewPrefab), not from a scene.
        /// </summary>
        public static Container Init(params IInstaller[] installers)
        {
            Driver.BeforeSceneAwake -= OnSceneAwake;
            Driver.BeforeSceneAwake += OnSceneAwake;
            _root = Build(installers, null);
            return _root;
        }

        private static Container Build(IInstaller[] installers, Container parent)
        {
            var builder = new ContainerBuilder();
            foreach (var installer in installers) installer.InstallBindings(builder);
            return builder.Build(parent);
        }

        private static void OnSceneAwake(Scene scene)
        {
            try
            {
                var roots = scene.GetRootGameObjects();
                var installers = roots.SelectMany(r => r.GetComponentsInChildren<IInstaller>(true)).ToArray();
                var container = Build(installers, _root);
                SceneExtensions.Set(scene, container);
                foreach (var root in roots) GameObjectInjector.InjectRecursive(root, container);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }
    }
}
