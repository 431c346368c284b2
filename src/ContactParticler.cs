/*
 * Spawns particle effects and surface modifiers when this object touches rendered colliders.
 * Collisions pass the average contact point and relative speed. Triggers pass the closest bounds
 * point and this body's speed. A DontGoThroughThings component passes hit points and speeds. The
 * public SpawnParticles looks up the tag data for the touched material. The private overload
 * throttles, filters by speed and instantiates the tag's prefab, and for some tags the public
 * method also applies movement modifiers to a CharacterBehaviour. lastInstantiateTime limits
 * spawns from every entry point to one per SPAWN_FREQUENCY seconds.
 */
using UnityEngine;

[AddComponentMenu("Effects/ContactParticler")]
public class ContactParticler : MonoBehaviour
{
    /// <summary>
    /// Particle spawn frecuency per particler in seconds.
    /// </summary>
    public static float SPAWN_FREQUENCY = 0.2f;
    /// <summary>
    /// Updated only when an effect is actually instantiated, not when a spawn is skipped.
    /// </summary>
    private float lastInstantiateTime = 0;
    private CharacterBehaviour cb;

    void OnCollisionStay(Collision collision)
    {
        if (Time.time - lastInstantiateTime < 0.2f) {
            return; // Frequency protection
        }

        Renderer renderer = collision.collider.renderer;
        if (renderer) {
            Vector3 position = Vector3.zero;
            int count = 0;
            // Averages all contact points; contacts at (0,0,0) and (2,0,0) give (1,0,0).
            foreach (ContactPoint contact in collision.contacts) {
                position += contact.point;
                count ++;
            }
            position /= count;
            SpawnParticles(renderer.sharedMaterial, position, collision.relativeVelocity.magnitude);
        }
    }

    void OnTriggerStay(Collider collider)
    {
        if (Time.time - lastInstantiateTime < 0.2f) {
            return; // Frequency protection
        }

        Renderer renderer = collider.renderer;
        if (renderer) {
            // Uses the point on the other collider's bounds nearest this object's centre, and this
            // body's own speed, or zero without a rigidbody.
            Vector3 position = collider.ClosestPointOnBounds(gameObject.Center());
            Vector3 velocity = rigidbody != null ? rigidbody.velocity : Vector3.zero;
            SpawnParticles(renderer.sharedMaterial, position, velocity.magnitude);
        }
    }

    void Start()
    {
        DontGoThroughThings dgtt = (DontGoThroughThings)GetComponent(typeof(DontGoThroughThings));
        if (dgtt) {
            // Subscribes so that hits reported by that component also spawn particles.
            dgtt.Collided += new DGTTHandler(OnDGTTCollided);
        }
        cb = GetComponent<CharacterBehaviour> ();
    }

    void OnDGTTCollided(RaycastHit hit, Vector3 collisionVelocity)
    {
        if (hit.collider.renderer) {
            // With a rigidbody, speed is its velocity minus the reported collision velocity;
            // without one, the reported velocity alone is used.
            Vector3 velocity = collider.rigidbody ? collider.rigidbody.velocity - collisionVelocity : collisionVelocity;
            SpawnParticles(hit.collider.renderer.sharedMaterial, hit.point, velocity.magnitude);
        }
    }

    /// <summary>
    /// Returns the tag data even when the throttle or speed filter skipped the spawn. For water,
    /// the second modifier shrinks with speed as 0.8 × clamp(1/speed, 0.6, 1): speed 1 gives 0.8
    /// and speed 2 gives 0.48. Tags not listed leave cb untouched.
    /// </summary>
    public MaterialTagData SpawnParticles(Material material, Vector3 position, float contactSpeed)
    {
        MaterialTagData data = MaterialRegister.GetTagData(material);
        SpawnParticles (data, position, contactSpeed);

        if (cb) {
            if(data.tag == MaterialTag.water){
                cb.SetContactModifier(0.6f, 0.8f * Mathf.Clamp(1f / contactSpeed, 0.6f, 1f), 1f, 1f, SPAWN_FREQUENCY);
            }else if(data.tag == MaterialTag.low_slippery_surface){
                cb.SetContactModifier(1f, 1f, 0.2f, 0.05f, SPAWN_FREQUENCY);
            }else if(data.tag == MaterialTag.high_slippery_surface){
                cb.SetContactModifier(1f, 1f, 0.75f, 0.05f, SPAWN_FREQUENCY);
            }else if(data.tag == MaterialTag.mud || data.tag == MaterialTag.mud_color){
                cb.SetContactModifier(0.75f, 0.9f, 0.9f, 1f, SPAWN_FREQUENCY);
            }else if(data.tag == MaterialTag.medium_damage || data.tag == MaterialTag.medium_damage){
                cb.SetContactModifier(0.75f, 0.9f, 0.9f, 1f, SPAWN_FREQUENCY);
            }else if(data.tag == MaterialTag.low_damage || data.tag == MaterialTag.low_damage){
                cb.SetContactModifier(0.75f, 0.9f, 0.9f, 1f, SPAWN_FREQUENCY);
            }
        }

        return data;
    }

    /// <summary>
    /// Mud, water and damage tags spawn at speeds of 1 and above; every other tag needs 4.5.
    /// </summary>
    static float MaterialMinSpeed(MaterialTag tag){
        switch (tag) {
            case MaterialTag.mud: return 1;
            case MaterialTag.mud_color: return 1;
            case MaterialTag.water: return 1;
            case MaterialTag.medium_damage: return 1;
            case MaterialTag.low_damage: return 1;
            default: return 4.5f;
        }
    }

    void SpawnParticles(MaterialTagData data, Vector3 position, float contactSpeed)
    {
        if (Time.time - lastInstantiateTime < SPAWN_FREQUENCY) {
            return; // Frequency protection
        }

        if (data.tag == MaterialTag.none) {
            return; // No particles
        }

        // Don't spawn particles if the speed is too low.
        if (contactSpeed < MaterialMinSpeed (data.tag)) {
            return;
        }

        // The prefab name comes from the enum member name; for example the tag mud looks up
        // "p_contact_mud".
        GameObject prefab = AtmoResources.Get( "p_contact_" + data.tag.ToString() );
        if (prefab) {

            GameObject particles = (GameObject)Instantiate (prefab);

            if (particles) {
                lastInstantiateTime = Time.time;

                particles.transform.position = position;
                // Particles take this object's rotation, not the surface's.
                particles.transform.rotation = transform.rotation;

                if (rigidbody) {
                    Vector3 collisionVelocity = rigidbody.velocity;
                    // Every emitter, inactive ones included, inherits a quarter of this body's
                    // velocity, so 8 units/s adds 2.
                    foreach (ParticleEmitter emitter in particles.GetComponentsInChildren<ParticleEmitter>(true)){
                        emitter.worldVelocity += (collisionVelocity * 0.25f);
                    }
                }

                // Recolours every animation key to the surface colour but keeps each key's alpha,
                // so fades still play.
                if(data.tag == MaterialTag.color || data.tag == MaterialTag.mud_color){
                    foreach(ParticleAnimator animator in particles.GetComponentsInChildren<ParticleAnimator>(true)){
                        Color[] colors = animator.colorAnimation;
                        for (int i = 0; i < colors.Length; i++) {
                            float alpha = colors[i].a;
                            colors[i] = data.color;
                            colors[i].a = alpha;
                        }
                        animator.colorAnimation = colors;
                    }
                }

                ParticleAnimator pAnim = particles.GetComponent<ParticleAnimator>();
                // Unless the root animator destroys itself, the effect is removed after half a
                // second.
                if(!pAnim || !pAnim.autodestruct){
                    Destroy (particles, 0.5f);
                }
            }
        }
    }
}
