/*
 * Chains a lightning bolt through a list of hops. Each hop seeks the nearest visible valid target
 * within its distance and flies to it, or flies on without one. The hop ends on arrival, on
 * passing the distance, on a collision or when the bolt is too old; it then deals sphere damage,
 * pauses for a rest and starts a fresh line effect. Only the owning peer picks targets, advances
 * hops and spawns effects; owner, target, hop index and rest time are serialized so other copies
 * follow. After the last hop the emitters stop, and the owner destroys the object once no
 * particles remain.
 */
using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// Settings for one hop: restTime pauses movement afterwards, and damage, impulse and radius feed
/// the sphere damage. Distance limits both the target search and the travel, and a velocity of zero
/// or less makes the bolt jump instead of fly.
/// </summary>
[System.Serializable]
public class LightStepData
{
    public float restTime = 0f;
    public float damage = 10f;
    public float impulse = 100f;
    public float radius = 1f;
    public float distance = 5f;
    public float velocity = 30f;
}

public class Lightning : Projectile
{
    public string lineRendererEffect = string.Empty;
    public string startParticles = null;
    public string hitParticles = null;
    public string missParticles = null;
    public bool dieOnMiss = true;
    public LightStepData[] steps;

    [HideInInspector]
    NetInstance ownerInstance;
    [HideInInspector]
    NetInstance targetInstance;
    int step = 0;
    Vector3 lastPosition = default(Vector3);
    float traveledDistance = 0f;
    Rigidbody rb;
    float startTime = 0f;
    ParticleEmitter[] pes;
    float moveTime = 0f;
    LineRendererEffect lastLRE;
    Vector3 initialDirection;
    /// <summary>
    /// Set by solid collisions during physics, then consumed and cleared at the end of each Update.
    /// </summary>
    bool collided;
    NetInstance collidedNI;

    /// <summary>
    /// Instances already targeted or struck; FilterObject rejects them so later hops move on.
    /// </summary>
    List<NetInstance> ignoreInstances = new List<NetInstance>();
    
    /// <summary>
    /// A second owner replaces the first after a warning; collisions with the owner's collider are
    /// turned off.
    /// </summary>
    public void SetOwner(NetInstance owner)
    {
        if(ownerInstance != null)
        {
            DebugEx.LogWarning("This lighting already has an owner: " + ownerInstance.name);
        }
        ownerInstance = owner;
        if(owner != null)
        {
            Physics.IgnoreCollision(collider, owner.collider, true);
        }
	}
    
	protected override void Awake()
	{
		base.Awake();
		Net.EnsureObserverdByReliable(this);
        rb = rigidbody;
        pes = GetComponentsInChildren<ParticleEmitter>(true);
	}
	
	public override void OnInstantiate (bool mine)
	{
		base.OnInstantiate (mine);
        lastPosition = transform.position;
        if(steps.Length > 0)
        {
            // The bolt launches along its rotation at the first hop's speed; initialDirection is
            // kept for jumping hops that find no target.
            rb.velocity = MathfEx.QuaternionForward(transform.rotation) * steps[0].velocity;
        }
        startTime = Map.WorldTime;
        initialDirection = transform.forward;
        if(isMine && !string.IsNullOrEmpty(startParticles))
        {
            Net.Instantiate(startParticles, transform.position, transform.rotation);
        }
	}
	
    protected override void Update()
    {
        base.Update();
        
        // The owner retries the search every frame until the current hop has a target.
        if(isMine && targetInstance == null && step < steps.Length)
        {
            targetInstance = FindNextNetInstance(steps[step].distance);
        }
		
		if(lastLRE == null)
		{
			InstantiateNewLRE();
		}
        
        bool nextStep = false;
        
        // Velocity before this frame's changes, used later to place the damage origin behind the
        // bolt.
        var lastVelocity = rb.velocity;
        // During a rest pause the bolt holds still, and its line effect points at the bolt itself.
        if(Map.WorldTime < moveTime)
        {
            rb.velocity = Vector3.zero;
            if(lastLRE)
            {
				lastLRE.targetInstance = null;
				lastLRE.targetPosition = transform.position;
            }
        }
        else if(targetInstance)
        {
			var targetGOCenter = targetInstance.gameObject.Center();
            var diff = targetGOCenter - transform.position;
            var effDiffMag = diff.magnitude;
            
            var velocity = step < steps.Length ? steps[step].velocity : 0f;

            // Farther than 0.1 from the target center, the bolt flies at the hop speed, or jumps
            // onto the target when that speed is zero or less; otherwise it snaps to the target
            // and ends the hop.
            if(effDiffMag > 0.1f && step < steps.Length)
            {
                var norm = diff / effDiffMag;
                if(velocity <= 0)
                {
                    rb.velocity = Vector3.zero;
                    rb.transform.position = targetGOCenter;
                }
                else
                {
                    rb.velocity = norm * velocity;
                }
            }
            else
            {
                transform.position = targetGOCenter;
                rb.velocity = Vector3.zero;
                nextStep = true;
            }
            if(lastLRE)
            {
                lastLRE.targetInstance = targetInstance;
            }
        }
        else
        {
            if(step < steps.Length)
            {
                var velocity = steps[step].velocity;
                if(velocity <= 0)
                {
                    rb.velocity = Vector3.zero;
                    rb.transform.position += initialDirection * steps[step].distance;
                }
                else
                {
                    // A bolt with no speed left gets a random direction from the owner; a moving
                    // one keeps its heading at the hop speed.
                    if(rb.velocity.magnitude < 0.1f)
                    {
                        if(isMine)
                        {
                            rb.velocity = Random.onUnitSphere * velocity;
                        }
                    }
                    else
                    {
                        rb.velocity = rb.velocity.normalized * velocity;
                    }
                }
                
                if(lastLRE)
                {
                    lastLRE.targetPosition = rb.transform.position;
                }
            }
            else
            {
                rb.velocity = Vector3.zero;
            }
        }
        
        var traveledStep = (transform.position - lastPosition).magnitude;
        traveledDistance += traveledStep;
        lastPosition = transform.position;
        
        // A hop also ends when travel since its start passes the hop distance, when WorldTime
        // passes the start time plus 5, or on a collision.
        if(isMine && step < steps.Length && traveledDistance > steps[step].distance)
        {
            nextStep = true;
        }
        
        if(isMine && Map.WorldTime > startTime + 5f)
        {
            nextStep = true;
        }

        nextStep |= collided;

        if(nextStep && isMine && step < steps.Length)
        {
            if(targetInstance)
            {
                ignoreInstances.Add(targetInstance);
            }
            if(collidedNI)
            {
                ignoreInstances.Add(collidedNI);
                transform.position = collidedNI.gameObject.Center();
            }

            var damageOrigin = transform.position;
            // The damage origin sits one damage radius back along the arrival direction: arriving
            // along +x at (5,0,0) with radius 1 puts it at (4,0,0).
            if(lastVelocity.magnitude > 0.01f)
            {
                var effectiveNormal = lastVelocity.normalized;
                damageOrigin -= effectiveNormal * steps[step].radius;
            }

            NetHit.SphereDamage(
                transform.position,
                steps[step].damage,
                "light",
                damageOrigin,
                steps[step].impulse,
                steps[step].radius,
                SphereDamageType.allConstantDamage,
                ownerInstance,
                string.Empty);
            // A hop counts as a hit only when it had a target; a collision without one uses
            // missParticles and, with dieOnMiss, ends the chain.
            bool hitAnything = targetInstance != null;
            moveTime = Map.WorldTime + steps[step].restTime;
            ++step;
            traveledDistance = 0f;
            
            // The next hop's target is picked right away and gets its own line effect.
            if(step < steps.Length)
            {
                targetInstance = FindNextNetInstance(steps[step].distance);

				InstantiateNewLRE();
            }
            
            var particlesName = hitAnything ? hitParticles : missParticles;
            if(!string.IsNullOrEmpty(particlesName))
            {
                Net.Instantiate(particlesName, transform.position, transform.rotation);
            }

            if(dieOnMiss && !hitAnything)
            {
                // Setting the index to the end stops all further hops.
                step = steps.Length;
            }
        }
        
        collidedNI = null;
        collided = false;
        
        if(step >= steps.Length)
        {
            int particleCount = 0;
            foreach(var pe in pes)
            {
                if(pe)
                {
                    pe.emit = false;
                    particleCount += pe.particleCount;
                }
            }
            
            // Destruction waits until every emitter's particles have faded.
            if(isMine && particleCount == 0)
            {
                Net.Destroy(gameObject);
            }
        }
    }

	void InstantiateNewLRE()
	{
		// Only the owner spawns line effects, so elsewhere lastLRE stays null and this call does
		// nothing.
		if(isMine && !string.IsNullOrEmpty(lineRendererEffect))
		{
			var go = Net.Instantiate(lineRendererEffect, transform.position, transform.rotation);
			if(go)
			{
				lastLRE = go.GetComponent<LineRendererEffect>();
			}
		}
	}
	
	void OnDrawGizmos()
	{
		if(!Game.DevMode)
		{
			return;
		}
		
		if(targetInstance != null)
		{
			Gizmos.color = Color.red;
			Gizmos.DrawWireCube(targetInstance.transform.position, Vector3.one);
			Debug.DrawLine(transform.position, targetInstance.transform.position, Color.red);
		}
	}
    NetInstance FindNextNetInstance(float findRadius)
    {
        NetInstance nearested = null;
        float nearestedDiffMag = 0f;
        // Of all NetInstances in range that pass FilterObject for targeting, are more than 0.1
        // away and pass the RaycastVisibility test, the nearest one is returned, or null if there
        // is none.
        var colliders = Physics.OverlapSphere(transform.position, findRadius);
        foreach(var collider in colliders)
        {
			if(collider == null)
                continue;
            
            var ni = NetInstance.FindInParents(collider.gameObject);
            if(ni == null)
                continue;
            
            if(!FilterObject(ni.gameObject, true))
                continue;
            
            var diff = ni.gameObject.Center() - transform.position;
            var effDiffMag = diff.magnitude;
            if(effDiffMag > 0.1f)
            {
                var norm = diff / effDiffMag;
                if(!RaycastHitEx.RaycastVisibility(
                    transform.position,
                    norm,
                    effDiffMag,
                    collider))
                {
                    if(effDiffMag < nearestedDiffMag || nearested == null)
                    {
                        nearested = ni;
                        nearestedDiffMag = effDiffMag;
                    }
                }
            }
        }
        
        return nearested;
    }
	public override void OnSerializeNetworkViewEx (BitStreamEx stream, NetworkMessageInfoEx info)
	{
		stream.Serialize(ref ownerInstance);
		// Target and hop index are synced so copies steer toward the same instance; moveTime keeps
		// rest pauses in step.
		stream.Serialize(ref targetInstance);
		stream.Serialize(ref step);
		stream.Serialize(ref moveTime);
	}
    /// <summary>
    /// Trigger contacts are ignored; only solid collisions end a hop.
    /// </summary>
    void OnTriggerStay(Collider collider)
    {
    }
    
    void OnCollisionStay(Collision collision)
    {
        HandleCollision(collision.collider);
    }
    
    void HandleCollision(Collider c)
    {
        if(!FilterObject(c.gameObject, false))
        {
            // Rejected colliders stop colliding with the bolt for good.
            Physics.IgnoreCollision(collider, c, true);
            return;
        }
        collided = true;
        collidedNI = NetInstance.FindInParents(c.gameObject);
    }
    bool FilterObject(GameObject go, bool forTargeting)
    {
        // Targeting also skips moving platforms and anything without CharacterBehaviour or
        // Teleportable. Both modes skip the owner, ignored instances, dead Hitables and objects
        // friendly to the owner.
        if(forTargeting)
        {
            if(go.GetComponent<MovingPlatform>())
                return false;
          
            if(!(go.GetComponent<CharacterBehaviour>() || go.GetComponent<Teleportable>()))
                return false;
        }
        
        var ni = NetInstance.FindInParents(go);
        if(ni == ownerInstance || ignoreInstances.Contains(ni))
            return false;
        
        var h = go.GetComponent<Hitable>();
        if(h != null && h.Alive == false)
            return false;
        
        // ownerInstance is dereferenced here, so an owner must be set before any filtering.
        if(Afiliable.AreFriendly(ownerInstance.gameObject, go))
        {
            return false;
        }
        
        return true;
    }
    void OnDestroyEx()
    {
    }
}
