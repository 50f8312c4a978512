// Stand-in for the engine's particle system. No particles are simulated: the system holds its
// settings (its modules write through to it, as the engine's module structs do) and its
// playing/emitting state.
namespace UnityEngine
{
    /// <summary>
    /// Module accessors return fresh structs bound to this system, so settings written through any
    /// copy are seen by every other copy, and only Play and Stop change the playing and emitting
    /// flags.
    /// </summary>
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }

    public sealed class ParticleSystemRenderer : Renderer { }

    // The renderer comes with the system, as in the engine.
    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        internal bool m_Loop = true, m_PlayOnAwake = true, m_Playing, m_Emitting;
        internal ParticleSystemSimulationSpace m_SimulationSpace;
        internal MinMaxCurve m_StartLifetime = 5f, m_StartSpeed = 5f, m_StartSize = 1f, m_StartRotation = 0f, m_RateOverTime = 10f, m_NoiseStrength = 1f, m_Size = 1f;
        internal MinMaxGradient m_StartColor = Color.white, m_Color = Color.white;
        internal int m_MaxParticles = 1000;
        internal ParticleSystemShapeType m_ShapeType = ParticleSystemShapeType.Cone;
        internal float m_ShapeAngle = 25f, m_ShapeRadius = 1f, m_NoiseFrequency = 0.5f;
        internal bool m_NoiseEnabled, m_ColorEnabled, m_SizeEnabled, m_EmissionEnabled = true;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public NoiseModule noise => new NoiseModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);

        public bool isPlaying => m_Playing;
        public bool isEmitting => m_Emitting;

        public void Play() { m_Playing = true; m_Emitting = true; }

        /// <summary>
        /// withChildren is ignored here, while Unity also stops child systems. After StopEmitting,
        /// isPlaying stays true here until a clearing Stop; in Unity it turns false once the
        /// remaining particles have died.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            m_Emitting = false;
            // Stopping emission lets live particles finish; clearing ends playback at once.
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) m_Playing = false;
        }


        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constantMin, constantMax, curveMultiplier;
            public AnimationCurve curve;

            public MinMaxCurve(float constant) : this() { mode = ParticleSystemCurveMode.Constant; constantMin = constantMax = constant; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; this.curve = curve; }
            public float constant { get => constantMax; set => constantMin = constantMax = value; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public Color colorMin, colorMax;
            public Gradient gradient;

            public MinMaxGradient(Color color) : this() { colorMin = colorMax = color; }
            public MinMaxGradient(Color min, Color max) : this() { colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient gradient) : this() { this.gradient = gradient; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public struct MainModule
        {
            private readonly ParticleSystem m_System;
            internal MainModule(ParticleSystem system) { m_System = system; }
            public bool loop { get => m_System.m_Loop; set => m_System.m_Loop = value; }
            public bool playOnAwake { get => m_System.m_PlayOnAwake; set => m_System.m_PlayOnAwake = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => m_System.m_SimulationSpace; set => m_System.m_SimulationSpace = value; }
            public MinMaxCurve startLifetime { get => m_System.m_StartLifetime; set => m_System.m_StartLifetime = value; }
            public MinMaxCurve startSpeed { get => m_System.m_StartSpeed; set => m_System.m_StartSpeed = value; }
            public MinMaxCurve startSize { get => m_System.m_StartSize; set => m_System.m_StartSize = value; }
            public MinMaxCurve startRotation { get => m_System.m_StartRotation; set => m_System.m_StartRotation = value; }
            public MinMaxGradient startColor { get => m_System.m_StartColor; set => m_System.m_StartColor = value; }
            public int maxParticles { get => m_System.m_MaxParticles; set => m_System.m_MaxParticles = value; }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem m_System;
            internal EmissionModule(ParticleSystem system) { m_System = system; }
            public bool enabled { get => m_System.m_EmissionEnabled; set => m_System.m_EmissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => m_System.m_RateOverTime; set => m_System.m_RateOverTime = value; }
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem m_System;
            internal ShapeModule(ParticleSystem system) { m_System = system; }
            public ParticleSystemShapeType shapeType { get => m_System.m_ShapeType; set => m_System.m_ShapeType = value; }
            public float angle { get => m_System.m_ShapeAngle; set => m_System.m_ShapeAngle = value; }
            public float radius { get => m_System.m_ShapeRadius; set => m_System.m_ShapeRadius = value; }
        }

        public struct NoiseModule
        {
            private readonly ParticleSystem m_System;
            internal NoiseModule(ParticleSystem system) { m_System = system; }
            public bool enabled { get => m_System.m_NoiseEnabled; set => m_System.m_NoiseEnabled = value; }
            public MinMaxCurve strength { get => m_System.m_NoiseStrength; set => m_System.m_NoiseStrength = value; }
            public float frequency { get => m_System.m_NoiseFrequency; set => m_System.m_NoiseFrequency = value; }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem m_System;
            internal ColorOverLifetimeModule(ParticleSystem system) { m_System = system; }
            public bool enabled { get => m_System.m_ColorEnabled; set => m_System.m_ColorEnabled = value; }
            public MinMaxGradient color { get => m_System.m_Color; set => m_System.m_Color = value; }
        }

        public struct SizeOverLifetimeModule
        {
            private readonly ParticleSystem m_System;
            internal SizeOverLifetimeModule(ParticleSystem system) { m_System = system; }
            public bool enabled { get => m_System.m_SizeEnabled; set => m_System.m_SizeEnabled = value; }
            public MinMaxCurve size { get => m_System.m_Size; set => m_System.m_Size = value; }
        }
    }
}
