// Stand-in for Reflex (Reflex.Injectors, Reflex.Extensions): field injection into the MonoBehaviours of a
// hierarchy, and the container of a loaded scene.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Reflex.Attributes;
using Reflex.Core;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Reflex.Injectors
{
    public static class GameObjectInjector
    {
        /// <summary>Fills the [Inject] fields (also private ones of base classes) of every MonoBehaviour
        /// on the object and its children, inactive ones included.</summary>
        public static void InjectRecursive(GameObject gameObject, Container container)
        {
            foreach (var behaviour in gameObject.GetComponentsInChildren<MonoBehaviour>(true))
                for (var type = behaviour.GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
                    foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (field.IsDefined(typeof(InjectAttribute), false))
                            field.SetValue(behaviour, container.Resolve(field.FieldType));
        }
    }
}

namespace Reflex.Extensions
{
    public static class SceneExtensions
    {
        private static readonly Dictionary<Scene, Container> s_containers = new Dictionary<Scene, Container>();

        /// <summary>The container built for this scene when it was loaded, or null.</summary>
        public static Container GetSceneContainer(this Scene scene) =>
            s_containers.TryGetValue(scene, out var container) ? container : null;

        internal static void Set(Scene scene, Container container)
        {
            foreach (var gone in s_containers.Keys.Where(s => !s.IsValid()).ToList()) s_containers.Remove(gone);
            s_containers[scene] = container;
        }
    }
}
