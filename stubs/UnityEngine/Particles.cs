// Stand-in for the engine's particle systems (UnityEngine.ParticleSystem, its modules and structs), written from
// the mod's calls; not the engine's code. A system keeps its settings and its particles; nothing moves them.
// As in the engine, a module is a small struct that reads and writes its system's settings.
using System;

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace
    {
        Local = 0,
        World = 1,
        Custom = 2
    }

    public enum ParticleSystemScalingMode
    {
        Hierarchy = 0,
        Local = 1
    }

    public enum ParticleSystemCurveMode
    {
        Constant = 0,
        Curve = 1,
        TwoConstants = 3
    }

    public enum ParticleSystemStopAction
    {
        None = 0
    }

    public enum ParticleSystemStopBehavior
    {
        StopEmittingAndClear = 0
    }

    public sealed class ParticleSystem : Component
    {
        [Serializable]
        public struct MinMaxCurve
        {
            private ParticleSystemCurveMode m_Mode;
            private float m_CurveMultiplier;
            private float m_ConstantMin;
            private float m_ConstantMax;

            public MinMaxCurve(float constant)
            {
                m_Mode = ParticleSystemCurveMode.Constant;
                m_CurveMultiplier = 0f;
                m_ConstantMin = 0f;
                m_ConstantMax = constant;
            }

            public ParticleSystemCurveMode mode { get => m_Mode; set => m_Mode = value; }
            public float curveMultiplier { get => m_CurveMultiplier; set => m_CurveMultiplier = value; }
            public float constantMax { get => m_ConstantMax; set => m_ConstantMax = value; }
            public float constantMin { get => m_ConstantMin; set => m_ConstantMin = value; }

            /// <summary>The single constant (the same value as constantMax).</summary>
            public float constant { get => m_ConstantMax; set => m_ConstantMax = value; }

            /// <summary>The value at a normalized time; lerpFactor picks between the min and max.</summary>
            public float Evaluate(float time, float lerpFactor)
            {
                switch (m_Mode)
                {
                    case ParticleSystemCurveMode.Constant:
                        return m_ConstantMax;
                    case ParticleSystemCurveMode.TwoConstants:
                        return Mathf.Lerp(m_ConstantMin, m_ConstantMax, lerpFactor);
                    // Unity evaluates the kept curve, scaled by curveMultiplier. This stub keeps
                    // no curve, so Curve mode gives 0, as does any mode other than the two
                    // constant ones.
                    default:
                        return 0f; // no curve is kept here
                }
            }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct Particle
        {
            private Vector3 m_StartSize;

            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float remainingLifetime { get; set; }
            public float startLifetime { get; set; }
            public Color32 startColor { get; set; }
            public float rotation { get; set; }

            /// <summary>The size on X; setting it sets all three axes.</summary>
            public float startSize
            {
                get => m_StartSize.x;
                set => m_StartSize = new Vector3(value, value, value);
            }

            public Vector3 startSize3D
            {
                get => m_StartSize;
                set => m_StartSize = value;
            }
        }

        public struct MainModule
        {
            private readonly ParticleSystem m_System;

            internal MainModule(ParticleSystem system)
            {
                m_System = system;
            }

            public float duration { get => m_System.m_Duration; set => m_System.m_Duration = value; }
            public bool loop { get => m_System.m_Loop; set => m_System.m_Loop = value; }
            public bool playOnAwake { get => m_System.m_PlayOnAwake; set => m_System.m_PlayOnAwake = value; }
            public MinMaxCurve startSpeed { get => m_System.m_StartSpeed; set => m_System.m_StartSpeed = value; }
            public bool startSize3D { get => m_System.m_StartSize3D; set => m_System.m_StartSize3D = value; }

            public MinMaxCurve startSizeX { get => m_System.m_StartSizeX; set => m_System.m_StartSizeX = value; }
            public MinMaxCurve startSizeY { get => m_System.m_StartSizeY; set => m_System.m_StartSizeY = value; }
            public MinMaxCurve startSizeZ { get => m_System.m_StartSizeZ; set => m_System.m_StartSizeZ = value; }
            public MinMaxCurve gravityModifier { get => m_System.m_GravityModifier; set => m_System.m_GravityModifier = value; }
            public float simulationSpeed { get => m_System.m_SimulationSpeed; set => m_System.m_SimulationSpeed = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => m_System.m_SimulationSpace; set => m_System.m_SimulationSpace = value; }
            public Transform customSimulationSpace { get => m_System.m_CustomSimulationSpace; set => m_System.m_CustomSimulationSpace = value; }
            public ParticleSystemScalingMode scalingMode { get => m_System.m_ScalingMode; set => m_System.m_ScalingMode = value; }
            public ParticleSystemStopAction stopAction { get => m_System.m_StopAction; set => m_System.m_StopAction = value; }
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem m_System;

            internal ShapeModule(ParticleSystem system)
            {
                m_System = system;
            }

            public bool enabled { get => m_System.m_ShapeEnabled; set => m_System.m_ShapeEnabled = value; }
            public float radius { get => m_System.m_ShapeRadius; set => m_System.m_ShapeRadius = value; }
            public Vector3 position { get => m_System.m_ShapePosition; set => m_System.m_ShapePosition = value; }
            public Vector3 rotation { get => m_System.m_ShapeRotation; set => m_System.m_ShapeRotation = value; }
            public Vector3 scale { get => m_System.m_ShapeScale; set => m_System.m_ShapeScale = value; }
            public SkinnedMeshRenderer skinnedMeshRenderer { get => m_System.m_ShapeSkinnedMeshRenderer; set => m_System.m_ShapeSkinnedMeshRenderer = value; }
        }

        public struct VelocityOverLifetimeModule
        {
            private readonly ParticleSystem m_System;

            internal VelocityOverLifetimeModule(ParticleSystem system)
            {
                m_System = system;
            }

            public bool enabled { get => m_System.m_VelocityEnabled; set => m_System.m_VelocityEnabled = value; }
            public MinMaxCurve x { get => m_System.m_VelocityX; set => m_System.m_VelocityX = value; }
            public MinMaxCurve y { get => m_System.m_VelocityY; set => m_System.m_VelocityY = value; }
            public MinMaxCurve z { get => m_System.m_VelocityZ; set => m_System.m_VelocityZ = value; }
            public MinMaxCurve radial { get => m_System.m_VelocityRadial; set => m_System.m_VelocityRadial = value; }
            public MinMaxCurve orbitalOffsetX { get => m_System.m_OrbitalOffsetX; set => m_System.m_OrbitalOffsetX = value; }
            public MinMaxCurve orbitalOffsetY { get => m_System.m_OrbitalOffsetY; set => m_System.m_OrbitalOffsetY = value; }
            public MinMaxCurve orbitalOffsetZ { get => m_System.m_OrbitalOffsetZ; set => m_System.m_OrbitalOffsetZ = value; }
        }

        public struct ForceOverLifetimeModule
        {
            private readonly ParticleSystem m_System;

            internal ForceOverLifetimeModule(ParticleSystem system)
            {
                m_System = system;
            }

            public bool enabled { get => m_System.m_ForceEnabled; set => m_System.m_ForceEnabled = value; }
            public MinMaxCurve x { get => m_System.m_ForceX; set => m_System.m_ForceX = value; }
            public MinMaxCurve y { get => m_System.m_ForceY; set => m_System.m_ForceY = value; }
            public MinMaxCurve z { get => m_System.m_ForceZ; set => m_System.m_ForceZ = value; }
        }

        public struct LimitVelocityOverLifetimeModule
        {
            private readonly ParticleSystem m_System;

            internal LimitVelocityOverLifetimeModule(ParticleSystem system)
            {
                m_System = system;
            }

            public bool enabled { get => m_System.m_LimitEnabled; set => m_System.m_LimitEnabled = value; }
            public bool separateAxes { get => m_System.m_LimitSeparateAxes; set => m_System.m_LimitSeparateAxes = value; }

            /// <summary>The single limit (the same curve as limitX).</summary>
            public MinMaxCurve limit { get => m_System.m_LimitX; set => m_System.m_LimitX = value; }

            public MinMaxCurve limitX { get => m_System.m_LimitX; set => m_System.m_LimitX = value; }
            public MinMaxCurve limitY { get => m_System.m_LimitY; set => m_System.m_LimitY = value; }
            public MinMaxCurve limitZ { get => m_System.m_LimitZ; set => m_System.m_LimitZ = value; }
        }

        public struct NoiseModule
        {
            private readonly ParticleSystem m_System;

            internal NoiseModule(ParticleSystem system)
            {
                m_System = system;
            }

            public bool enabled { get => m_System.m_NoiseEnabled; set => m_System.m_NoiseEnabled = value; }
            public bool separateAxes { get => m_System.m_NoiseSeparateAxes; set => m_System.m_NoiseSeparateAxes = value; }

            public MinMaxCurve strengthX { get => m_System.m_NoiseStrengthX; set => m_System.m_NoiseStrengthX = value; }
            public MinMaxCurve strengthY { get => m_System.m_NoiseStrengthY; set => m_System.m_NoiseStrengthY = value; }
            public MinMaxCurve strengthZ { get => m_System.m_NoiseStrengthZ; set => m_System.m_NoiseStrengthZ = value; }
        }

        public struct TrailModule
        {
            private readonly ParticleSystem m_System;

            internal TrailModule(ParticleSystem system)
            {
                m_System = system;
            }

            public bool enabled { get => m_System.m_TrailsEnabled; set => m_System.m_TrailsEnabled = value; }
            public bool sizeAffectsWidth { get => m_System.m_TrailsSizeAffectsWidth; set => m_System.m_TrailsSizeAffectsWidth = value; }
            public MinMaxCurve widthOverTrail { get => m_System.m_TrailsWidth; set => m_System.m_TrailsWidth = value; }
            public MinMaxCurve lifetime { get => m_System.m_TrailsLifetime; set => m_System.m_TrailsLifetime = value; }
        }

        public struct CollisionModule
        {
            private readonly ParticleSystem m_System;

            internal CollisionModule(ParticleSystem system)
            {
                m_System = system;
            }

            public bool enabled { get => m_System.m_CollisionEnabled; set => m_System.m_CollisionEnabled = value; }
        }

        public struct TriggerModule
        {
            private readonly ParticleSystem m_System;

            internal TriggerModule(ParticleSystem system)
            {
                m_System = system;
            }

            public bool enabled { get => m_System.m_TriggerEnabled; set => m_System.m_TriggerEnabled = value; }
        }

        // Settings are plain fields of the system, so copying the component copies them.
        private float m_Duration = 5f;
        private bool m_Loop = true;
        private bool m_PlayOnAwake = true;
        private MinMaxCurve m_StartLifetime = 5f;
        private MinMaxCurve m_StartSpeed = 5f;
        private bool m_StartSize3D;
        private MinMaxCurve m_StartSizeX = 1f;
        private MinMaxCurve m_StartSizeY = 1f;
        private MinMaxCurve m_StartSizeZ = 1f;
        private MinMaxCurve m_GravityModifier = 0f;
        private float m_SimulationSpeed = 1f;
        private ParticleSystemSimulationSpace m_SimulationSpace = ParticleSystemSimulationSpace.Local;
        private Transform m_CustomSimulationSpace;
        private ParticleSystemScalingMode m_ScalingMode = ParticleSystemScalingMode.Local;
        private ParticleSystemStopAction m_StopAction = ParticleSystemStopAction.None;
        private int m_MaxParticles = 1000;
        private bool m_ShapeEnabled = true;
        private float m_ShapeRadius = 1f;
        private Vector3 m_ShapePosition = Vector3.zero;
        private Vector3 m_ShapeRotation = Vector3.zero;
        private Vector3 m_ShapeScale = Vector3.one;
        private SkinnedMeshRenderer m_ShapeSkinnedMeshRenderer;
        private bool m_VelocityEnabled;
        private MinMaxCurve m_VelocityX = 0f;
        private MinMaxCurve m_VelocityY = 0f;
        private MinMaxCurve m_VelocityZ = 0f;
        private MinMaxCurve m_VelocityRadial = 0f;
        private MinMaxCurve m_OrbitalOffsetX = 0f;
        private MinMaxCurve m_OrbitalOffsetY = 0f;
        private MinMaxCurve m_OrbitalOffsetZ = 0f;
        private bool m_ForceEnabled;
        private MinMaxCurve m_ForceX = 0f;
        private MinMaxCurve m_ForceY = 0f;
        private MinMaxCurve m_ForceZ = 0f;
        private bool m_LimitEnabled;
        private bool m_LimitSeparateAxes;
        private MinMaxCurve m_LimitX = 1f;
        private MinMaxCurve m_LimitY = 1f;
        private MinMaxCurve m_LimitZ = 1f;
        private bool m_NoiseEnabled;
        private bool m_NoiseSeparateAxes;
        private MinMaxCurve m_NoiseStrengthX = 1f;
        private MinMaxCurve m_NoiseStrengthY = 1f;
        private MinMaxCurve m_NoiseStrengthZ = 1f;
        private bool m_TrailsEnabled;
        private bool m_TrailsSizeAffectsWidth = true;
        private MinMaxCurve m_TrailsWidth = 1f;
        private MinMaxCurve m_TrailsLifetime = 1f;
        private bool m_CollisionEnabled;
        private bool m_TriggerEnabled;

        // Live particles; every change assigns a new array.
        private Particle[] m_Particles = new Particle[0];

        public MainModule main => new MainModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);
        public ForceOverLifetimeModule forceOverLifetime => new ForceOverLifetimeModule(this);
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => new LimitVelocityOverLifetimeModule(this);
        public NoiseModule noise => new NoiseModule(this);
        public TrailModule trails => new TrailModule(this);
        public CollisionModule collision => new CollisionModule(this);
        public TriggerModule trigger => new TriggerModule(this);

        public int particleCount => m_Particles.Length;
        /// <summary>
        /// Setting time in Unity moves the playback position. Here it only stores the value, and
        /// nothing in this stub reads it.
        /// </summary>
        public float time { get; set; }

        /// <summary>Copies the live particles into the array; returns how many were copied.</summary>
        public int GetParticles(Particle[] particles)
        {
            if (particles == null) throw new ArgumentNullException(nameof(particles));
            int count = Math.Min(particles.Length, m_Particles.Length);
            Array.Copy(m_Particles, particles, count);
            return count;
        }

        /// <summary>Replaces the live particles with the first size entries of the array (all of it for -1).</summary>
        public void SetParticles(Particle[] particles, int size = -1)
        {
            if (particles == null) throw new ArgumentNullException(nameof(particles));
            int count = size < 0 ? particles.Length : Math.Min(size, particles.Length);
            Particle[] next = new Particle[count];
            Array.Copy(particles, next, count);
            m_Particles = next;
        }

        /// <summary>Adds count particles at the shape's position with the start settings, up to maxParticles.</summary>
        public void Emit(int count)
        {
            int room = Math.Max(0, Math.Min(count, m_MaxParticles - m_Particles.Length));
            if (room == 0) return;
            bool world = m_SimulationSpace == ParticleSystemSimulationSpace.World;
            // Unity starts each emitted particle at a random point of the enabled shape and aims
            // it in a direction the shape gives. This stub puts every new particle at the shape
            // position, turned into world space only when simulating in World, moving along
            // forward. It ignores the shape's radius, rotation, scale and enabled flag.
            Vector3 position = world ? transform.TransformPoint(m_ShapePosition) : m_ShapePosition;
            Vector3 direction = world ? transform.rotation * Vector3.forward : Vector3.forward;
            // Unity picks a random value between two constants for each particle. Every Evaluate
            // here passes 0.5, so TwoConstants gives all particles the midpoint: constants 2 and 4
            // give each particle a lifetime of 3. Start speed and size work the same way.
            float lifetime = m_StartLifetime.Evaluate(0f, 0.5f);
            Vector3 size = m_StartSize3D
                ? new Vector3(m_StartSizeX.Evaluate(0f, 0.5f), m_StartSizeY.Evaluate(0f, 0.5f), m_StartSizeZ.Evaluate(0f, 0.5f))
                : Vector3.one * m_StartSizeX.Evaluate(0f, 0.5f);
            Particle[] next = new Particle[m_Particles.Length + room];
            Array.Copy(m_Particles, next, m_Particles.Length);
            for (int i = m_Particles.Length; i < next.Length; i++)
            {
                // Unity takes each particle's start color from the main module's settings. This
                // stub has no such setting and gives every particle opaque white.
                next[i] = new Particle
                {
                    position = position,
                    velocity = direction * m_StartSpeed.Evaluate(0f, 0.5f),
                    startLifetime = lifetime,
                    remainingLifetime = lifetime,
                    startSize3D = size,
                    startColor = new Color32(255, 255, 255, 255)
                };
            }
            m_Particles = next;
        }

        public void Play() => Play(true);

        /// <summary>
        /// The body is empty here. Unity starts playback, of the child systems too when
        /// withChildren is set. This stub keeps no playing state and emits nothing over time, so
        /// only Emit adds particles.
        /// </summary>
        public void Play(bool withChildren)
        {
        }

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (ParticleSystem system in Systems(withChildren))
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) system.m_Particles = new Particle[0];
        }

        private ParticleSystem[] Systems(bool withChildren)
        {
            return withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };
        }
    }

    public class ParticleSystemRenderer : Renderer
    {
    }

    /// <summary>Pushes particles in its area; nothing is simulated here.</summary>
    public class ParticleSystemForceField : Behaviour
    {
    }
}
