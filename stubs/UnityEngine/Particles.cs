// Stand-in for the Unity engine: particle systems (settings kept, particles counted, nothing drawn),
// gradients, curves and audio (clips keep their samples; a played clip is recorded as heard).
using System.Linq;

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { World = 1 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0 }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        private bool loop, playOnAwake, emitting, colorFades, sizeChanges;
        private int maxParticles = 1000, particleCount;
        private MinMaxCurve startLifetime, startSpeed, gravityModifier, size;
        private ParticleSystemSimulationSpace simulationSpace;
        private MinMaxGradient fade;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);

        public void Play() { }
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) => particleCount = 0;
        public void Emit(EmitParams emitParams, int count) => particleCount = Mathf.Min(maxParticles, particleCount + count);

        public struct MainModule
        {
            private readonly ParticleSystem system;
            internal MainModule(ParticleSystem system) { this.system = system; }
            public bool loop { get => system.loop; set => system.loop = value; }
            public bool playOnAwake { get => system.playOnAwake; set => system.playOnAwake = value; }
            public int maxParticles { get => system.maxParticles; set => system.maxParticles = value; }
            public MinMaxCurve gravityModifier { get => system.gravityModifier; set => system.gravityModifier = value; }
            public MinMaxCurve startLifetime { get => system.startLifetime; set => system.startLifetime = value; }
            public MinMaxCurve startSpeed { get => system.startSpeed; set => system.startSpeed = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => system.simulationSpace; set => system.simulationSpace = value; }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem system;
            internal EmissionModule(ParticleSystem system) { this.system = system; }
            public bool enabled { get => system.emitting; set => system.emitting = value; }
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem system;
            internal ShapeModule(ParticleSystem system) { this.system = system; }
            public bool enabled { get => false; set { } }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem system;
            internal ColorOverLifetimeModule(ParticleSystem system) { this.system = system; }
            public bool enabled { get => system.colorFades; set => system.colorFades = value; }
            public MinMaxGradient color { get => system.fade; set => system.fade = value; }
        }

        public struct SizeOverLifetimeModule
        {
            private readonly ParticleSystem system;
            internal SizeOverLifetimeModule(ParticleSystem system) { this.system = system; }
            public bool enabled { get => system.sizeChanges; set => system.sizeChanges = value; }
            public MinMaxCurve size { get => system.size; set => system.size = value; }
        }

        public struct MinMaxCurve
        {
            internal readonly float multiplier;
            internal readonly AnimationCurve curve;
            public MinMaxCurve(float multiplier, AnimationCurve curve) { this.multiplier = multiplier; this.curve = curve; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant, null);
        }

        public struct MinMaxGradient
        {
            internal Gradient gradient;
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient { gradient = gradient };
        }

        public struct EmitParams
        {
            public Color32 startColor { get; set; }
            public float rotation { get; set; }
            public float startLifetime { get; set; }
            public float startSize { get; set; }
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
        }
    }

    public struct GradientColorKey
    {
        internal readonly Color color;
        internal readonly float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        internal readonly float alpha, time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public sealed class Gradient
    {
        private GradientColorKey[] colors = new GradientColorKey[0];
        private GradientAlphaKey[] alphas = new GradientAlphaKey[0];
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            colors = colorKeys.ToArray();
            alphas = alphaKeys.ToArray();
        }
    }

    public sealed class AnimationCurve
    {
        private readonly float timeStart, valueStart, timeEnd, valueEnd;
        private AnimationCurve(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            this.timeStart = timeStart; this.valueStart = valueStart; this.timeEnd = timeEnd; this.valueEnd = valueEnd;
        }
        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd)
            => new AnimationCurve(timeStart, valueStart, timeEnd, valueEnd);
    }

    public class AudioBehaviour : Behaviour { }

    public sealed class AudioSource : AudioBehaviour
    {
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float volume { get; set; } = 1f;
        public void PlayOneShot(AudioClip clip, float volumeScale) => Engine.heard.Add(clip.name);
    }

    public sealed class AudioClip : Object
    {
        private float[] samples;
        private int channels;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, samples = new float[lengthSamples * channels], channels = channels };

        public bool SetData(float[] data, int offsetSamples)
        {
            int count = System.Math.Min(data.Length, samples.Length - offsetSamples * channels);
            System.Array.Copy(data, 0, samples, offsetSamples * channels, count);
            return true;
        }
    }
}
