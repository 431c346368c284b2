/*
 * Makes a networked shield follow a protected object and absorb the damage of hits on it until its
 * hitpoints or its time run out. On the first frame with a target, Update inserts Filter into the
 * target's Hitable filters. After that it keeps the shield at the target's collider centre, and on
 * the owner it counts down time and decides alive. Emitters stop when the shield is dead, and the
 * owner destroys it once their particles drain. Serialization carries protectedInstance and alive
 * to the other peers, and OnDestroyEx unhooks the filter.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class ShieldAura : MonoBehaviourEx, RegistrableInstance
{
	/// <summary>
	/// Absorbed damage comes out of this pool; once it reaches zero the owner marks the shield
	/// dead.
	/// </summary>
	public float hitpointsLeft = 45.0f;

	public float shieldTotalTime = 30.0f;
	public float absorbRatio = 1.0f;
	public string blockedResource = "p_blocked";
	public List<HitInfoData> filters = new List<HitInfoData>();

	public bool relativeRotation = true;

	[HideInInspector]
	public NetInstance protectedInstance = null;
	private Hitable protectedHitable = null;

	private bool alive = true;
	/// <summary>
	/// Collected in Awake including inactive children, so disabled emitters are also switched by
	/// alive.
	/// </summary>
	private ParticleEmitter[] pes = null;
	private float timeLeft;
	private bool hitterFilterInitialized = false;

	#region Unity Lifecycle

	private void Awake()
	{
		Net.EnsureObserverdByReliable(this);
		pes = base.GetComponentsInChildren<ParticleEmitter>(true);
	}

	public NetInstance GetInstance()
	{
		return protectedInstance;
	}

	private void Start()
	{
		timeLeft = shieldTotalTime;
	}

	public virtual void Update()
	{
		if(protectedInstance)
		{
			// Runs once, on the first frame protectedInstance is set; Filter goes to the front of
			// the list only when this peer owns the protected Hitable.
			if(!hitterFilterInitialized)
			{
				hitterFilterInitialized = true;
				protectedHitable = protectedInstance.GetComponent<Hitable>();

				if(protectedHitable && Net.IsMine(protectedHitable.gameObject))
				{
					protectedHitable.Filters.Insert(0, this.Filter);
				}
			}

			base.transform.position = protectedInstance.collider.Center();

			if(relativeRotation)
			{
				base.transform.rotation = protectedInstance.transform.rotation;
			}
			else
			{
				// Turns only far enough to line the shield's up axis up with the target's, keeping
				// the rest of its own heading.
				base.transform.rotation = Quaternion.FromToRotation(MathfEx.QuaternionUp(base.transform.rotation), MathfEx.QuaternionUp(protectedInstance.transform.rotation)) * base.transform.rotation;
			}
		}

		// IMPORTANTE:
		// particulas soh nao estao sincronizadas manualmente, por que soh há um owner, por isto a coop rpc esta sendo
		// mandada de outro owner e nao dele. Para resolver isto, todos que não foram ele mesmo usam readonly e sincronizam.

		if(isMine)
		{
			timeLeft -= Time.deltaTime;
			// Only the owner computes alive; other peers receive it through
			// OnSerializeNetworkViewEx.
			alive = (hitpointsLeft != 0.0f && protectedInstance != null && timeLeft > 0.0f);
		}

		int particleCount = 0;

		if(pes != null)
		{
			foreach(ParticleEmitter pe in pes)
			{
				if(pe)
				{
					pe.emit = alive;
					particleCount += pe.particleCount;
				}
			}
		}

		// Waits for particles that were already emitted to die out after emission stopped, so the
		// shield fades rather than vanishing.
		if(isMine && !alive && particleCount == 0)
		{
			Net.Destroy(gameObject);
		}

		if(isMine)
		{
			DebugEx.Log(this.gameObject, "hitpointsLeft: " + hitpointsLeft);
		}
	}

	#endregion

	private bool Filter(ref HitSourceInfo info, ref bool block, ref bool doDamageEffects)
	{
		if(string.IsNullOrEmpty(info.data))
		{
			return false;
		}

		// Every entry must match: the hit data must contain text exactly when contain is true, and
		// one mismatch leaves the hit unshielded.
		foreach(HitInfoData filter in filters)
		{
			bool containsFilter = info.data.Contains(filter.text);
			bool expectedFilter = filter.contain;
			bool meetsCondition = (containsFilter == expectedFilter);

			if(!meetsCondition)
			{
				DebugEx.DropText(this.gameObject, "Can't SHIELD: " + info.data, true, false, 5.0f);
				return false;
			}
		}

		if(hitpointsLeft < 0.0f)
		{
			doDamageEffects = false;
			return true;
		}

		// Negative damage empties the shield and leaves the hit's damage unchanged.
		if(info.damage < 0.0f)
		{
			hitpointsLeft = 0.0f;
		}
		else
		{
			// Example: 45 hitpoints, damage 20 and absorbRatio 0.5 give 10 absorbed, so damage 10
			// passes on and 35 hitpoints remain.
			float neededToShield = Mathf.Min(hitpointsLeft, info.damage*absorbRatio);
			info.damage = info.damage - neededToShield;
			hitpointsLeft = Mathf.Max(hitpointsLeft - neededToShield, 0.0f);

			if(info.damage == 0.0f)
			{
				doDamageEffects = false;
			}
		}

		if(!string.IsNullOrEmpty(blockedResource))
		{
			// Turns the blocked effect to face from the shield's centre toward the point of
			// impact.
			Vector3 diff = info.position - gameObject.Center();
			Vector3 direction = diff.normalized;
			Quaternion rotation = Quaternion.LookRotation(direction, transform.up);

			MathfEx.SanityCheck(ref rotation, "ShieldAura.Filter");
			Net.Instantiate(blockedResource, gameObject.Center(), rotation);
		}

		return false;
	}

	#region Net

	public override void OnSerializeNetworkViewEx(BitStreamEx stream, NetworkMessageInfoEx info)
	{
		stream.Serialize(ref protectedInstance);
		stream.Serialize(ref alive);
	}

	public virtual void OnDestroyEx()
	{
		if(protectedHitable)
		{
			// Delegate equality compares target and method, so this new delegate removes the one
			// inserted in Update.
			protectedHitable.Filters.Remove(this.Filter);
		}
	}

	#endregion

	#region Nested

	[Serializable]
	public class HitInfoData
	{
		public string text;
		public bool contain;
	}

	#endregion

}
