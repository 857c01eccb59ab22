// Stand-in for the Unity engine: ParticleSystem, its modules, ParticleSystemRenderer and enums, keeping values and play state only (no particles move).
namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace
    {
        Local = 0,
        World = 1,
        Custom = 2,
    }

    public enum ParticleSystemScalingMode
    {
        Hierarchy = 0,
        Local = 1,
        Shape = 2,
    }

    public enum ParticleSystemShapeType
    {
        Sphere = 0,
        Cone = 4,
        Box = 5,
        Circle = 10,
    }

    public enum ParticleSystemStopBehavior
    {
        StopEmittingAndClear = 0,
        StopEmitting = 1,
    }

    public enum ParticleSystemGradientMode
    {
        Color = 0,
        Gradient = 1,
        TwoColors = 2,
        TwoGradients = 3,
        RandomColor = 4,
    }

    public enum ParticleSystemCurveMode
    {
        Constant = 0,
        Curve = 1,
        TwoCurves = 2,
        TwoConstants = 3,
    }

    public enum ParticleSystemRenderMode
    {
        Billboard = 0,
        Stretch = 1,
        HorizontalBillboard = 2,
        VerticalBillboard = 3,
        Mesh = 4,
    }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public class ParticleSystem : Component
    {
        // The modules are kept on the system, so a module fetched into a local writes through
        // to it as in Unity.
        private MainModule mainModule;
        private EmissionModule emissionModule;
        private ShapeModule shapeModule;
        private SizeOverLifetimeModule sizeModule;
        private ColorOverLifetimeModule colorModule;
        private ForceOverLifetimeModule forceModule;
        private VelocityOverLifetimeModule velocityModule;
        private NoiseModule noiseModule;
        private RotationOverLifetimeModule rotationModule;
        // Instantiate copies fields as they are, so the modules are copied again for each new owner.
        private int keptFor;

        private void Own()
        {
            if (keptFor == GetInstanceID()) return;
            if (keptFor != 0)
            {
                mainModule = mainModule?.Copy();
                emissionModule = emissionModule?.Copy();
                shapeModule = shapeModule?.Copy();
                sizeModule = sizeModule?.Copy();
                colorModule = colorModule?.Copy();
                forceModule = forceModule?.Copy();
                velocityModule = velocityModule?.Copy();
                noiseModule = noiseModule?.Copy();
                rotationModule = rotationModule?.Copy();
            }
            keptFor = GetInstanceID();
        }

        public MainModule main { get { Own(); return mainModule ?? (mainModule = new MainModule()); } }
        public EmissionModule emission { get { Own(); return emissionModule ?? (emissionModule = new EmissionModule()); } }
        public ShapeModule shape { get { Own(); return shapeModule ?? (shapeModule = new ShapeModule()); } }
        public SizeOverLifetimeModule sizeOverLifetime { get { Own(); return sizeModule ?? (sizeModule = new SizeOverLifetimeModule()); } }
        public ColorOverLifetimeModule colorOverLifetime { get { Own(); return colorModule ?? (colorModule = new ColorOverLifetimeModule()); } }
        public ForceOverLifetimeModule forceOverLifetime { get { Own(); return forceModule ?? (forceModule = new ForceOverLifetimeModule()); } }
        public VelocityOverLifetimeModule velocityOverLifetime { get { Own(); return velocityModule ?? (velocityModule = new VelocityOverLifetimeModule()); } }
        public NoiseModule noise { get { Own(); return noiseModule ?? (noiseModule = new NoiseModule()); } }
        public RotationOverLifetimeModule rotationOverLifetime { get { Own(); return rotationModule ?? (rotationModule = new RotationOverLifetimeModule()); } }

        /// <summary>
        /// isPlaying starts false, and only Play sets it: main.playOnAwake is stored but never
        /// starts the system in this stub, while in Unity a system with playOnAwake begins playing
        /// when its object wakes.
        /// </summary>
        public bool isPlaying { get; private set; }
        public bool isEmitting { get; private set; }
        public bool isStopped { get { return !isPlaying; } }

        /// <summary>Particles emitted by Emit and not yet cleared (capped at main.maxParticles).</summary>
        public int particleCount { get; private set; }

        public void Play()
        {
            isPlaying = true;
            isEmitting = true;
        }

        public void Play(bool withChildren)
        {
            // withChildren is ignored in this stub, so only this system starts; Unity also plays
            // the child particle systems.
            Play();
        }

        /// <summary>
        /// In Unity, StopEmitting keeps isPlaying true until the live particles die out, and
        /// withChildren also stops child systems. This stub sets isPlaying false at once and
        /// ignores withChildren.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            isEmitting = false;
            isPlaying = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) particleCount = 0;
        }

        public void Stop()
        {
            Stop(true, ParticleSystemStopBehavior.StopEmitting);
        }

        public void Clear()
        {
            particleCount = 0;
        }

        public void Emit(int count)
        {
            if (count <= 0) return;
            // Particles never expire in this stub. particleCount only grows, up to
            // main.maxParticles, and falls only through Clear or StopEmittingAndClear, while
            // Unity's particles die when their lifetime ends. Example: with maxParticles 1000 and
            // 990 particles, Emit(20) gives 1000 and that count then stays.
            particleCount = System.Math.Min(main.maxParticles, particleCount + count);
        }

        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constant;
            public float constantMin;
            public float constantMax;
            public float curveMultiplier;
            public AnimationCurve curve;

            public MinMaxCurve(float constant)
            {
                mode = ParticleSystemCurveMode.Constant;
                this.constant = constant;
                constantMin = 0f;
                constantMax = constant;
                curveMultiplier = 0f;
                curve = null;
            }

            public MinMaxCurve(float min, float max)
            {
                mode = ParticleSystemCurveMode.TwoConstants;
                constant = max;
                constantMin = min;
                constantMax = max;
                curveMultiplier = 0f;
                curve = null;
            }

            public MinMaxCurve(float multiplier, AnimationCurve curve)
            {
                mode = ParticleSystemCurveMode.Curve;
                constant = 0f;
                constantMin = 0f;
                constantMax = 0f;
                curveMultiplier = multiplier;
                this.curve = curve;
            }

            public static implicit operator MinMaxCurve(float constant)
            {
                return new MinMaxCurve(constant);
            }
        }

        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color color;
            public Color colorMin;
            public Color colorMax;
            public Gradient gradient;

            public MinMaxGradient(Color color)
            {
                mode = ParticleSystemGradientMode.Color;
                this.color = color;
                colorMin = color;
                colorMax = color;
                gradient = null;
            }

            public MinMaxGradient(Color min, Color max)
            {
                mode = ParticleSystemGradientMode.TwoColors;
                color = max;
                colorMin = min;
                colorMax = max;
                gradient = null;
            }

            public MinMaxGradient(Gradient gradient)
            {
                mode = ParticleSystemGradientMode.Gradient;
                color = Color.white;
                colorMin = Color.white;
                colorMax = Color.white;
                this.gradient = gradient;
            }

            public static implicit operator MinMaxGradient(Color color)
            {
                return new MinMaxGradient(color);
            }

            public static implicit operator MinMaxGradient(Gradient gradient)
            {
                return new MinMaxGradient(gradient);
            }
        }

        public class MainModule
        {
            internal MainModule Copy() { return (MainModule)MemberwiseClone(); }

            public bool loop { get; set; } = true;
            public bool playOnAwake { get; set; } = true;
            public int maxParticles { get; set; } = 1000;
            public float gravityModifier { get; set; }
            public ParticleSystemSimulationSpace simulationSpace { get; set; } = ParticleSystemSimulationSpace.Local;
            public ParticleSystemScalingMode scalingMode { get; set; } = ParticleSystemScalingMode.Local;
            public MinMaxCurve startLifetime { get; set; } = new MinMaxCurve(5f);
            public MinMaxCurve startSpeed { get; set; } = new MinMaxCurve(5f);
            public MinMaxCurve startSize { get; set; } = new MinMaxCurve(1f);
            public MinMaxCurve startRotation { get; set; } = new MinMaxCurve(0f);
            public MinMaxGradient startColor { get; set; } = new MinMaxGradient(Color.white);
        }

        public class EmissionModule
        {
            internal EmissionModule Copy() { return (EmissionModule)MemberwiseClone(); }

            public bool enabled { get; set; } = true;
            public MinMaxCurve rateOverTime { get; set; } = new MinMaxCurve(10f);
        }

        public class ShapeModule
        {
            internal ShapeModule Copy() { return (ShapeModule)MemberwiseClone(); }

            public bool enabled { get; set; } = true;
            public ParticleSystemShapeType shapeType { get; set; } = ParticleSystemShapeType.Cone;
            public float angle { get; set; } = 25f;
            public float radius { get; set; } = 1f;
            public Vector3 rotation { get; set; }
            public Vector3 scale { get; set; } = new Vector3(1f, 1f, 1f);
        }

        public class SizeOverLifetimeModule
        {
            internal SizeOverLifetimeModule Copy() { return (SizeOverLifetimeModule)MemberwiseClone(); }

            public bool enabled { get; set; }
            public MinMaxCurve size { get; set; } = new MinMaxCurve(1f);
        }

        public class ColorOverLifetimeModule
        {
            internal ColorOverLifetimeModule Copy() { return (ColorOverLifetimeModule)MemberwiseClone(); }

            public bool enabled { get; set; }
            public MinMaxGradient color { get; set; } = new MinMaxGradient(Color.white);
        }

        public class ForceOverLifetimeModule
        {
            internal ForceOverLifetimeModule Copy() { return (ForceOverLifetimeModule)MemberwiseClone(); }

            public bool enabled { get; set; }
            public ParticleSystemSimulationSpace space { get; set; } = ParticleSystemSimulationSpace.Local;
            public MinMaxCurve x { get; set; }
            public MinMaxCurve y { get; set; }
            public MinMaxCurve z { get; set; }
        }

        public class VelocityOverLifetimeModule
        {
            internal VelocityOverLifetimeModule Copy() { return (VelocityOverLifetimeModule)MemberwiseClone(); }

            public bool enabled { get; set; }
            public ParticleSystemSimulationSpace space { get; set; } = ParticleSystemSimulationSpace.Local;
            public MinMaxCurve x { get; set; }
            public MinMaxCurve y { get; set; }
            public MinMaxCurve z { get; set; }
        }

        public class NoiseModule
        {
            internal NoiseModule Copy() { return (NoiseModule)MemberwiseClone(); }

            public bool enabled { get; set; }
            public MinMaxCurve strength { get; set; } = new MinMaxCurve(1f);
            public float frequency { get; set; } = 0.5f;
            public MinMaxCurve scrollSpeed { get; set; }
        }

        public class RotationOverLifetimeModule
        {
            internal RotationOverLifetimeModule Copy() { return (RotationOverLifetimeModule)MemberwiseClone(); }

            public bool enabled { get; set; }
            public MinMaxCurve z { get; set; }
        }
    }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; } = ParticleSystemRenderMode.Billboard;
        public float velocityScale { get; set; }
        public float lengthScale { get; set; } = 2f;
    }
}
