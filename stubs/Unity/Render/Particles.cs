// Stand-in for UnityEngine.ParticleSystem, its modules and value types, and ParticleSystemRenderer.
// No particles are simulated; module settings are kept on the system (module structs write through, as in Unity).
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Keeps every module setting in one private struct, and each module property hands back a new
    /// wrapper around the system, so a write through any module lands on that shared struct.
    /// Nothing is simulated or drawn: Play and Stop only set a private flag, and Emit does nothing,
    /// whereas Unity runs and renders particles.
    /// </summary>
    [RequireComponent(typeof(ParticleSystemRenderer))]
    public class ParticleSystem : Component
    {
        private struct Settings
        {
            public float duration, frequency, radius, dampen;
            public bool loop, playOnAwake, prewarm, emission, shape, colorOverLifetime, noise, limit, size;
            public int maxParticles;
            public MinMaxCurve startSpeed, startLifetime, startSize, gravityModifier, rateOverTime, strength, scrollSpeed, limitValue, sizeCurve;
            public MinMaxGradient startColor, color;
            public ParticleSystemSimulationSpace simulationSpace;
            public ParticleSystemShapeType shapeType;
            public Vector3 scale;
            public Burst[] bursts;

            public static Settings Default => new Settings
            {
                duration = 5f, frequency = 0.5f, radius = 1f, loop = true, playOnAwake = true, emission = true, shape = true,
                maxParticles = 1000, startSpeed = 5f, startLifetime = 5f, startSize = 1f, rateOverTime = 10f, strength = 1f,
                limitValue = 1f, sizeCurve = 1f, startColor = Color.white, color = Color.white, scale = Vector3.one,
                bursts = new Burst[0],
            };
        }

        // A struct, so Instantiate copies it; the module structs write through to it via the system.
        private Settings _s = Settings.Default;
        private bool _playing;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public NoiseModule noise => new NoiseModule(this);
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => new LimitVelocityOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);

        public void Play() => Play(true);
        /// <summary>
        /// withChildren is ignored and only a private flag is set; Unity starts the simulation and,
        /// when withChildren is true, also starts child systems.
        /// </summary>
        public void Play(bool withChildren) => _playing = true;
        /// <summary>
        /// Both arguments are ignored; Unity stops emitting and, with StopEmittingAndClear, also
        /// removes the particles that are still alive.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) => _playing = false;
        /// <summary>
        /// The body is empty, so no particle is made; Unity's Emit spawns count particles that take
        /// the values given in emitParams.
        /// </summary>
        public void Emit(EmitParams emitParams, int count) { }

        public struct MainModule
        {
            private readonly ParticleSystem _ps;
            internal MainModule(ParticleSystem ps) { _ps = ps; }
            public float duration { get => _ps._s.duration; set => _ps._s.duration = value; }
            public bool loop { get => _ps._s.loop; set => _ps._s.loop = value; }
            public bool playOnAwake { get => _ps._s.playOnAwake; set => _ps._s.playOnAwake = value; }
            public bool prewarm { get => _ps._s.prewarm; set => _ps._s.prewarm = value; }
            public int maxParticles { get => _ps._s.maxParticles; set => _ps._s.maxParticles = value; }
            public MinMaxCurve startSpeed { get => _ps._s.startSpeed; set => _ps._s.startSpeed = value; }
            public MinMaxCurve startLifetime { get => _ps._s.startLifetime; set => _ps._s.startLifetime = value; }
            public MinMaxCurve startSize { get => _ps._s.startSize; set => _ps._s.startSize = value; }
            public MinMaxCurve gravityModifier { get => _ps._s.gravityModifier; set => _ps._s.gravityModifier = value; }
            public MinMaxGradient startColor { get => _ps._s.startColor; set => _ps._s.startColor = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => _ps._s.simulationSpace; set => _ps._s.simulationSpace = value; }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem _ps;
            internal EmissionModule(ParticleSystem ps) { _ps = ps; }
            public bool enabled { get => _ps._s.emission; set => _ps._s.emission = value; }
            public MinMaxCurve rateOverTime { get => _ps._s.rateOverTime; set => _ps._s.rateOverTime = value; }
            public int burstCount => _ps._s.bursts.Length;
            public Burst GetBurst(int index) => _ps._s.bursts[index];
            public void SetBurst(int index, Burst burst)
            {
                var bursts = (Burst[])_ps._s.bursts.Clone();
                bursts[index] = burst;
                _ps._s.bursts = bursts;
            }
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem _ps;
            internal ShapeModule(ParticleSystem ps) { _ps = ps; }
            public bool enabled { get => _ps._s.shape; set => _ps._s.shape = value; }
            public ParticleSystemShapeType shapeType { get => _ps._s.shapeType; set => _ps._s.shapeType = value; }
            public float radius { get => _ps._s.radius; set => _ps._s.radius = value; }
            public Vector3 scale { get => _ps._s.scale; set => _ps._s.scale = value; }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem _ps;
            internal ColorOverLifetimeModule(ParticleSystem ps) { _ps = ps; }
            public bool enabled { get => _ps._s.colorOverLifetime; set => _ps._s.colorOverLifetime = value; }
            public MinMaxGradient color { get => _ps._s.color; set => _ps._s.color = value; }
        }

        public struct NoiseModule
        {
            private readonly ParticleSystem _ps;
            internal NoiseModule(ParticleSystem ps) { _ps = ps; }
            public bool enabled { get => _ps._s.noise; set => _ps._s.noise = value; }
            public MinMaxCurve strength { get => _ps._s.strength; set => _ps._s.strength = value; }
            public float frequency { get => _ps._s.frequency; set => _ps._s.frequency = value; }
            public MinMaxCurve scrollSpeed { get => _ps._s.scrollSpeed; set => _ps._s.scrollSpeed = value; }
        }

        public struct LimitVelocityOverLifetimeModule
        {
            private readonly ParticleSystem _ps;
            internal LimitVelocityOverLifetimeModule(ParticleSystem ps) { _ps = ps; }
            public bool enabled { get => _ps._s.limit; set => _ps._s.limit = value; }
            public MinMaxCurve limit { get => _ps._s.limitValue; set => _ps._s.limitValue = value; }
            public float dampen { get => _ps._s.dampen; set => _ps._s.dampen = value; }
        }

        public struct SizeOverLifetimeModule
        {
            private readonly ParticleSystem _ps;
            internal SizeOverLifetimeModule(ParticleSystem ps) { _ps = ps; }
            public bool enabled { get => _ps._s.size; set => _ps._s.size = value; }
            public MinMaxCurve size { get => _ps._s.sizeCurve; set => _ps._s.sizeCurve = value; }
        }

        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode { get; set; }
            public float constantMin { get; set; }
            public float constantMax { get; set; }
            public float constant { get => constantMax; set => constantMax = value; }
            public AnimationCurve curve { get; set; }

            public MinMaxCurve(float constant) : this() { constantMax = constant; }

            public MinMaxCurve(float min, float max) : this()
            {
                mode = ParticleSystemCurveMode.TwoConstants;
                constantMin = min;
                constantMax = max;
            }

            public MinMaxCurve(float multiplier, AnimationCurve curve) : this()
            {
                mode = ParticleSystemCurveMode.Curve;
                constantMax = multiplier;
                this.curve = curve;
            }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }
            public Gradient gradient { get; set; }

            public MinMaxGradient(Color color) : this() { colorMax = color; }
            public MinMaxGradient(Color min, Color max) : this() { colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient gradient) : this() { this.gradient = gradient; }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public struct Burst
        {
            public MinMaxCurve count { get; set; }
        }

        public struct EmitParams
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float startSize { get; set; }
            public float startLifetime { get; set; }
            public Color32 startColor { get; set; }
            public float rotation { get; set; }
            public Vector3 rotation3D { get; set; }
            public Vector3 angularVelocity3D { get; set; }
        }
    }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public float velocityScale { get; set; }
        public float lengthScale { get; set; } = 2f;
    }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1 }
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1 }
    public enum ParticleSystemShapeType { Box = 5 }
    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoConstants = 3 }
}
