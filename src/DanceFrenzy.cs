/*
 * Keeps a spinning effect centred on a target and makes nearby characters dance toward that
 * target. The owning side chooses the dance. It uses the target's requested animation if that is
 * tagged as a dance, otherwise a random owned dance, and serializes the name together with the
 * target. Each side then searches a sphere for instances it owns that pass FilterInstance and
 * calls DanceNow on each one. The owner destroys the effect after duration, or when the target is
 * gone or dead.
 */
using System.Collections.Generic;
using UnityEngine;

public class DanceFrenzy : MonoBehaviourEx, RegistrableInstance
{

	[HideInInspector] public NetInstance targetInstance;
	HitableBase hitable;
	Customizer customizer;
	CharacterAnimationHandler cah;
	AnimationEventHandler aeh;
	
	public float affectRadius = 5f;
	/// <summary>
	/// Caps how many dancers are driven per frame. 0 means no limit.
	/// </summary>
	int affectCount = 0;
	public float duration = 30f;
	public float rotationSpeed = 90f;
	
	string danceAnimName = string.Empty;
	
	float startTime;
	
	void Awake()
	{
		Net.EnsureObserverdByReliable(this);
	}
	
	public NetInstance GetInstance() 
	{ 
		return targetInstance; 
	}
		
	void OnDamaged ( float damage, bool pain )
	{
		if (!isMine)
			return;
	}
	
	void Start()
	{
		startTime = Map.WorldTime;
		
		if (targetInstance)
		{
			hitable = targetInstance.GetComponent<HitableBase>();
			hitable.Damaged += OnDamaged;
			
			customizer = targetInstance.GetComponent<Customizer>();
			cah = targetInstance.GetComponent<CharacterAnimationHandler>();
			aeh = cah ? cah.Anim: null;
		}
	}
	
	void LateUpdate ()
	{
		if (targetInstance)
		{
			transform.position = GameObjectEx.Center(targetInstance.gameObject);
			// Realigns only the up axis to the target's, keeping the spin already accumulated
			// around it.
			transform.rotation = Quaternion.FromToRotation( transform.rotation.QuaternionUp(), targetInstance.transform.rotation.QuaternionUp()) * transform.rotation;
		}
		
		// The spin applies even without a target, at 90 degrees per second around local Y by
		// default.
		transform.rotation *= Quaternion.Euler(0f, rotationSpeed * Time.deltaTime, 0f);
		
		if (isMine)
		{
			if (customizer && cah && aeh)
			{
				string newDanceAnimName = cah.RequestedAnim;
				// A dance the target already requested is reused. Otherwise a random owned dance
				// is drawn, which can change the chosen dance from frame to frame.
				if (string.IsNullOrEmpty(newDanceAnimName) || !aeh.IsTagged(newDanceAnimName, AnimationTag.dance))
				{
					List<AnimationData> dances = customizer.OwnedDanceAnimations;
					
					if (dances != null && dances.Count > 0)
						newDanceAnimName = dances[ Random.Range(0, dances.Count) ].clip.name;
					else
						newDanceAnimName = string.Empty;
				}
				
				danceAnimName = newDanceAnimName;
			}
			
			// The comparison with null uses Unity's overloaded equality, so a destroyed target
			// also ends the effect.
			if (Map.WorldTime > startTime + duration || targetInstance == null || (hitable && !hitable.Alive))
				Net.Destroy(gameObject);
		}
		
		// Make everyone around dance
		if (!string.IsNullOrEmpty(danceAnimName) && targetInstance)
		{
			// Runs on every side. Each side drives only characters it owns, because FilterInstance
			// and the check below both require isMine.
			List<FoundData> dancingTargets = SeachVisibleTarget(transform.position, affectRadius, FilterInstance);
		
			// Results are sorted nearest first, so a nonzero affectCount keeps the closest
			// dancers.
			for ( int i = 0; i < dancingTargets.Count && (affectCount == 0 || i < affectCount); i++ )
			{
				NetInstance dancer = dancingTargets[i].ni;
				
				CharacterAnimationHandler newCah = dancer.GetComponent<CharacterAnimationHandler>();
				if (!newCah || !dancer.isMine)
					continue;
				
				// Use direction
				Vector3 direction = Vector3.zero;
				{
					Vector3 dirToTarget = targetInstance.transform.position - dancer.transform.position;
					// Removes the part of the direction that lies along the dancer's gravity, so
					// the dancer faces the target horizontally. Within about 3 cm the direction
					// stays zero, which includes the target itself when it is owned here.
					if (dirToTarget.sqrMagnitude > 0.001f)
					{									
						Vector3 up = Gravitable.GetUsedGravity(dancer.gameObject).normalized;
						dirToTarget -= Vector3.Dot(up, dirToTarget) * up;
						
						direction = dirToTarget.normalized;
					}
				}
				
				newCah.DanceNow(danceAnimName, direction);
				DebugEx.DropText(dancer.gameObject, "Sending Dance");
			}
		}
	}
	
	public override void OnSerializeNetworkViewEx(BitStreamEx stream, NetworkMessageInfoEx info)
	{
	    stream.Serialize(ref targetInstance);
		// Serializing the name lets non-owning sides drive their own dancers with the owner's
		// choice.
		stream.Serialize(ref danceAnimName);
	}
	
	class FoundData
	{
		public NetInstance ni;
		public float points;
		
		public static int Comparison ( FoundData a, FoundData b )
		{
			if (a.points < b.points)
				return -1;
			if (a.points > b.points)
				return 1;
			return 0;
		}
	}
	
	public delegate bool FilterInstanceHandler ( NetInstance ni );
	
	/// <summary>
	/// Collects each NetInstance touching the sphere once, since one instance can own several
	/// colliders. Keeps those the filter accepts and sorts them by distance between centres,
	/// nearest first.
	/// </summary>
	static List<FoundData> SeachVisibleTarget ( Vector3 position, float findRadius, FilterInstanceHandler filter )
	{		
		List<FoundData> points = new List<FoundData>();
		List<NetInstance> foundInsts = new List<NetInstance>();
		
		foreach (Collider c in Physics.OverlapSphere(position, findRadius))
		{			
			if (c == null)
				continue;
			
			NetInstance foundInst = NetInstance.FindInParents(c.gameObject);
			if (!foundInst || foundInsts.Contains(foundInst))
				continue;
			
			Vector3 diff = GameObjectEx.Center(foundInst.gameObject) - position;
			float distance = diff.magnitude;
			
			if (filter != null && !filter.Invoke(foundInst))
				continue;
			
			FoundData fd = new FoundData();
			fd.ni = foundInst;
			fd.points = distance;
			
			points.Add(fd);
			foundInsts.Add(foundInst);
		}
		
		points.Sort(FoundData.Comparison);
				
		return points;
	}
		
	/// <summary>
	/// Friendly and Untargetable characters are rejected, except the target itself, which passes
	/// both checks.
	/// </summary>
	bool FilterInstance ( NetInstance ni )
	{
		if (!ni.isMine)
			return false;
		
		if (!ni.GetComponent<CharacterAnimationHandler>())
			return false;
		
		if (!ni.GetComponent<HitableBase>())
			return false;
		
		if (targetInstance && ni != targetInstance && Afiliable.AreFriendly(targetInstance.gameObject, ni.gameObject))
			return false;
		
		if (ni.GetComponent<Untargetable>() && ni != targetInstance)
			return false;			
		
		return true;
	}
}
