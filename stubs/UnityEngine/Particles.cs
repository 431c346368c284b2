// Stand-in for UnityEngine's legacy particle types (ParticleEmitter, ParticleAnimator, ParticleRenderer,
// Particle): plain holders that keep their settings; nothing is emitted or drawn.
using System;

namespace UnityEngine
{
    /// <summary>
    /// particleCount is the length of particles, which only ClearParticles or an assignment
    /// changes, since the Emit overloads add nothing.
    /// </summary>
    public struct Particle
    {
        public Vector3 position;
        public Vector3 velocity;
        public float energy;
        public float size;
        public float rotation;
        public float angularVelocity;
        public Color color;
    }

    public class ParticleEmitter : Component
    {
        bool _enabled = true;
        public bool enabled { get { return _enabled; } set { _enabled = value; } }
        public bool emit = true;
        public float minSize = 0.1f, maxSize = 0.1f;
        public float minEnergy = 3f, maxEnergy = 3f;
        public float minEmission = 50f, maxEmission = 50f;
        public Vector3 worldVelocity, localVelocity, rndVelocity;
        public bool useWorldSpace = true;
        public Particle[] particles = new Particle[0];
        public int particleCount { get { return particles.Length; } }
        public void ClearParticles() { particles = new Particle[0]; }
        public void Emit() { }
        public void Emit(int count) { }
        public void Emit(Vector3 pos, Vector3 velocity, float size, float energy, Color color) { }
    }

    public class ParticleAnimator : Component
    {
        public Color[] colorAnimation = new Color[5];
        public Vector3 rndForce, force;
        public bool autodestruct;
    }

    public class ParticleRenderer : Renderer
    {
        public float maxParticleSize = 0.25f;
    }
}
