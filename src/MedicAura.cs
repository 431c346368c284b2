/*
 * Creates a healing area that, on the owning side, periodically heals damaged friendly characters
 * within its radius from a limited pool. Every healShotFrequency seconds it gathers living friends
 * who are missing health, sorts them nearest first and splits up to healHitpointsPerShot among
 * them. Each share is sent as a remote Heal message with a particle effect. The aura is destroyed
 * after maxAliveTime, when the owner is gone, or soon after the pool runs out. Only the particles
 * name is serialized, and each side spawns those particles once after synchronization.
 */
using System.Collections.Generic;
using UnityEngine;

public class MedicAura : MonoBehaviourEx, RegistrableInstance 
{

	public NetInstance owner;
	
	public float healHitpointsTotal = 50f;
	public float healHitpointsPerShot = 10f;
	public float healShotFrequency = 0.5f;

	public float radius = 3f;
	public float maxAliveTime = 40f;
	
	bool healOthers = true;
	
	[HideInInspector] public string particles = string.Empty;
	
	float destroyTime = 0f;
	/// <summary>
	/// Pushed to one second after each scheduled heal. Once the pool is empty the heals stop and
	/// this deadline ends the aura, 1.5 s after the last heal at the default frequency.
	/// </summary>
	float destroyByNoHitpointsLeftTime = 0f;
	float nextHealingTime = 0f;
	float healHitpointsLeft = 0f;
	bool initialized = false;
	
	/// <summary>
	/// True selects an even split, false a split in proportion to missing health.
	/// </summary>
	static bool SIMPLE_HEALING = true;
	
	void Awake()
	{
		Net.EnsureObserverdByReliable(this);
	}
	
	public NetInstance GetInstance() 
	{ 
		return owner; 
	}

	void Start()
	{
		nextHealingTime = Map.WorldTime + healShotFrequency;
		destroyByNoHitpointsLeftTime = nextHealingTime + 1f;
		healHitpointsLeft = healHitpointsTotal;
		destroyTime = Map.WorldTime + maxAliveTime;
	}
	
	public override void OnSerializeNetworkViewEx (BitStreamEx stream, NetworkMessageInfoEx info)
	{
		stream.Serialize(ref particles);
	}
	
	struct HealTargetInfo {
		
		public HitableBase hb;
		public float distance;
		public float hpRequired;
		
		public static int Comparison ( HealTargetInfo hti1, HealTargetInfo hti2 )
		{
			if (hti1.distance > hti2.distance)
				return 1;
			if (hti1.distance < hti2.distance)
				return -1;
			return 0;
		}
		
		public int SendHealing ( int points )
		{
			// Caps the amount at the target's missing health and returns what was sent, which the
			// caller subtracts from the pool. For example, 5 points to a target missing 3 sends 3.
			// Zero sends nothing.
			points = (int)Mathf.Min(hpRequired, points);
			
			if (points > 0)
			{
				Net.BroadcastRemoteMessage(hb.gameObject, "Heal", points.ToString(), false);
				Net.Instantiate("p_medic_applied", hb.transform.position, hb.transform.rotation);
			}
			return points;
		}
	}
	
	void Update()
	{
		if (!initialized && isSynchronized)
		{
			initialized = true;
			// Spawned once per side after synchronization, because the particles name arrives
			// through serialization.
			AtmoResources.Instantiate(particles, transform, true);
		}
		
		if (isMine)
		{
			DebugEx.Log(gameObject, string.Format("HP: {0:0.00} Time: {1:0.00}", healHitpointsLeft, destroyTime - Map.WorldTime));
	
			if (Map.WorldTime > destroyTime || Map.WorldTime > destroyByNoHitpointsLeftTime || !owner)
			{
				Net.Destroy(gameObject);
				DebugEx.DropText(gameObject, "Destroyed!");
			}
			else if (Map.WorldTime > nextHealingTime && healHitpointsLeft > 0)
			{
				DebugEx.DropText(gameObject, "Heal");
				
				nextHealingTime = Map.WorldTime + healShotFrequency;
				destroyByNoHitpointsLeftTime = nextHealingTime + 1f;
				
				Vector3 myPosition = transform.position;
				
				List<HealTargetInfo> healTargets = new List<HealTargetInfo>();
				float totalRequiedHealth = 0f;
				
				foreach ( Collider c in Physics.OverlapSphere(transform.position, radius) )
				{
					CharacterUserInput cui = c.GetComponent<CharacterUserInput>();
					
					if (cui == null)
						continue;
					
					if (!healOthers)
					{
						NetInstance ni = NetInstance.FindInParents( c.gameObject );
						if (ni != owner)
							continue;
					}
					
					if (!Afiliable.AreFriendly( owner.gameObject, c.gameObject ))
						continue;
					
					HitableBase hb = c.GetComponent<HitableBase>();
					if (hb == null || !hb.Alive)
						continue;
					
					// Characters at full health are skipped so they take no share.
					float hpRequired = hb.StartHitPoints - hb.Hitpoints;
					
					if (hpRequired <= 0f)
						continue;
					
					HealTargetInfo hti;
					hti.hb = hb;
					hti.hpRequired = hpRequired;
					totalRequiedHealth += hti.hpRequired;
					hti.distance = Vector3.Distance(myPosition, hb.transform.position);
					
					healTargets.Add(hti);
				}
				
				healTargets.Sort(HealTargetInfo.Comparison);
				
				// With the defaults, 10 per shot from a pool of 50 gives five full shots.
				float usedHealth = Mathf.Min(healHitpointsPerShot, healHitpointsLeft);

				if (SIMPLE_HEALING)
				{
					if (healTargets.Count > 0)
					{					
						// The even split is truncated to an int. Ten points across 3 targets gives
						// 3 each, and the leftover point stays in the pool. With more than 10
						// targets each share is 0 and nothing is healed.
						int pointsPerTarget = (int)(usedHealth / healTargets.Count);
					
						foreach ( HealTargetInfo hti in healTargets )
						{
							healHitpointsLeft -= hti.SendHealing(pointsPerTarget);
						}
					}
				}
				else
				{			
					if (totalRequiedHealth > 0)
					{					
						foreach ( HealTargetInfo hti in healTargets )
						{
							// The proportional split is truncated. Targets missing 30 and 10, with
							// 10 to spend, receive 7 and 2.
							int healthToSend = (int)(hti.hpRequired / totalRequiedHealth * usedHealth);					
							healHitpointsLeft -= hti.SendHealing(healthToSend);
						}
					}
				}
			}
		}
	}
	

	/// <summary>
	/// Parses the remote data as an integer and only shows it as drop text. The pool is not
	/// changed.
	/// </summary>
	void AddHP ( Net.RemoteData rd )
	{
		int value = 0;
		if (int.TryParse( rd.data, out value ))
			DebugEx.DropText(gameObject, "AddHP: " + value);
		else
			DebugEx.LogError("AddHP could not parse: " + rd.data);
	}
}
