// Stand-in for Unity's UnityEngine.Animator and UnityEngine.ParticleSystem: state holders (parameters, triggers, play state, module settings); nothing is animated or drawn.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Animator : Behaviour
    {
        readonly Dictionary<string, object> parameters = new Dictionary<string, object>();

        public float speed { get; set; } = 1f;
        public bool keepAnimatorControllerStateOnDisable { get; set; }

        /// <summary>
        /// Any parameter name is accepted and remembered here; Unity reads only the parameters its
        /// controller declares and warns about others.
        /// </summary>
        public bool GetBool(string name) { return parameters.TryGetValue(name, out object v) && v is bool b && b; }
        public void SetBool(string name, bool value) { parameters[name] = value; }
        public float GetFloat(string name) { return parameters.TryGetValue(name, out object v) && v is float f ? f : 0f; }
        public void SetFloat(string name, float value) { parameters[name] = value; }
        /// <summary>
        /// A trigger stays set here until it is overwritten; in Unity the transition that uses it
        /// resets it.
        /// </summary>
        public void SetTrigger(string name) { parameters[name] = true; }
        /// <summary>
        /// Play changes nothing here; Unity moves the animator into the named state.
        /// </summary>
        public void Play(string stateName) { }
    }

    public class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            /// <summary>
            /// These three are separate values here, so setting one leaves the others; in Unity
            /// constant and constantMax are one field.
            /// </summary>
            public float constant { get; set; }
            public float constantMin { get; set; }
            public float constantMax { get; set; }

            public MinMaxCurve(float constant)
            {
                this.constant = constant;
                constantMin = constant;
                constantMax = constant;
            }

            public MinMaxCurve(float min, float max)
            {
                constant = max;
                constantMin = min;
                constantMax = max;
            }

            public static implicit operator MinMaxCurve(float constant) { return new MinMaxCurve(constant); }
        }

        public struct MinMaxGradient
        {
            public Color color { get; set; }
            public Gradient gradient { get; set; }

            public MinMaxGradient(Color color)
            {
                this.color = color;
                gradient = null;
            }

            public MinMaxGradient(Gradient gradient)
            {
                color = Color.white;
                this.gradient = gradient;
            }

            public static implicit operator MinMaxGradient(Color color) { return new MinMaxGradient(color); }
            public static implicit operator MinMaxGradient(Gradient gradient) { return new MinMaxGradient(gradient); }
        }

        // The module structs write through to their system, as Unity's do.
        public struct MainModule
        {
            readonly ParticleSystem system;

            internal MainModule(ParticleSystem system)
            {
                this.system = system;
            }

            public float duration { get { return system.settings.duration; } set { system.settings.duration = value; } }
            public bool loop { get { return system.settings.loop; } set { system.settings.loop = value; } }
            public MinMaxGradient startColor { get { return system.settings.startColor; } set { system.settings.startColor = value; } }
            public MinMaxCurve startLifetime { get { return system.settings.startLifetime; } set { system.settings.startLifetime = value; } }
            public MinMaxCurve startSize { get { return system.settings.startSize; } set { system.settings.startSize = value; } }
            public MinMaxCurve startSpeed { get { return system.settings.startSpeed; } set { system.settings.startSpeed = value; } }
            public MinMaxCurve startRotation { get { return system.settings.startRotation; } set { system.settings.startRotation = value; } }
            public float startRotationMultiplier { get { return system.settings.startRotationMultiplier; } set { system.settings.startRotationMultiplier = value; } }
            public float simulationSpeed { get { return system.settings.simulationSpeed; } set { system.settings.simulationSpeed = value; } }
        }

        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem system;

            internal ColorOverLifetimeModule(ParticleSystem system)
            {
                this.system = system;
            }

            public bool enabled { get { return system.settings.colorOverLifetimeEnabled; } set { system.settings.colorOverLifetimeEnabled = value; } }
            public MinMaxGradient color { get { return system.settings.colorOverLifetime; } set { system.settings.colorOverLifetime = value; } }
        }

        sealed class Settings
        {
            public float duration = 5f;
            public bool loop = true;
            public MinMaxGradient startColor = new MinMaxGradient(Color.white);
            public MinMaxCurve startLifetime = new MinMaxCurve(5f);
            public MinMaxCurve startSize = new MinMaxCurve(1f);
            public MinMaxCurve startSpeed = new MinMaxCurve(5f);
            public MinMaxCurve startRotation = new MinMaxCurve(0f);
            public float startRotationMultiplier = 1f;
            public float simulationSpeed = 1f;
            public bool colorOverLifetimeEnabled;
            public MinMaxGradient colorOverLifetime = new MinMaxGradient(Color.white);
        }

        Settings settings = new Settings();

        public MainModule main { get { return new MainModule(this); } }
        public ColorOverLifetimeModule colorOverLifetime { get { return new ColorOverLifetimeModule(this); } }
        public bool isPlaying { get; private set; }

        public void Play() { Play(true); }

        public void Play(bool withChildren)
        {
            isPlaying = true;
            if (withChildren)
                foreach (ParticleSystem child in GetComponentsInChildren<ParticleSystem>(true))
                    if (child != this)
                        child.Play(false);
        }

        public void Stop() { Stop(true); }

        public void Stop(bool withChildren)
        {
            isPlaying = false;
            if (withChildren)
                foreach (ParticleSystem child in GetComponentsInChildren<ParticleSystem>(true))
                    if (child != this)
                        child.Stop(false);
        }

    }
}
