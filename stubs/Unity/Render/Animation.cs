// Stand-in for UnityEngine.Animator (a parameter store; nothing is animated), Avatar, AvatarBuilder,
// RuntimeAnimatorController, and UnityEngine.Animations.Rigging (rig weights only).
using System.Collections.Generic;

namespace UnityEngine
{
    public class Animator : Behaviour
    {
        private Dictionary<int, float> _floats = new();
        private Dictionary<int, bool> _bools = new();

        public Avatar avatar { get; set; }
        public bool applyRootMotion { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public float speed { get; set; } = 1f;

        public static int StringToHash(string name) => Shader.PropertyToID("Animator:" + name);

        public void SetFloat(int id, float value) => _floats[id] = value;
        /// <summary>
        /// Damping is ignored and the value is set at once; Unity moves the parameter towards the
        /// value over dampTime.
        /// </summary>
        public void SetFloat(int id, float value, float dampTime, float deltaTime) => _floats[id] = value;
        public float GetFloat(int id) => _floats.TryGetValue(id, out float value) ? value : 0f;
        public void SetBool(int id, bool value) => _bools[id] = value;
        /// <summary>
        /// Triggers and both Play overloads do nothing here; in Unity they fire transitions or
        /// switch the playing state.
        /// </summary>
        public void SetTrigger(int id) { }
        public void Play(string stateName, int layer, float normalizedTime) { }
        public void Play(int stateNameHash, int layer, float normalizedTime) { }
    }

    public class Avatar : Object
    {
    }

    public static class AvatarBuilder
    {
        public static Avatar BuildGenericAvatar(GameObject go, string rootMotionTransformName) => new Avatar { name = go.name };
    }

    public class RuntimeAnimatorController : Object
    {
    }

    public enum AnimatorCullingMode { AlwaysAnimate = 0 }
}

namespace UnityEngine.Animations.Rigging
{
    public class Rig : MonoBehaviour
    {
        public float weight { get; set; } = 1f;
    }

    public class RigLayer
    {
        public RigLayer(Rig rig, bool active = true)
        {
            this.rig = rig;
            this.active = active;
        }

        public Rig rig { get; }
        public bool active { get; set; }
    }

    public class RigBuilder : MonoBehaviour
    {
        public List<RigLayer> layers { get; set; } = new();
        /// <summary>
        /// Always returns true and builds nothing; Unity's RigBuilder.Build constructs the rig's
        /// playable graph.
        /// </summary>
        public bool Build() => true;
    }

    public class MultiAimConstraint : MonoBehaviour
    {
        [SerializeField] private MultiAimConstraintData _data;
        public float weight { get; set; } = 1f;
        public ref MultiAimConstraintData data => ref _data;
    }

    [System.Serializable]
    public struct MultiAimConstraintData
    {
        public enum Axis { X = 0, X_NEG = 1, Y = 2, Y_NEG = 3, Z = 4, Z_NEG = 5 }

        public Transform constrainedObject;
        public Axis aimAxis;
        public Axis upAxis;
        public WeightedTransformArray sourceObjects;
        public Vector2 limits;
    }

    [System.Serializable]
    public struct WeightedTransform
    {
        public Transform transform;
        public float weight;

        public WeightedTransform(Transform transform, float weight)
        {
            this.transform = transform;
            this.weight = weight;
        }
    }

    [System.Serializable]
    public class WeightedTransformArray : List<WeightedTransform> { }
}
