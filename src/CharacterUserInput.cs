/*
 * Runs a player character: each frame it turns local input into movement, weapon triggers,
 * auto-aim and parries on CharacterBehaviour, and it screens incoming hits so a well-timed parry
 * can absorb or soften them. Awake subscribes Filter, OnHitted, OnDamaged, OnKilled and OnCollect
 * to the Hitable and Collector events, and OnCustomized caches the weapon and shield that Update,
 * Filter and OnGUI later read. Update only reads input when the character is locally owned and
 * handleInput is set, but it always runs the grab countdown, team colouring and nick visibility.
 * canParry is recomputed at the end of every Update, so Filter and the next frame's block input
 * both use the value from the previous frame. UpdateSight fills sightPosition, which OnGUI then
 * draws as a crosshair.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[RequireComponent(typeof(DestroyWhenOutOfBounds))]
[RequireComponent(typeof(Hitable))]
[RequireComponent(typeof(Collector))]
public class CharacterUserInput : MonoBehaviourEx
{
	/// <summary>
	/// When set in dev mode, UpdateDebug lets Q/E/R/F rotate Physics.gravity around the character's
	/// forward and right axes.
	/// </summary>
	public bool debugInput;

	/// <summary>
	/// Level state of the equip button, sampled once per Update; its previous value is kept to
	/// derive inputEquipDown.
	/// </summary>
	[HideInInspector]
	public bool inputEquip;

	/// <summary>
	/// True only on the first frame the equip button is held (a rising edge), so one press switches
	/// weapons once.
	/// </summary>
	[HideInInspector]
	public bool inputEquipDown;

	[HideInInspector]
	public bool inputReload;

	[HideInInspector]
	public bool inputReloadDown;

	[HideInInspector]
	public bool inputBlock;

	/// <summary>
	/// Latched when a parry is broken, or when a parry is dropped by a shove; no new parry can
	/// start until the block button is released, which clears it in Update's release branch.
	/// </summary>
	[HideInInspector]
	public bool mustReleaseBlock;

	[HideInInspector]
	public bool inputUse;

	/// <summary>
	/// Latched after an out-of-ammo swap or a quick melee equip, so a Use button still held does
	/// not fire the new weapon; Update clears it once Use is physically released.
	/// </summary>
	[HideInInspector]
	public bool mustReleaseUse;

	[HideInInspector]
	public bool inputUseDown;

	[HideInInspector]
	public bool inputJump;

	/// <summary>
	/// Countdown set to 2 while AlternateUse is held and decremented each frame after release, so
	/// it stays positive for one extra frame: held on frame N gives 2, released on N+1 gives 1,
	/// then 0 on N+2.
	/// </summary>
	[HideInInspector]
	public int inputRope;

	/// <summary>
	/// World-space movement direction built from the camera-relative axes; it is zeroed every frame
	/// and only filled when movement is currently allowed.
	/// </summary>
	[HideInInspector]
	public Vector3 inputVector = Vector3.zero;

	/// <summary>
	/// Name of the weapon seen at the previous customization; an empty value means there was none,
	/// so the first loadout plays no equip feedback.
	/// </summary>
	private string oldWeaponName = string.Empty;

	/// <summary>
	/// Used by OnGUI in hardcore aim: the sight scale is sightMinScale + precision *
	/// sightPrecisionK.
	/// </summary>
	public float sightPrecisionK = 10f;

	public float sightMinScale = 0.5f;

	public float secondsPerDamagePoint = 0.02f;

	/// <summary>
	/// Target alpha of the sight line's _TintColor while it is shown; lineRendererAlphaSpeed is the
	/// fade-in rate only, because fading out uses a rate of 1000.
	/// </summary>
	private float lineRendererAlphaMax = 0.08f;

	private float lineRendererAlphaSpeed = 2f;

	private Texture specialSightTexture;

	[NonSerialized]
	private Hitable hitable;

	[NonSerialized]
	private Customizer customizer;

	[NonSerialized]
	private Collector collector;

	[NonSerialized]
	private CharacterBehaviour cb;

	[NonSerialized]
	private CharacterAnimationHandler cah;

	[NonSerialized]
	private DestroyWhenOutOfBounds oob;

	[NonSerialized]
	private Gravitable gravitable;

	[NonSerialized]
	private Afiliable afiliable;

	/// <summary>
	/// Must be true for Update to read local input; the dev clone made with Q+C sets it to false so
	/// only the original character responds.
	/// </summary>
	[NonSerialized]
	public bool handleInput;

	/// <summary>
	/// When set, a Use press plays melee_attack directly through the animation handler at the end
	/// of Update.
	/// </summary>
	public bool triggerMeleeAnimations;

	[NonSerialized]
	private Weapon currentWeapon;

	[NonSerialized]
	private Shield currentShield;

	[NonSerialized]
	private NetPlayer np;

	[NonSerialized]
	private CharacterTeamGlow characterTeamGlow;

	[NonSerialized]
	private Nick nick;

	/// <summary>
	/// Accumulates damage * 0.1 in OnDamaged while the follow camera tracks this character.
	/// </summary>
	[NonSerialized]
	private float blured;

	/// <summary>
	/// Screen-space crosshair position written by UpdateSight; Vector3.zero means no sight is drawn
	/// unless the camera is in first person.
	/// </summary>
	private Vector3 sightPosition;

	public GameObject lineRendererPrefab;

	private GameObject lineRendererInstance;

	private Material lineRendererMaterial;

	[NonSerialized]
	private RangedOwner ro;

	/// <summary>
	/// True when a parry_loop animation exists for the current shield or the character, and the
	/// character is not berserk; it is recomputed at the end of Update.
	/// </summary>
	[NonSerialized]
	private bool canParry;

	/// <summary>
	/// Makes the appear animation play only once, on the first customization.
	/// </summary>
	[NonSerialized]
	private bool appeared;

	/// <summary>
	/// Realtime timestamp behind nick visibility: for the own character it marks the last dead or
	/// spawn frame, and for others it marks the last successful line-of-sight check.
	/// </summary>
	[NonSerialized]
	private float lastTimeVisible;

	/// <summary>
	/// Time.time of the last parry start; automatic parries need 0.5 s since this, and without
	/// manual blocking a parry ends once parryTime has passed.
	/// </summary>
	[NonSerialized]
	private float lasParryTime;

	private static bool ALWAYS_TAKE_OFF_PARRY_WHEN_HIT = false;

	/// <summary>
	/// Normalized direction of the last automatically parried hit; Update feeds it back as a tiny
	/// input vector so the character turns toward it while the parry plays.
	/// </summary>
	private Vector3 lastParryDirection = Vector3.zero;

	public float parryTime = 0.5f;

	/// <summary>
	/// Kept from OnHitted so OnDamaged can find the hit direction and OnKilled can name what
	/// knocked the character down.
	/// </summary>
	private HitSourceInfo lastHitSourceInfo;

	private float damagedLastTime;

	/// <summary>
	/// Set by OnTokenStolen so OnDestroyEx does not remove a kill for a character whose token was
	/// already taken.
	/// </summary>
	private bool tokenStolen;

	private bool AUTO_SWITCH_WEAPON = false;

	/// <summary>
	/// Realtime deadline used by the automatic weapon switch; OnCustomized pushes it 1.5 s ahead
	/// after each loadout change.
	/// </summary>
	private float timeToSwitchWeaponWithoutAmmo;

	/// <summary>
	/// Lerp rate per second that moves currentAutoAimForward toward the aim direction;
	/// AUTO_AIM_SPEED_K is the matching rate for the blend weight currentAutoAimK.
	/// </summary>
	private static float AUTO_AIM_SPEED = 10f;

	/// <summary>
	/// Seconds during which auto-aim is suppressed after the player moves with an auto-rotating
	/// camera.
	/// </summary>
	public float DISABLE_AUTO_AIM_TIME_WHEN_MOVING = 0.5f;

	private static float AUTO_AIM_SPEED_K = 10f;

	/// <summary>
	/// Last target chosen by auto-aim; a change resets the lead prediction in AimTo and restarts
	/// the 0.5 s stickiness ramp based on lastAutoAimedTime.
	/// </summary>
	private Collider lastAutoAimed;

	private float lastAutoAimedTime;

	/// <summary>
	/// Blend weight from 0 to 1 between the free facing direction and currentAutoAimForward; it
	/// eases toward 1 while a target is aimed at and toward 0 otherwise.
	/// </summary>
	private float currentAutoAimK;

	private float disableAutoAimTimeLeft;

	/// <summary>
	/// Lerp rate per second at which the smoothed lead offset in AimTo follows the freshly computed
	/// one.
	/// </summary>
	private static float PREDICTION_REACTION_SPEED = 5f;

	private bool lastDebugDisableCharacterAnims;

	/// <summary>
	/// Counts Update calls; the nick stays hidden for the first 5 frames after spawning.
	/// </summary>
	private int updateFrameCount;

	/// <summary>
	/// Smoothed lead offset added to the target centre by AimTo; it is zeroed whenever the target
	/// changes.
	/// </summary>
	private Vector3 lastPredictedPosition = Vector3.zero;

	private Vector3 currentAutoAimForward = Vector3.zero;

	private float lastAutoReloadTime;

	/// <summary>
	/// Realtime before which OnCollisionEnter sends no new push, limiting pushes to one every 0.1
	/// s.
	/// </summary>
	private float nextImpulseTime;

	private Transform leftFoot;

	private Transform rightFoot;

	/// <summary>
	/// Running maximum and minimum distance between the feet, tracked by BipedFootstep.
	/// </summary>
	private float legMaximumDistance;

	private float legMinimumDistance;

	private bool wasBeingGrabbed;

	/// <summary>
	/// SetBeingGrabbed refreshes this to 5 and Update counts it down once per frame, so the grabbed
	/// state lasts only while it is refreshed at least every 5 frames.
	/// </summary>
	private int beingGrabbedFramesLeft;

	private NetInstance grabber;

	/// <summary>
	/// Callbacks invoked by OnMeleeHit with the result array of the owner's melee hits.
	/// </summary>
	public List<ResultHandler> MeleeHitResultHandlers = new List<ResultHandler>();

	/// <summary>
	/// Clears every button state and the rope counter but leaves inputVector alone; Update calls it
	/// while the character was recently dancing.
	/// </summary>
	public void ResetInput()
	{
		inputEquip = false;
		inputEquipDown = false;
		inputReload = false;
		inputReloadDown = false;
		inputBlock = false;
		mustReleaseBlock = false;
		inputUse = false;
		mustReleaseUse = false;
		inputUseDown = false;
		inputJump = false;
		inputRope = 0;
	}

	public Weapon CurrentWeapon
	{
		get
		{
			return currentWeapon;
		}
	}

	public NetPlayer NetPlayer
	{
		get
		{
			return np;
		}
	}

	public CharacterTeamGlow CharacterTeamGlow
	{
		get
		{
			return characterTeamGlow;
		}
	}

	public Nick Nick
	{
		get
		{
			return nick;
		}
	}

	/// <summary>
	/// Adds AnimationSync if it is missing, then hooks into the Hitable and Collector events and
	/// caches sibling components; CharacterBehaviour and CharacterAnimationHandler are assumed
	/// present, because later code calls them without null checks.
	/// </summary>
	private void Awake()
	{
		if (!GetComponent<AnimationSync>())
		{
			gameObject.AddComponent<AnimationSync>();
		}
		hitable = GetComponent<Hitable>();
		hitable.Filters.Add(Filter);
		hitable.Hitted += OnHitted;
		hitable.Damaged += OnDamaged;
		hitable.Killed += OnKilled;
		collector = GetComponent<Collector>();
		collector.Collected += OnCollect;
		cb = GetComponent<CharacterBehaviour>();
		// Turns on air movement, jumping, ladders and hanging for this character.
		cb.allowAirMove = true;
		cb.allowJump = true;
		cb.allowLadder = true;
		cb.allowHang = true;
		cah = GetComponent<CharacterAnimationHandler>();
		oob = GetComponent<DestroyWhenOutOfBounds>();
		gravitable = GetComponent<Gravitable>();
		afiliable = GetComponent<Afiliable>();
		nick = GetComponent<Nick>();
		// Nick and team glow start hidden; UpdateNickVisibility and Update decide on each frame
		// whether to show them.
		if ((bool)nick)
		{
			nick.Visible = false;
		}
		characterTeamGlow = GetComponentInChildren<CharacterTeamGlow>();
		if ((bool)characterTeamGlow)
		{
			characterTeamGlow.Visible = false;
		}
		ro = GetComponent<RangedOwner>();
	}

	/// <summary>
	/// Receives the Customizer after a loadout change and caches its current weapon and shield for
	/// Update, Filter and OnGUI.
	/// </summary>
	private void OnCustomized(Customizer customizer)
	{
		this.customizer = customizer;
		currentWeapon = customizer.CurrentWeapon;
		currentShield = customizer.CurrentShield;
		// Equip feedback plays only for the local character and only when the weapon name differs
		// from a non-empty previous name, so the first loadout after spawning stays silent.
		if (isMine && currentWeapon != null && oldWeaponName != currentWeapon.name && oldWeaponName != string.Empty)
		{
			currentWeapon.PlayEquip();
		}
		oldWeaponName = (currentWeapon ? currentWeapon.name : string.Empty);
		if ((bool)this.cah)
		{
			// On the first customization the appear animation plays; for the local character
			// gravity fades in over 1 s and velocity is zeroed, so it does not keep momentum from
			// spawning.
			if (!appeared)
			{
				appeared = true;
				this.cah.PlayImmediatly(AnimationTag.appear);
				if (isMine)
				{
					Gravitable gravitable = GetComponent<Gravitable>();
					if ((bool)gravitable)
					{
						gravitable.FadeIn(1f);
						base.rigidbody.velocity = Vector3.zero;
					}
				}
			}
		}
		else
		{
			DebugEx.LogWarning("No cah found!", this);
		}
		// Gives the automatic weapon switch a 1.5 s grace period after each loadout change.
		timeToSwitchWeaponWithoutAmmo = Time.realtimeSinceStartup + 1.5f;
	}

	private void Start()
	{
		// np stays null when no NetPlayer matches this object; later code checks (bool)np before
		// using it.
		np = NetPlayer.Find(gameObject);
	}

	/// <summary>
	/// Decides whether the name tag shows; outside competitive and cooperative team modes it stays
	/// hidden. The own nick shows only for 3 s after the character comes alive. Another player's
	/// nick shows when it is an enemy (FC mode or a different team) in line of sight from the main
	/// camera; line of sight is re-tested at most once a second, and each success keeps it visible
	/// for at least 1 s. Teammates keep it shown.
	/// </summary>
	public void UpdateNickVisibility()
	{
		if ((bool)nick)
		{
			bool flag = Rulebook.IsCompetitiveMode || Rulebook.IsCooperativeTeamMode;
			// While dead or during the first 5 frames the nick is hidden, and the own character
			// keeps restarting its 3 s window here, so the window begins when it becomes alive.
			if (!hitable.Alive || updateFrameCount < 5)
			{
				flag = false;
				if (isMine)
				{
					lastTimeVisible = Time.realtimeSinceStartup;
				}
			}
			else if (flag)
			{
				if (isMine)
				{
					flag = Time.realtimeSinceStartup - lastTimeVisible < 3f;
				}
				else
				{
					NetPlayer localPlayer = NetPlayer.Me;
					// Enemy test: every character counts as an enemy in FC mode; otherwise only
					// those whose team differs from the local player's.
					bool flag2 = Rulebook.GameMode == GameMode.FC || ((bool)localPlayer && (bool)localPlayer.Team && (bool)afiliable && afiliable.TeamId != localPlayer.Team.ViewId);
					if (flag2 && Camera.main != null)
					{
						flag = false;
						if (Time.realtimeSinceStartup - lastTimeVisible > 1f)
						{
							Vector3 vector = Camera.main.transform.position;
							Vector3 from = base.transform.position + base.transform.up * 0.5f - vector;
							RaycastHit hitInfo;
							bool flag3 = RaycastHitEx.RaycastPlayer(vector, from, out hitInfo, false);
							if (flag3)
							{
								lastTimeVisible = Time.realtimeSinceStartup;
								flag = true;
							}
						}
						else
						{
							flag = true;
						}
					}
				}
			}
			nick.Visible = flag;
		}
	}

	/// <summary>
	/// Clears the grab countdown, the grabber and the edge flag together, so a restored character
	/// is not left stunned.
	/// </summary>
	private void Restore()
	{
		beingGrabbedFramesLeft = 0;
		grabber = null;
		wasBeingGrabbed = false;
	}

	/// <summary>
	/// Hitable filter run on each incoming hit. It returns true for invincible or god-mode
	/// characters and after a block that absorbs the hit, and false otherwise; a block is signalled
	/// through shouldBlock and the edited info. Any fire hit stuns and never blocks. Blocking needs
	/// canParry, a melee hit that is not flagged unblock, a sender that can be blocked, and a hit
	/// roughly in front of the character.
	/// </summary>
	private bool Filter(ref HitSourceInfo info, ref bool shouldBlock, ref bool doDamageEffects)
	{
		if (hitable.IsInvincible)
		{
			return true;
		}
		if (DebugEx.GodMode && NetPlayer.MyLastSpawn == gameObject)
		{
			return true;
		}
		// Unstoppable animations suppress damage effects and also prevent an automatic parry
		// further down.
		bool doUnstoppableDamage = cah.IsPlayingUnstoppable();
		if (doUnstoppableDamage)
		{
			doDamageEffects = false;
		}
		if (info.data.Contains("fire"))
		{
			DebugEx.DropText(gameObject, "fire stunned!", false);
			cah.Play(AnimationTag.melee_stun);
			return false;
		}
		// A requested animation other than a parry means the character is busy and cannot block.
		if (cah.IsPlayingRequestedAnim && !cah.IsPlayingParry())
		{
			DebugEx.DropText(gameObject, "is not playing parry", false);
			return false;
		}
		if (!canParry)
		{
			DebugEx.DropText(gameObject, "cant parry", false);
			return false;
		}
		if (!info.data.Contains("melee"))
		{
			DebugEx.DropText(gameObject, "is not melee", false);
			return false;
		}
		if (info.data.Contains("unblock"))
		{
			DebugEx.DropText(gameObject, "unblockable attack", false);
			cah.Play(AnimationTag.melee_stun);
			return false;
		}
		if (info.sender != null)
		{
			Enemy componentInChildren = info.sender.GetComponentInChildren<Enemy>();
			if ((bool)componentInChildren && !componentInChildren.canBeBlocked)
			{
				DebugEx.DropText(gameObject, "cannot block enemies attacks", false);
				return false;
			}
		}
		// Angle test on the hit direction: a forward dot below -0.5 rejects hits more than 120°
		// behind, and an up dot with a magnitude over 0.8 rejects hits from steeply above or
		// below. A hit straight from behind gives -1 and is rejected; one from the side gives 0
		// and passes.
		Vector3 from = info.position - GameObjectEx.Center(gameObject);
		Vector3 normalized = from.normalized;
		float num = Vector3.Dot(base.transform.forward, normalized);
		float num2 = Vector3.Dot(base.transform.up, normalized);
		if (num < -0.5f || Mathf.Abs(num2) > 0.8f)
		{
			return false;
		}
		bool shove = info.data.Contains("shove");
        bool flag = false;
        // With manual blocking a hit is only blocked if the player is already holding a parry; a
        // shove then drops the parry, latches mustReleaseBlock and plays the parry-receive
        // animation.
        if (DebugEx.AllowManualBlocking)
        {
            DebugEx.DropText(gameObject, "manual parry", false);
            if (cah.IsPlayingParry())
            {
                flag = true;
                if ((ALWAYS_TAKE_OFF_PARRY_WHEN_HIT || shove) && isMine)
                {
                    cah.IgnoreRequestedAnim();
                    mustReleaseBlock = true;
                    PlayParryReceive();
                }
            }
        }
        else if (cb.inputVector.magnitude < 0.1f 
            && !doUnstoppableDamage 
            && canParry 
            && Time.time > lasParryTime + 0.5f 
            && PlayParry())
        {
            lastParryDirection = normalized;
            lasParryTime = Time.time;
            flag = true;
        }
		if (flag)
		{
			// Spawns the named prefab over the network at the character's centre, facing the hit
			// direction.
			string prefabName = "p_blocked";

			Quaternion rotation = Quaternion.LookRotation(normalized, base.transform.up);
			MathfEx.SanityCheck(ref rotation, "CUI.blocked");

			Net.Instantiate(prefabName, GameObjectEx.Center(gameObject), rotation);
			DebugEx.DropText(gameObject, "+ BLOCK +", true);
			// A shove still counts as blocked and spawns the effect, but shouldBlock is left
			// unset.
			if (!shove)
			{
				shouldBlock = true;
			}
			if (info.damage > 0f)
			{
				// Block strength defaults to 5 with no impulse reduction; a shield's factors take
				// precedence over a melee weapon's.
				float num3 = 5f;
				float num4 = 0f;
				Melee melee = currentWeapon as Melee;
				if (currentShield != null)
				{
					num3 = currentShield.blockFactor;
					num4 = currentShield.impulseBlockFactor;
				}
				else if (melee != null)
				{
					num3 = melee.blockFactor;
					num4 = melee.impulseBlockFactor;
				}
				bool flag2 = true;
				if (flag2)
				{
					// The parry breaks when a random roll in [0, damage) exceeds the block factor:
					// with damage 20 and factor 5 that happens about 75% of the time, while damage
					// at or below the factor never breaks it.
					float num5 = UnityEngine.Random.Range(0f, info.damage);
					bool flag3 = num5 > num3;
					if (flag3)
					{
						cah.IgnoreRequestedAnim();
						mustReleaseBlock = true;
						cah.Play(AnimationTag.melee_stun);
						shouldBlock = false;
						DebugEx.DropText(gameObject, "BREAK PARRY!", false);
						// On a break, damage above twice the block factor gets through at half
						// value. With damage 20 and factor 5 the threshold is 10, the excess is
						// 10, the impulse grows by (10 + 5) * DAMAGE_TO_IMPULSE, damage becomes 5,
						// and false is returned with damage effects on. Damage of 10 or less falls
						// through and is still absorbed.
						float num6 = num3 * 2f;
						float num7 = Mathf.Max(info.damage - num6, 0f);
						if (num7 > 0f)
						{
							info.impulse += (num6 + num7 * 0.5f) * HitableBase.DAMAGE_TO_IMPULSE;
							info.damage = num7 * 0.5f;
							doDamageEffects = true;
							return false;
						}
					}
					else
					{
						// A parry that holds only reduces the impulse by impulseBlockFactor,
						// clamped at 0, and absorbs the damage by returning true without effects.
						info.impulse = Mathf.Max(info.impulse - num4, 0f);
					}
					doDamageEffects = false;
					return true;
				}
				else
				{
					info.impulse = Mathf.Max(info.impulse - num4, 0f);
					info.damage -= num3;
					info.damage = Mathf.Max(info.damage, 0f);
					doDamageEffects = (info.damage > num3);
				}
			}
		}
		return false;
	}

	/// <summary>
	/// Remembers the source for OnDamaged and OnKilled, and sets the hit's score to the damage
	/// times the rulebook multiplier, truncated toward zero.
	/// </summary>
	private void OnHitted(HitableBase hitalbe, HitSourceInfo source, ref HitResultInfo result)
	{
		lastHitSourceInfo = source;
		result.score = (int)((float)result.damage * Rulebook.playerScoreMultiplier);
	}

	/// <summary>
	/// Runs only on the owner. It shakes the follow camera in proportion to the damage while the
	/// camera tracks this character, plays a directional hit reaction on painful hits, and grants
	/// 1.5 s of invincibility when the rules allow it.
	/// </summary>
	private void OnDamaged(float damage, bool pain)
	{
		if (!isMine)
		{
			return;
		}
		FollowCamera instance = FollowCamera.Instance;
		if (instance && instance.target == base.transform)
		{
			blured += damage * 0.1f;
			instance.Shake(damage);
		}
		if (pain)
		{
			Vector3 normalized = (lastHitSourceInfo.position - GameObjectEx.Center(gameObject)).normalized;
			Vector3 _direction = base.transform.InverseTransformDirection(normalized);
			// The hit animation gets the damage as a fraction of starting hit points, for example
			// 25 of 100 gives 0.25; a zero start value yields 0 instead of dividing by zero.
			float _damage = (!(hitable.StartHitPoints > 0f)) ? 0f : (damage / hitable.StartHitPoints);
			// No hit reaction interrupts an attack or restarts one already playing, and berserk
			// characters get none.
			if (!cah.IsPlayingAttack() && !cah.IsPlaying(AnimationTag.hit))
			{
				if (customizer == null || !customizer.IsBerserk)
				{
					cah.PlayHit(_direction, _damage);
				}
			}
		}
		if (Rulebook.IsInvincibleAllowed && (bool)hitable)
		{
			hitable.MakeInvincible(1.5f);
		}
	}

	/// <summary>
	/// Starts the ragdoll on every copy of the character, but only the owner builds and sends the
	/// chat message, so it is posted once.
	/// </summary>
	private void OnKilled()
	{
		Ragdoll componentInChildren = GetComponentInChildren<Ragdoll>();
		if ((bool)componentInChildren)
		{
			componentInChildren.StartRagdoll();
		}
		if (!isMine)
		{
			return;
		}
		cb.DisableHeadRotation(float.PositiveInfinity);
		if ((bool)nick)
		{
			string _nick = nick.Text;
			if ((bool)np && (bool)np.Team)
			{
				// Prefixes the name with the team colour string from Team.GetTeamColorString and
				// appends "^^" after it.
				_nick = Team.GetTeamColorString(np.Team.teamName) + nick.Text + "^^";
			}
			string text = _nick + " was knocked down";
			MonoBehaviour sender = lastHitSourceInfo.sender;
			if ((bool)sender)
			{
				// The checks run from most specific to least: player characters, then named
				// creature types, then any Enemy, then hazards. The killer's name is added only
				// when NetPlayer.Find resolves one; a NetPlayer on the sender itself leaves the
				// plain message.
				if ((bool)sender.GetComponent<CharacterUserInput>())
				{
					NetPlayer netPlayer = sender.GetComponent<NetPlayer>();
					if (netPlayer == null)
					{
						netPlayer = NetPlayer.Find(sender as NetInstance);
						if ((bool)netPlayer)
						{
							string _nick2 = netPlayer.Nick;
							if ((bool)netPlayer.Team)
							{
								_nick2 = Team.GetTeamColorString(netPlayer.Team.teamName) + netPlayer.Nick + "^^";
							}
							text = _nick + " was knocked down by " + _nick2;
						}
					}
				}
				else if ((bool)sender.GetComponent<MukaBoss>())
				{
					text = _nick + " was knocked down by the Muka Boss";
				}
				else if ((bool)sender.GetComponent<Muka>())
				{
					text = _nick + " was knocked down by a Muka";
				}
				else if ((bool)sender.GetComponent<Crow>())
				{
					text = _nick + " was knocked down by a Crow";
				}
				else if ((bool)sender.GetComponent<Crab>())
				{
					text = _nick + " was knocked down by a Crab";
				}
				else if ((bool)sender.GetComponent<DeathSkull>())
				{
					text = _nick + " was knocked down by a Flying Skull";
				}
				else if ((bool)sender.GetComponent<Enemy>())
				{
					text = _nick + " was knocked down by an Enemy";
				}
				else if ((bool)sender.GetComponentInChildren<Hazard>())
				{
					// One hazard death in five gets a generic warning instead of the
					// hazard-specific text.
					if (UnityEngine.Random.value < 0.2f)
					{
						text = _nick + " needs to be more careful around Hazards";
					}
					else if ((bool)sender.GetComponentInChildren<SpikeTrap>())
					{
						text = _nick + " has stepped on a Spike Trap";
					}
					else if ((bool)sender.GetComponentInChildren<Stonebird>())
					{
						text = _nick + " was knocked down by a Stonebird fireball";
					}
					else if ((bool)sender.GetComponentInChildren<WoodenOwl>())
					{
						text = _nick + " was knocked down by a Wooden Owl";
					}
					else if ((bool)sender.GetComponentInChildren<CeilingTrap>())
					{
						text = _nick + " was knocked down by a Ceiling Trap";
					}
					else
					{
						text = _nick + " was knocked down by a Hazard";
					}
				}
			}
			Chat.SendMessage(string.Empty, text);
		}
	}

	/// <summary>
	/// When the character was destroyed for leaving the level bounds, posts one of six fall
	/// messages picked at random. In modes that take a token on suicide, the owner loses a kill
	/// unless its token was already stolen.
	/// </summary>
	private void OnDestroyEx()
	{
		DestroyWhenOutOfBounds component = GetComponent<DestroyWhenOutOfBounds>();
		if ((bool)component && component.DestroyedByOutOfBounds && (bool)nick)
		{
			string _nick = nick.Text + " ";
			if ((bool)np && (bool)np.Team)
			{
				_nick = Team.GetTeamColorString(np.Team.teamName) + nick.Text + "^^ ";
			}
			string[] array = new string[6]
			{
				"fell off the level",
				"fell into the abyss",
				"fell into oblivion",
				"fell to certain doom",
				"fell into space",
				"fell into the clouds"
			};
			Chat.SendMessage(string.Empty, _nick + array[UnityEngine.Random.Range(0, array.Length)]);
		}
		if (Rulebook.GameModeRemovesTokenOnSuicide && (bool)np && np.IsMine && !tokenStolen)
		{
			np.RemoveKill();
		}
	}

	/// <summary>
	/// Only the owner records the theft, matching the owner-only check in OnDestroyEx.
	/// </summary>
	public void OnTokenStolen()
	{
		if (isMine)
		{
			tokenStolen = true;
		}
	}

	/// <summary>
	/// Applies a pickup's "name=value" entries on the owner only. Instant bonuses act as each entry
	/// is read. The parts of timed bonuses are gathered across entries with -1 as "not given", and
	/// each timed bonus starts after the loop only if both its value and its time parsed. For
	/// example, "runTimedValue=2" with "runTimedTime=5" calls EnableRunTimed(2, 5).
	/// </summary>
	private void OnCollect(string[] stringValues)
	{
		if (!isMine)
		{
			return;
		}
		float num = -1f;
		float num2 = -1f;
		float num3 = -1f;
		float num4 = -1f;
		int num5 = -1;
		float num6 = -1f;
		float num7 = -1f;
		int num8 = 0;
		string prefabName = string.Empty;
		NetPlayer me = NetPlayer.Me;
		foreach (string text in stringValues)
		{
			if (text.StartsWith("healthBonus"))
			{
				if ((bool)cb)
				{
					string[] array = text.Split('=');
					float outValue = 0f;
					if (FieldBase.TryParseFloat(array[1], out outValue))
					{
						// Health bonuses are floored, so a value of 2.9 adds 2 hit points.
						hitable.Hitpoints += Mathf.FloorToInt(outValue);
					}
				}
			}
			else if (text.StartsWith("jumpBonus"))
			{
				if ((bool)cb)
				{
					string[] array2 = text.Split('=');
					float outValue2 = 0f;
					if (FieldBase.TryParseFloat(array2[1], out outValue2))
					{
						if ((bool)me)
						{
							me.JumpCollected += outValue2;
							cb.DisableJumpTimed();
						}
						// Jump and run speeds are clamped to the range 0 to 99 after adding the
						// bonus, so a negative bonus cannot push them below zero.
						cb.jumpSpeed = Mathf.Clamp(cb.jumpSpeed + outValue2, 0f, 99f);
					}
				}
			}
			else if (text.StartsWith("jumpCountBonus"))
			{
				if ((bool)cb)
				{
					string[] array3 = text.Split('=');
					int num9 = FieldBase.ParseInt(array3[1]);
					if ((bool)me)
					{
						me.JumpCountCollected += num9;
						cb.DisableJumpCount();
					}
					cb.jumpCountMax += num9;
				}
			}
			else if (text.StartsWith("runBonus"))
			{
				if ((bool)cb)
				{
					string[] array4 = text.Split('=');
					float outValue3 = 0f;
					if (FieldBase.TryParseFloat(array4[1], out outValue3))
					{
						if ((bool)me)
						{
							me.RunCollected += outValue3;
							cb.DisableRunTimed();
						}
						cb.runSpeed = Mathf.Clamp(cb.runSpeed + outValue3, 0f, 99f);
					}
				}
			}
			else if (text.StartsWith("runTimedValue"))
			{
				string[] array5 = text.Split('=');
				if (!FieldBase.TryParseFloat(array5[1], out num))
				{
					num = -1f;
				}
			}
			else if (text.StartsWith("runTimedTime"))
			{
				string[] array6 = text.Split('=');
				if (!FieldBase.TryParseFloat(array6[1], out num2))
				{
					num2 = -1f;
				}
			}
			else if (text.StartsWith("jumpTimedValue"))
			{
				string[] array7 = text.Split('=');
				if (!FieldBase.TryParseFloat(array7[1], out num3))
				{
					num3 = -1f;
				}
			}
			else if (text.StartsWith("jumpTimedTime"))
			{
				string[] array8 = text.Split('=');
				if (!FieldBase.TryParseFloat(array8[1], out num4))
				{
					num4 = -1f;
				}
			}
			else if (text.StartsWith("jumpCountTimedValue"))
			{
				string[] array9 = text.Split('=');
				num5 = FieldBase.ParseInt(array9[1]);
			}
			else if (text.StartsWith("jumpCountTimedTime"))
			{
				string[] array10 = text.Split('=');
				if (!FieldBase.TryParseFloat(array10[1], out num6))
				{
					num6 = -1f;
				}
			}
			else if (text.StartsWith("stickyTimedTime"))
			{
				string[] array11 = text.Split('=');
				if (!FieldBase.TryParseFloat(array11[1], out num7))
				{
					num7 = -1f;
				}
			}
			else if (text.StartsWith("ammo"))
			{
				if ((bool)np)
				{
					string[] array12 = text.Split('=');
					float outValue4;
					float outValue5;
					if (array12.Length == 3 && FieldBase.TryParseFloat(array12[1], out outValue4) && FieldBase.TryParseFloat(array12[2], out outValue5))
					{
						// Expects exactly three parts, "ammo=type=count"; both numbers are floored
						// and the first is cast to AmmoType.
						np.AddAmmo((AmmoType)Mathf.FloorToInt(outValue4), Mathf.FloorToInt(outValue5));
					}
				}
			}
			else if (text == "Key")
			{
				if ((bool)np)
				{
					np.AddKey();
				}
			}
			else if (text.StartsWith("points"))
			{
				if ((bool)np)
				{
					string[] array13 = text.Split('=');
					float outValue6;
					if (FieldBase.TryParseFloat(array13[1], out outValue6))
					{
						np.AddScore(Mathf.FloorToInt(outValue6));
					}
				}
			}
			else if (text.StartsWith("cometBonus"))
			{
				if ((bool)cb)
				{
					string[] array14 = text.Split('=');
					float outSeconds = 0f;
					if (FieldBase.TryParseFloat(array14[1], out outSeconds))
					{
						cb.EnableFlying(outSeconds);
					}
				}
			}
			else if (text.StartsWith("timeBonus") && Rulebook.InitialTimer > 0f)
			{
				string[] array15 = text.Split('=');
				float outSeconds2 = 0f;
				if (FieldBase.TryParseFloat(array15[1], out outSeconds2))
				{
					Map.AddExtraTime(outSeconds2);
					if ((bool)cb)
					{
						cb.PlayExtraTime();
					}
				}
			}
			else if (text.StartsWith("liveBonus"))
			{
				string[] array16 = text.Split('=');
				float outValue7 = 0f;
				if (FieldBase.TryParseFloat(array16[1], out outValue7))
				{
					me.AddLives(Mathf.FloorToInt(outValue7));
					if ((bool)cb)
					{
						cb.PlayExtraLife();
					}
				}
			}
			else if (text.StartsWith("ciResourceName"))
			{
				if ((bool)cb)
				{
					string[] array17 = text.Split('=');
					customizer.Equip(array17[1]);
				}
			}
			else if (text.StartsWith("spawnResourceName"))
			{
				// Only the last spawnResourceName is kept, and however many are listed the owner
				// spawns once, with a free spawn, at the current pose.
				string[] array18 = text.Split('=');
				prefabName = array18[1];
				num8++;
			}
		}
		if ((bool)np && num8 > 0)
		{
			np.hasFreeSpawn = true;
			np.Spawn(prefabName, base.transform.position, base.transform.rotation);
		}
		if ((bool)cb)
		{
			if (num >= 0f && num2 >= 0f)
			{
				cb.EnableRunTimed(num, num2);
			}
			if (num3 >= 0f && num4 >= 0f)
			{
				cb.EnableJumpTimed(num3, num4);
			}
			if (num5 >= 0 && num6 >= 0f)
			{
				cb.EnableJumpCountTimed(num5, num6);
			}
			if (num7 >= 0f)
			{
				cb.EnableStickyTimed(num7);
			}
		}
	}

	/// <summary>
	/// Runs on every copy for team colouring, dev animation toggling, nick visibility and the grab
	/// countdown. Only the local, input-handling character then samples input, drives
	/// CharacterBehaviour, weapons, auto-aim and blocking, and finally recomputes canParry.
	/// </summary>
	private void Update()
	{
		updateFrameCount++;
		if ((bool)afiliable)
		{
			Team team = afiliable.Team;
			if ((bool)team)
			{
				// True when the character is on the local player's own team in a team mode;
				// Nick.SetColor receives it together with the team colour.
				bool flag = Rulebook.IsTeamMode && (bool)NetPlayer.Me && (bool)NetPlayer.Me.Team && NetPlayer.Me.Team.ViewId == afiliable.TeamId;
				Color color = StringUtils.ColorFromText(Team.GetTeamColorString(team ? team.teamName : string.Empty));
				if ((bool)nick)
				{
					nick.SetColor(color, flag);
				}
				if ((bool)characterTeamGlow)
				{
					characterTeamGlow.Visible = Rulebook.IsCompetitiveTeamMode;
					characterTeamGlow.Color = color;
				}
			}
		}
		// The dev animation toggle touches the Animation components only when the debug flag
		// changes, not every frame.
		if (Game.DevMode && lastDebugDisableCharacterAnims != DebugEx.Instance.debugDisableCharacterAnims)
		{
			lastDebugDisableCharacterAnims = DebugEx.Instance.debugDisableCharacterAnims;
			Animation[] componentsInChildren = GetComponentsInChildren<Animation>(true);
			foreach (Animation animation in componentsInChildren)
			{
				animation.enabled = !lastDebugDisableCharacterAnims;
			}
		}
		UpdateNickVisibility();
		// On the first grabbed frame the owner plays a stun; when the countdown reaches zero the
		// grabber reference is dropped.
		if (beingGrabbedFramesLeft > 0)
		{
			if (isMine && !wasBeingGrabbed)
			{
				cah.Play(AnimationTag.melee_stun);
			}
			beingGrabbedFramesLeft--;
			if (beingGrabbedFramesLeft <= 0)
			{
				grabber = null;
			}
			wasBeingGrabbed = true;
		}
		else
		{
			wasBeingGrabbed = false;
		}
		if (!isMine || !handleInput)
		{
			return;
		}
		if (Game.DevMode)
		{
			// Dev keys: Q+C clones this character 2 m ahead with input handling off, and Q+V
			// spawns a vehicle through a free spawn.
			if (Input.GetKeyDown(KeyCode.C) && Input.GetKey(KeyCode.Q))
			{
				Vector3 position = base.transform.position + base.transform.forward * 2f;
				GameObject clone = (GameObject)UnityEngine.Object.Instantiate(base.gameObject, position, base.transform.rotation);
				clone.BroadcastMessage("OnInstantiate", true, SendMessageOptions.DontRequireReceiver);
				CharacterUserInput component = clone.GetComponent<CharacterUserInput>();
				component.handleInput = false;
			}
			if (Input.GetKeyDown(KeyCode.V) && Input.GetKey(KeyCode.Q))
			{
				NetPlayer me = NetPlayer.Me;
				if ((bool)me)
				{
					me.hasFreeSpawn = true;
					me.Spawn("playerCar", base.transform.position, base.transform.rotation);
				}
			}
		}
		FollowCamera instance = FollowCamera.Instance;
		// Edge detection keeps the value from the previous frame before re-reading the button:
		// held on both frames gives Down false, and pressed only now gives Down true.
		bool flag2 = inputEquip;
		inputEquip = InputEx.Equip;
		inputEquipDown = inputEquip && !flag2;
		bool flag3 = inputReload;
		inputReload = InputEx.Reload;
		inputReloadDown = inputReload && !flag3;
		bool flag4 = inputUse;
		// While mustReleaseUse is latched, Use reads as released, so the next real press registers
		// as a fresh inputUseDown.
		inputUse = (!mustReleaseUse && InputEx.Use);
		if (mustReleaseUse && !InputEx.Use)
		{
			mustReleaseUse = false;
		}
		inputUseDown = inputUse && !flag4;
		inputBlock = InputEx.AlternateUse;
		inputJump = InputEx.Jump;
		if (InputEx.AlternateUse)
		{
			inputRope = 2;
		}
		else if (inputRope > 0)
		{
			inputRope--;
		}
		bool removeMargin = false;
		float num = InputEx.GetAxis("Vertical");
		float num2 = InputEx.GetAxis("Horizontal");
		Vector3 b;
		// Inside a 2D area that affects input, the camera forward is flattened against gravity and
		// snapped to the area's forward axis or its side axis. A dot above 0.5 (within 60°) picks
		// forward or backward; otherwise the side axis is picked by sign. The stick is then mapped
		// through that frame.
		if ((bool)gravitable.Current2DArea && gravitable.Current2DArea.affectInput)
		{
			Transform transform = gravitable.CurrentInputAxis.transform;
			Vector3 forward = transform.forward;
			Vector3 normalized = (-gravitable.UsedGravity).normalized;
			Vector3 normalized2 = Vector3.Cross(forward, normalized).normalized;
			Transform transform2 = FollowCamera.Instance.transform;
			Vector3 normalized3 = (transform2.forward - Vector3.Project(transform2.forward, normalized)).normalized;
			float num3 = Vector3.Dot(normalized3, forward);
			float num4 = Vector3.Dot(normalized3, normalized2);
			Vector3 zero;
			if (num3 > 0.5f)
			{
				zero = forward;
			}
			else if (num3 < -0.5f)
			{
				zero = -forward;
			}
			else if (num4 > 0f)
			{
				zero = normalized2;
			}
			else
			{
				zero = -normalized2;
			}
			// The snapped frame is used only when both vectors are non-zero and not nearly
			// parallel (dot below 0.99), so LookRotation gets a valid up vector.
			if (zero.sqrMagnitude > 0.01f && normalized.sqrMagnitude > 0.01f && Mathf.Abs(Vector3.Dot(zero, normalized)) < 0.99f)
			{
				Quaternion quaternion = Quaternion.LookRotation(zero, normalized);
				MathfEx.SanityCheck(ref quaternion, "CUI.Update");
				DebugEx.DrawQuaternion(quaternion, base.transform.position + base.transform.forward * 2.5f, 1f);
				b = FollowCamera.Instance.TransformDirection(num2, num, !removeMargin, quaternion);
			}
			else
			{
				b = FollowCamera.Instance.TransformDirection(num2, num, !removeMargin);
			}
		}
		else
		{
			b = FollowCamera.Instance.TransformDirection(num2, num, !removeMargin);
		}
		inputVector = Vector3.zero;
		// While grabbed, blocking is off, a ranged weapon is swapped for melee, and movement is
		// zeroed while a requested animation plays.
		if (beingGrabbedFramesLeft > 0)
		{
			inputBlock = false;
			if (CurrentWeapon as Ranged)
			{
				customizer.UnequipHands();
				QuickBar.Equip(customizer, true, true, false, true, CharCategory.meleeWeapon);
			}
			if (cah.IsPlayingRequestedAnim)
			{
				b = Vector3.zero;
				num = 0f;
				num2 = 0f;
			}
		}
		disableAutoAimTimeLeft = Mathf.Max(disableAutoAimTimeLeft - Time.deltaTime, 0f);
		if ((bool)cah && cah.WasRecentlyDancing)
		{
			// After dancing, all button states are dropped, so presses made during the dance do
			// not trigger actions.
			ResetInput();
		}
		CharacterBehaviour characterBehaviour = cb;
		if ((bool)characterBehaviour)
		{
			// Behaviour inputs are cleared every frame and refilled below only when control is
			// allowed, so a dead, chatting, frozen or out-of-bounds character gets no movement.
			characterBehaviour.canControl = true;
			characterBehaviour.inputJump = false;
			characterBehaviour.inputVertical = 0f;
			characterBehaviour.inputHorizontal = 0f;
			characterBehaviour.inputVector = Vector3.zero;
			if (characterBehaviour.HasLanded)
			{
				// Landing shakes the camera with 30 on a hard landing and 15 otherwise.
				instance.Shake((!characterBehaviour.LandedHard) ? 15f : 30f);
			}
			bool flag5 = false;
			bool flag6 = false;
			if ((bool)cah)
			{
				flag5 = cah.IsPlayingFreezeAnim();
				flag6 = cah.IsPlayingParry();
			}
			if ((bool)currentShield)
			{
				currentShield.triggerDown = false;
				currentShield.secondaryMode = false;
			}
			if ((bool)currentWeapon)
			{
				currentWeapon.triggerDown = false;
				currentWeapon.secondaryMode = false;
			}
			if ((bool)Cursor.Lock && hitable.Alive && !Chat.IsWritting && !flag5)
			{
				if (oob == null || !oob.IsOutOfBounds)
				{
					if ((bool)customizer && !customizer.IsBerserk)
					{
						// Equip switches weapons and cancels a running parry, while equip held
						// with a Use press jumps straight to a melee weapon and latches
						// mustReleaseUse.
						if (inputEquipDown)
						{
							customizer.SwitchWeapon(false);
							if (flag6)
							{
								cah.IgnoreRequestedAnim();
							}
						}
						else if (inputEquip && inputUseDown)
						{
							mustReleaseUse = true;
							customizer.UnequipHands();
							QuickBar.Equip(customizer, true, true, false, true, CharCategory.meleeWeapon);
						}
					}
					characterBehaviour.canControl = true;
					if (DebugEx.Instance.debugAllowMoving)
					{
						characterBehaviour.inputJump = inputJump;
						characterBehaviour.inputVertical = num;
						characterBehaviour.inputHorizontal = num2;
						inputVector = b;
					}
					characterBehaviour.inputVector = inputVector;
					Vector3 zero2 = Vector3.zero;
					// Free facing is the camera forward when strafing with neither auto-rotate nor
					// a camera item, and the character forward otherwise.
					Vector3 vector = (!FollowCamera.AutoRotateEnabled && !FollowCamera.UsingCameraItem && characterBehaviour.StrafeEnabled) ? instance.Forward : base.transform.forward;
					Collider collider = null;
					// Moving with an auto-rotating camera restarts the suppression timer, so
					// auto-aim lets go while the player walks.
					if (DebugEx.Instance.debugAutoAim && Options.AutoAim && !FollowCamera.RequestedFPSView && (bool)currentWeapon && currentWeapon.alternateAction != AlternateAction.sniper && currentWeapon.IsShoulderMode && (instance.UsingMaxFieldOfView || FollowCamera.UsingCameraItem) && inputVector.magnitude > 0.01f && Options.AutoRotateCamera)
					{
						disableAutoAimTimeLeft = DISABLE_AUTO_AIM_TIME_WHEN_MOVING;
					}
					// Candidates are gathered from five spheres along the aim ray, at distances 4,
					// 8, 16, 28 and 44 with radii 4, 8, 12, 16 and 20, which widens the search
					// with range; a collider can appear more than once in the list.
					if (DebugEx.Instance.debugAutoAim && Options.AutoAim && !FollowCamera.RequestedFPSView && (bool)currentWeapon && currentWeapon.alternateAction != AlternateAction.sniper && currentWeapon.IsShoulderMode && (instance.UsingMaxFieldOfView || FollowCamera.UsingCameraItem))
					{
						Vector3 vector2 = currentWeapon.Position;
						Vector3 vector3 = (FollowCamera.AutoRotateEnabled || FollowCamera.UsingCameraItem) ? cb.transform.forward : instance.Forward;
						List<Collider> list = new List<Collider>();
						float num5 = 4f;
						float num6 = num5;
						Vector3 up = instance.Up;
						Vector3 right = instance.Right;
						float duration = 0.1f;
						while (num6 < 50f)
						{
							Vector3 vector4 = vector2 + vector3 * num6;
							list.AddRange(Physics.OverlapSphere(vector4, num5));
							DebugEx.DrawPoint(vector4 + right * num5, duration, Color.yellow);
							DebugEx.DrawPoint(vector4 - right * num5, duration, Color.yellow);
							DebugEx.DrawPoint(vector4 + up * num5, duration, Color.yellow);
							DebugEx.DrawPoint(vector4 - up * num5, duration, Color.yellow);
							num6 += num5;
							num5 += 4f;
						}
						// The search cone is 60° with auto-rotate or a camera item and 30% of the
						// field of view otherwise. The stickiness weight ramps from 0 to 1 over
						// 0.5 s after a target change, for example 0.25 s after a change it is
						// 0.5.
						float tetha = (FollowCamera.AutoRotateEnabled || FollowCamera.UsingCameraItem) ? 60f : (instance.fieldOfView * 0.3f);
						float stickyK = (FollowCamera.AutoRotateEnabled || FollowCamera.UsingCameraItem) ? 0.9f : 0.99f;
						float weight = Mathf.Clamp01((Time.realtimeSinceStartup - lastAutoAimedTime) / 0.5f);
						collider = GameObjectEx.GetBestCBInColliders(list.ToArray(), cb, vector2, vector3, tetha, stickyK, lastAutoAimed, weight);
						if (collider != null)
						{
							zero2 = AimTo(collider, lastAutoAimed, ref lastPredictedPosition, currentWeapon);
						}
						if (disableAutoAimTimeLeft != 0f && FollowCamera.AutoRotateEnabled)
						{
							zero2 = Vector3.zero;
							collider = null;
						}
						// The aim forward is only smoothed toward a real aim direction; without
						// one it keeps its last value while currentAutoAimK fades toward 0.
						if (zero2 != Vector3.zero)
						{
							currentAutoAimForward = Vector3.Lerp(currentAutoAimForward, zero2, Mathf.Clamp01(AUTO_AIM_SPEED * Time.deltaTime));
						}
					}
					if (lastAutoAimed != collider)
					{
						lastAutoAimed = collider;
						lastAutoAimedTime = Time.realtimeSinceStartup;
					}
					currentAutoAimK = Mathf.Lerp(currentAutoAimK, (zero2 != Vector3.zero) ? 1 : 0, Mathf.Clamp01(AUTO_AIM_SPEED_K * Time.deltaTime));
					// The strafe direction blends free facing and auto-aim by currentAutoAimK, and
					// is zero when strafing is off.
					characterBehaviour.strafeForward = (characterBehaviour.StrafeEnabled ? Vector3.Lerp(vector, currentAutoAimForward, currentAutoAimK) : Vector3.zero);
					characterBehaviour.aimingForward = characterBehaviour.strafeForward;
					characterBehaviour.strafeUp = (FollowCamera.UsingCameraItem ? characterBehaviour.transform.up : instance.Up);
					if (inputVector.magnitude > 0.01f)
					{
						instance.AllowAutoRotation();
					}
					if ((bool)currentWeapon)
					{
						Ranged ranged = currentWeapon as Ranged;
						if ((bool)ranged)
						{
							if (DebugEx.InfiniteAmmo && base.gameObject == NetPlayer.MyLastSpawn && NetPlayer.Me.GetAmmo(AmmoType.mutation) < 500)
							{
								NetPlayer.Me.AddAmmo(AmmoType.mutation, 500);
							}
							// An empty clip with stock left reloads automatically, at most once
							// every 0.2 s.
							if (ranged.AmmoInClip == 0 && ranged.AmmoInStock > 0f && Time.realtimeSinceStartup > lastAutoReloadTime + 0.2f)
							{
								lastAutoReloadTime = Time.realtimeSinceStartup;
								ranged.Reload();
							}
						}
						// The trigger is held only while Use is pressed, no release is pending,
						// and the behaviour currently allows triggering.
						currentWeapon.triggerDown = (DebugEx.Instance.debugAllowShooting && inputUse && !mustReleaseUse && characterBehaviour.CanTriggerWeapon);
						bool flag7 = currentWeapon.IsPlayingAnim;
						if (flag7 && AUTO_SWITCH_WEAPON)
						{
							timeToSwitchWeaponWithoutAmmo = Time.realtimeSinceStartup + 0.5f;
						}
						if (currentWeapon.triggerDown || (AUTO_SWITCH_WEAPON && Time.realtimeSinceStartup > timeToSwitchWeaponWithoutAmmo))
						{
							if (!flag7 && (bool)ranged)
							{
								bool flag8 = false;
								// With clips, an empty clip reloads if stock remains and otherwise
								// counts as out of ammo; without clips only empty stock counts.
								// Out of ammo shows feedback, switches to melee and latches
								// mustReleaseUse.
								if (DebugEx.ReloadAndClips)
								{
									if (ranged.AmmoInClip == 0)
									{
										if (ranged.AmmoInStock > 0f)
										{
											bool flag9 = true;
											if (flag9 && Time.realtimeSinceStartup > lastAutoReloadTime + 0.2f)
											{
												lastAutoReloadTime = Time.realtimeSinceStartup;
												ranged.Reload();
											}
										}
										else
										{
											flag8 = true;
										}
									}
								}
								else if (ranged.AmmoInStock == 0f)
								{
									flag8 = true;
								}
								if (flag8)
								{
									GameHUD.StartVisualFeedback("Out of ammo");
									currentWeapon.triggerDown = false;
									customizer.UnequipHands();
									QuickBar.Equip(customizer, true, true, false, true, CharCategory.meleeWeapon);
									mustReleaseUse = true;
								}
							}
						}
						if (DebugEx.ReloadAndClips && inputReloadDown && characterBehaviour.CanTriggerWeapon)
						{
							Ranged ranged2 = currentWeapon as Ranged;
							if ((bool)ranged2)
							{
								ranged2.Reload();
							}
						}
					}
					QuickBar.Update(customizer);
				}
			}
			bool flag10 = FollowCamera.UsingFirstPersonOn(gameObject.transform);
			// Strafing is switched off while hanging, on a ladder, with hands hidden, in a freeze
			// animation, or without a shoulder-mode weapon, unless first-person view is requested
			// or active for this character.
			if ((cb.IsHanging || cb.IsOnLadder || cb.handsScale <= 0.001f || !cah || cah.IsPlayingFreezeAnim() || !currentWeapon || !currentWeapon.IsShoulderMode) && !FollowCamera.RequestedFPSView && !flag10)
			{
				characterBehaviour.strafeForward = Vector3.zero;
				characterBehaviour.StrafeEnabled = false;
			}
			else
			{
				// Melee weapons strafe only when melee animation aiming is enabled, and lose their
				// strafe direction while a requested animation plays.
				bool flag11 = DebugEx.UseMeleeAnimAiming || !(customizer.CurrentWeapon is Melee);
				characterBehaviour.StrafeEnabled = flag11;
				if (cah.IsPlayingRequestedAnim && currentWeapon is Melee)
				{
					characterBehaviour.strafeForward = Vector3.zero;
				}
			}
			if (DebugEx.AllowManualBlocking)
			{
				bool flag12 = cah.IsPlayingShove();
				// During a parry or a shove the input is scaled by 0.001, which keeps the
				// direction without real movement, and jumping and firing are blocked.
				if (flag6 || flag12)
				{
					characterBehaviour.inputVector *= 0.001f;
					characterBehaviour.inputJump = false;
					if ((bool)currentWeapon)
					{
						currentWeapon.triggerDown = false;
					}
				}
				// Holding block puts a ranged weapon in secondary mode, with a sniper scope in
				// first person except while reloading; with other weapons it starts a parry if
				// none is running, no release is pending, no shove or dance plays, and canParry
				// holds.
				if (inputBlock && characterBehaviour.CanTriggerWeapon)
				{
					Ranged ranged3 = currentWeapon as Ranged;
					if ((bool)ranged3)
					{
						currentWeapon.secondaryMode = true;
						if (currentWeapon.alternateAction == AlternateAction.sniper && (bool)instance && instance.UsingFirstPerson)
						{
							instance.ViewMode = (cah.IsPlaying(AnimationTag.reload) ? ViewMode.normal : ViewMode.sniper);
							if (instance.ViewMode == ViewMode.sniper)
							{
								instance.ProcessShoulderFieldOfViewInput(ranged3.modifiedFOV);
							}
						}
					}
					else if (!flag6 && !mustReleaseBlock && !flag12 && !cah.IsPlayingDance() && canParry && PlayParry())
					{
						lasParryTime = Time.time;
					}
					if ((bool)currentShield)
					{
						currentShield.secondaryMode = true;
						currentShield.triggerDown = inputUse;
					}
					if (flag12)
					{
						mustReleaseBlock = true;
					}
				}
				else
				{
					instance.ViewMode = ViewMode.normal;
					mustReleaseBlock = false;
					if (flag6)
					{
						cah.IgnoreRequestedAnim();
					}
				}
			}
			else if (flag6)
			{
				// In automatic-parry mode the character turns toward the last parried hit and the
				// parry is cut off after parryTime seconds.
				characterBehaviour.inputVector = lastParryDirection * 0.001f;
				if ((bool)cah && Time.time - lasParryTime > parryTime)
				{
					cah.IgnoreRequestedAnim();
				}
			}
			UpdateDebug();
		}
		// canParry is recomputed after input handling, so Filter and the next frame use the value
		// from this frame.
		canParry = false;
		if ((bool)cah)
		{
			canParry = ((currentShield != null && cah.HasTag(currentShield.weaponTag, AnimationTag.parry_loop)) || cah.HasTag(AnimationTag.parry_loop));
			canParry &= ((bool)customizer && !customizer.IsBerserk);
			if (triggerMeleeAnimations && inputUseDown)
			{
				cah.Play(AnimationTag.melee_attack);
			}
		}
	}

	/// <summary>
	/// Lets the local client push soccer balls and interactive objects it walks into. It measures
	/// the relative velocity, flattens the centre-to-centre direction against gravity, and sends
	/// sphere damage with a value of relative speed * 20 * approach speed only while closing in.
	/// For example, a head-on closing speed of 5 gives 5 * 20 * 5 = 500. The object's DataSync then
	/// skips syncing for twice its ping.
	/// </summary>
	private void OnCollisionEnter(Collision collision)
	{
		if (isMine && handleInput && Time.realtimeSinceStartup > nextImpulseTime && NetworkEx.isClient && ((bool)collision.collider.GetComponent<SoccerBall>() || (bool)collision.collider.GetComponent<InteractiveObject>()))
		{
			Vector3 b = GameObjectEx.Center(collision.collider);
			Vector3 vector = GameObjectEx.Center(base.collider);
			Vector3 zero = Vector3.zero;
			Rigidbody rigidbody = base.rigidbody;
			if ((bool)rigidbody)
			{
				zero += rigidbody.velocity;
			}
			Rigidbody rigidbody2 = collision.collider.rigidbody;
			if ((bool)rigidbody2)
			{
				zero -= rigidbody2.velocity;
			}
			Vector3 vector2 = b - vector;
			if (vector2.sqrMagnitude > 0.01f)
			{
				Vector3 normalized = gravitable.UsedGravity.normalized;
				vector2 -= normalized * Vector3.Dot(normalized, vector2);
				vector2.Normalize();
				float num = Vector3.Dot(vector2, zero);
				if (num > 0f)
				{
					NetHit.SphereDamage(b, 0f, string.Empty, vector, zero.magnitude * 20f * num, 0.2f, SphereDamageType.allConstantDamage, null, string.Empty);
					nextImpulseTime = Time.realtimeSinceStartup + 0.1f;
					DataSync component = collision.collider.GetComponent<DataSync>();
					if ((bool)component && !component.SkippingSync)
					{
						DebugEx.DropText(component.gameObject, "Skip SYNC");
						float duration = component.ping * 2f;
						component.SkipSync(duration);
					}
				}
				else
				{
					DebugEx.DropText(collision.collider.gameObject, "Side Touch");
				}
			}
		}
	}

	/// <summary>
	/// Aims at a target given from outside; it follows the auto-aim steps of Update, but turns
	/// strafing on exactly when a target is passed and uses the character's own forward and up.
	/// </summary>
	public void AutoAim(Collider target)
	{
		Vector3 zero = Vector3.zero;
		if (target != null)
		{
			zero = AimTo(target, lastAutoAimed, ref lastPredictedPosition, currentWeapon);
		}
		if (zero != Vector3.zero)
		{
			currentAutoAimForward = Vector3.Lerp(currentAutoAimForward, zero, Mathf.Clamp01(AUTO_AIM_SPEED * Time.deltaTime));
		}
		if (lastAutoAimed != target)
		{
			lastAutoAimed = target;
			lastAutoAimedTime = Time.realtimeSinceStartup;
		}
		cb.StrafeEnabled = (target != null);
		currentAutoAimK = Mathf.Lerp(currentAutoAimK, (zero != Vector3.zero) ? 1 : 0, Mathf.Clamp01(AUTO_AIM_SPEED_K * Time.deltaTime));
		cb.strafeForward = (cb.StrafeEnabled ? Vector3.Lerp(base.transform.forward, currentAutoAimForward, currentAutoAimK) : Vector3.zero);
		cb.strafeUp = base.transform.up;
	}

	/// <summary>
	/// Weapons that are not RangedObject count as infinitely fast line shots; a change of target
	/// resets the lead prediction; localRotation maps the weapon's local firing direction onto
	/// forward for the ballistic solution.
	/// </summary>
	public static Vector3 AimTo(Collider target, Collider lastAutoAimed, ref Vector3 lastPredictedPosition, Weapon currentWeapon)
	{
		if (currentWeapon == null)
		{
			return Vector3.zero;
		}
		RangedObject rangedObject = currentWeapon as RangedObject;
		float myVelocity = (!rangedObject) ? float.PositiveInfinity : rangedObject.PredictVelocity;
		bool lineShoot = (!rangedObject) || rangedObject.lineShoot;
		Quaternion localRotation = Quaternion.FromToRotation(currentWeapon.localDirection.normalized, Vector3.forward);
		return AimTo(target, target != lastAutoAimed, ref lastPredictedPosition, PREDICTION_REACTION_SPEED, currentWeapon.Position, myVelocity, lineShoot, localRotation);
	}

	/// <summary>
	/// Infinite speed aims straight at the target centre. Otherwise, for a rigidbody target and a
	/// speed above 1, the centre is led by the velocity times the flight time, clipped by a raycast
	/// so the lead stops at geometry, and smoothed over frames. Lobbed shots then solve for a
	/// launch pitch under the target's gravity.
	/// </summary>
	public static Vector3 AimTo(Collider target, bool resetLastPredictedPosition, ref Vector3 lastPredictedPosition, float predictSpeed, Vector3 myPosition, float startVelocity, bool lineShoot, Quaternion localRotation)
	{
		Vector3 result = Vector3.zero;
		Vector3 vector = GameObjectEx.Center(target.gameObject);
		DebugEx.DrawPoint(vector, 2f, Color.red);
		if (float.IsInfinity(startVelocity))
		{
			Vector3 vector2 = (vector - myPosition).normalized;
			return vector2;
		}
		Rigidbody rigidbody = target.rigidbody;
		bool flag = true;
		float num = startVelocity;
		if ((bool)rigidbody && num > 1f && flag)
		{
			// Flight time is distance over speed: a target 20 m away and a shot at 40 m/s gives
			// 0.5 s, so a target moving at 6 m/s is led by 3 m.
			float num2 = (vector - myPosition).magnitude / num;
			Vector3 vector3 = rigidbody.velocity * num2;
			RaycastHit hitInfo;
			if (vector3.sqrMagnitude > 0.01f && RaycastHitEx.RaycastNonTrigger(vector, vector3.normalized, out hitInfo, vector3.magnitude, target))
			{
				vector3 = hitInfo.point - vector;
			}
			lastPredictedPosition = ((!resetLastPredictedPosition) ? Vector3.Lerp(lastPredictedPosition, vector3, Mathf.Clamp01(Time.deltaTime * predictSpeed)) : Vector3.zero);
			vector += lastPredictedPosition;
			DebugEx.DrawPoint(vector, 1f, Color.magenta);
		}
		Vector3 vector4 = (vector - myPosition).normalized;
		if (lineShoot)
		{
			result = vector4;
		}
		else
		{
			result = vector4;
			float num3 = startVelocity;
			Vector3 usedGravity = Gravitable.GetUsedGravity(target.gameObject);
			Vector3 normalized = usedGravity.normalized;
			float magnitude = usedGravity.magnitude;
			if (!Mathf.Approximately(magnitude, 0f))
			{
				Vector3 lhs = vector - myPosition;
				Vector3 vector5 = lhs - Vector3.Project(lhs, normalized);
				float magnitude2 = vector5.magnitude;
				// num4 is the target's height above the muzzle against gravity and magnitude2 its
				// horizontal distance; they feed the standard launch-angle equation tan θ = (v² ±
				// √(v⁴ − g(g x² + 2 y v²))) / (g x).
				float num4 = (0f - Vector3.Dot(lhs, normalized));
				float num5 = 0f;
				if (Mathf.Approximately(magnitude2, 0f))
				{
					num5 = ((!(num4 < 0f)) ? (-(float)Math.PI / 2f) : ((float)Math.PI / 2f));
				}
				else
				{
					float num6 = num3 * num3 * num3 * num3 - magnitude * (magnitude * magnitude2 * magnitude2 + 2f * num4 * num3 * num3);
					// A negative discriminant means the target is out of range at this speed, and
					// the straight direction is returned instead.
					if (num6 >= 0f)
					{
						float num7 = Mathf.Sqrt(num6);
						float num8 = magnitude * magnitude2;
						float num9 = Mathf.Atan2(num3 * num3 + num7, num8);
						float num10 = Mathf.Atan2(num3 * num3 - num7, num8);
						// Of the two solutions the smaller angle, the flatter arc, is used.
						num5 = ((!(num9 < num10)) ? num10 : num9);
						Vector3 vector6 = (vector4 - Vector3.Project(vector4, normalized)).normalized;
						// Builds a horizontal look rotation with up against gravity, applies the
						// weapon's local offset, then pitches up by the angle; 57.29578 converts
						// radians to degrees.
						Quaternion quaternion = Quaternion.LookRotation(vector6, -normalized) * localRotation;
						quaternion *= Quaternion.Euler((0f - num5) * 57.29578f, 0f, 0f);
						MathfEx.SanityCheck(ref quaternion, "CUI.AimTo");
						result = MathfEx.QuaternionForward(quaternion);
					}
				}
			}
		}
		return result;
	}

	/// <summary>
	/// Creates the sight line lazily as a child of the character, hides it by default every call,
	/// and, when aiming is allowed, traces the shot to find the aim point. The result is a
	/// screen-space sightPosition, left at zero when the point is hidden, plus a line alpha that
	/// fades in slowly and drops at once.
	/// </summary>
	public void UpdateSight()
	{
		FollowCamera instance = FollowCamera.Instance;
		sightPosition = Vector3.zero;
		if ((bool)lineRendererPrefab && !lineRendererInstance)
		{
			lineRendererInstance = (GameObject)UnityEngine.Object.Instantiate(lineRendererPrefab, base.transform.position, base.transform.rotation);
			lineRendererInstance.transform.parent = base.transform;
		}
		LineRenderer lineRenderer = null;
		if ((bool)lineRendererInstance)
		{
			lineRenderer = lineRendererInstance.GetComponent<LineRenderer>();
			if ((bool)lineRenderer)
			{
				lineRenderer.enabled = false;
				if (!lineRendererMaterial)
				{
					lineRendererMaterial = lineRenderer.material;
				}
			}
		}
		// Sighting needs an owned, input-handling, living character with a locked cursor, not
		// chatting, in bounds, not hanging, climbing or on a ladder, and not dancing; in dev mode
		// RightShift+S forces it on.
		bool flag = isMine && handleInput && (bool)Cursor.Lock && hitable.Alive && !Chat.IsWritting
			&& (oob == null || !oob.IsOutOfBounds)
			&& (cb == null || (!cb.IsHanging && !cb.IsClimbing && !cb.IsOnLadder));
		flag &= !cah.IsPlayingDance();
		if (Game.DevMode && Input.GetKey(KeyCode.RightShift) && Input.GetKey(KeyCode.S))
		{
			flag = true;
		}
		if (flag)
		{
			Collider ignorable = base.collider;
			if ((bool)(currentWeapon as Ranged))
			{
				specialSightTexture = ((Ranged)currentWeapon).sniperSight;
			}
			if ((bool)currentWeapon && currentWeapon.AimArms)
			{
				Vector3 vector = currentWeapon.Direction;
				// The trace starts 0.3 m behind the weapon position along its direction.
				Vector3 vector2 = currentWeapon.Position - vector * 0.3f;
				Vector3 arg = Vector3.zero;
				if ((bool)(currentWeapon as RangedRay) || ((bool)(currentWeapon as RangedObject) && (currentWeapon as RangedObject).lineShoot))
				{
					// Ray weapons trace up to their own distance; line-shooting projectiles trace
					// up to 1000.
					float distance = (!(currentWeapon as RangedRay)) ? 1000f : (currentWeapon as RangedRay).distance;
					Ray ray = new Ray();
					ray.origin = vector2;
					ray.direction = vector;
					lineRenderer.enabled = true;
					lineRenderer.SetVertexCount(2);
					if ((bool)lineRendererInstance)
					{
						lineRenderer = lineRendererInstance.GetComponent<LineRenderer>();
						lineRenderer.SetPosition(0, ray.origin);
					}
					RaycastHit hitInfo;
					if (RaycastHitEx.RaycastSight(ray.origin, ray.direction, out hitInfo, distance, ignorable))
					{
						lineRenderer.SetPosition(1, hitInfo.point);
						arg = hitInfo.point;
					}
					else
					{
						Vector3 position = ray.origin + ray.direction * distance;
						lineRenderer.SetPosition(1, position);
					}
				}
				else if ((bool)(currentWeapon as RangedObject))
				{
					// Projectiles are simulated in 30 steps of 0.1 s (3 s of flight), adding
					// gravity to the velocity each step and stopping at the first hit.
					List<Vector3> list = new List<Vector3>();
					Vector3 vector3 = vector2;
					float num2 = (currentWeapon as RangedObject).velocity;
					Vector3 vector4 = vector * num2;
					float seconds = 0.1f;
					list.Add(vector3);
					for (int i = 0; i < 30; i++)
					{
						RaycastHit hitInfo2;
						if (RaycastHitEx.RaycastSight(vector3, vector4.normalized, out hitInfo2, vector4.magnitude * seconds, ignorable))
						{
							arg = hitInfo2.point;
							list.Add(hitInfo2.point);
							break;
						}
						vector3 += vector4 * seconds;
						vector4 += gravitable.UsedGravity * seconds;
						list.Add(vector3);
					}
					lineRenderer.enabled = true;
					lineRenderer.SetVertexCount(list.Count);
					for (int j = 0; j < list.Count; j++)
					{
						lineRenderer.SetPosition(j, list[j]);
					}
				}
				if ((bool)lineRenderer)
				{
					lineRenderer.enabled = false;
					lineRenderer.SetWidth(0.04f, 0.1f);
				}
				if (FollowCamera.UsingFirstPersonOn(base.transform))
				{
					// In first person the sight sits at the screen centre.
					sightPosition = new Vector3((float)Screen.width * 0.5f, (float)Screen.height * 0.5f, 1f);
				}
				else if ((bool)instance && arg != Vector3.zero)
				{
					// The aim point is projected to the screen, and the sight is hidden when a
					// camera ray toward it hits something more than 1 cm away from it.
					sightPosition = instance.camera.WorldToScreenPoint(arg);
					Ray ray2 = instance.camera.ScreenPointToRay(sightPosition);
					RaycastHit hitInfo3;
					float maxDist = Vector3.Distance(sightPosition, instance.transform.position);
					if (RaycastHitEx.RaycastSight(ray2.origin, ray2.direction, out hitInfo3, maxDist, ignorable) && Vector3.Distance(arg, hitInfo3.point) > 0.01f)
					{
						sightPosition = Vector3.zero;
					}
				}
			}
		}
		if ((bool)lineRendererMaterial)
		{
			// Target alpha is 0 when sighting is off, while reloading or shooting, and in first
			// person. Fading out uses a rate of 1000, which Lerp clamps to an immediate jump;
			// fading in at 2 per second moves about 3% per frame at 60 fps.
			float num3 = (!flag || cah.IsPlaying(AnimationTag.reload) || cah.IsPlaying(AnimationTag.ranged_attack)) ? 0f : lineRendererAlphaMax;
			if ((bool)instance && instance.UsingFirstPerson)
			{
				num3 = 0f;
			}
			Color color = lineRendererMaterial.GetColor("_TintColor");
			float num4 = (!(num3 > color.a)) ? 1000f : lineRendererAlphaSpeed;
			color.a = Mathf.Lerp(color.a, num3, Time.deltaTime * num4);
			lineRendererMaterial.SetColor("_TintColor", color);
			lineRenderer.material = lineRendererMaterial;
		}
	}

	/// <summary>
	/// Plays the shield's own parry_loop when a shield is equipped, otherwise the generic one, and
	/// reports whether an animation actually started.
	/// </summary>
	public bool PlayParry()
	{
		if (currentShield != null)
		{
			return cah.Play(currentShield.weaponTag, AnimationTag.parry_loop) != null;
		}
		return cah.Play(AnimationTag.parry_loop) != null;
	}

	/// <summary>
	/// Same choice as PlayParry, for the parry_receive animation.
	/// </summary>
	public bool PlayParryReceive()
	{
		if (currentShield != null)
		{
			return cah.Play(currentShield.weaponTag, AnimationTag.parry_receive) != null;
		}
		return cah.Play(AnimationTag.parry_receive) != null;
	}

	/// <summary>
	/// Dev-only keys. Shift+Use, when neither client nor server, points gravity along the
	/// character's forward (with Ctrl), right (with Alt) or into a surface within 2 m ahead,
	/// keeping the map's gravity strength. debugInput rotates gravity at 60° per second, Ctrl+P
	/// logs the playing animation times and Ctrl+K kills the character.
	/// </summary>
	private void UpdateDebug()
	{
		if (!Game.DevMode)
		{
			return;
		}
		if (Input.GetKey(KeyCode.LeftShift) && InputEx.Use && !NetworkEx.isClient && !NetworkEx.isServer)
		{
			if (Input.GetKey(KeyCode.LeftControl))
			{
				Physics.gravity = base.transform.forward * Map.gravity.magnitude;
			}
			else if (Input.GetKey(KeyCode.LeftAlt))
			{
				Physics.gravity = base.transform.right * Map.gravity.magnitude;
			}
			else
			{
				RaycastHit hitInfo;
				if (Physics.Raycast(base.transform.position, base.transform.forward, out hitInfo, 2f))
				{
					Physics.gravity = -hitInfo.normal * Map.gravity.magnitude;
				}
			}
		}
		if (debugInput)
		{
			float deltaTime = Time.deltaTime;
			float num = 60f * deltaTime;
			if (Input.GetKey(KeyCode.Q))
			{
				Physics.gravity = Quaternion.AngleAxis(num, base.transform.forward) * Physics.gravity;
			}
			if (Input.GetKey(KeyCode.E))
			{
				Physics.gravity = Quaternion.AngleAxis(0f - num, base.transform.forward) * Physics.gravity;
			}
			if (Input.GetKey(KeyCode.R))
			{
				Physics.gravity = Quaternion.AngleAxis(num, base.transform.right) * Physics.gravity;
			}
			if (Input.GetKey(KeyCode.F))
			{
				Physics.gravity = Quaternion.AngleAxis(0f - num, base.transform.right) * Physics.gravity;
			}
		}
		if (Input.GetKey(KeyCode.LeftControl) && Input.GetKeyDown(KeyCode.P))
		{
			Animation componentInChildren = GetComponentInChildren<Animation>();
			if ((bool)componentInChildren)
			{
				foreach (AnimationState item in componentInChildren)
				{
					if (componentInChildren.IsPlaying(item.name))
					{
						// Mathf.Repeat wraps looping animation time into one cycle, for example
						// 3.5 s of a 1.5 s clip logs 0.5.
						DebugEx.Log(item.name + " time " + Mathf.Repeat(item.time, item.length));
					}
				}
			}
			else
			{
				DebugEx.Log("No animation found");
			}
		}
		if (Input.GetKey(KeyCode.LeftControl) && Input.GetKeyDown(KeyCode.K))
		{
			Hitable component = GetComponent<Hitable>();
			if ((bool)component)
			{
				component.AutoKill();
			}
		}
	}

	/// <summary>
	/// Finds the foot bone by name on first use and caches it; while no match exists it stays null
	/// and the search repeats on every access.
	/// </summary>
	private Transform LeftFoot
	{
		get
		{
			if (leftFoot == null)
			{
				UnityEngine.Object[] componentsInChildren = GetComponentsInChildren(typeof(Transform));
				foreach (Transform transform in componentsInChildren)
				{
					if (transform.name == "Char_L_Foot")
					{
						DebugEx.Log("Found L Foot");
						leftFoot = transform;
						break;
					}
				}
			}
			return leftFoot;
		}
	}

	private Transform RightFoot
	{
		get
		{
			if (rightFoot == null)
			{
				UnityEngine.Object[] componentsInChildren = GetComponentsInChildren(typeof(Transform));
				foreach (Transform transform in componentsInChildren)
				{
					if (transform.name == "Char_R_Foot")
					{
						DebugEx.Log("Found R Foot");
						rightFoot = transform;
						break;
					}
				}
			}
			return rightFoot;
		}
	}

	/// <summary>
	/// Tracks foot separation while grounded with audio present: it follows the minimum, then the
	/// maximum once they separate, and after the spread exceeds 0.2 m and the distance falls back
	/// from its peak, it restarts the cycle from that peak.
	/// </summary>
	private void BipedFootstep()
	{
		if ((bool)LeftFoot && (bool)RightFoot && (bool)base.audio && cb.IsOnFloor)
		{
			float num = Vector3.Distance(LeftFoot.position, RightFoot.position);
			legMinimumDistance = Mathf.Min(num, legMinimumDistance);
			if (num != legMinimumDistance)
			{
				legMaximumDistance = Mathf.Max(num, legMaximumDistance);
				if (num != legMaximumDistance && Mathf.Abs(legMaximumDistance - legMinimumDistance) > 0.2f)
				{
					legMinimumDistance = legMaximumDistance;
					legMaximumDistance = 0f;
				}
			}
		}
	}

	/// <summary>
	/// Draws the crosshair only for a ranged weapon, with the follow camera on this character, a
	/// visible sight or first person, a locked cursor and a living character. In hardcore aim a
	/// scoped special sight is drawn centred at 512 px with 80% black boxes covering the rest of
	/// the screen; otherwise the selected sight is drawn scaled by precision.
	/// </summary>
	private void OnGUI()
	{
		if (!currentWeapon || !currentWeapon.GetComponent<Ranged>())
		{
			return;
		}
		FollowCamera instance = FollowCamera.Instance;
		if (!instance || instance.target != base.transform)
		{
			return;
		}
		if (!(sightPosition == Vector3.zero) || instance.UsingFirstPerson)
		{
			if (!Cursor.Lock || !hitable.Alive)
			{
				return;
			}
			if (DebugEx.HardcoreAim && (bool)ro)
			{
				if (instance.IsScoping && (bool)specialSightTexture)
				{
					float num = 512f;
					Color background = new Color(0f, 0f, 0f, 0.8f);
					Rect position = new Rect(((float)Screen.width - num) * 0.5f, ((float)Screen.height - num) * 0.5f, num, num);
					GUILayoutEx.Box(new Rect(0f, 0f, Screen.width, position.y), string.Empty, Skins.AtmoSkin.BoxLabel, background, background);
					GUILayoutEx.Box(new Rect(0f, position.yMax, Screen.width, ((float)Screen.height - position.yMax)), string.Empty, Skins.AtmoSkin.BoxLabel, background, background);
					GUILayoutEx.Box(new Rect(0f, position.y, position.x, position.height), string.Empty, Skins.AtmoSkin.BoxLabel, background, background);
					GUILayoutEx.Box(new Rect(position.xMax, position.y, ((float)Screen.width - position.xMax), position.height), string.Empty, Skins.AtmoSkin.BoxLabel, background, background);
					GUI.DrawTexture(position, specialSightTexture);
				}
				else if (!instance.UsingFirstPerson || currentWeapon.alternateAction != AlternateAction.sniper)
				{
					Texture2D selectedSight = Interface.SelectedSight;
					if ((bool)selectedSight)
					{
						// Scale example: precision 0.02 with the defaults gives 0.5 + 0.02 * 10 =
						// 0.7, so a 64 px sight draws at 44 px.
						float num2 = sightMinScale + ro.precision * sightPrecisionK;
						int num3 = (int)((float)selectedSight.width * num2);
						int num4 = (int)((float)selectedSight.height * num2);
						// The y value is flipped because WorldToScreenPoint measures from the
						// bottom of the screen while GUI rectangles measure from the top.
						Rect position2 = new Rect(sightPosition.x - (float)(num3 / 2), (float)Screen.height - (sightPosition.y + (float)(num4 / 2)), num3, num4);
						GUI.DrawTexture(position2, selectedSight);
					}
				}
			}
			else
			{
				Texture2D selectedSight2 = Interface.SelectedSight;
				if ((bool)selectedSight2)
				{
					Rect position3 = new Rect(sightPosition.x - (float)(selectedSight2.width / 2), (float)Screen.height - (sightPosition.y + (float)(selectedSight2.height / 2)), selectedSight2.width, selectedSight2.height);
					GUI.DrawTexture(position3, selectedSight2);
				}
			}
		}
	}

	/// <summary>
	/// Runs on the owner only and passes the melee results to each registered handler, skipping
	/// null entries.
	/// </summary>
	private void OnMeleeHit(NetHit.Result[] hrs)
	{
		if (!isMine)
		{
			return;
		}
		foreach (ResultHandler meleeHitResultHandler in MeleeHitResultHandlers)
		{
			if (meleeHitResultHandler != null)
			{
				meleeHitResultHandler(hrs);
			}
		}
	}

	/// <summary>
	/// Owner only. Credits kills and positive scores from hits on anything except itself, and if
	/// any of those hits was blocked the character is stunned once.
	/// </summary>
	private void OnHitResults(NetHit.Result[] hrs)
	{
		if (!isMine)
		{
			return;
		}
		bool flag = false;
		NetHit.Result[] array = hrs;
		foreach (NetHit.Result result in array)
		{
			Hitable hitted = result.Hitted;
			if ((bool)np && hitted != hitable)
			{
				if (result.hitInfo.killed && (bool)hitted)
				{
					np.AddKill(hitted.gameObject);
				}
				if (result.hitInfo.blocked)
				{
					flag = true;
				}
				int num = result.hitInfo.score;
				if (num > 0)
				{
					np.AddScore(num);
				}
			}
		}
		if (flag)
		{
			cah.Play(AnimationTag.melee_stun);
			DebugEx.DropText(gameObject, "- MELEE STUN -", true);
		}
	}

	/// <summary>
	/// Only the owner records the grab; the 5-frame countdown must be refreshed to keep the grabbed
	/// state.
	/// </summary>
	public void SetBeingGrabbed(NetInstance grabber)
	{
		if (isMine)
		{
			beingGrabbedFramesLeft = 5;
			this.grabber = grabber;
		}
	}

	public bool IsBeingGrabbed()
	{
		return beingGrabbedFramesLeft > 0;
	}

	/// <summary>
	/// Breaks free only on solid ground and off ladders: it plays the stun animation and, if a
	/// grabber is known, sends it a GrabCounter remote message.
	/// </summary>
	public void DoGrabbedStun()
	{
		if (!isMine)
		{
			DebugEx.LogError("Trying to DoGrabbedStun but its not mine");
		}
		else if (cb.IsOnFloor && !cb.IsOnLadder)
		{
			cah.Play(AnimationTag.melee_stun);
			if (grabber != null)
			{
				DebugEx.DropText(gameObject, "GET OUT!");
				Net.BroadcastRemoteMessage(grabber, "GrabCounter");
			}
		}
	}

	/// <summary>
	/// Signature for MeleeHitResultHandlers entries; each receives the full result array of a melee
	/// hit.
	/// </summary>
	public delegate void ResultHandler(NetHit.Result[] hrs);
}
