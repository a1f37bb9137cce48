/*
 * Stand-in for the Unity engine's particle system and gradients (UnityEngine): the modules keep
 * what is set on them, and a playing system emits at its rate and ages its particles each frame,
 * so particleCount rises and drains as in the engine. Nothing is drawn.
 */
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemShapeType { Sphere = 0, Cone = 4, Box = 5, Circle = 10 }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }
    public enum GradientMode { Blend, Fixed }

    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha, time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public class Gradient
    {
        private GradientColorKey[] m_colorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        private GradientAlphaKey[] m_alphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };
        public GradientMode mode;
        public GradientColorKey[] colorKeys { get => (GradientColorKey[])m_colorKeys.Clone(); set => m_colorKeys = (GradientColorKey[])value.Clone(); }
        public GradientAlphaKey[] alphaKeys { get => (GradientAlphaKey[])m_alphaKeys.Clone(); set => m_alphaKeys = (GradientAlphaKey[])value.Clone(); }

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }
    }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode;
    }

    public class ParticleSystem : Component
    {
        internal bool m_playing, m_playOnAwake = true, m_loop = true, m_emissionEnabled = true;
        internal MinMaxCurve m_startLifetime = 5f, m_startSpeed = 5f, m_startSize = 1f, m_rate = 10f;
        internal MinMaxGradient m_startColor = Color.white;
        internal int m_maxParticles = 1000;
        internal ParticleSystemSimulationSpace m_space;
        internal ParticleSystemScalingMode m_scaling = ParticleSystemScalingMode.Local;
        internal ParticleSystemShapeType m_shapeType = ParticleSystemShapeType.Cone;
        internal float m_shapeRadius = 1f, m_noiseStrength = 1f, m_noiseFrequency = 0.5f;
        internal Vector3 m_shapeRotation;
        internal bool m_velocityEnabled, m_noiseEnabled, m_colorOverLifetimeEnabled, m_colorBySpeedEnabled, m_trailsEnabled;
        internal MinMaxCurve m_vx = 0f, m_vy = 0f, m_vz = 0f;
        internal ParticleSystemSimulationSpace m_velocitySpace;
        internal MinMaxGradient m_colorOverLifetime = Color.white, m_colorBySpeed = Color.white, m_trailLifetime = Color.white, m_trailColor = Color.white;
        private readonly List<float> m_ages = new List<float>();
        private float m_emitDebt;
        [System.NonSerialized] private bool m_awoken;

        public int particleCount => m_ages.Count;
        public bool isPlaying => m_playing;
        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);
        public NoiseModule noise => new NoiseModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public ColorBySpeedModule colorBySpeed => new ColorBySpeedModule(this);
        public TrailModule trails => new TrailModule(this);

        public void Play() => m_playing = true;

        /// The first time its object is active: playOnAwake starts the system.
        internal void Wake()
        {
            if (m_awoken) return;
            m_awoken = true;
            if (m_playOnAwake) Play();
        }

        /// <summary>
        /// withChildren is ignored here, while Unity also stops the child particle systems when it
        /// is true.
        /// </summary>
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            m_playing = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) Clear();
        }

        public void Clear() => m_ages.Clear();

        /// <summary>
        /// Every particle shares one lifetime, and emission uses a single rate; each is the mean of
        /// its curve's two constants. Unity instead picks each particle's lifetime between the two
        /// constants. loop is never read, so a non-looping system keeps emitting for as long as it
        /// plays, unlike Unity, which stops it after its duration.
        /// </summary>
        internal void Simulate(float dt)
        {
            float life = m_startLifetime.Mean;
            for (int i = 0; i < m_ages.Count; i++) m_ages[i] += dt;
            m_ages.RemoveAll(age => age >= life);
            if (!m_playing || !m_emissionEnabled) return;
            m_emitDebt += m_rate.Mean * dt;
            while (m_emitDebt >= 1f)
            {
                m_emitDebt -= 1f;
                if (m_ages.Count < m_maxParticles) m_ages.Add(0f);
            }
        }

        public struct MinMaxCurve
        {
            public float constantMin, constantMax;
            public MinMaxCurve(float constant) { constantMin = constantMax = constant; }
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; }
            public float constant => constantMax;
            internal float Mean => (constantMin + constantMax) * 0.5f;
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color color, colorMin, colorMax;
            public Gradient gradient, gradientMin, gradientMax;
            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; this.color = colorMax = color; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; this.gradient = gradientMax = gradient; }
            public MinMaxGradient(Gradient min, Gradient max) : this() { mode = ParticleSystemGradientMode.TwoGradients; gradientMin = min; gradientMax = max; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public struct MainModule
        {
            private readonly ParticleSystem s;
            internal MainModule(ParticleSystem system) { s = system; }
            public bool loop { get => s.m_loop; set => s.m_loop = value; }
            public bool playOnAwake { get => s.m_playOnAwake; set => s.m_playOnAwake = value; }
            public MinMaxCurve startLifetime { get => s.m_startLifetime; set => s.m_startLifetime = value; }
            public MinMaxCurve startSpeed { get => s.m_startSpeed; set => s.m_startSpeed = value; }
            public MinMaxCurve startSize { get => s.m_startSize; set => s.m_startSize = value; }
            public MinMaxGradient startColor { get => s.m_startColor; set => s.m_startColor = value; }
            public int maxParticles { get => s.m_maxParticles; set => s.m_maxParticles = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s.m_space; set => s.m_space = value; }
            public ParticleSystemScalingMode scalingMode { get => s.m_scaling; set => s.m_scaling = value; }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem s;
            internal EmissionModule(ParticleSystem system) { s = system; }
            public bool enabled { get => s.m_emissionEnabled; set => s.m_emissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => s.m_rate; set => s.m_rate = value; }
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem s;
            internal ShapeModule(ParticleSystem system) { s = system; }
            public ParticleSystemShapeType shapeType { get => s.m_shapeType; set => s.m_shapeType = value; }
            public float radius { get => s.m_shapeRadius; set => s.m_shapeRadius = value; }
            public Vector3 rotation { get => s.m_shapeRotation; set => s.m_shapeRotation = value; }
        }

        public struct VelocityOverLifetimeModule
        {
            private readonly ParticleSystem s;
            internal VelocityOverLifetimeModule(ParticleSystem system) { s = system; }
            public bool enabled { get => s.m_velocityEnabled; set => s.m_velocityEnabled = value; }
            public ParticleSystemSimulationSpace space { get => s.m_velocitySpace; set => s.m_velocitySpace = value; }
            public MinMaxCurve x { get => s.m_vx; set => s.m_vx = value; }
            public MinMaxCurve y { get => s.m_vy; set => s.m_vy = value; }
            public MinMaxCurve z { get => s.m_vz; set => s.m_vz = value; }
        }

        public struct NoiseModule
        {
            private readonly ParticleSystem s;
            internal NoiseModule(ParticleSystem system) { s = system; }
            public bool enabled { get => s.m_noiseEnabled; set => s.m_noiseEnabled = value; }
            /// <summary>
            /// Only the constant (the maximum) is kept, so a two-constant strength reads back as a
            /// single value. Unity keeps the whole curve.
            /// </summary>
            public MinMaxCurve strength { get => s.m_noiseStrength; set => s.m_noiseStrength = value.constant; }
            public float frequency { get => s.m_noiseFrequency; set => s.m_noiseFrequency = value; }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem s;
            internal ColorOverLifetimeModule(ParticleSystem system) { s = system; }
            public bool enabled { get => s.m_colorOverLifetimeEnabled; set => s.m_colorOverLifetimeEnabled = value; }
            public MinMaxGradient color { get => s.m_colorOverLifetime; set => s.m_colorOverLifetime = value; }
        }

        public struct ColorBySpeedModule
        {
            private readonly ParticleSystem s;
            internal ColorBySpeedModule(ParticleSystem system) { s = system; }
            public bool enabled { get => s.m_colorBySpeedEnabled; set => s.m_colorBySpeedEnabled = value; }
            public MinMaxGradient color { get => s.m_colorBySpeed; set => s.m_colorBySpeed = value; }
        }

        public struct TrailModule
        {
            private readonly ParticleSystem s;
            internal TrailModule(ParticleSystem system) { s = system; }
            public bool enabled { get => s.m_trailsEnabled; set => s.m_trailsEnabled = value; }
            public MinMaxGradient colorOverLifetime { get => s.m_trailLifetime; set => s.m_trailLifetime = value; }
            public MinMaxGradient colorOverTrail { get => s.m_trailColor; set => s.m_trailColor = value; }
        }
    }
}
