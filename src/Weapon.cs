/*
 * Base for weapon gear that plays attack animations through the character's
 * CharacterAnimationHandler and turns animation events into hit-time ticks. OnCustomized caches
 * the character components. UpdateTrigger calls PlayAnim while the trigger is held, which picks an
 * animation list (berserk, run, secondary or default), cycles through it and starts the animation.
 * Animation events for the current animation set hit, trail and combo flags. Update resets attack
 * state when the requested animation changes or damage is queued, switches trails, and turns a hit
 * request into a one-frame isHitTime that subclasses read through ConsumeHitTime. Ranged weapons
 * ignore hit events and get isHitTime straight from PlayAnimInternal.
 */
using UnityEngine;
using System;

public class Weapon : Gear
{
	/// <summary>
	/// When set, a press is buffered in stackedTrigger until an animation starts, and non-shoulder
	/// weapons then need the trigger released; when clear, PlayAnim is tried every call while held.
	/// </summary>
	private static bool USE_STACKED_TRIGGER = false;
	public string title;
	public WeaponTag weaponTag;
	public WeaponSoundTag soundTag;
	protected bool useFastMoveAttack = false;
	[HideInInspector]
	public bool triggerDown = false;
	[HideInInspector]
	public bool secondaryMode = false;
	public AlternateAction alternateAction = AlternateAction.none;
	public Transform shootOrigin = null;
	public float moveSpeedScale = 1f;
	public float moveAttackSpeedScale = 1f;

	/// <summary>
	/// World time until which trails are shown; 0 hides them.
	/// </summary>
	private float trailRendererTimer = 0f;
	private bool isHitTime = false;
	/// <summary>
	/// Set by OnHitTime, moved into isHitTime by the next Update and cleared there.
	/// </summary>
	private bool hitTimeRequest = false;
	/// <summary>
	/// Used by Direction and GetDirection in place of the weapon transform when a shootOrigin
	/// exists and DebugEx.AnimationAiming is on.
	/// </summary>
	private Quaternion shootOriginRotation = Quaternion.identity;
	private Volumer volumer = null;

	public Vector3 localDirection = new Vector3(0f, 0f, 1f);
	protected Customizer customizer;
	protected CharacterAnimationHandler cah;
	protected CharacterBehaviour cb;
	protected CharacterUserInput cui;
	protected Component[] trails;
	protected HitModifier modifier;
	protected AudioSource audioSource;
	protected RangedOwner rangedOwner;

	private bool mustReleaseTrigger = false;
	private bool stackedTrigger = false;
	private int lastAnimIndex = 0;
	public string[] animNames;
	public string[] animNames2;
	public string[] runAnimNames;
	public string[] berserkNames;
	private string[] lastAnimArray = null;
	private string currentHitAnim;
	private bool isFreezingAnim = false;
	/// <summary>
	/// Incremented on every animation start; HitGroup turns it into HG0 to HG9, so 13 gives HG3.
	/// </summary>
	private int hitGroup = 0;
	private bool comboTime = false;
	private int hitTimesSinceAnimationStarted = 0;
	/// <summary>
	/// 0 until the first hit event of the current animation, then incremented each Update, so it
	/// counts frames since that hit.
	/// </summary>
	private int hitTimeReached = 0;

	private static bool ALWAYS_AIM_ARMS = true;

	public virtual int GetPriority()
	{
		// Weapons carrying a BoneRoot get priority 0, all others 10.
		return GetComponent<BoneRoot>() == null? 10 : 0;
	}

	public float MoveAttackSpeedScale
	{
		get
		{
			float scale = moveAttackSpeedScale;
			if(useFastMoveAttack)
			{
				scale *= 2f;
			}

			return scale;
		}
	}

	public virtual bool IsShoulderMode
	{
		get
		{
			return false;
		}
	}

	public bool ConsumeHitTime()
	{
		// Read-once: returns the flag and clears it, so only the first caller in a frame sees a
		// hit time.
		bool v = isHitTime;
		isHitTime = false;
		return v;
	}

	public Volumer Volumer
	{
		get
		{
			return volumer;
		}
	}

	protected override void Awake()
	{
		base.Awake();

		volumer = GetComponent<Volumer>();
		// Adds a Volumer when none is attached, so Volumer is never null after Awake.
		if(volumer == null)
		{
			volumer = gameObject.AddComponent<Volumer>();
		}
	}

	protected virtual void Start()
	{
		if(DebugEx.Instance && DebugEx.Instance.debugSkipInitializations)
			return;

		Restore();

		foreach(ExtrudedMeshTrail emt in GetComponentsInChildren<ExtrudedMeshTrail>(true))
		{
			// Trails stay off until a trail-begin event sets the timer.
			emt.enabled = false;
		}
	}

	private void OnCustomized(Customizer customizer)
	{
		this.customizer = customizer;
		modifier = customizer.GetComponent<HitModifier>();
		rangedOwner = customizer.GetComponent<RangedOwner>();
		cah = gameObject.FindInParents<CharacterAnimationHandler>();
		cb = gameObject.FindInParents<CharacterBehaviour>();
		cui = gameObject.FindInParents<CharacterUserInput>();
		trails = GetComponentsInChildren<ExtrudedMeshTrail>(true);
		audioSource = customizer.audio;
	}

	protected virtual void Restore()
	{
		trailRendererTimer = 0f;
		isHitTime = false;
		hitTimeRequest = false;
		currentHitAnim = string.Empty;
		mustReleaseTrigger = false;
		stackedTrigger = false;
	}

	public bool IsPlayingAnim
	{
		get
		{
			return currentHitAnim != string.Empty;
		}
	}

	protected bool IsWaitingToHit
	{
		get
		{
			return IsPlayingAnim && hitTimeReached == 0;
		}
	}
	
	public virtual bool InUse()
	{
		return false;
	}

	public void Update()
	{
		if(DebugEx.Instance && DebugEx.Instance.debugSkipInitializations)
			return;

		bool restore = false;
		Hitable h = (Hitable) gameObject.FindInParents(typeof(Hitable));
		// Attack state resets when there is no animation handler, when damage is queued on the
		// owning Hitable, or when the requested animation changed.
		if(cah == null || (h != null && h.DamagedQueued))
		{
			restore = true;
		}
		else if(cah.RequestedAnim != currentHitAnim)
		{
			// The state is kept when the current animation just ended on its own and has produced
			// no hit time yet.
			if(currentHitAnim != string.Empty && cah.LastEndedRequestedAnim == currentHitAnim && hitTimesSinceAnimationStarted == 0)
			{
			}
			else
			{
				restore = true;
			}
		}

		if(restore)
		{
			trailRendererTimer = 0f;
			hitTimeRequest = false;
			currentHitAnim = string.Empty;
		}

		bool trailOn = trailRendererTimer > Map.WorldTime;

		if(trails != null)
		{
			foreach(ExtrudedMeshTrail c in trails)
			{
				c.enabled = trailOn;
				
				Renderer r = c.renderer;
				if(r)
				{
					r.enabled = trailOn;
				}
			}
		}

		// Overwrites any isHitTime not consumed since the last Update, so a hit time lasts at most
		// until the next Update.
		isHitTime = hitTimeRequest;
		if(isHitTime)
		{
			hitTimesSinceAnimationStarted++;
		}

		hitTimeRequest = false;

		if(hitTimeReached > 0)
		{
			hitTimeReached++;
		}
	}
	
	public virtual void UpdateTrigger()
	{
		if(USE_STACKED_TRIGGER)
		{
			if(triggerDown == false)
			{
				// Releasing the trigger re-arms it for the next press.
				mustReleaseTrigger = false;
			}

			if(triggerDown && mustReleaseTrigger == false)
				stackedTrigger = true;

			if(stackedTrigger && PlayAnim(false))
			{
				stackedTrigger = false;

				if(IsShoulderMode == false)
				{
					mustReleaseTrigger = true;
				}
			}
		}
		else
		{
			if(triggerDown)
			{
				PlayAnim(false);
			}
		}
	}

	protected string HitGroup
	{
		get
		{
			return "HG" + (hitGroup % 10);
		}
	}

	protected bool PlayAnim(bool allowReplay)
	{
		if(cah != null)
		{
			if(allowReplay)
			{
				return PlayAnimInternal(false, true);
			}
			else
			{
				// A new attack starts when no requested animation is playing or a parry is;
				// otherwise it continues as a combo only while the same animation runs and its
				// combo window is open.
				if(cah.IsPlayingRequestedAnim == false || cah.IsPlayingParry())
				{
					return PlayAnimInternal(false, false);
				}
				else if(cah.RequestedAnim.Equals(currentHitAnim) && comboTime)
				{
					return PlayAnimInternal(true, false);
				}
			}
		}

		return false;
	}

	private bool PlayAnimInternal(bool combine, bool allowReplay)
	{
		if(combine == false)
		{
			// A non-combo attack starts again from the first entry of whichever list is picked.
			lastAnimIndex = 0;
			lastAnimArray = null;
		}

		string[] targetAnimNames = lastAnimArray;

		// Berserk overrides any combo list and the run list.
		if(customizer != null && customizer.IsBerserk)
		{
			targetAnimNames = berserkNames;
		}

		if(targetAnimNames == null && cb != null)
		{
			// Counts as running above 10% of runSpeed; with runSpeed 6, that is any speed over
			// 0.6.
			if(cb.PlanarVelocity.magnitude > cb.runSpeed * 0.1f)
			{
				targetAnimNames = runAnimNames;
			}
		}

		if(targetAnimNames == null || targetAnimNames.Length == 0 )
		{
			// Ranged weapons always use animNames; melee weapons use animNames2 in secondary mode.
			if(this is Ranged)
				targetAnimNames = animNames;
			else if(secondaryMode)
				targetAnimNames = animNames2;
			else
				targetAnimNames = animNames;
		}

		if(targetAnimNames == null || targetAnimNames.Length == 0)
		{
			return false;
		}
		
		isFreezingAnim = targetAnimNames != runAnimNames;

		// Switching to a different list restarts at its first entry.
		if(targetAnimNames != lastAnimArray)
			lastAnimIndex = 0;
		currentHitAnim = targetAnimNames[lastAnimIndex];

		AnimationEventHandler aeh = cah.Anim;

		bool instantAnim = this is Ranged;

		// If the chosen animation is already requested, a replay stops it first; otherwise the
		// attack is refused.
		if(aeh != null && cah.RequestedAnim == currentHitAnim)
		{
			if(allowReplay)
				cah.StopRequestedAnim();
			else
				return false;
		}

		lastAnimArray = targetAnimNames;
		// The index wraps, so a list of 3 plays entries 0, 1, 2, 0 and so on.
		lastAnimIndex = (lastAnimIndex + 1) % targetAnimNames.Length;

		AnimationState aniState = null;

		if(instantAnim)
		{
			// Ranged animations start immediately and leave aniState null, so the combo start-time
			// jump below never applies to them.
			cah.PlayImmediatlyEnabling(currentHitAnim);
		}
		else
		{
			aniState = cah.Play(currentHitAnim);

			if(aniState == null)
			{
				DebugEx.LogWarning("Weapon animation not found: " + currentHitAnim);
				return false;
			}
		}

		cah.ResetHardTime();

		if(combine && aeh != null && aniState != null)
		{
			AnimationData ad = aeh[aniState.name];
			if(ad != null)
			{
				EventData ed = ad.GetEventByFunction("StartTime");
				if(ed != null)
				{
					// A combo continuation skips ahead to the animation's StartTime event.
					aniState.time = ed.time;
				}
			}
		}

		comboTime = false;
		hitGroup++;
		hitTimeReached = 0;
		hitTimesSinceAnimationStarted = 0;

		if(this is Ranged)
		{
			// Ranged weapons ignore OnHitTime, so the hit time is raised here and their
			// UpdateTrigger fires in the same call.
			isHitTime = true;
		}

		PlayChargeAnimation();

		return true;
	}

	public bool IsPlayingFreezeAnim
	{
		get
		{
			return isFreezingAnim && IsShoulderMode == false && currentHitAnim != string.Empty;
		}
	}

	public Vector3 BaseTransformPosition
	{
		get
		{
			return customizer != null? customizer.transform.position : transform.position;
		}
	}

	public void SetShootOriginRotation(Quaternion q)
	{
		shootOriginRotation = q;
	}

	public Vector3 Direction
	{
		get
		{
			// With a shootOrigin and animation aiming, the aim comes from the stored
			// shootOriginRotation rather than the weapon transform.
			if(shootOrigin && DebugEx.AnimationAiming)
			{
				return (shootOriginRotation * localDirection);
			}
			else
			{
				return transform.TransformDirection(localDirection).normalized;
			}
		}
	}

	public Vector3 GetDirection(Quaternion localRotation)
	{
		if(shootOrigin && DebugEx.AnimationAiming)
		{
			return (shootOriginRotation * (localRotation * localDirection)).normalized;
		}
		else
		{
			return transform.TransformDirection(localRotation * localDirection).normalized;
		}
	}

	public virtual Vector3 Position
	{
		get
		{
			if(shootOrigin)
			{
				// In first person, shots start from the camera position rather than the shoot
				// origin.
				if(FollowCamera.UsingFirstPersonOn(customizer.transform))
					return FollowCamera.Instance.transform.position;
				else
					return shootOrigin.position;
			}
			else
			{
				return transform.position;
			}
		}
	}

	public NetInstance NetInstance
	{
		get
		{
			return NetInstance.FindInParents(gameObject);
		}
	}

	public bool AimArms
	{
		get
		{
			// With ALWAYS_AIM_ARMS set, this is always true.
			return ALWAYS_AIM_ARMS || currentHitAnim == string.Empty || hitTimeReached <= 2;
		}
	}

	public void OnHitTime(AnimationEvent e)
	{
		if(this is Ranged)
			return;

		// Events from animations other than the current attack are ignored.
		if(currentHitAnim != e.animationState.name)
			return;

		hitTimeReached++;
		hitTimeRequest = true;

		OnHitTimeInternal(e);
	}

	public void PlayShootSound()
	{
		// The shot sound plays through Net.PlaySound only for the local owner's weapon, while
		// equip sounds below use PlaySoundLocal.
		if(isMine)
		{
			AudioClip c = WeaponSounds.GetUse(soundTag);
			if(c)
			{
				Net.PlaySound(audioSource, c, true);
			}
		}
	}
	public void PlayEquip()
	{
		if(DebugEx.Instance && DebugEx.Instance.debugSkipInitializations)
			return;

		AudioClip c = WeaponSounds.GetEquip(soundTag);
		if(c)
		{
			Net.PlaySoundLocal(audioSource, c, true);
		}
	}

	protected virtual void OnHitTimeInternal(AnimationEvent e)
	{
	}
	
	public void OnTrailBeginTime(AnimationEvent e)
	{
		if(currentHitAnim != e.animationState.name)
			return;

		// Keeps trails visible for up to 10 seconds of world time unless OnTrailEndTime clears
		// them first.
		trailRendererTimer = Map.WorldTime + 10f;
	}
	
	public void OnTrailEndTime(AnimationEvent e)
	{
		if(currentHitAnim != e.animationState.name)
			return;

		trailRendererTimer = 0f;
	}
	
	public void OnComboBeginTime(AnimationEvent e)
	{
		if(currentHitAnim != e.animationState.name)
			return;

		comboTime = true;
	}
	
	public void OnComboEndTime(AnimationEvent e)
	{
		if(currentHitAnim != e.animationState.name)
			return;

		comboTime = false;
	}

	public void PlayChargeAnimation()
	{
		PlayWeaponAnim("charge");
	}

	public void PlayShootAnimation()
	{
		PlayWeaponAnim("shoot");
	}

	public void PlayReload()
	{
		PlayWeaponAnim("reload");
	}

	public void PlayWeaponAnim(string animName)
	{
		// Plays the named animation on every CharAnimSync child, inactive ones included.
		foreach(CharAnimSync c in GetComponentsInChildren<CharAnimSync>(true))
		{
			if(c)
			{
				c.Play(animName);
			}
		}
	}
}
