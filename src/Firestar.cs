/*
 * Drives a star that orbits its owner and, once the owner's side finds a nearby hostile character,
 * homes in on it and deals sphere damage on contact. Each Update takes the target's centre as a
 * base and lerps toward an offset built from spinning Euler angles, an orbit radius and
 * relativePosition. While orbiting the owner, the radius grows to distanceFromCenter and the idle
 * catch speed applies. While attacking, the radius shrinks to zero and the catch speed rises with
 * time. Owner and target are serialized, but only the owning side searches for targets, hits and
 * destroys.
 */
using UnityEngine;

public class Firestar : MonoBehaviourEx, RegistrableInstance
{
	public string hitResource;
	public string startBoneName = string.Empty;
	
	[HideInInspector] public NetInstance owner;
	[HideInInspector] public NetInstance target;
	
	[HideInInspector] public float damage = 20f;
	[HideInInspector] public float impulse = 100f;
	
	public float staticStartFadeTime = 0.3f;
	[HideInInspector] public float duration = 30f;
	
	public Vector3 relativePosition = Vector3.zero;
	public float catchSpeedIdle = 10000f;
	public float catchSpeedAttack = 100f;
	public float catchSpeedAttackMultiplyByTime = 2f;

	public Vector3 eulers = Vector3.zero;
	public Vector3 eulersSpeeds = Vector3.zero;
	
	public Vector3 distanceFromCenter = Vector3.one;
	public float distanceSpeed = 10f;
	
	public float searchFrequency = 0.1f;
	public float searchRadius = 0.5f;
	
	bool initialized;
	/// <summary>
	/// Reset every frame while the star orbits its owner, so the attack speed ramps up from the
	/// moment a foe is picked.
	/// </summary>
	float targetStartTime;

	Vector3 basePosition;
	Quaternion baseRotation;
	
	
	Vector3 usedDistanceFromCenter = Vector3.zero;
	
	float nextSearchTime;
	
	float startTime;
	
	void Awake()
	{
		Net.EnsureObserverdByReliable(this);
	}
	
	public NetInstance GetInstance() 
	{ 
		return owner; 
	}
		
	void Start ()
	{
		startTime = Map.WorldTime;
		
		// Offsets the spin by a random time so each star starts at a different orbit phase: each
		// angle is speed × seed, wrapped into 0–360.
		float randomOriginSeed = Random.Range(0, 100000);
		eulers.x = Mathf.Repeat(eulersSpeeds.x * randomOriginSeed, 360f);
		eulers.y = Mathf.Repeat(eulersSpeeds.y * randomOriginSeed, 360f);
		eulers.z = Mathf.Repeat(eulersSpeeds.z * randomOriginSeed, 360f);
	}
		
	public void Update ()
	{
		bool destroy = false;
		
		// The orbit radius goal is the full distanceFromCenter while orbiting the owner and zero
		// while attacking.
		Vector3 usedDistanceFromCenterTarget = target == owner ? distanceFromCenter : Vector3.zero;
		
		if (target)
		{
			Vector3 targetCenter = GameObjectEx.Center(target.gameObject);
			Quaternion targetRotation = target.transform.rotation;
			
			basePosition = targetCenter;
			
			// On the first synchronized frame the star snaps to the target's centre and rotation,
			// or to startBoneName's bone if found. The radius starts at its goal.
			if (!initialized && isSynchronized)
			{					
				initialized = true;
				
				baseRotation = targetRotation;
				
				transform.position = basePosition;
				transform.rotation = baseRotation;
				
				if (!string.IsNullOrEmpty(startBoneName))
				{
					Transform customStart = GameObjectEx.FindInChildren( target.transform, startBoneName );
					
					if (customStart)
					{
						transform.position = customStart.position;
						transform.rotation = customStart.rotation;
					}
					else
					{
						DebugEx.LogError("Firestar: bone not found: " + startBoneName);
					}
				}
				
				usedDistanceFromCenter = usedDistanceFromCenterTarget;
				
				targetStartTime = Map.WorldTime;
			}
			else
			{
				// Later frames realign only the up axis and keep the yaw captured at start.
				baseRotation = Quaternion.FromToRotation(baseRotation.QuaternionUp(), targetRotation.QuaternionUp()) * baseRotation;
			}
			
			if (isMine && target != owner)
			{
				float distanceToTarget = Vector3.Distance(transform.position, targetCenter);
				// Within 0.3 of the target's centre, the owner applies SphereDamage credited to
				// the owner and spawns the optional hit resource.
				if (distanceToTarget < 0.3f)
				{
					DebugEx.DropText(gameObject, "HIT!");
					
	                NetHit.SphereDamage(transform.position, damage, "firestar", transform.position, impulse, 0.5f, SphereDamageType.allConstantDamage, owner, string.Empty);
					
					if (!string.IsNullOrEmpty(hitResource))
						Net.Instantiate(hitResource, transform.position, transform.rotation);
					
					destroy = true;	
				}
			}
		}
		else if (isMine)
		{
			// A lost target sends the star back to orbit the owner. With no owner either, the star
			// is destroyed.
			if (owner)
				target = owner;
			else
				destroy = true;
		}
		
		if (target == owner)
			targetStartTime = Map.WorldTime;
		
		// The attack speed grows linearly with time. With 100 and a multiplier of 2 it is 100 at
		// once, 300 after 1 s and 500 after 2 s.
		float catchSpeed = target == owner ? catchSpeedIdle : catchSpeedAttack * (1 + (Map.WorldTime - targetStartTime)*catchSpeedAttackMultiplyByTime);
		
		// Ramps up from zero over staticStartFadeTime, so at 0.15 s of 0.3 the speed is halved.
		// The factor is not clamped and keeps growing past 1.
		if (staticStartFadeTime > 0)
			catchSpeed *= (Map.WorldTime - startTime) / staticStartFadeTime;
		
		transform.rotation = baseRotation;
		
		Vector3 targetPosition = baseRotation * ((Quaternion.Euler(eulers) * usedDistanceFromCenter));
		targetPosition += ((target ? target.transform.rotation : baseRotation) * relativePosition);
		
		// Vector3.Lerp clamps its factor to 1, so the idle speed of 10000 effectively puts the
		// star on its orbit point each frame.
		transform.position = Vector3.Lerp(transform.position, basePosition + targetPosition, catchSpeed * Time.deltaTime);
		usedDistanceFromCenter = Vector3.Lerp(usedDistanceFromCenter, usedDistanceFromCenterTarget, distanceSpeed * Time.deltaTime);
		
		eulers.x += eulersSpeeds.x * Time.deltaTime;
		eulers.y += eulersSpeeds.y * Time.deltaTime;
		eulers.z += eulersSpeeds.z * Time.deltaTime;
		
		
		if (isMine)
		{
			if (target == owner)
			{
				// Resolve target 
				if (Map.WorldTime > nextSearchTime)
				{
					nextSearchTime = Map.WorldTime + searchFrequency;
					
					NetInstance foundTarget = SeachVisibleTarget(transform.position, searchRadius, FilterInstance);
					
					if (foundTarget)
					{
						target = foundTarget;
						
						// Marks the chosen foe for 1 s, so FilterInstance, in this star or any
						// other, rejects it.
						Untargetable ut = foundTarget.gameObject.AddComponent<Untargetable>();
						ut.duration = 1f;
						
						DebugEx.DropText(foundTarget.gameObject, "Targeted");
					}
				}
			}
			
			// The lifetime ends only while orbiting the owner. An attacking star keeps going until
			// it hits or loses its target.
			if (target == owner && startTime != 0f && duration > 0 && Map.WorldTime > startTime + duration)
				destroy = true;
		}
		
		if (destroy)
		{
			DebugEx.DropText(gameObject, "Destroyed");
			Net.Destroy(gameObject);
		}
	}
	
	/// <summary>
	/// Returns the nearest accepted instance. It skips instances centred within 0.01 of the point,
	/// those no closer than the best so far, those the filter rejects, and those for which
	/// RaycastVisibility returns true. The filter runs only for candidates that would improve the
	/// result.
	/// </summary>
	static NetInstance SeachVisibleTarget ( Vector3 position, float findRadius, FilterInstanceHandler filter )
	{		
		NetInstance foundInst = null;
		float distance = 0f;
		
		foreach (Collider c in Physics.OverlapSphere(position, findRadius))
		{			
			if (c == null)
				continue;
			
			NetInstance newFoundInst = NetInstance.FindInParents(c.gameObject);
			if (!newFoundInst)
				continue;
			
			Vector3 diff = GameObjectEx.Center(newFoundInst.gameObject) - position;
			float newDistance = diff.magnitude;
			
			if (newDistance <= 0.01f)
				continue;
			
			if ( newDistance >= distance && foundInst != null )
				continue;
			
			if (filter != null && !filter.Invoke(newFoundInst))
				continue;
			
			Vector3 direction = diff / newDistance;
			if (RaycastHitEx.RaycastVisibility(position, direction, newDistance, c))
				continue;
		
			foundInst = newFoundInst;
			distance = newDistance;
		}
		
		return foundInst;
	}
	
	public delegate bool FilterInstanceHandler ( NetInstance ni );
	
	/// <summary>
	/// Rejects the owner, characters without animation or hit components, the owner's friends, and
	/// any Untargetable instance.
	/// </summary>
	bool FilterInstance ( NetInstance ni )
	{
		if (ni == owner)
			return false;
		
		if (!ni.GetComponent<CharacterAnimationHandler>())
			return false;
		
		if (!ni.GetComponent<HitableBase>())
			return false;
		
		if (owner && Afiliable.AreFriendly(owner.gameObject, ni.gameObject))
			return false;
		
		if (ni.GetComponent<Untargetable>())
			return false;			
		
		return true;
	}
	
	public override void OnSerializeNetworkViewEx (BitStreamEx stream, NetworkMessageInfoEx info)
	{
		// Syncing the target makes remote sides switch between orbiting and attacking when the
		// owner does.
		stream.Serialize(ref owner);
		stream.Serialize(ref target);
	}
}
