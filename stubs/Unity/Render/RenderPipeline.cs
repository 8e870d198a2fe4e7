// Stand-in for UnityEngine.Rendering (volumes, graphics settings, enums) and UnityEngine.Rendering.Universal
// (URP camera data, pipeline asset, post-processing overrides). Values are stored only.
using System.Collections.Generic;
using UnityEngine.Rendering.Universal;

namespace UnityEngine.Rendering
{
    public class Volume : MonoBehaviour
    {
        private VolumeProfile _profile;

        public bool isGlobal { get; set; } = true;
        public float priority { get; set; }
        public float weight { get; set; } = 1f;
        public VolumeProfile sharedProfile { get; set; }

        // Like Unity: the first read gives the volume its own copy of the shared profile.
        public VolumeProfile profile
        {
            get
            {
                if (!_profile) _profile = sharedProfile ? Instantiate(sharedProfile) : ScriptableObject.CreateInstance<VolumeProfile>();
                return _profile;
            }
            set => _profile = value;
        }
    }

    public class VolumeProfile : ScriptableObject
    {
        private List<ScriptableObject> _components = new();

        /// <summary>
        /// overrides is ignored, and a second component of the same type is simply added again;
        /// Unity throws when the type is already present and, when overrides is true, marks every
        /// parameter as overridden.
        /// </summary>
        public T Add<T>(bool overrides = false) where T : ScriptableObject
        {
            T component = CreateInstance<T>();
            _components.Add(component);
            return component;
        }

        public bool TryGet<T>(out T component) where T : ScriptableObject
        {
            foreach (ScriptableObject c in _components)
            {
                if (c is T found)
                {
                    component = found;
                    return true;
                }
            }
            component = null;
            return false;
        }

        protected internal override Object CloneAsset()
        {
            var clone = (VolumeProfile)base.CloneAsset();
            clone._components = new List<ScriptableObject>();
            foreach (ScriptableObject c in _components) clone._components.Add(Instantiate(c));
            return clone;
        }
    }

    public abstract class VolumeParameter
    {
        public bool overrideState { get; set; }
    }

    public class VolumeParameter<T> : VolumeParameter
    {
        public VolumeParameter(T value = default) { this.value = value; }

        public T value { get; set; }

        public void Override(T x)
        {
            overrideState = true;
            value = x;
        }
    }

    public static class GraphicsSettings
    {
        private static ScriptableObject s_pipeline;

        /// <summary>
        /// The first read creates a URP asset, so this never gives null here; Unity gives null when
        /// no pipeline asset is assigned.
        /// </summary>
        public static ScriptableObject currentRenderPipeline => s_pipeline ? s_pipeline : s_pipeline = ScriptableObject.CreateInstance<UniversalRenderPipelineAsset>();
    }

    public struct SphericalHarmonicsL2
    {
    }

    public enum ShadowCastingMode { Off = 0, On = 1 }
    public enum AmbientMode { Skybox = 0, Trilight = 1 }
    public enum BlendMode { One = 1, OneMinusSrcAlpha = 10 }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1 }
    public enum ReflectionProbeUsage { Off = 0, BlendProbes = 1 }
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
}

namespace UnityEngine.Rendering.Universal
{
    public class UniversalAdditionalCameraData : MonoBehaviour
    {
        public CameraOverrideOption requiresDepthOption { get; set; } = CameraOverrideOption.UsePipelineSettings;
        public bool renderPostProcessing { get; set; }
        public CameraRenderType renderType { get; set; } = CameraRenderType.Base;
    }

    public class UniversalRenderPipelineAsset : ScriptableObject
    {
        public float renderScale { get; set; } = 1f;
    }

    public class Vignette : ScriptableObject
    {
        public VolumeParameter<float> intensity = new();
        public VolumeParameter<Color> color = new(Color.black);
    }

    public class Bloom : ScriptableObject
    {
        public VolumeParameter<float> intensity = new();
    }

    public class ChromaticAberration : ScriptableObject
    {
        public VolumeParameter<float> intensity = new();
    }

    public class ColorAdjustments : ScriptableObject
    {
        public VolumeParameter<float> postExposure = new();
        public VolumeParameter<Color> colorFilter = new(Color.white);
    }

    public class LensDistortion : ScriptableObject
    {
        public VolumeParameter<float> intensity = new();
    }

    public enum CameraOverrideOption { Off = 0, On = 1, UsePipelineSettings = 2 }
    public enum CameraRenderType { Base = 0, Overlay = 1 }
}
