/*
 * Turns each step of the demon into a ground impact: it subscribes to the demon's Stepped event
 * and, for every step, throws a ring of dust flakes outward across the floor below the foot and
 * plays a step sound, both scaled by the step's weight. The particle system is built in code on
 * Awake with its own emission switched off, so flakes appear only through the Emit calls in
 * OnStep. The audio manager arrives through Init; until then the dust still appears but the sound
 * is skipped.
 */
using Elbevo.Services.Interfaces;
using UnityEngine;

namespace Elbevo.Game
{
    /// <summary>
    /// Kolosseum: jeder Tritt des Daemons ist ein Aufprall. Ein Ringstoss aus Staub am Boden
    /// (radial vom Tritt fort treibende Flocken) und der dumpfe Aufprall. Kraft = Gewicht
    /// des Beins im Schritt.
    /// </summary>
    public class ColossusFootfall : MonoBehaviour, IMapAudioUser
    {
        [SerializeField] private ColossusDemon demon;

        [Tooltip("Hoehe des Bodens unter dem Koloss (Welt-Y).")]
        [SerializeField] private float groundHeight = -12.0f;

        [SerializeField] private Material dustMaterial;
        [SerializeField] private int puffs = 26;
        [SerializeField] private Color dustColor = new(0.5f, 0.42f, 0.3f, 0.55f);
        [SerializeField] private AudioClip stepSound;
        [Range(0f, 1f)]
        [SerializeField] private float stepVolume = 0.5f;
        
        private ParticleSystem _dust;
        private IAudioManager _audio;
        
        public void Init(IAudioManager audioManager)
        {
            _audio = audioManager;
        }

        private void Awake()
        {
            _dust = CreateSystem();
        }

        /// <summary>
        /// The event subscription follows the enabled state, so a disabled component emits no dust
        /// or sound.
        /// </summary>
        private void OnEnable()
        {
            if (demon)
                demon.Stepped += OnStep;
        }

        private void OnDisable()
        {
            if (demon)
                demon.Stepped -= OnStep;
        }

        private void OnStep(Vector3 foot, float weight)
        {
            // Only the foot's x and z are used; the height is pinned just above groundHeight, so
            // the puffs sit on the floor however high the foot is, and the sound plays at the same
            // point.
            var point = new Vector3(foot.x, groundHeight + 0.3f, foot.z);
            if (_dust)
            {
                var emit = new ParticleSystem.EmitParams();
                // Lerp clamps weight to 0..1, so even a weightless step gives 40% of puffs; with
                // 26 puffs, weight 0.5 gives round(26 × 0.7) = 18 flakes.
                var burst = Mathf.RoundToInt(puffs * Mathf.Lerp(0.4f, 1f, weight));
                for (var i = 0; i < burst; i++)
                {
                    var angle = Random.Range(0f, Mathf.PI * 2f);
                    var direction = new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle));
                    // The same direction sets the start offset and the velocity, so each flake
                    // starts on a ring 1.5 to 3.5 m out and moves further out along that ray.
                    emit.position = point + direction * Random.Range(1.5f, 3.5f);
                    // Outward speed scales with weight but the upward part does not, so light
                    // steps still lift the dust slightly.
                    emit.velocity = direction * Random.Range(3f, 7f) * weight + Vector3.up * Random.Range(0.3f, 1.6f);
                    emit.startLifetime = Random.Range(1.6f, 2.8f);
                    emit.startSize = Random.Range(2.5f, 5.0f);
                    emit.startColor = dustColor;
                    _dust.Emit(emit, 1);
                }
            }

            // Steps of weight 0.3 or less are silent; otherwise volume is stepVolume × weight,
            // e.g. 0.5 × 0.8 = 0.4.
            if (_audio != null && stepSound && weight > 0.3f)
                _audio.PlaySFX(stepSound, point, stepVolume * weight);
        }

        /// <summary>
        /// Returns null without a dust material; OnStep then skips the flakes but still plays the
        /// sound.
        /// </summary>
        private ParticleSystem CreateSystem()
        {
            if (!dustMaterial)
                return null;
            
            var host = new GameObject("Trittstaub");
            host.transform.SetParent(transform, false);
            var system = host.AddComponent<ParticleSystem>();
            // The new system is stopped and cleared first, configured while idle, and started once
            // by Play at the end.
            system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = system.main;
            main.loop = true;
            main.playOnAwake = true;
            main.startSpeed = 0f;
            main.gravityModifier = -0.03f; // Staub steigt leicht.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // Emit adds nothing beyond 400 live flakes; at 26 per step and up to 2.8 s lifetime,
            // several quick heavy steps can reach that cap.
            main.maxParticles = 400;
            var emission = system.emission;
            emission.enabled = false; // nur per Emit-Aufruf.
            var shape = system.shape;
            shape.enabled = false;
            var limit = system.limitVelocityOverLifetime;
            limit.enabled = true;
            limit.limit = 0.6f;
            limit.dampen = 0.06f; // nach dem Aufplatzen bleibt die Staubwolke stehen.
            var sizeOverLifetime = system.sizeOverLifetime;
            sizeOverLifetime.enabled = true;
            // Each flake grows from half to 1.6 times its start size over its lifetime, so the
            // ring spreads as it fades.
            sizeOverLifetime.size = new ParticleSystem.MinMaxCurve(1f,
                                                                   new AnimationCurve(new Keyframe(0f, 0.5f),
                                                                       new Keyframe(1f, 1.6f)));
            var color = system.colorOverLifetime;
            color.enabled = true;
            var gradient = new Gradient();
            // Color keys are white so the tint comes from dustColor; alpha rises to full within
            // the first 12% of the lifetime, is 0.6 at half and reaches zero at the end.
            gradient.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                             new[]
                             {
                                 new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.12f),
                                 new GradientAlphaKey(0.6f, 0.5f), new GradientAlphaKey(0f, 1f)
                             });
            color.color = gradient;
            var renderer = host.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = dustMaterial;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            system.Play();
            return system;
        }
    }
}
