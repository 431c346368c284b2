/*
 * Applies a timed berserk effect to a networked character. On every side, once the target is known
 * and synchronized, the effect follows the target, sets the Customizer's berserk flag and keeps
 * its attachables on their bones. The owning side adds three handlers to the target: a hit filter
 * that scales damage the target receives, a hit modifier that scales the damage and impulse it
 * deals, and a melee result handler that counts combos. It also swaps the weapon for hands, plays
 * an optional animation once, and destroys the effect after duration. OnDestroyEx removes the
 * handlers.
 */
using System.Collections.Generic;
using UnityEngine;

public class Berserk : MonoBehaviourEx, RegistrableInstance
{
	/// <summary>
	/// Holds enabled effects only, since OnEnable adds and OnDisable removes, so HasWithOwner
	/// ignores disabled ones.
	/// </summary>
	static List<Berserk> instances = new List<Berserk>();
	
	public float sentDamageMultiplier = 2f;
	public float sentImpulseMultiplier = 2f;
	public float receivedDamageMultiplier = 2f;
	public float duration = 30f;
	
	public int maxCombo = 3;
	public bool USE_COMBO_MODE = true;
	/// <summary>
	/// Seconds after the last damaging melee hit before LateUpdate clears the combo count.
	/// </summary>
	float comboDuration = 3f;
	
	[System.Serializable]
	public class AttachableData
	{
		public string resource;
		public string boneName;
		
		Transform attachableCache;
		Transform boneCache;
		Transform rootCache;
		
		public void Update ( Transform root )
		{
			// Looks up the bone again when none is cached or the root has changed. If the bone is
			// missing, the root itself is used so the attachable still has a parent.
			if (boneCache == null || rootCache != root)
			{											
				boneCache = GameObjectEx.FindInChildren(root, boneName);
				
				if (boneCache == null)
				{
					DebugEx.LogError("Bone not found: " + boneName);
					boneCache = root;
				}
			}
			
			rootCache = root;
			
			// Instantiated once at the bone's pose and parented to it, so it follows the bone
			// without being moved each frame. If the resource is missing, each later call tries
			// again.
			if (attachableCache == null)
			{				
				GameObject go = AtmoResources.Get(resource);
				if (go)
				{
					GameObject instantiated = (GameObject)Object.Instantiate(go, boneCache.position, boneCache.rotation);
					if (instantiated)
					{
						attachableCache = instantiated.transform;
						attachableCache.transform.parent = boneCache;
					}
				}
			}
		}
		
		public void Destroy ()
		{
			if (attachableCache)
				GameObjectEx.Destroy( attachableCache.gameObject);
		}
		
	}
	
	public List<AttachableData> attachables = new List<AttachableData>();
	
	public NetInstance targetInstance;
	public string animName;
	float startTime;
	
	// Runtime
	bool hitterFilterInitialized = false;
	/// <summary>
	/// Set by ResultHandler to now plus comboDuration. Stays 0 when there are no recent hits.
	/// </summary>
	float resetComboTime = 0f;
	int currentComboCount = 0;
	Hitable targetHitable;
	Customizer customizer;
	HitModifier modifier;
	
	bool animationPlayed;
	
	CharacterUserInput cui;
	
	void Awake()
	{
		Net.EnsureObserverdByReliable(this);
	}
	
	public NetInstance GetInstance() 
	{ 
		return targetInstance; 
	}

	void OnEnable()
	{
		instances.Add(this);
	}
	
	void OnDisable()
	{
		instances.Remove(this);
	}
	
	public static bool HasWithOwner ( NetInstance owner )
	{
		foreach ( Berserk b in instances )
			if (b.targetInstance == owner)
				return true;
		return false;
	}
	
	void Start()
	{
		startTime = Map.WorldTime;
	}
	
	void LateUpdate ()
	{
		if (targetInstance && isSynchronized)
		{
			if (!hitterFilterInitialized)
			{
				// The flag is set before the checks, so components are looked up only once even if
				// the target has no Hitable.
				hitterFilterInitialized = true;
				targetHitable = targetInstance.GetComponent<Hitable>();
				customizer = targetInstance.GetComponent<Customizer>();
				modifier = targetInstance.GetComponent<HitModifier>();
				cui = targetInstance.GetComponent<CharacterUserInput>();
				
				if (targetHitable && isMine)
				{
					// Index 0 makes this filter and modifier run ahead of any already registered.
					targetHitable.Filters.Insert(0, new HitFilterHandler(Filter));	
					modifier.Modifiers.Insert(0, new HitModifierHandler(Modifier));
					cui.MeleeHitResultHandlers.Add(new CharacterUserInput.ResultHandler(ResultHandler));
				}
			}
			
			if (customizer)
				customizer.IsBerserk = true;

			Transform root = targetInstance.transform;
			
			transform.position = root.position;
			transform.rotation = root.rotation;
			
			foreach ( AttachableData ad in attachables )		
				ad.Update(root);
		}
			
		if (isMine)
		{				
			// Once world time passes resetComboTime, the combo drops back to zero.
			if (USE_COMBO_MODE && Map.WorldTime > resetComboTime)
			{
				resetComboTime = 0f;
				if (currentComboCount > 0)
				{
					DebugEx.DropText(gameObject, "reset combo");
					currentComboCount = 0;
				}
			}				
			
			if (customizer)
			{
				Weapon weapon = customizer.CurrentWeapon;
				// Any weapon whose name lacks "hands" triggers UnequipHands and a Refresh.
				if (weapon && !weapon.name.Contains("hands"))
				{
					customizer.UnequipHands();
					customizer.Refresh();
				}
				
				if (!animationPlayed && !string.IsNullOrEmpty(animName))
				{
					CharacterAnimationHandler cah = customizer.GetComponent<CharacterAnimationHandler>();
					
					if (cah)
						cah.Play(animName);
					
					// Marked as played even when no animation handler exists, so the animation is
					// tried only once.
					animationPlayed = true;
				}
			}
			
			if (Map.WorldTime > startTime + duration)
				Net.Destroy(gameObject);
		}
	}
	
	bool Filter ( ref HitSourceInfo info, ref bool block, ref bool doDamageEffects )
	{
		// Scales damage the target receives, so 10 becomes 20 at the default multiplier of 2.
		// Always returns false and leaves the block flags unchanged.
		info.damage *= receivedDamageMultiplier;
		return false;
	}
	
	void Modifier ( ref HitModifierData data )
	{
		if (USE_COMBO_MODE && maxCombo > 0)
		{
			// The bonus grows linearly with the combo. With a multiplier of 2 and maxCombo 3,
			// combos 0, 1 and 3 give ×1, ×1.33 and ×2. Requiring maxCombo above zero avoids
			// dividing by zero.
			float frac = (float)currentComboCount / (float)maxCombo;
			
			data.damage *= 1 + (sentDamageMultiplier - 1) * frac;
			data.impulse *= 1 + (sentImpulseMultiplier - 1) * frac;
		}
		else
		{
			data.damage *= sentDamageMultiplier;
			data.impulse *= sentImpulseMultiplier;
		}
	}
	
	void ResultHandler ( NetHit.Result[] hrs )
	{
		// Each damaging hit in the batch adds one to the combo, capped at maxCombo, and pushes the
		// reset deadline forward. Hits with zero damage change nothing.
		foreach ( NetHit.Result hr in hrs )
			if (hr.hitInfo.damage > 0f)
			{
				resetComboTime = Map.WorldTime + comboDuration;
				currentComboCount = Mathf.Min(maxCombo, currentComboCount+1);
				DebugEx.DropText(gameObject, "combo! " + currentComboCount);
			}
	}
	
	public override void OnSerializeNetworkViewEx (BitStreamEx stream, NetworkMessageInfoEx info)
	{
		stream.Serialize(ref targetInstance);
	}
	
	void OnDestroyEx ()
	{
		// The new delegates built here compare equal to the ones inserted earlier because their
		// target and method match.
		if (isMine)
		{
			if (targetHitable)
				targetHitable.Filters.Remove(new HitFilterHandler(Filter));
			
			if (modifier)
				modifier.Modifiers.Remove(new HitModifierHandler(Modifier));				
			
			if (cui)
				cui.MeleeHitResultHandlers.Remove(new CharacterUserInput.ResultHandler(ResultHandler));
			
			if (customizer)
				customizer.IsBerserk = false;
			
			if (targetInstance)
			{
				CharacterAnimationHandler cah = targetInstance.GetComponent<CharacterAnimationHandler>();
				
				if (cah)
					cah.InvalidateCurrentMoveAnim();
			}
		}
		
		// Runs on every side, since each side instantiated its own attachables.
		foreach ( AttachableData ad in attachables )		
			ad.Destroy();
	}
}
