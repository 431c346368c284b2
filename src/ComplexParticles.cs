/*
 * Emits whole GameObjects as particles and simulates them by hand. LateUpdate first emits, either
 * as a single burst in oneShot mode or as a steady stream. It then ages every particle, applies
 * force, damping, growth and optional camera facing, and removes particles that ran out of energy
 * or lost their object. CreateParticle gets its object from GetRandomPrefab, which draws uniformly
 * from named resources and direct prefab references together. OnDisable destroys all live
 * particles, and autodestruct removes the emitter once none are left.
 */
using System.Collections.Generic;
using UnityEngine;

[AddComponentMenu("Effects/ComplexParticles")]
public class ComplexParticles : MonoBehaviour
{
    /// <summary>
    /// oneSide turns each particle's forward toward the camera's forward; bothSides also reverses
    /// the spin axis for particles whose billboardFlip is set.
    /// </summary>
    public enum BillbowrdType
    {
        disabled,
        oneSide,
        bothSides
    }

    public float minSize;
    public float maxSize;
    public float minEnergy;
    public float maxEnergy;
    public float minEmission;
    public float maxEmission;
    public float minRotationVelocity;
    public float maxRotationVelocity;
    public bool oneShot;
    public Vector3 localVelocity;
    public Vector3 rndVelocity;
    public bool useRandomRotation = true;
    public Vector3 ellipsoid;
    public float sizeGrow = 0;
    public Vector3 rndForce;
    public Vector3 force;
    public float damping = 0;
    public bool autodestruct = false;
    public BillbowrdType billboard = BillbowrdType.disabled;
    /// <summary>
    /// Set after the oneShot burst so it fires once; leaving oneShot mode resets it, so switching
    /// back fires again.
    /// </summary>
    private bool shooted = false;
    public List<string> resources = new List<string>();
    public List<GameObject> prefabs = new List<GameObject>();
    /// <summary>
    /// Time before which streaming emits nothing, unless the particle count is below minEmission.
    /// </summary>
    private float nextEmission;

    private List<ComplexParticle> particles = new List<ComplexParticle>();

    public List<ComplexParticle> ParticlesList {
        get {
            return particles;
        }
    }

    void LateUpdate()
    {
        if (oneShot) {
            if (!shooted) {
                // Rounded random count; for example 2 to 5 yields 2, 3, 4 or 5 particles.
                int particlesToCreate = Mathf.RoundToInt(Random.Range(minEmission, maxEmission));
                for(int i = 0; i < particlesToCreate; i ++){
                    CreateParticle();
                }
                shooted = true;
            }
        } else {
            shooted = false;
            // Creates at most one particle per frame and never more than maxEmission live ones.
            // The next gap is energy/emission, so energy 2 s with emission 4 gives one particle
            // about every 0.5 s. An emission of 0 keeps the old time.
            if (Time.time > nextEmission || particles.Count < minEmission) {
                if(particles.Count < maxEmission){
                    CreateParticle ();
                }
                float emission = Random.Range (minEmission, maxEmission);
                float energy = Random.Range (minEnergy, maxEnergy);

                if (emission != 0) {
                    nextEmission = Time.time + (energy / emission);
                }
            }
        }

        float delta = Time.deltaTime;

        List<ComplexParticle> particlesToRemove = new List<ComplexParticle>();
        
        foreach(ComplexParticle cp in particles){
            cp.energy -= delta;
            if (cp.energy < 0f || cp.Instance == null) {
                cp.Destroy();
                particlesToRemove.Add (cp);
            } else {
                // One random factor in [-1,1] scales all of rndForce. Damping is clamped so it can
                // stop a particle but not reverse it; damping 2 at delta 0.02 keeps 96% of the
                // speed.
                cp.velocity += (force + (Random.value * 2 - 1) * rndForce) * delta;
                cp.velocity *= Mathf.Clamp01 (1 - damping * delta);
                cp.size = Mathf.Max (cp.size + sizeGrow * delta, 0);

                if (billboard != BillbowrdType.disabled) {
                    if (Camera.main) {
                        GameObject particle = cp.Instance;
                        if (particle) {
                            // The shortest turn that maps the particle's forward onto the camera's
                            // keeps the rest of its rotation. Spin is then reset to run about that
                            // forward, reversed for flipped particles in bothSides mode.
                            particle.transform.rotation
                                = Quaternion.FromToRotation (particle.transform.forward, Camera.main.transform.forward) * particle.transform.rotation;
                            cp.rotationAxis = particle.transform.forward * (billboard == BillbowrdType.bothSides
                                && cp.billboardFlip ? -1 : 1);
                        }   
                    }
                }

                cp.Update (delta); 
            }
        }

        // Removal waits for this second loop because changing the list inside its own foreach
        // would throw.
        foreach (ComplexParticle cp in particlesToRemove) {
            particles.Remove (cp);
        }

        if (autodestruct && particles.Count == 0) {
            Destroy(gameObject);
        }
    }

    private void CreateParticle()
    {
        GameObject prefab = GetRandomPrefab ();
        if (prefab == null) {
            return;
        }

        // Random point inside an ellipsoid with semi-axes given by ellipsoid, centred on the
        // emitter; a zero vector spawns at the centre.
        Vector3 pos = Vector3.Scale(Random.insideUnitSphere, ellipsoid) + transform.position;

        Quaternion rot;
        if (useRandomRotation) {
            rot = Random.rotation;
        } else {
            rot = transform.rotation;
        }

        GameObject instance = (GameObject)Instantiate(prefab, pos, rot);

        Particles.Add (instance);

        float size = Random.Range (minSize, maxSize);
        instance.transform.localScale = Vector3.one * size;
        
        ComplexParticle cp = new ComplexParticle(instance);
        cp.size = size;
        cp.energy = Random.Range(minEnergy, maxEnergy);
        // Each axis of rndVelocity gets its own factor in [-1,1]. Both this part and localVelocity
        // are turned from emitter space into world space.
        Vector3 rmd = rndVelocity;
        rmd.x *= Random.value * 2 - 1;
        rmd.y *= Random.value * 2 - 1;
        rmd.z *= Random.value * 2 - 1;   
        cp.velocity = transform.TransformDirection(localVelocity) + transform.TransformDirection(rmd);
        cp.rotationAxis = Random.onUnitSphere;
        cp.rotationVelocity = Random.Range(minRotationVelocity, maxRotationVelocity);
        cp.billboardFlip = Random.value < 0.5f;
        particles.Add(cp);
    }
    private GameObject GetRandomPrefab()
    {
        int total = resources.Count + prefabs.Count;
        if (total == 0) {
            return null;
        }
        
        // Index over both lists: with 2 resources and 3 prefabs it runs 0 to 4, where 0 and 1 are
        // resources and 2 to 4 map to prefabs 0 to 2.
        int index = Random.Range(0, total);
        
        if (index < resources.Count) {
            string resource = resources[index];
            if(resource == string.Empty){ // Empty resource means no particle
                return null;
            }
            GameObject go = AtmoResources.Get(resource);
            if (go == null) {
                DebugEx.LogError("Particle resource does not exist: " + resource);
            }
            return go;
        } else {
            index -= resources.Count;
            return prefabs[index];
        }
    }

    /// <summary>
    /// Destroys every live particle object when the component is disabled. shooted is not reset
    /// here, so a oneShot emitter does not burst again when re-enabled.
    /// </summary>
    void OnDisable()
    {
        foreach (ComplexParticle cp in particles){
            cp.Destroy();
        }
        particles.Clear();
    }
}
