// Stand-in for Unity.Cinemachine (3.x). No camera solving: the brain puts its own transform at the pose of the
// live CinemachineCamera (the most recently enabled active one), by hand via ManualUpdate or each LateUpdate.
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Cinemachine
{
    public abstract class CinemachineVirtualCameraBase : MonoBehaviour
    {
        private static readonly List<CinemachineVirtualCameraBase> s_active = new();

        public bool PreviousStateIsValid { get; set; }
        public int BlendHint { get; set; }
        public Transform LookAt { get; set; }

        // The live camera: the most recently enabled one that is still active.
        internal static CinemachineVirtualCameraBase Live
        {
            get
            {
                // Only recency decides here; Cinemachine first ranks active cameras by priority.
                for (int i = s_active.Count - 1; i >= 0; i--)
                {
                    if (s_active[i] && s_active[i].isActiveAndEnabled) return s_active[i];
                }
                return null;
            }
        }

        protected virtual void OnEnable()
        {
            s_active.Remove(this);
            s_active.Add(this);
        }

        protected virtual void OnDisable() => s_active.Remove(this);
    }

    public class CinemachineCamera : CinemachineVirtualCameraBase
    {
    }

    public abstract class CinemachineComponentBase : MonoBehaviour
    {
    }

    public class CinemachineSplineDolly : CinemachineComponentBase
    {
        public float CameraPosition;
        public SplineAutoDolly AutomaticDolly;
    }

    public struct SplineAutoDolly
    {
        public bool Enabled;
    }

    public static class CinemachineCore
    {
        public enum Stage { Body = 0, Aim = 1, Noise = 2, Finalize = 3 }
    }

    public class CinemachineBrain : MonoBehaviour
    {
        public enum UpdateMethods { FixedUpdate = 0, LateUpdate = 1, SmartUpdate = 2, ManualUpdate = 3 }

        public UpdateMethods UpdateMethod = UpdateMethods.SmartUpdate;
        public bool IgnoreTimeScale;

        public void ManualUpdate()
        {
            CinemachineVirtualCameraBase live = CinemachineVirtualCameraBase.Live;
            if (live) transform.SetPositionAndRotation(live.transform.position, live.transform.rotation);
        }

        private void LateUpdate()
        {
            // The FixedUpdate and SmartUpdate modes also run here in LateUpdate; Cinemachine
            // updates in FixedUpdate for the FixedUpdate mode.
            if (UpdateMethod != UpdateMethods.ManualUpdate) ManualUpdate();
        }
    }

    public class CinemachineImpulseListener : MonoBehaviour
    {
        public enum SignalCombinationModes { Additive = 0, UseLargest = 1 }

        public struct ImpulseReaction
        {
            public float AmplitudeGain;
            public float FrequencyGain;
            public float Duration;
        }

        public CinemachineCore.Stage ApplyAfter;
        public int ChannelMask;
        public float Gain;
        public bool UseCameraSpace;
        public SignalCombinationModes SignalCombinationMode;
        public ImpulseReaction ReactionSettings;
    }

    public class CinemachineImpulseDefinition
    {
        public float ImpulseDuration = 0.2f;
    }

    public class CinemachineImpulseSource : MonoBehaviour
    {
        public CinemachineImpulseDefinition ImpulseDefinition = new CinemachineImpulseDefinition();

        /// <summary>
        /// Does nothing here; Cinemachine emits an impulse signal that listening cameras turn into
        /// shake.
        /// </summary>
        public void GenerateImpulseWithForce(float force) { }
    }
}
