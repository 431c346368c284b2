/*
 * Wraps one spawned GameObject together with the motion state that ComplexParticles updates.
 * Update moves, spins and scales the transform from that state, and Destroy removes the object
 * through NetworkEx.
 */
using UnityEngine;

[AddComponentMenu("Particles/Complex Particle")]
public class ComplexParticle
{
    public float energy;
    public Vector3 velocity;
    public Vector3 rotationAxis;
    public float rotationVelocity;
    public float size;
    public bool billboardFlip;
    private GameObject instance = null;
    public ComplexParticle(GameObject instance) {
        this.instance = instance;
    }

    public GameObject Instance {
        get {
            return instance;
        }
    }

    public Vector3 Position {
        get {
            return instance.transform.position;
        }
        set {
            instance.transform.position = value;
        }
    }

    /// <summary>
    /// Spin is premultiplied, so it turns about a world-space axis; for example rotationVelocity 90
    /// with deltaTime 0.5 turns 45 degrees. Scale is overwritten uniformly from size on every call.
    /// </summary>
    public void Update(float deltaTime)
    {
        instance.transform.position += velocity * deltaTime;
        if (rotationVelocity != 0) {
            instance.transform.rotation = Quaternion.AngleAxis(rotationVelocity * deltaTime, rotationAxis) * instance.transform.rotation;
        }
        instance.transform.localScale = Vector3.one * size;
    }

    public void Destroy()
    {
        Net.Destroy(instance);
    }
}
