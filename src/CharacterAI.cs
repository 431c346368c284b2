/*
 * Drives a non-player character each frame. It picks a target from a shared list of targetables
 * and moves toward, away from or around it, and it triggers attacks, parries, jumps, teleports,
 * grabs, sleep and idle animations. LateUpdate calls UpdateInternal, which limits full thinking to
 * once per updateFrequency and resets the CharacterBehaviour input. It then either services the
 * animation currently requested on the handler or runs the normal branch, which calls MoveTo and
 * reacts to the MoveState it returns. Hit, damage and collision callbacks registered in Start
 * write shared times and positions (target, moveToPosition, last known target position, flee and
 * parry times) that the next think reads. StaticUpdate must run to fill the static list that
 * FindNewTarget scans, and UpdateAbilitiesFlags derives the can* flags from animation tags.
 */
using UnityEngine;
using System.Collections.Generic;

[RequireComponent(typeof(CharacterBehaviour))]
[RequireComponent(typeof(Volumer))]
[AddComponentMenu("Atmo/CharacterAI")]
public class CharacterAI : BaseProp {
	
	#region CONFIGURATION
	/// <summary>
	/// Measured from startPosition, which Start captures; IsInsidePatrolArea and
	/// GetRandomPositionInsidePatrolArea both treat 0 as no limit.
	/// </summary>
	[Hint("Patrol Radius", "The maximum distance the enemy can move from its original position. 0 means infinity.", "0:100:1")]
	public float patrolRadius = 20f;
	[Hint("NPC name", "This is the name of this NPC (20 chars max).", "20:20")]
	[ShowOnDevModeOnly]
	public string aiName = string.Empty;
	/// <summary>
	/// These three values feed CanSee. Anything beyond viewDistance is never seen. Within
	/// senseDistance the view-angle test is skipped. viewAngle is compared with the angle from
	/// transform.forward, so 80 gives an 80-degree half-cone on each side.
	/// </summary>
	[HideInInspector]
	public float viewDistance = 50f;
	[HideInInspector]
	public float senseDistance = 5f;
	[HideInInspector]
	public float viewAngle = 80f;
	/// <summary>
	/// These are defaults that Awake overwrites from the attached collider's shape; MoveTo arrival,
	/// melee reach and the jump simulation all measure distances with them.
	/// </summary>
	float colliderRadius = 0.5f;
	float colliderHeight = 0.5f;
	float distanceToArrive = 0.5f;
	float distanceToFlee = 3f;
	
	/// <summary>
	/// Each MinMaxRange is read through Rnd to schedule the next time an action may happen.
	/// </summary>
	public MinMaxRange turboFrequency = new MinMaxRange(2f, 8f);
	public MinMaxRange dodgeFrequency = new MinMaxRange(2f, 8f);
	public MinMaxRange idleWeirdFrequency = new MinMaxRange(5f, 30f);
	
	public bool triesToAttack = true;
	
	public MinMaxRange idleFrequency = new MinMaxRange(5f, 30f);
	public MinMaxRange idleDuration = new MinMaxRange(2f, 4f);
		
	float distanceToMelee = 1f;
	float meleeFrequency = 1f;
	
	/// <summary>
	/// Start multiplies cb.runSpeed by rageSpeedMult once when canRage is set. UpdateInternal then
	/// scales input back down so normal speed applies until rageValue passes 1. With a value of 3,
	/// input is scaled by 1/3 at rageValue 1, by 2/3 at 1.05, and by 1 at 1.1.
	/// </summary>
	public float rageSpeedMult = 3f;
	public float rageAttackDistance = 2f;
	public float rageCooldownSpeed = 0.05f;
	
	/// <summary>
	/// distanceToRangedStay is the arrive distance used while chasing with a ranged ability.
	/// distanceToRangedMax and rangedAngleMax gate holding the trigger. distanceToRangedMin gates
	/// the throttled shot, which repeats every rangedFrequency.
	/// </summary>
	public float distanceToRangedMin;
	public float distanceToRangedMax = 35f;
	public float distanceToRangedStay = 10f;
	public MinMaxRange rangedFrequency = new MinMaxRange(2f, 2.5f);
	public float rangedAngleMax = 15f;
	
	/// <summary>
	/// When canCharge is set, this replaces the normal input magnitude in the main move, so
	/// charging characters approach slowly between charges.
	/// </summary>
	float chargeMoveScaleInv = 0.25f;
	float chargeFrequency = 3.5f;
	float distanceToChargeMin = 4f;
	float distanceToChargeMax = 10f;
	float chargeAngleMax = 5f;
	
	[System.Serializable]
	public class HitInfoData {
		public string text;
		public bool contain;
		
		/// <summary>
		/// Returns true only when at least one "contain" entry is a substring of s and no other
		/// entry is. For example, with ("sword", true) and ("fire", false), "sword" passes and
		/// "sword_fire" fails. An empty list returns false, so an empty parryFilters list means
		/// parrying never happens.
		/// </summary>
		public static bool Check(string s, List<HitInfoData> list) {
			int containCount = 0;
			int nonContainCount = 0;
			foreach (HitInfoData data in list) {
				bool contains = s.Contains(data.text);
				if (data.contain) {
					if (contains) {
						++containCount;
					}
				} else {
					if (contains) {
						++nonContainCount;
					}
				}
			}
			return containCount > 0 && nonContainCount == 0;
		}
	}
	public List<HitInfoData> parryFilters = new List<HitInfoData>();
	public float parryAngle = 45f;
	public float parryChance = 1f;
	public float unparryChance = 1f;
	public float parryTime = 2f;
	
	/// <summary>
	/// HitFilter returns true, without any parry logic, as soon as the hit's data string contains
	/// any of these substrings.
	/// </summary>
	public List<string> ignoredDamage = new List<string>();
	
	public MinMaxRange teleportFrequency = new MinMaxRange(2f, 10f);
	public MinMaxRange teleportDistance = new MinMaxRange(4f, 10f);
	
	/// <summary>
	/// This is one of the three conditions of AIEnabled; clearing it stops decisions and hit
	/// reactions but not grab following or the chargeGO sync.
	/// </summary>
	public bool allowThinking = true;
	
	/// <summary>
	/// targetSeeFrequency and pathCheckFrequency limit how often raycasts run. minDistanceToPlayer
	/// is recomputed by FindNewTarget and starts at infinity; while it is above 40 and there is no
	/// target, the think step is skipped.
	/// </summary>
	float targetSeeFrequency = 0.1f;
	float pathCheckFrequency = 0.1f;
	float floorCheckFrequency = 0.01f;
	float updateFrequency = 0.5f;
	float minDistanceToPlayer = float.PositiveInfinity;
	
	#endregion //CONFIGURATION
	
	#region PROPERTIES & FIELDS
	
	/// <summary>
	/// Uses a strict less-than against patrolRadius plus extraDistance, so a point exactly on the
	/// border counts as outside.
	/// </summary>
	public bool IsInsidePatrolArea(Vector3 position, float extraDistance) {
		return patrolRadius == 0f || Vector3.Distance(position, startPosition) < patrolRadius + extraDistance;
	}
	public bool IsInsidePatrolArea(Vector3 position) {
		return IsInsidePatrolArea(position, 0f);
	}
	
	// if forceInfinitePatrolRadius is false, use patrol radius instead of maxRange.
	public Vector3 GetRandomPositionInsidePatrolArea(float maxDistance, float planarFactor, bool forceInfinitePatrolRadius) {
		// planarFactor removes that fraction of the offset along gravity: 1 gives a flat disc at
		// right angles to gravity, and 0.5 halves the vertical spread. Without a radius limit, the
		// point is around the current center within maxDistance. Otherwise it is around
		// startPosition within min(patrolRadius, maxDistance); with patrolRadius 20 and
		// maxDistance 5, points fall within 5 of the start.
		var normalizedGravity = UsedGravity.normalized;
		if (patrolRadius == 0f || forceInfinitePatrolRadius) {
			var center = GameObjectEx.Center(gameObject);
			var vector = UnityEngine.Random.insideUnitSphere * maxDistance;
			vector -= Vector3.Project(vector, normalizedGravity) * planarFactor;
			return center + vector;
		} else {
			var vector = UnityEngine.Random.insideUnitSphere * Mathf.Min(patrolRadius, maxDistance);
			vector -= Vector3.Project(vector, normalizedGravity) * planarFactor;
			return startPosition + vector;
		}
	}
	
	public GameObject Target {
		get {
			return target;
		}
	}
	
	public Vector3 ShootDirection {
		get {
			return shootDirection;
		}
	}
	
	public Vector3 MoveToPosition {
		get {
			return moveToPosition;
		}
	}
	
	public Vector3 Center {
		get {
			return GameObjectEx.Center(gameObject);
		}
	}
	#endregion //PROPERTIES & FIELDS
	

	#region BEHAVIOUR IMPLEMENTATION
	
	/// <summary>
	/// Derives colliderRadius and colliderHeight from the collider type. A sphere uses its radius
	/// for both, and a box uses its largest size component for both. Any other collider keeps the
	/// defaults and logs a warning.
	/// </summary>
	protected override void
	Awake() {
		base.Awake();
		Net.RegisterClips(this);
		
		if (collider as CapsuleCollider) {
			var c = (CapsuleCollider) collider;
			colliderRadius = c.radius;
			colliderHeight = c.height;
		} else if (collider as SphereCollider) {
			var c = (SphereCollider) collider;
			colliderRadius = c.radius;
			colliderHeight = c.radius;
		} else if (collider as BoxCollider) {
			var c = (BoxCollider) collider;
			colliderRadius = MathfEx.Max(c.size);
			colliderHeight = MathfEx.Max(c.size);
		} else {
			DebugEx.LogWarning("Unable to determine the collider radius: " + gameObject.name, this);
		}
		Net.EnsureObserverdByReliable(this);
	}
	
	public NetInstance NetInstance {
		get {
			return ni;
		}
	}
	
	/// <summary>
	/// True only on the owning peer, when no CharacterUserInput is handling input and allowThinking
	/// is set; hit callbacks and the main think step all check it.
	/// </summary>
	public bool AIEnabled {
		get {
			return isMine && (cui == null || !cui.handleInput) && allowThinking;
		}
	}
	
	/// <summary>
	/// Falls back to the camera's gravity when no Gravitable is assigned; MoveTo, jumps and floor
	/// probes all take "down" from this value.
	/// </summary>
	public Vector3 UsedGravity {
		get {
			if (gravitable) {
				return gravitable.UsedGravity;
			} else {
				return FollowCamera.UsedGravity;
			}
		}
	}
	
	public Vector3 StartPosition {
		get {
			return startPosition;
		}
	}
	
	/// <summary>
	/// ni is the NetInstance found in the parents; grabs and melee damage pass it on as the owner.
	/// </summary>
	public override void OnInstantiate(bool mine) {
		base.OnInstantiate(mine);
		ni = NetInstance.FindInParents(gameObject);
	}
	
	/// <summary>
	/// Strips "(Clone)" so name matches the resource key passed to AtmoResources.Get. It then wires
	/// the hit filter and events, computes ability flags and applies the rage speed multiplier
	/// once. The nick text is set only when aiName differs from the prefab's, and startPosition is
	/// fixed here for the lifetime of the object.
	/// </summary>
	void
	Start () {
		name = name.Replace("(Clone)", string.Empty);
		cah = GetComponentInChildren<CharacterAnimationHandler>();
		cb = GetComponent<CharacterBehaviour>();
		hitable = GetComponent<Hitable>();
		if (hitable) {
			hitable.Filters.Add(HitFilter);
			hitable.Hitted += OnHitted;
			hitable.Damaged += OnDamaged;
			hitable.Killed += OnKilled;
		}
		hazard = GetComponent<Hazard>();
		shadow = GetComponent<Shadow>();
		UpdateAbilitiesFlags();
		if (canRage) {
			cb.runSpeed *= rageSpeedMult;
		}
		nick = GetComponent<Nick>();
		if (nick) {
			GameObject aiPrefab = AtmoResources.Get(name);
			if (aiPrefab) {
				CharacterAI ai = aiPrefab.GetComponent<CharacterAI>();
				if (ai && aiName != ai.aiName) {
					nick.Text = aiName;
				}
			}
		}
		startPosition = Center;
		lastUpdatedPosition = Center;
	}
	
	/// <summary>
	/// With a weapon equipped, melee and ranged ability come from the weapon's type; without one,
	/// they come from animation tags. Fleeing is enabled only for ranged characters, with a 2.5 or
	/// 5 flee distance depending on relentless; relentless melee characters never flee. If a
	/// CharacterUserInput is present, the melee distance becomes 2 and the jump speed 7.
	/// </summary>
	void UpdateAbilitiesFlags() {
		if (cah) {
			var anim = cah.Anim;
			if (anim) {
				canMelee = currentWeapon == null ? anim.HasTag(WeaponTag.none, AnimationTag.melee_attack) : currentWeapon as Melee != null;
				canMeleeJumpKill = anim.HasTag(WeaponTag.none, AnimationTag.melee_jump_kill);
				canRangeAttack = currentWeapon == null ? anim.HasTag(WeaponTag.none, AnimationTag.ranged_attack) : currentWeapon as Ranged != null;
				canCharge = anim.HasTag(WeaponTag.none, AnimationTag.charge);
				canParry = anim.HasTag(WeaponTag.none, AnimationTag.parry_loop) || anim.HasTag(WeaponTag.none, AnimationTag.parry_once);
				canParryAttack = anim.HasTag(WeaponTag.none, AnimationTag.parry_attack);
				canRage = anim.HasTag(WeaponTag.none, AnimationTag.rage_aware) || anim.HasTag(WeaponTag.none, AnimationTag.rage_attack);
				canTurbo = anim.HasTag(WeaponTag.none, AnimationTag.turbo);
				canDodge = anim.HasTag(WeaponTag.none, AnimationTag.dodge);
				canSleep = anim.HasTag(WeaponTag.none, AnimationTag.sleeping);
				canGrab = anim.HasTag(WeaponTag.none, AnimationTag.grabbing_holding) && anim.HasTag(WeaponTag.none, AnimationTag.grabbing_transition);
				canSuicide = anim.HasTag(WeaponTag.none, AnimationTag.suicide);
				canTeleport = anim.HasTag(WeaponTag.none, AnimationTag.teleport);
				canIdleWeird = anim.HasTag(WeaponTag.none, AnimationTag.idle_weird);
				canAware = anim.HasTag(WeaponTag.none, AnimationTag.aware);
			}
			canFlee = canRangeAttack;
			if (canRangeAttack) {
				distanceToFlee = relentless ? 2.5f : 5f;
			} else {
				if (relentless) {
					canFlee = false;
				}
				distanceToFlee = 3f;
			}
		}
		cui = GetComponent<CharacterUserInput>();
		gravitable = GetComponent<Gravitable>();
		if (cui) {
			distanceToMelee = 2f;
			if (cb) {
				cb.jumpSpeed = 7f;
			}
		}
	}
	
	/// <summary>
	/// A ranged weapon spends player ammo only while a user is handling input; the ability flags
	/// are recomputed because the weapon type changes canMelee and canRangeAttack.
	/// </summary>
	void OnCustomized(Customizer customizer) {
		currentWeapon = customizer.CurrentWeapon;
		var ranged = currentWeapon as Ranged;
		if (ranged) {
			ranged.usePlayerAmmo = cui && cui.handleInput;
		}
		UpdateAbilitiesFlags();
	}
	
	/// <summary>
	/// Setting minDistanceToPlayer to 0 makes the too-far check in UpdateInternal pass until the
	/// next FindNewTarget recomputes the distance.
	/// </summary>
	void OnDetected(GameObject go) {
		if (!AIEnabled) {
			return;
		}
		minDistanceToPlayer = 0f;
		enabled = true;
	}

	/// <summary>
	/// Returns true for hits it absorbs: ignored damage, hits between two Bungee objects, unparries
	/// and successful parries. Returns false when a hit goes through. The checks run in order:
	/// ignored strings, Bungee, parry ability, parryFilters, "unblockable", rage animations, hit
	/// cone, then the parry rolls. Rage animations can never parry.
	/// </summary>
	bool HitFilter(ref HitSourceInfo info, ref bool shouldBlock, ref bool doDamageEffects) {
		if (!AIEnabled) {
			return false;
		}
		foreach (string ignore in ignoredDamage) {
			if (info.data.Contains(ignore)) {
				return true;
			}
		}
		if (info.sender && info.sender.GetComponent<Bungee>() && GetComponent<Bungee>()) {	// ignore damage from same source type
			return true;
		}
		
		if (!canParry) {
			return false;
		}
		if (!HitInfoData.Check(info.data, parryFilters)) {
			DropText("Can't PARRY: " + info.data, true);
			return false;
		}
		if (info.data.Contains("unblockable")) {
			return false;
		}
		if (cah) {
			if (cah.IsPlayingRequested(AnimationTag.rage_aware) || cah.IsPlayingRequested(AnimationTag.rage_attack)) {
				return false;
			}
		}
		// The hit must come within parryAngle of forward and not from steeply above or below; a
		// dot above 0.8 with up, roughly within 37 degrees of vertical, is rejected.
		var r = info.position - Center;
		var normalizedDirection = r.normalized;
		if (Vector3.Angle(transform.forward, normalizedDirection) > parryAngle || Mathf.Abs(Vector3.Dot(transform.up, normalizedDirection)) > 0.8f) {
			DropText("cant parry: outside cone");
			return false;
		}
		// parry if it's already parrying: Let's see if player tries to fint to unparry.
		if (cah) {
			// While already parrying, an unparry roll drops the parry animation and absorbs the
			// hit. It sets unparryToAttackTime, so TryToMelee picks parry_attack within the next
			// second, and clears lastUpdateTime so the next frame thinks at once. When not
			// parrying, the parryChance roll must pass. Without cah, neither roll happens.
			if (cah.IsPlayingParry()) {
				if (Random.value < unparryChance) {
					DropText("unparry!");
					cah.IgnoreRequestedAnim();
					SpawnBlockParticles(normalizedDirection);
					unparryToAttackTime = Time.time;
					lastUpdateTime = 0f;
					return true;
				}
			} else if (Random.value > parryChance) {
				DropText("parry chance failed");
				return false;
			}
		}
		// An attacking character lets the hit through; skipDamage makes the following OnHitted cut
		// its damage to 20%.
		if (cah && cah.IsPlayingAttack()) {
			// attack instead of defending... there's a lot of risk too, but it's icier!
			skipDamage = true;
			return false;
		} else {
			// The parry is absorbed only if one of the two parry animations actually starts
			// playing.
			if (cah && !cah.Play(AnimationTag.parry_loop) && !cah.Play(AnimationTag.parry_once)) {
				return false;
			}
		}
		lastParryTime = Time.time;
		if (audioShield && audio) {
			Net.PlaySound(audio, audioShield, true);
		}
		SpawnBlockParticles(normalizedDirection);
		return true;
	}
	
	void SpawnBlockParticles(Vector3 direction) {
		string prefab = "p_blocked";
		var rot = Quaternion.LookRotation(direction, transform.up);
		MathfEx.SanityCheck(ref rot, "CharacterAI.SpawnBlockParticles");
		Net.Instantiate(prefab, GameObjectEx.Center(gameObject), rot);
	}
	
	/// <summary>
	/// Any character that hits becomes the target, and its position becomes both the last known
	/// position and the move goal; relentless characters start moving immediately. Hits raise rage
	/// by 0.2 to 0.4, and damage during rage animations is cut to 10%. Damage whose data contains
	/// "jump" either queues a jump-kill or picks a point 2 to 4 units away across gravity and marks
	/// a flee. A hit also allows an immediate teleport and shows the nick for 2 seconds.
	/// </summary>
	void OnHitted(HitableBase hitable, HitSourceInfo info, ref HitResultInfo result) {
		if (!AIEnabled) {
			return;
		}
		if (skipDamage) {
			skipDamage = false;
			info.damage *= 0.2f;
		}
		
		if (info.sender && info.sender.gameObject.GetComponent<CharacterBehaviour>()) {
			target = info.sender.gameObject;
			UpdateLastTargetKnownPosition(GameObjectEx.Center(target));
			SetMovePosition(lastTargetKnownPosition);
			if (relentless) {
				MoveTo(moveToPosition, 1f, 1f, 10f);
			}
		}
		lastHittedDirection = (info.position - Center).normalized;
		cb.UnStuck();
		
		if (canRage) {
			rageValue += Random.Range(0.2f, 0.4f);
		}

		if (cah) {
			if (cah.IsPlayingRequested(AnimationTag.rage_aware) || cah.IsPlayingRequested(AnimationTag.rage_attack)) {
				info.damage *= 0.1f;
			}
		}

		IncrementAwareTime();
		
		if (info.data.Contains("jump")) {
			DropText("* JUMP DAMAGED *");
			if (canMeleeJumpKill && cah) {
				doMeleeJumpKillOnNextFrame = true;
			} else {
				var c = GameObjectEx.Center(gameObject);
				var gravity = UsedGravity.normalized;
				var direction = UnityEngine.Random.onUnitSphere;
				direction -= Vector3.Project(direction, gravity);
				direction *= Random.Range(2f, 4f);
				moveToPosition = c + direction;
				lastFleeTime = Time.time;
				lastJumpDamaged = Time.time;
			}
		}
		if (canTeleport) {
			teleportNextTime = 0f;
		}
		lastNickShowTime = Map.WorldTime;
	}
	
	/// <summary>
	/// Any damage cancels fleeUntilItsFarAway; only painful damage animates. Stun takes priority
	/// over the directional hit. For the hit reaction, damage is normalised by starting hit points:
	/// 25 of 100 gives 0.25, and 0 starting points gives 0.
	/// </summary>
	void OnDamaged(float damage, bool pain) {
		if (!AIEnabled) {
			return;
		}
		fleeUntilItsFarAway = false;
		if (!pain) {
			return;
		}
		if (cah) {
			if (cah.IsPlayingRequested(AnimationTag.rage_aware) || cah.IsPlayingRequested(AnimationTag.rage_attack)) {
				return;
			}
		}
		if (cah && cah.Play(AnimationTag.stun)) {
			return;
		}
		var normalizedDamage = (hitable.StartHitPoints > 0f ? damage / hitable.StartHitPoints : 0f);
		if (cah) {
			cah.PlayHit(transform.InverseTransformDirection(lastHittedDirection), normalizedDamage);
		}
	}
	
	/// <summary>
	/// Passing true includes inactive children, so every particle emitter and renderer under the
	/// object is stopped.
	/// </summary>
	void OnKilled() {
		foreach (var emitter in GetComponentsInChildren<ParticleEmitter>(true)) {
			emitter.emit = false;
		}
		foreach (var rend in GetComponentsInChildren<ParticleRenderer>(true)) {
			rend.enabled = false;
		}
	}
	
	/// <summary>
	/// Running into the target so that it lies within 60 degrees of up (dot above 0.5) queues a
	/// jump-kill. Touching any other character starts an idle period. When the contact is frontal
	/// (dot with forward above 0.2), the character also backs off 2 units.
	/// </summary>
	void OnCollisionEnter(Collision collision) {
		if (!isMine) {
			return;
		}
		CharacterBehaviour cb = collision.collider.GetComponent<CharacterBehaviour>();
		if (cb) {
			Vector3 center = GameObjectEx.Center(gameObject);
			Vector3 normalizedCenterToOtherCenter = (GameObjectEx.Center(collision.collider) - center).normalized;
			if (target == collision.collider.gameObject) {
				if (canMeleeJumpKill && Vector3.Dot(transform.up, normalizedCenterToOtherCenter) > 0.5f) {
					doMeleeJumpKillOnNextFrame = true;
				}
			} else {
				DropText("COLLIDED => IDLE");
				nextIdleReleaseTime = Time.time + idleDuration.Rnd;
				nextIdleStartTime = Time.time + idleFrequency.Rnd;
				// only walk back on frontal collisions. Like that, walls lateral collisions can be used to cross walls.
				if (Vector3.Dot(normalizedCenterToOtherCenter, transform.forward) > 0.2f) {
					var back = center - normalizedCenterToOtherCenter * 2f;
					if (gravitable) {
						back += Vector3.Project(Random.insideUnitSphere * 2f, gravitable.UsedGravity);
					}
					SetMovePosition(back);
				}
			}
		}
	}
	
	/// <summary>
	/// If any hit result against something other than this character was blocked, the attacker is
	/// stunned and flees until far away.
	/// </summary>
	void OnHitResults(NetHit.Result[] hrs) {
		if (!isMine || !AIEnabled) {
			return;
		}
		bool blocked = false;
		foreach (NetHit.Result r in hrs) {
			Hitable h = r.Hitted;
			if (h != hitable) {
				if (r.hitInfo.blocked) {
					blocked = true;
				}
			}
		}
		if (blocked) {
			if (cah) {
				cah.Play(AnimationTag.melee_stun);
			}
			DropText("- MELEE STUN -", true);
			fleeUntilItsFarAway = true;
			lastFleeTime = Time.time;
		}
	}
	
	/// <summary>
	/// Only the owner clears target memory, timers and grab state and schedules the next teleport.
	/// It then destroys the networked object, calling DestroyedEffect.Ignore first.
	/// </summary>
	void Restore() {
		if (!isMine) {
			return;
		}
		target = null;
		lastTargetKnownPosition = Vector3.zero;
		lastTargetKnownPositionTime = 0f;
		moveToPosition = Vector3.zero;
		if (cb) {
			cb.UnStuck();
		}
		lastStuckTime = 0f;
		lastFleeTime = 0f;
		lastCancelFleeTime = 0f;
		lastRestTime = 0f;
		lastParryTime = 0f;
		unparryToAttackTime = 0f;
		chargeNextTime = 0f;
		lastTargetSeenTime = 0f;
		lastPathCheckTime = 0f;
		lastFloorCheckTime = 0f;
		lastJumpDamaged = 0f;
		nextTurboTime = 0f;
		nextSleepTime = 0f;
		nextChangeSleepPositionTime = 0f;
		nextWakeUpTime = 0f;
		grabbingTarget = null;
		grabbingReleaseTime = 0f;
		grabbingStartTime = 0f;
		grabbingDistance = 0f;
		nextIdleWeirdTime = 0f;
		nextIdleStartTime = 0f;
		nextIdleReleaseTime = 0f;
		teleportNextTime = Time.time + teleportFrequency.Rnd;
		IncrementAwareTime();
		charging = false;
		DestroyedEffect.Ignore(gameObject);
		Net.Destroy(gameObject);
	}
	
	/// <summary>
	/// Pushes the earliest next aware sound to 10 to 15 seconds from now; calling it during hits,
	/// parries and rage keeps the aware cue from firing then.
	/// </summary>
	void IncrementAwareTime() {
		nextAwareTime = Time.time + (UnityEngine.Random.Range(10f, 15f));
	}
	
	/// <summary>
	/// Prints only when AI debugging is on, so its many calls in UpdateInternal cost little
	/// otherwise.
	/// </summary>
	public void Print(string text) {
		if (DebugEx.Instance.debugAI) {
			GameObjectEx.Print(gameObject, text + "\n");
		}
	}
	
	public void DropText(string text) {
		DropText(text, true);
	}
	
	public void DropText(string text, bool useGravity) {
		if (DebugEx.Instance.debugAI) {
			DebugEx.DropText(gameObject, text, useGravity, false);
		}
	}
	
	/// <summary>
	/// Exceptions are caught and logged so that updateStamp.End still runs and one faulty character
	/// cannot stop the frame.
	/// </summary>
	static Stamp updateStamp = Stamp.New("CharacterAI.Update", true);
	void LateUpdate () {
		updateStamp.Start();
		try {
			UpdateInternal();
		} catch (System.Exception e) {
			DebugEx.LogError("Exception on " + name + " on CharacterAI.LateUpdate: " + e, this);
		}
		updateStamp.End();
	}
	
	/// <summary>
	/// Only grabbingTarget and charging are serialized; this is why the grab-following block and
	/// the chargeGO toggle in UpdateInternal run before the AIEnabled check, on every peer.
	/// </summary>
	public override void
	OnSerializeNetworkViewEx(BitStreamEx stream, NetworkMessageInfoEx info) {
		stream.Serialize(ref grabbingTarget);
		stream.Serialize(ref charging);
	}
	
	/// <summary>
	/// These lists are static and shared by every instance: StaticUpdate rebuilds
	/// targetableComponents, and lastCanSeeStatus holds the reason for the most recent CanSee
	/// failure.
	/// </summary>
	static string lastCanSeeStatus = string.Empty;
	static List<Component> targetableComponents = new List<Component>();
	static List<Component> nextRegisteredTargetableComponents = new List<Component>();
	/// <summary>
	/// The stages run in order: audio loops, nick and grab handling on all peers; then, for the
	/// enabled owner only, a throttled think. The think step resets inputs, validates the target
	/// and updates rage. It then runs either the requested-animation branch or the normal branch:
	/// custom handler, hanging, ladder, jump steering, or movement with attacks and special
	/// abilities.
	/// </summary>
	void UpdateInternal() {
		if (DebugEx.DebugDisableAI || (cui && cui.handleInput)) {
			return;
		}
		if (Game.DevMode && DebugEx.Instance.debugAI) {
			DrawLandingPositions();
		}
		// Loops are used only when there are no single footstep clips. Move and fly loops share
		// one AudioSource, and the fly loop plays only while the move loop is off.
		if (audioFootstepSingle == null || audioFootstepSingle.Length == 0) {
			// play/stop loop
			if (audio && cah && cah.Anim) {
				bool moveLoop = audioFootstepLoop && cah.Anim.IsPlaying(AnimationTag.move);
				if (moveLoop && !AudioEx.IsPlaying(audio, audioFootstepLoop)) {
					AudioEx.Play(audio, audioFootstepLoop);
					AudioEx.SetLoop(audio, true);
				} else if (!moveLoop && AudioEx.IsPlaying(audio, audioFootstepLoop)) {
					AudioEx.Stop(audio);
				}
				bool flyLoop = !moveLoop && audioFlyLoop && cah.Anim.IsPlaying(AnimationTag.fly);
				if (flyLoop && !AudioEx.IsPlaying(audio, audioFlyLoop)) {
					AudioEx.Play(audio, audioFlyLoop);
					AudioEx.SetLoop(audio, true);
				} else if (!flyLoop && AudioEx.IsPlaying(audio, audioFlyLoop)) {
					AudioEx.Stop(audio);
				}
			}
		}
		if (nick) {
			nick.Visible = Map.WorldTime - lastNickShowTime < 2f;
			nick.SetColor(Color.white, false);
		}
		// While grabbing, the collider becomes a trigger and the shadow is hidden. The owner drops
		// a grab on a dead target.
		if (canGrab) {
			collider.isTrigger = grabbingTarget != null;
			shadow.show = grabbingTarget == null;
			if (isMine && grabbingTarget) {
				Hitable grabbedHitable = grabbingTarget.GetComponent<Hitable>();
				if (grabbedHitable && !grabbedHitable.Alive) {
					grabbingTarget = null;
				}
			}
			if (grabbingTarget != null) {
				if (cah && (cah.IsPlaying(AnimationTag.grabbing_transition) || cah.IsPlaying(AnimationTag.grabbing_holding))) {
					Vector3 grabPosition = grabbingTarget.transform.position;
					Vector3 newPosition = transform.position;
					Vector3 targetForward = grabbingTarget.transform.forward;
					CharacterBehaviour grabbedCB = grabbingTarget.GetComponent<CharacterBehaviour>();
					if (grabbedCB) {
						BoneRoot br = grabbedCB.BoneRoot;
						if (br) {
							Transform t = br.grabTransform;
							if (t) {
								grabPosition = t.position;
								targetForward = MathfEx.QuaternionForward(t.rotation);
							}
						}
						grabbedCB.SetContactModifier(0.6f, 0.6f, 0.4f, 1f, 0.2f);
					}
					// A grabbingStartTime of 0 marks the first grab frame, when the starting
					// distance is recorded. For 0.2 seconds the gap shrinks linearly; with a start
					// distance of 1, at dt 0.1 the goal is 0.5. After that the character snaps to
					// the grab point and switches from transition to holding.
					if (grabbingStartTime == 0f) {
						grabbingStartTime = Time.time;
						grabbingDistance = Vector3.Distance(grabPosition, transform.position);
					}
					float dt = Time.time - grabbingStartTime;
					const float linearTransitionDuration = 0.2f;
					if (dt < linearTransitionDuration) {
						var grabbedDistance = Vector3.Distance(grabPosition, transform.position);
						var goalDistance = (1f - Mathf.Clamp01(dt / linearTransitionDuration)) * grabbingDistance;
						if (grabbedDistance > goalDistance && grabbedDistance > 0.0001f) {
							var dir = (transform.position - grabPosition).normalized;
							newPosition = grabPosition + dir * goalDistance;
						}
					} else {
						newPosition = grabPosition;
						if (cah.IsPlaying(AnimationTag.grabbing_transition)) {
							cah.Play(AnimationTag.grabbing_holding);
						}
					}
					transform.position = newPosition;
					transform.forward = targetForward;
					foreach (var hr in GetComponentsInChildren<HealthBar>(true)) {
						hr.Refresh();
					}
					var ti = grabbingTarget.GetComponent<CharacterUserInput>();
					if (ti) {
						ti.SetBeingGrabbed(ni);
					}
					if (isMine && Time.time > grabbingReleaseTime) {
						grabbingTarget = null;
					}
				} else {
					if (isMine) {
						grabbingTarget = null;
					}
				}
				// When the owner releases, it flees to a random spot; the return skips the rest of
				// the update on any frame that had a grab target.
				if (isMine && grabbingTarget == null) {
					// release: find new behaviour
					fleeUntilItsFarAway = true;
					lastFleeTime = Time.time;
					SetRandomMovePosition();
				}
				return;
			} else {
				grabbingStartTime = 0f;
				grabbingDistance = 0f;
			}
		}
		// chargeGO follows the synchronized charging flag on every peer.
		if (chargeGO && chargeGO.active != charging) {
			DropText("charging: " + charging);
			GameObjectEx.SetActiveRecursively(chargeGO, charging);
		}
		
		if (!AIEnabled) {
			return;
		}
		
		// A dead character keeps updating but has all movement and jump input cleared.
		if (!hitable.Alive) {
			charging = false;
			cb.inputVector = Vector3.zero;
			cb.inputVertical = 0f;
			cb.inputHorizontal = 0f;
			cb.inputJump = false;
			return;
		}
		if (cui) {
			cui.AutoAim(autoAimUntilNextUpdate);
		}
		// This slow 2-second scan runs before the throttle so that minDistanceToPlayer stays
		// current even when thinking is skipped.
		TryToFindNewTarget(2f + Random.value * 0.1f);
		
		
		// While jumping, the character thinks every frame. With a target, or one seen within 15
		// seconds, it thinks every 0.05 to 0.1 seconds. Otherwise the interval grows when still:
		// 0.5/(1+v²) plus up to 0.1, at least 0.1. At rest that is 0.5 to 0.6; at v²=4 it is 0.1
		// to 0.2.
		if (landingPosition != Vector3.zero) {
			updateFrequency = 0f;
		} else if (target || (lastTargetKnownPositionTime != 0 && Time.time - lastTargetKnownPositionTime < 15f)) {
			updateFrequency = 0.05f + Random.value * 0.05f;
		} else {
			updateFrequency = Mathf.Max(0.1f, 0.5f / (1 + (rigidbody.velocity.sqrMagnitude)) + Random.value * 0.1f);
		}
		if (Time.time - lastUpdateTime < updateFrequency) {
			return;
		}
		// charging is set again only if the charge branch runs below, so it drops as soon as the
		// charge animation ends.
		charging = false;
		autoAimUntilNextUpdate = null;
		
		
		if (DebugEx.Instance.debugAI) {
			GameObjectEx.SetText(gameObject, "AI: freq: "+ string.Format("{0:F4}", updateFrequency) + "\n");
			GameObjectEx.SetTextPosition(gameObject, Vector3.up * 2);
		}
		// lastUpdateTime is not stamped here, so a far-away character re-checks every frame and
		// reacts as soon as a target or a player comes near.
		if (!target && minDistanceToPlayer > 40f && customAIHandler == null) {	// if customAI, always update AI always
			cb.inputVector = Vector3.zero;
			cb.inputJump = false;
			if (chargeGO && chargeGO.active) {
				GameObjectEx.SetActiveRecursively(chargeGO, false);
				if (cah != null) {
					cah.IgnoreRequestedAnim();
				}
			}
			Print("Too far from player");
			return;
		}
		// Every think starts from zero input; each branch below sets only the inputs it needs.
		lastUpdateTime = Time.time;
		cb.inputVector = Vector3.zero;
		cb.inputVertical = 0f;
		cb.inputHorizontal = 0f;
		cb.inputJump = false;
		cb.allowFastAirMove = false;
		cb.StrafeEnabled = false;
		if (currentWeapon) {
			currentWeapon.triggerDown = false;
		}
		
		// noticedTarget is true only on the think where the target goes from none to some; it
		// gates the aware sound.
		GameObject lastFrameTarget = target;
		TryToFindNewTarget(0.2f);
		bool noticedTarget = lastFrameTarget == null && target != null;
		
		// wasSetToTarget keeps a continuous chase from calling UnStuck on every think.
		bool wasSetToTarget = moveSetToTarget;
		moveSetToTarget = false;
		
		Vector3 targetPosition = Vector3.zero;
		bool canSeeTarget = false;
		bool gotTarget = target != null;
		
		if (Rulebook.GameState != GameState.Playing) {
			target = null;
		}
		if (target) {
			
			Print("Target: " + target.name);
			targetPosition = GameObjectEx.Center(target);
			// The line-of-sight raycast runs at most every targetSeeFrequency and counts as
			// success in between. A dead or unseen target is dropped, while gotTarget keeps its
			// earlier value so the "Target lost" path can chase the last known position.
			if (Time.time - lastTargetSeenTime > targetSeeFrequency) {
				canSeeTarget = CanSee(targetPosition, true, target);
				lastTargetSeenTime = Time.time;
			} else {
				canSeeTarget = true;		// poor seeing, ok?
			}
			
			// DEAD
			var h = target.GetComponent<Hitable>();
			if (h != null && !h.Alive) {
				canSeeTarget = false;
			}
			if (canSeeTarget) {
				// The remembered position is refreshed at most every 0.5 seconds, and each refresh
				// resets the search retries to 6.
				if (Time.time - lastTargetKnownPositionTime > 0.5f) {
					UpdateLastTargetKnownPosition(targetPosition);
				}
			} else {
				target = null;
			}
		}

		// Rage rises by 0.05 per second while a target is held and decays by rageCooldownSpeed per
		// second otherwise, never going below 0. It is capped at 1.1, and values above 1 enable
		// rage attacks.
		if (canRage) {
			Print("Rage: " + rageValue);
			if (target) {
				rageValue += 0.05f * Time.deltaTime;
			} else {
				rageValue = Mathf.Max(rageValue - Time.deltaTime * rageCooldownSpeed, 0f);
			}
			rageValue = Mathf.Min(rageValue, 1.1f);
		}
		if (lastTargetKnownPositionTime != 0) {
			Print("RETRIES LEFT: " + lastTargetKnownPositionRetriesLeft);
		}
		// While an animation is requested, the AI only services it: sleep is postponed by 10 to 29
		// whole seconds (int Random.Range), and each branch sets the movement for that animation.
		if (cah != null && cah.IsPlayingRequestedAnim) {
			if (canSleep) {
				nextSleepTime = Time.time + UnityEngine.Random.Range(10, 30);
			}
			Print("Requested Anim: " + cah.RequestedAnim);
			if (cah.IsPlayingRequested(AnimationTag.lost)) {
				Print("Lost");
				cb.inputVector = Vector3.zero;
				cb.UnStuck();
				if (target) {
					cah.IgnoreRequestedAnim();
				}
			} else if (cah.IsPlayingRequested(AnimationTag.dance)) {
				Print("Dance");
				SetMovePosition(cb.transform.position);
				cb.UnStuck();
				cb.inputVector = Vector3.zero;
				nextIdleReleaseTime = Time.time + idleDuration.Rnd;
				nextIdleStartTime = nextIdleReleaseTime + idleFrequency.Rnd;
				teleportNextTime = Time.time + teleportFrequency.Rnd;
			} else if (cah.IsPlayingRequested(AnimationTag.hit)) {
				Print("Hit");
				cb.UnStuck();
				cb.inputVector = lastHittedDirection * 0.01f;
				IncrementAwareTime();
			} else if (cah.IsPlayingParry()) {
				Print("Parry");
				cb.inputVector = Vector3.zero;
				cb.UnStuck();
				var timeToParry = rageValue >= 1 ? parryTime * 0.25f : parryTime;
				if (Time.time - lastParryTime > timeToParry) {
					cah.IgnoreRequestedAnim();
					lastUpdateTime = 0f; // force to recalculate now, after parry finishes
				}
				IncrementAwareTime();
			} else if (cah.IsPlayingRequested(AnimationTag.charge)) {
				Print("Charge!!!");
				charging = true;
				var r = MoveTo(moveToPosition, 1f, distanceToArrive, 10f);
				if (r.state == MoveState.moving && cb.PlanarVelocity.magnitude > 1f) {
					if (gotTarget && r.distance > distanceToChargeMin && r.angle < chargeAngleMax) {
						moveToPosition = targetPosition + r.planarDirection * 3f;
						cb.UnStuck();
					}
				} else {
					// charge failed
					cah.IgnoreRequestedAnim();
					SetMoveToLastTargetKnownPosition();
				}
			} else if (cah.IsPlayingRequested(AnimationTag.rage_aware) || cah.IsPlayingRequested(AnimationTag.rage_attack)) {
				// RAGE
				Print("Rage!!!");
				MoveTo(moveToPosition, 0.001f, 1f, 10f);
				if (gotTarget && canSeeTarget) {
					moveToPosition = targetPosition;
				}
				IncrementAwareTime();
			} else if (cah.IsPlayingRequested(AnimationTag.melee_attack) && currentWeapon) {
				// MELEE (WEAPON)
				Print("MELEE!!!");
				var r = MoveTo(moveToPosition, 1f, distanceToArrive, 5f);
				if (gotTarget && (r.state == MoveState.arrived || r.state == MoveState.aiming) && r.distance < distanceToMelee) {
					moveToPosition = targetPosition;
					cb.UnStuck();
					currentWeapon.triggerDown = true;
				}
			} else if (cah.IsPlayingRequested(AnimationTag.sleep_begin)) {
				Print("Sleep Begin");
			} else if (cah.IsPlayingRequested(AnimationTag.sleeping)) {
				// Re-plays sleeping every 3 to 5 seconds (int Random.Range excludes 6) until
				// nextWakeUpTime, then plays waking_up.
				Print("Sleeping");
				if (Time.time > nextWakeUpTime) {
					cah.Play(AnimationTag.waking_up);
					DropText("WAKE UP!");
				} else {
					if (Time.time > nextChangeSleepPositionTime) {
						cah.Play(AnimationTag.sleeping);
						nextChangeSleepPositionTime = Time.time + UnityEngine.Random.Range(3, 6);
						DropText("zzz");
					}
				}
			} else if (cah.IsPlayingRequested(AnimationTag.waking_up)) {
				Print("Waking up");
			} else if (cah.IsPlayingRequested(AnimationTag.suicide)) {
			} else if (cah.IsPlayingRequested(AnimationTag.grabbing_transition) || cah.IsPlayingRequested(AnimationTag.grabbing_holding)) {
				Print("Waking up");
				cah.StopRequestedAnim();
			} else {
				Print("Something else");
				// something else
				cb.inputVector = Vector3.zero;
				cb.UnStuck();
				IncrementAwareTime();
			}
		} else {
			Print("Normal");
			
			// Avisar cuando hace ruido.
			if (Time.time > nextAwareTime && audio && audioAware != null && audioAware.Length > 0 && noticedTarget) {
				var sound = audioAware[Random.Range(0, audioAware.Length)];
				IncrementAwareTime();
				Net.PlaySound(audio, sound, true);
				if (cah && canAware) {
					cah.Play(AnimationTag.aware);
				}
			}
			
			if (doMeleeJumpKillOnNextFrame) {
				doMeleeJumpKillOnNextFrame = false;
				cah.Play(AnimationTag.melee_jump_kill);
				DropText("GET OFF MY HEAD!");
			}
			
			// The first matching case takes over the whole think: custom handler, hanging, ladder,
			// pending jump, then normal movement.
			if (customAIHandler != null) {
				Print("CustomAI");
				customAIHandler();
			} else if (cb.IsHanging) {
				Print("Hanging");
				cb.inputVertical = Random.Range(0f, 1f);
			} else if (cb.IsOnLadder) {
				Print("Ladder");
				cb.inputJump = true;
			} else if (landingPosition != Vector3.zero) {
				Print("Jumping");
				var myCenter = GameObjectEx.Center(gameObject);
				var distance = landingPosition - myCenter;
				var distanceMagnitude = distance.magnitude;
				var min = Mathf.Max(colliderRadius, colliderHeight);
				var arrived = (distanceMagnitude - min) < 0f && cb.IsOnFloor;
				if (!arrived && Map.WorldTime - landingPositionsProcessedTime < 8f && landingPositionsProcessedTime > 0f) {
					var normalizedDistance = distance / distanceMagnitude;
					var invertedGravity = UsedGravity.normalized;
					var landingDir = (normalizedDistance - Vector3.Project(normalizedDistance, invertedGravity)).normalized;
					var distanceToLandDir = distance - Vector3.Project(distance, invertedGravity);
					var distanceToLand = distanceToLandDir.magnitude;
					var minDistanceToLand = cb.IsOnFloor ? 1f : 0.2f;
					var arrivedToLandingPosition = distanceToLand < minDistanceToLand;
					cb.inputVector = arrivedToLandingPosition ? Vector3.zero : landingDir;
					var verticalSpeed = Vector3.Dot(rigidbody.velocity, -invertedGravity);
					if (!landingFromLongJump) {
						if (verticalSpeed > 0f || cb.IsOnFloor) {
							cb.inputVector = Vector3.zero;
						}
					}
					cb.inputJump = !arrivedToLandingPosition;
					cb.allowFastAirMove = true;
					Print("d: " + distanceToLand);
					Print("a: " + arrivedToLandingPosition);
					// depth is how far the landing point lies above the center along the up
					// direction. Falling while still more than 1.5 below it first retargets the
					// jump start, and a second time abandons the jump.
					var depth = Vector3.Dot(distance, -invertedGravity);
					if (verticalSpeed < 0f && depth > 1.5f && !cb.IsOnFloor) {
						if (landingPosition != jumpStartPosition) {
							DropText("GO BACK!");
							landingPosition = jumpStartPosition;
						} else {
							DropText("OH NO!");
							landingPosition = Vector3.zero;
						}
					} else if (arrivedToLandingPosition && cb.IsOnFloor && landingPositionsProcessedTime > 1f) {
						DropText("LANDED SOMEHOW");
						landingPosition = Vector3.zero;
					}
					// Passing within reach of the last known target position while jumping forgets
					// it, so the search does not send the character back there.
					if (lastTargetKnownPositionTime != 0f && Vector3.Distance(Center, lastTargetKnownPosition) < min) {
						lastTargetKnownPositionTime = 0f;
					}
				} else {
					DropText("ARRIVED");
					landingPosition = Vector3.zero;
				}
			} else {
				if (gotTarget) {
					if (canSeeTarget) {
						Print("Target seen");
						if (Time.time < nextIdleReleaseTime) {
							Print("Idling - ignore target");
						} else {
							if (canRangeAttack && lastStuckTime != 0f) {
								Print("Stuck canceled to shoot");
								lastStuckTime = 0f;
							}
							// The chase resumes only 2 seconds after the last stuck and the last
							// flee, so those moves get time to take effect.
							if (Time.time - lastStuckTime > 2f && Time.time - lastFleeTime > 2f) {
								Print("Moving to target");
								if (!wasSetToTarget) {
									cb.UnStuck();
								}
								moveToPosition = targetPosition;
								moveSetToTarget = true;
							}
						}
					} else {
						// (relentless) Target was seen at last frame, but it's not seen now. Memory the position to chase him.
						Print("Target lost");
						if (Time.time < nextIdleReleaseTime) {
							DropText("IGNORE TARGET LAST POSITION");
							Print("Idling - ignore target");
						} else {
							// Heads for the last known position. If that lies outside the patrol
							// area, it returns to startPosition, unless it is relentless and still
							// remembers the target.
							moveToPosition = lastTargetKnownPosition;
							// Let's check if target is was inside the patrolarea
							if (!IsInsidePatrolArea(moveToPosition)) {
								if (!relentless || lastTargetKnownPositionTime == 0f) {
									moveToPosition = startPosition;
								}
							}
							cb.UnStuck();
						}
					}
				} 
				// Input is 1 at fast think rates and 0.4 at slow ones, cut to 70% when nothing has
				// been seen for 5 seconds inside the patrol area; a slow, walking character uses
				// 0.28.
				float inputMagnitude = updateFrequency < 0.1f ? 1f : 0.4f;
				if (Time.time > lastTargetSeenTime + 5f && IsInsidePatrolArea(moveToPosition)) {
					Print("Walking");
					inputMagnitude *= 0.7f;
				}
				if (canRage && rageSpeedMult != 0) {
					float minSpeed = 1f / rageSpeedMult;
					inputMagnitude *= minSpeed + Mathf.Clamp01((rageValue - 1f) / 0.1f) * (1f - minSpeed);
				}
				float stopDistance = updateFrequency < 0.1f ? (lastTargetKnownPositionTime != 0 ? 0.8f : 0.5f) : 0.2f;
				float moveInputMagnitude = canCharge ? chargeMoveScaleInv : inputMagnitude;
				// for range attack, if is not "seen" move to arrive distance, else, let's stay in a range distance.
				float arriveDistance = distanceToArrive;
				// Ranged characters stop at distanceToRangedStay from the target. A target outside
				// the patrol area gets an infinite arrive distance, so MoveTo only turns toward it
				// and reports aiming or arrived.
				if (canRangeAttack && moveSetToTarget) {
					Print("Ranged move");
					arriveDistance = distanceToRangedStay;
					if (!IsInsidePatrolArea(targetPosition)) {
						Print("Target outside patrol area. Aiming.");
						arriveDistance = float.PositiveInfinity;
					}
				}
				Vector3 lastMoveToPosition = moveToPosition;
				MoveResult result = MoveTo(moveToPosition, moveInputMagnitude, arriveDistance, 10f);
				Print("" + result.state);
				bool stuckFirstTime = false;
				switch (result.state) {
				case MoveState.stuck:
					lastStuckTime = Time.time;
					stuckFirstTime = true;
					break;
				// A blocked path or missing floor makes a ranged character with a target stop
				// fleeing and go to the last known position; any other character is treated as
				// freshly stuck, which leads to a jump attempt or a random wander below.
				case MoveState.pathBlocked:
				case MoveState.floorNotFound:
					if (result.state == MoveState.pathBlocked) {
						DropText("Path Blocked! " + lastCanSeeStatus, false);
					}
					
					// flee = attack
					if (canRangeAttack && gotTarget) {
						Print("Flee canceled to shoot");
						lastFleeTime = 0f;
						lastCancelFleeTime = Time.time;
						SetMoveToLastTargetKnownPosition();
					} else {
						stuckFirstTime = true;
					}
					break;
				case MoveState.aiming: break;
				case MoveState.moving: break;
				// Arrival while not chasing has three cases. At the last known position, it
				// searches again, spending a retry if relentless or forgetting the position
				// otherwise, then plays lost and wanders. On a due retry timer (0 to 5 seconds),
				// it heads back there. Otherwise, at most every 5 seconds, it picks a rest goal:
				// last known position, random patrol point, or start.
				case MoveState.arrived:
				case MoveState.passed:
					if (!moveSetToTarget) {
						if (moveToPosition == lastTargetKnownPosition) {
							if (relentless) {
								TryToFindNewTarget(0.2f);
							}
							if (target == null) {
								if (relentless && lastTargetKnownPositionRetriesLeft > 0) {
									--lastTargetKnownPositionRetriesLeft;
									DropText("NOTHING HERE... KEEP LOOKING", false);
								} else {
									lastTargetKnownPositionTime = 0f;
									DropText("NOTHING HERE... FORGET IT", false);
								}
								Print("Lost");
								if (cah) {
									cah.Play(AnimationTag.lost);
								}
								SetRandomMovePosition(relentless);
							}
						} else if (lastTargetKnownPositionTime != 0 && Time.time > lastTargetKnownPositionNextRetryTime) {   // else if!!! for lost, it must reach arrived/passted before
							Print("Moving to last target known position");
							Print("searching... lastTargetKnownPositionRetriesLeft " + lastTargetKnownPositionRetriesLeft);
							if (lastTargetKnownPositionRetriesLeft > 0) {
								--lastTargetKnownPositionRetriesLeft;
							} else {
								lastTargetKnownPositionTime = 0f;
								DropText("FORGET LAST POSITION", false);
							}
							SetMovePosition(lastTargetKnownPosition);
							lastTargetKnownPositionNextRetryTime = Time.time + Random.Range(0f, 5f);
						} else if (Time.time - lastRestTime > 5f) {
							lastRestTime = Time.time;
							if (relentless && lastTargetKnownPositionTime != 0) {
								Print("Moving to LAST target position");
								SetMovePosition(lastTargetKnownPosition);
							} else if (IsInsidePatrolArea(Center)) {
								Print("Moving to RANDOM position");
								SetRandomMovePosition();
							} else {
								Print("Moving to START position");
								SetMovePosition(startPosition);
							}
						}
						MoveTo(moveToPosition, inputMagnitude, 1f, 10f);
					}
					break;
				}
				bool didLongJump = false;
				bool didJump = false;
				// A jump is considered when the goal is over 1 unit away or the character just got
				// stuck, it is on the floor, and the 1 to 2 second cooldown has passed. An
				// airborne target is replaced by its recent floor position, or no jump is made.
				// Unless stuck, the goal must differ in height by at least 1.2 along gravity.
				if (result.distance > 1f || stuckFirstTime) {
					if (cb.allowJump && cb.IsOnFloor && Time.time > nextJumpTime) {
						didJump = true; // if fails... set a random move move position!
						Vector3 jumpPosition = lastMoveToPosition;
						bool allowJump = true;
						
						
						if (moveSetToTarget && target) {
							CharacterBehaviour possibleTarget = target.GetComponent<CharacterBehaviour>();
							if (possibleTarget && !possibleTarget.IsOnFloor) {
								if (possibleTarget.LastOnFloorPositionIsRecent) {
									jumpPosition = possibleTarget.LastOnFloorPosition;
								} else {
									allowJump = false;
								}
							}
						}
						
						var gravity = UsedGravity.normalized;
						if (stuckFirstTime) {
							allowJump = true;
						} else if (Mathf.Abs(Vector3.Dot(jumpPosition - Center, gravity)) < 1.2f) {
							allowJump = false;
						}

						if (allowJump) {
							nextJumpTime = Time.time + Random.Range(1f, 2f);
							var direction = (jumpPosition - Center).normalized;
							if (TryToJump(direction, jumpPosition)) {
								didLongJump = true;
								moveToPosition = lastMoveToPosition;
							}
						}
					}
				}
				// When stuck and a jump was tried without finding a landing, or jumping is not
				// allowed, the character wanders to a random point.
				if (stuckFirstTime) {
					if (didJump && !didLongJump || !cb.allowJump) {
						SetRandomMovePosition();
						MoveTo(moveToPosition, stopDistance, 1f, 10f);
						lastStuckTime = Time.time;
					}
				}
				// When fleeing is possible and the target is within distanceToFlee, and no flee
				// was cancelled in the last second, it retreats to a point distanceToFlee+2 behind
				// itself. It does so unless it can melee and the target is in range, though it
				// keeps fleeing within 1 second of the last flee. With distanceToFlee 5, the point
				// is 7 units away. The goto skips attacks, turbo, dodge and idle.
				if (!didLongJump && moveSetToTarget) {
					if (canFlee || fleeUntilItsFarAway) {
						if (Time.time - lastCancelFleeTime > 1f && result.distance <= distanceToFlee) {
							if (!canMelee || result.distance > distanceToMelee || Time.time - lastFleeTime < 1f) {
								moveToPosition = Center - result.planarDirection * (distanceToFlee + 2f);
								cb.UnStuck();
								lastFleeTime = Time.time;
								Print("FLEE");
								goto SKIP_FLEE;
							}
						}
					}
					fleeUntilItsFarAway = false;
					
					
					// SEE target--> attack
					if (triesToAttack) {
						Print("try to attack");

						// CHARGE
						if (canCharge && result.distance > distanceToChargeMin && result.distance < distanceToChargeMax && result.angle < chargeAngleMax && Time.time > chargeNextTime) {
							chargeNextTime = Time.time + chargeFrequency + Random.value * chargeFrequency * 0.2f;
							if (audioCharge && audio) {
								Net.PlaySound(audio, audioCharge, true);
							}
							if (cah) {
								cah.Play(AnimationTag.charge);
							}
						}
						
						// RANGED
						if (canRangeAttack && result.distance < distanceToRangedMax && result.angle < rangedAngleMax) {
							
							if (currentWeapon) {
								currentWeapon.triggerDown = true;
								autoAimUntilNextUpdate = target ? target.collider : null;
							}
							
							// let's throttle shoot
							if (result.distance > distanceToRangedMin && Time.time > rangedNextTime) {
								rangedNextTime = Time.time + rangedFrequency.Rnd;
								shootDirection = result.spaceDirection;
								if (currentWeapon) {
									currentWeapon.triggerDown = true;
								} else if (cah) {
									cah.Play(AnimationTag.ranged_attack);
									if (hitAndRun) {
										if (canDodge) {
											nextDodgeTime = 0f;
										}
										SetRandomMovePosition(false);
									}
								}
							}
						}
						
						TryToMelee(result.distance, result.planarDirection);
						
						// Above rage 1, a target within rageAttackDistance of the collider edge
						// gets a rage attack. After two of them, rage resets and the next is
						// delayed 3 to 8 seconds. Otherwise the rage_aware animation repeats every
						// 10 to 15 seconds.
						if (canRage) {
							if (rageValue > 1f) {
								// rage mode!!!
								if (result.distance - colliderRadius < rageAttackDistance && Time.time > rageNextTime) {
									DropText("¡¡¡RAGE ATTACK!!!");
									if (cah) {
										cah.Play(AnimationTag.rage_attack);
									}
									++rageAttacksDone;
									if (rageAttacksDone >= 2) {
										rageNextAwareTime = 0f;
										rageValue = 0f;
										rageAttacksDone = 0;
										rageNextTime = Time.time + 3f + Random.Range(0f, 5f);
									}
								} else if (Time.time > rageNextAwareTime) {
									DropText("¡¡¡RAGE AWARE!!!");
									if (cah) {
										cah.Play(AnimationTag.rage_aware);
									}
									rageNextAwareTime = Time.time + Random.Range(10f, 15f);
								}
							} else {
								rageAttacksDone = 0;
							}
						}
					} //triesToAttack
					
					// TURBO, DODGE, IDLE
					if (cah && !cah.IsPlayingRequestedAnim) {
						if (canTurbo && Time.time > nextTurboTime && result.angle < 30f && cb) {
							if (cb.rigidbody.velocity.magnitude < cb.RunSpeed * 0.5f) {
								DropText("<<< TURBO >>>");
								cah.Play(AnimationTag.turbo);
								nextTurboTime = Time.time + turboFrequency.Rnd;
								nextDodgeTime = Time.time + dodgeFrequency.Rnd;
								goto SKIP_FLEE; // avoid 2 movement animations
							}
						}
						
						if (canDodge && Time.time > nextDodgeTime && result.angle < 30f) {
							DropText("--- DODGE ---");
							if (cah) {
								cah.Play(AnimationTag.dodge);
							}
							nextDodgeTime = Time.time + dodgeFrequency.Rnd;
						} else if (randomlyIdles && Time.time > nextIdleStartTime) {
							DropText("IDLE");
							nextIdleReleaseTime = Time.time + idleDuration.Rnd;
							nextIdleStartTime = nextIdleReleaseTime + idleFrequency.Rnd;
							
							// Walk another way, if you're following another AI or a player, it is not infinity. "false".
							SetRandomMovePosition(false);
						} else if (canIdleWeird && Time.time > nextIdleWeirdTime) {
							nextIdleWeirdTime = Time.time + idleWeirdFrequency.Rnd;
							if (cah) {
								cah.Play(AnimationTag.idle_weird);
								if (audioIdleWeird && audio) {
									Net.PlaySound(audio, audioIdleWeird, true);
								}
							}
						}
					} // IsPlayingRequestedAnim
				} // !didLongJump
				
				SKIP_FLEE: // flee & turbo & dodge & idle
				
				// sleep start
				if (canSleep) {
					// Chasing, long jumps and an unset timer push sleep back by 10 to 19 whole
					// seconds; once the timer passes while wandering, the character starts
					// sleeping.
					if (moveSetToTarget || didLongJump || nextSleepTime == 0f) {
						nextSleepTime = Time.time + UnityEngine.Random.Range(10, 20);
					} else if (Time.time > nextSleepTime) {
						if (cah) {
							cah.Play(AnimationTag.sleep_begin);
						}
						nextChangeSleepPositionTime = Time.time + UnityEngine.Random.Range(3, 6);
						nextWakeUpTime = Time.time + UnityEngine.Random.Range(10, 30);
					}
				}
				
				// Grab immovible attack
				if (canGrab && grabbingTarget == null && moveSetToTarget && !didLongJump && Time.time > grabbingReleaseTime + 10f && result.distance < 1.2f) {	// about half of 2.5f
					var enemyNetInstance = NetInstance.FindInParents(target);
					if (enemyNetInstance) {
						var ti = enemyNetInstance.GetComponent<CharacterUserInput>();
						if (ti && !ti.IsBeingGrabbed()) {
							DropText("GRAB!");
							if (cah) {
								cah.Play(AnimationTag.grabbing_transition);
							}
							rigidbody.AddForce(-gravitable.UsedGravity * 0.5f, ForceMode.VelocityChange);
							grabbingReleaseTime = Time.time + UnityEngine.Random.Range(8, 20);
							grabbingTarget = enemyNetInstance;
							ti.SetBeingGrabbed(ni);
						}
					}
				}
				
				// Suicide to cause movement
				if (canSuicide && moveSetToTarget && !didLongJump && UnityEngine.Random.Range(0, 1000) < 5 && result.distance < 3f) {
					DropText("Suicide!");
					if (cah) {
						cah.Play(AnimationTag.suicide);
					}
				}
				
				// Teleport
				if (canTeleport && Time.time > teleportNextTime && cah && !cah.IsPlayingRequestedAnim) {
					if (teleportNextTime == 0f || !moveSetToTarget || Vector3.Distance(moveToPosition, Center) > 3f) {
						if (RefreshTeleportPosition()) {
							DropText("Teleport!");
							cah.Play(AnimationTag.teleport);
							fleeUntilItsFarAway = false;
						}
					}
					teleportNextTime = Time.time + teleportFrequency.Rnd;
				} //teleport
			}
		}
		// This is stamped only when a full think reaches its end; MoveTo uses it to detect that
		// the goal was passed since the previous think.
		lastUpdatedPosition = Center;
	}

	/// <summary>
	/// Every sighting resets the search: 6 retries, with the first retry allowed immediately.
	/// </summary>
	void UpdateLastTargetKnownPosition(Vector3 position) {
		lastTargetKnownPosition = position;
		lastTargetKnownPositionTime = Time.time;
		lastTargetKnownPositionRetriesLeft = 6;
		lastTargetKnownPositionNextRetryTime = 0f;
	}
	
	/// <summary>
	/// Reach is measured from the collider edge: distance minus colliderRadius must be under
	/// distanceToMelee. The cooldown is meleeFrequency plus up to 20%, so 1 gives 1.0 to 1.2
	/// seconds. Without a weapon, a jump-kill follows jump damage within 1 second and a parry
	/// attack follows an unparry within 1 second.
	/// </summary>
	bool TryToMelee(float distance, Vector3 planarDirection) {
		// maybe the target canNOT be hitable... Let's trigger anyway.
		if (canMelee && distance - colliderRadius < distanceToMelee && Time.time > meleeNextTime) {
			meleeNextTime = Time.time + meleeFrequency + Random.value * meleeFrequency * 0.2f;
			skipAttackSound = false;
			if (currentWeapon) {
				currentWeapon.triggerDown = true;
			} else {
				if (cah) {
					if (canMeleeJumpKill && Time.time < lastJumpDamaged + 1f) {
						cah.Play(AnimationTag.melee_jump_kill);
						lastJumpDamaged = 0f;
					} else if (canParryAttack && Time.time < unparryToAttackTime + 1f) {
						cah.Play(AnimationTag.parry_attack);
						unparryToAttackTime = 0f;
					} else {
						cah.Play(AnimationTag.melee_attack);
					}
				}
			}
			DropText("< ATTACK >");
			if (hitAndRun) {
				Print("hit and run");
				moveToPosition = Center - planarDirection * (distanceToFlee + 2f);
				cb.UnStuck();
				fleeUntilItsFarAway = true;
				lastFleeTime = Time.time;
				teleportNextTime = 0f;
			}
			return true;
		}
		return false;
	}

	void
	OnDrawGizmos() {
		if (DebugEx.Instance != null && DebugEx.Instance.debugAI) {
			Debug.DrawLine(Center, moveToPosition, Color.yellow);
			DebugEx.DrawPoint(moveToPosition, 0.5f, Color.yellow);
			DebugEx.DrawPoint(startPosition, 1f, Color.green);
			if (lastTargetKnownPositionTime != 0f) {
				DebugEx.DrawPoint(lastTargetKnownPosition, 1f, Color.cyan);
			}
			
			if (fleeUntilItsFarAway) {
				Gizmos.color = Color.yellow;
				Gizmos.DrawWireCube(Center, Vector3.one * 0.5f);
			}
		}
	}
	
	float findNewTargetLastTime;
	/// <summary>
	/// The stamp is set up to 0.2 seconds into the future, so the real interval is frequency plus 0
	/// to 0.2, which spreads scans across instances.
	/// </summary>
	void TryToFindNewTarget(float frequency) {
		if (Time.time - findNewTargetLastTime > frequency) {
			findNewTargetLastTime = Time.time + Random.Range(0f, 0.2f);
			FindNewTarget();
		}
	}
	
	/// <summary>
	/// Only soccer balls, decoys and human-controlled Afiliables count. minDistanceToPlayer is the
	/// nearest of them, visible or not. Candidates must pass the patrol test, be visible and be
	/// alive, and the nearest one wins. If none qualifies, target becomes null.
	/// </summary>
	void FindNewTarget() {
		if (!Rulebook.IsReady || targetableComponents == null) {
			return;
		}
		GameObject closestPlayer = null;
		float closestDistance = float.PositiveInfinity;
		
		minDistanceToPlayer = float.PositiveInfinity;
		foreach (var component in targetableComponents) {
			if (component == null) {
				continue;
			}
			
			// Patrol limits are waived for ranged characters, targets within senseDistance, and
			// relentless characters that still have search retries.
			if (!component.GetComponent<SoccerBall>() && !component.GetComponent<Decoy>()) {
				Afiliable afia = component.GetComponent<Afiliable>();
				if (afia == null || !afia.isControlledByHuman)
					continue;
			}

			GameObject checkedGameObject = component.gameObject;
			float distanceToCheckedGameObject = Vector3.Distance(Center, GameObjectEx.Center(checkedGameObject));
			minDistanceToPlayer = Mathf.Min(minDistanceToPlayer, distanceToCheckedGameObject);
			
			bool ignoreTargetPatrolAreaDueToLostTarget = relentless && lastTargetKnownPositionRetriesLeft > 0;
			
			if (patrolRadius == 0 || (canRangeAttack || Vector3.Distance(startPosition, GameObjectEx.Center(checkedGameObject)) < patrolRadius || distanceToCheckedGameObject < senseDistance || ignoreTargetPatrolAreaDueToLostTarget)) {
				if (distanceToCheckedGameObject < closestDistance && CanSee(checkedGameObject)) {
					var h = checkedGameObject.GetComponent<Hitable>();
					if (h == null || h.Alive) {	// if h != null & h.dead, don't target corpses.
						closestDistance = distanceToCheckedGameObject;
						closestPlayer = checkedGameObject;
					}
				}
			}
		}
		
		target = closestPlayer;
	}
	

	/// <summary>
	/// Counts consecutive path checks that failed CanSee; above 3, random wander points centre on
	/// the current position instead of the start.
	/// </summary>
	public int PathBlockedCount {
		get {
			return pathBlockedCount;
		}
	}
	
	int pathBlockedCount;
	float lastPathCheckTime;
	float lastFloorCheckTime;
	Vector3 lastUpdatedPosition;
	float lastUpdateTime;
	
	/// <summary>
	/// Computes the offset, direction, height, distance and angle to the goal, sets cb.inputVector,
	/// and reports a MoveState. Without a target, a throttled CanSee check can report pathBlocked
	/// first. A goal behind the direction of travel since the last think gives passed. Beyond
	/// arriveDistance (from the collider edge) it gives stuck, floorNotFound or moving. Inside
	/// arriveDistance it gives aiming or arrived.
	/// </summary>
	public MoveResult MoveTo(Vector3 position, float inputMagnitude, float arriveDistance, float angleMax) {
		MoveResult result = new MoveResult();
		result.relativePosition = Vector3.zero;
		result.spaceDirection = Vector3.zero;
		result.planarDirection = Vector3.zero;
		result.height = 0f;
		result.distance = 0f;
		result.angle = 0f;
		
		if (target == null && Time.time - lastPathCheckTime > pathCheckFrequency) {
			lastPathCheckTime = Time.time;
			if (!CanSee(position, false, null)) {
				++pathBlockedCount;
				cb.inputVector = Vector3.zero;
				result.state = MoveState.pathBlocked;
				return result;
			}
			pathBlockedCount = 0;
		}
		var gravity = UsedGravity.normalized;
		result.relativePosition = position - Center;
		result.spaceDirection = result.relativePosition.normalized;
		result.planarDirection = result.spaceDirection;
		result.height = Vector3.Dot(result.relativePosition, -gravity);
		result.distance = result.relativePosition.magnitude;
		// For gravity users, the direction is flattened against transform.up, so height
		// differences do not affect the turn angle.
		if (Gravitable.UsesGravity(gameObject)) {
			result.planarDirection -= Vector3.Project(result.planarDirection, transform.up);
			result.angle = Vector3.Angle(result.planarDirection, transform.forward);
		} else {
			result.angle = Vector3.Angle(result.planarDirection, transform.forward);
		}
		
		// Seguir andando
		if (Vector3.Dot(result.planarDirection, position - lastUpdatedPosition) < 0f) {
			cb.inputVector = result.planarDirection * 0.001f;
			result.state = MoveState.passed;
			return result;
		}
		
		if (result.distance - colliderRadius > arriveDistance) {
			if (cb.MayBeStuck) {
				cb.inputVector = Vector3.zero;
				result.state = MoveState.stuck;
				return result;
			}
			// Before a move longer than 2 units or a turn sharper than 30 degrees, the floor ahead
			// is probed. A miss alternates between standing still and a brief 0.001 nudge toward
			// the goal every 0.5 to 1 second.
			if (Gravitable.UsesGravity(gameObject) && Time.time - lastFloorCheckTime > floorCheckFrequency && cb.IsOnFloor) {
				// if distance bigger than 2, or angle bigger than 30 degrees, check for floor falling.
				if (result.distance > 2f || result.angle > 30f) {
					lastFloorCheckTime = Time.time;
					if (!FindFloorAtDirection(result.planarDirection)) {
						if (Time.time < nextFloorNotFoundAim) {
							cb.inputVector = Vector3.zero;
						} else {
							cb.inputVector = result.planarDirection * 0.001f;
							nextFloorNotFoundAim = Time.time + UnityEngine.Random.Range(0.5f, 1f);
						}
						result.state = MoveState.floorNotFound;
						return result;
					}
				}
			}
			cb.inputVector = result.planarDirection * inputMagnitude;
			result.state = MoveState.moving;
			return result;
		}
		
		
		// Aiming applies only with a target that is off by more than angleMax and not overlapping;
		// both cases give a direction with negligible magnitude.
		if (target && result.angle > angleMax && result.distance > colliderRadius * 0.5f) {
			cb.inputVector = result.planarDirection * 0.001f;
			result.state = MoveState.aiming;
		} else {
			cb.inputVector = result.planarDirection * 0.001f;
			result.state = MoveState.arrived;
		}
		return result;
	}
	
	/// <summary>
	/// Clearing lastFloorCheckTime lets the next MoveTo probe the floor toward the new goal at
	/// once.
	/// </summary>
	public void SetMovePosition(Vector3 position) {
		moveToPosition = position;
		if (cb) {
			cb.UnStuck();
		}
		lastFloorCheckTime = 0f;
	}
	
	public void SetRandomMovePosition() {
		SetRandomMovePosition(false);
	}
	
	public void SetRandomMovePosition(bool forceInfinitePatrolRadius) {
		// Picks a point within 5 units, flat for gravity users and at half height otherwise. After
		// more than 3 blocked paths, it is centred on the current position rather than limited by
		// the patrol area.
		var pos = GetRandomPositionInsidePatrolArea(5f, Gravitable.UsesGravity(gameObject) ? 1f : 0.5f, forceInfinitePatrolRadius || pathBlockedCount > 3);
		SetMovePosition(pos);
	}
	
	/// <summary>
	/// Falls back to startPosition when no target position is remembered.
	/// </summary>
	public void SetMoveToLastTargetKnownPosition() {
		SetMovePosition(lastTargetKnownPositionTime != 0f ? lastTargetKnownPosition : startPosition);
	}
	
	/// <summary>
	/// The damage sphere sits along relativeDirection at radius*1.1 + colliderRadius from center;
	/// with radius 1 and colliderRadius 0.5, that is 1.6 units. The impulse comes from behind along
	/// relativeImpulseDirection, or from the sphere center when that direction is zero.
	/// </summary>
	public void MeleeHit(float damage, float impulse, float radius, Vector3 relativeDirection, Vector3 relativeImpulseDirection) {
		if (!AIEnabled || !isMine) {
			return;
		}
		var position = Center + transform.TransformDirection(relativeDirection.normalized) * (radius * 1.1f + colliderRadius);
		var impulsePosition = Center;
		if (relativeImpulseDirection == Vector3.zero) {
			impulsePosition = position;
		} else {
			impulsePosition = Center - transform.TransformDirection(relativeImpulseDirection.normalized) * (radius * 1.1f);
		}
		NetHit.SphereDamage(position, damage, "melee", impulsePosition, impulse, radius, SphereDamageType.allRadialDamage, ni, string.Empty);
	}
	
	/// <summary>
	/// Defaults the impulse direction to relativeDirection plus up, adding a lift to the push.
	/// </summary>
	public void MeleeHit(float damage, float impulse, float radius, Vector3 relativeDirection) {
		MeleeHit(damage, impulse, radius, relativeDirection, relativeDirection + Vector3.up);
	}
	
	/// <summary>
	/// With a second clip assigned, each clip plays half the time. The sound is suppressed once
	/// OnSoundTime has fired since the last TryToMelee.
	/// </summary>
	public void PlayAttackSound() {
		if (audioAttack && audio && !skipAttackSound) {
			Net.PlaySound(audio, audioAttack2 == null || Random.value < 0.5f ? audioAttack : audioAttack2, true);
		}
	}
	
	public void OnSoundTime(AnimationEvent e) {
		skipAttackSound = true;
	}
	
	bool CanSee(GameObject go) {
		return CanSee(GameObjectEx.Center(go), true, go);
	}
	
	/// <summary>
	/// The checks run in order: under 0.1 away is seen; beyond viewDistance is not. Outside
	/// senseDistance the view angle applies. Then comes a raycast that ignores the target's own
	/// collider, and finally smoke. Each failure records its reason in lastCanSeeStatus for debug
	/// text.
	/// </summary>
	bool CanSee(Vector3 position, bool checkAngle, GameObject go) {
		lastCanSeeStatus = string.Empty;
		var r = position - Center;
		var d = r.magnitude;
		if (d < 0.1f) {
			return true;
		}
		if (d > viewDistance) {
			lastCanSeeStatus = "TOO FAR";
			return false;
		}
		if (checkAngle && d > senseDistance && Vector3.Angle(transform.forward, r) > viewAngle) {
			lastCanSeeStatus = "<ANGLE>";
			return false;
		}
		var normalizedR = r / d;
		if (RaycastHitEx.RaycastSee(Center, normalizedR, d, go ? go.collider : null)) {
			lastCanSeeStatus = "-RAYCAST-";
			return false;
		}
		if (RaycastHitEx.InsideSmoke(position)) {
			lastCanSeeStatus = "-SMOKE-";
			return false;
		}
		return true;
	}
	
	/// <summary>
	/// Probes a point ahead at 2*colliderRadius + half a map cell + forward speed/5, so faster
	/// movement looks further ahead.
	/// </summary>
	bool FindFloorAtDirection(Vector3 direction) {
		float currentSpeed = rigidbody ? Vector3.Dot(rigidbody.velocity, direction) : 0f;
		direction = (direction - Vector3.Project(direction, transform.up)).normalized;
		var vectorForward = Center + direction *  (colliderRadius * 2 + Map.CellSize * 0.5f + currentSpeed / 5f);
		return FindFloorAtPosition(vectorForward);
	}
	
	/// <summary>
	/// A floor counts only if one downward ray and a ring check at 0.7 of the radius all hit within
	/// colliderHeight + 0.2.
	/// </summary>
	bool FindFloorAtPosition(Vector3 position) {
		return CheckFloorFallingAt(position, colliderRadius * 0.7f, colliderHeight + 0.2f, 1, true) != Vector3.zero;
	}
	
	/// <summary>
	/// Plays one random single footstep clip per call, and only while standing on the floor.
	/// </summary>
	public void OnFootstepTime(AnimationEvent ae) {
		if (gameObject && cb && cb.IsOnFloor && audio && audioFootstepSingle != null && audioFootstepSingle.Length > 0) {
			AudioClip footsetpSound = audioFootstepSingle[Random.Range(0, audioFootstepSingle.Length)];
			AudioEx.PlayOneShot(audio, footsetpSound);
		}
	}
	
	/// <summary>
	/// Tries a long jump first and falls back to a short one. A non-zero landingPosition switches
	/// UpdateInternal to the jumping branch and makes it think every frame.
	/// </summary>
	public bool TryToJump(Vector3 direction, Vector3 targetPosition) {
		lastTestedPath.Clear();
		landingPosition = Vector3.zero;
		jumpStartPosition = GameObjectEx.Center(gameObject);
		if (FindClosestPosition(TestAndCollectJumpLandingPositions(direction, true), targetPosition, out landingPosition)) {
			landingPositionsProcessedTime = Map.WorldTime;
			landingFromLongJump = true;
			DropText("long jump", true);
			return true;
		}
		if (FindClosestPosition(TestAndCollectJumpLandingPositions(direction, false), targetPosition, out landingPosition)) {
			landingPositionsProcessedTime = Map.WorldTime;
			landingFromLongJump = false;
			DropText("short jump", true);
			return true;
		}
		DropText("Can't Jump", true);
		return false;
	}
	
	/// <summary>
	/// The zero vector doubles as "nothing found", so a landing candidate exactly at the world
	/// origin is rejected.
	/// </summary>
	bool FindClosestPosition(List<Vector3> positions, Vector3 targetPosition, out Vector3 closestPositionFound) {
		closestPositionFound = Vector3.zero;
		if (positions == null || positions.Count == 0) {
			return false;
		}
		Vector3 closestPosition = Vector3.zero;
		float closestDistance = float.PositiveInfinity;
		foreach (var position in positions) {
			var d = Vector3.Distance(position, targetPosition);
			if (d < closestDistance) {
				closestDistance = d;
				closestPosition = position;
			}
		}
		if (closestPosition == Vector3.zero) {
			return false;
		} else {
			closestPositionFound = closestPosition;
		}
		return true;
	}
	
	/// <summary>
	/// Steps a jump forward in ticks of 0.2 (long) or 0.1 (short), starting with vertical speed
	/// equal to JumpSpeed and subtracting gravity each tick. Long jumps move horizontally from the
	/// start; short jumps only from the apex. It stops after 40 or 60 steps, on landing while
	/// falling, or once 10 (long) or 1 (short) units below the start. Floor candidates farther than
	/// max(radius, height) from the start are collected.
	/// </summary>
	public List<Vector3> TestAndCollectJumpLandingPositions(Vector3 direction, bool longJump) {
		var gravityMagnitude = UsedGravity.magnitude;
		var gravity = UsedGravity.normalized;
		var normalizedUpward = -gravity;
		var planed = direction;
		planed = (planed - Vector3.Project(planed, gravity)).normalized;
		var center = GameObjectEx.Center(gameObject);
		var min = Mathf.Max(colliderRadius, colliderHeight);
		var speed = cb.RunSpeed;
		var jumpImpulse = cb.JumpSpeed;
		var tick = longJump ? 0.2f : 0.1f;
		var boxCast = collider;
		
		List<Vector3> allPositions = new List<Vector3>();
		var currentSpeed = 0f;
		var applySpeedTime = jumpImpulse;
		var previousPosition = center;
		var boxTestScale = 0.2f;
		
		int relativeMaxIterations = longJump ? 40 : 60;
		int maxIterations = longJump ? -10 : -1;	// it's signed, distance is "vertical"
		int iterations = 0;
		
		var jump = false;
		var verticalVelocity = applySpeedTime;
		
		var arrivedToMaximuJumpSpeed = false;
		float sum = 0f;
		float floorHitsCheckpoint = 0.25f;
		float floorHitsDistance = 0f;
		while (iterations < relativeMaxIterations && !arrivedToMaximuJumpSpeed) {
			var height = longJump || verticalVelocity < 0 ? min : colliderRadius;
			var boxCastResize = height * boxTestScale;
			var movePlanar = planed * currentSpeed * tick;
			var moveV = normalizedUpward * (verticalVelocity) * tick;
			
			var newPosition = previousPosition + movePlanar + moveV;
			
			// A blocked sweep is split into its vertical and planar parts, and each blocked part
			// is dropped. A vertical block while falling ends the simulation.
			if (RaycastHitEx.RaycastAndOverlapSphere(previousPosition, newPosition, boxCastResize, boxCast)) {
				// compute a new newPosition, considering the impact.
				if (RaycastHitEx.RaycastAndOverlapSphere(previousPosition, previousPosition + moveV, boxCastResize, boxCast)) {
					moveV = Vector3.zero;
					if (verticalVelocity < 0) {
						arrivedToMaximuJumpSpeed = true;
					}
					verticalVelocity = 0f;
				}
				if (currentSpeed > 0 && RaycastHitEx.RaycastAndOverlapSphere(previousPosition, previousPosition + movePlanar, boxCastResize, boxCast)) {
					movePlanar = Vector3.zero;
				}
				newPosition = previousPosition + movePlanar + moveV;
			}
			
			verticalVelocity -= gravityMagnitude * tick;
			
			previousPosition = newPosition;
			var movePlanarMagnitude = movePlanar.magnitude;
			sum += movePlanarMagnitude;
			floorHitsDistance += movePlanarMagnitude;
			
			// The sweep sphere grows from 0.2 toward full size (0.6, 0.8, 0.9 and so on), so the
			// first steps do not hit the floor the character stands on.
			boxTestScale = Mathf.Lerp(boxTestScale, 1f, 0.5f);
			
			// The floor is probed every 0.25 units of planar travel and at the final step, up to
			// 20 units down with 4 ring rays.
			bool moveFarEnough = floorHitsDistance > floorHitsCheckpoint;
			if (arrivedToMaximuJumpSpeed || moveFarEnough) {
				floorHitsDistance = 0f;
				var fl = CheckFloorFallingAt(previousPosition, colliderRadius, 20f, 4, false);
				if (fl != Vector3.zero) {
					if (Vector3.Distance(fl, center) > min) {
						allPositions.Add(fl);
					}
				}
			}
			
			if (!jump) {
				if (longJump || verticalVelocity < 0) {
					currentSpeed = speed;
					jump = true;
				}
			}
			
			if (Vector3.Dot(previousPosition - center, -gravity) < maxIterations) {
				arrivedToMaximuJumpSpeed = true;
			}
			++iterations;
			
			lastTestedPath.Add(previousPosition);
		}
		return allPositions;
	}
	
	/// <summary>
	/// Each floor check adds point pairs; only the last 20 entries are kept.
	/// </summary>
	void DrawLandingPositions() {
		foreach (var pos in lastTestedPath) {
			DebugEx.DrawPoint(pos, 0.2f, Color.gray);
		}
		if (landingPosition != Vector3.zero) {
			DebugEx.DrawPoint(landingPosition, 1f, Color.red);
		}
		for (int i = 0; i + 1 < floorChecks.Count; i += 2) {
			Debug.DrawLine(floorChecks[i], floorChecks[i + 1], Color.yellow);
			DebugEx.DrawPoint(floorChecks[i + 1], 0.05f, Color.white);
		}
		int excessDebugLines = floorChecks.Count - 20;
		if (excessDebugLines > 0) {
			floorChecks.RemoveRange(0, excessDebugLines);
		}
	}
	
	/// <summary>
	/// Skips while the frame counter is positive. Each rebuild lists player characters plus
	/// components registered since the previous rebuild; a registration is kept for one rebuild
	/// only, so it must be repeated to stay targetable.
	/// </summary>
	static int framesUntilStaticUpdate;
	public static void
	StaticUpdate() {
		if (framesUntilStaticUpdate > 0) {
			--framesUntilStaticUpdate;
			return;
		}
		targetableComponents.Clear();
		foreach (Transform pc in Net.PlayerCharacters.transform) {
			CharacterUserInput cui = pc.GetComponent<CharacterUserInput>();
			if (cui) {
				targetableComponents.Add(cui);
			}
		}
		targetableComponents.AddRange(nextRegisteredTargetableComponents);
		nextRegisteredTargetableComponents.Clear();
	}
	
	public static void
	RegisterTargetable(Component c) {
		nextRegisteredTargetableComponents.Add(c);
	}

	float landingPositionsProcessedTime;
	Vector3 landingPosition = Vector3.zero;
	bool landingFromLongJump;
	Vector3 jumpStartPosition;
	/// <summary>
	/// Casts down from position. A character standing on floor or a soccer ball is accepted as is.
	/// Otherwise iterationsCheck rays are cast in a ring at the given radius, starting at a random
	/// angle and spaced 360/iterationsCheck degrees apart (4 gives 90). Any miss, or any hit more
	/// than 1.5*radius from the centre hit, rejects the spot. A zero vector means no floor.
	/// </summary>
	Vector3 CheckFloorFallingAt(Vector3 position, float radius, float maxDistance, int iterationsCheck, bool addDebugLines) {
		var gravity = UsedGravity.normalized;
		var down = gravity;
		if (addDebugLines) {
			floorChecks.Add(position);
		}
		RaycastHit hit;
		if (!RaycastHitEx.RaycastNonTrigger(position, down, out hit, maxDistance)) {
			if (addDebugLines) {
				floorChecks.Add(position + down * maxDistance);
			}
			return Vector3.zero;
		}
		if (addDebugLines) {
			floorChecks.Add(hit.point);
		}
		CharacterBehaviour hcb = hit.collider.GetComponentInChildren<CharacterBehaviour>();
		if (hcb != null && hcb.IsOnFloor) {
			DebugEx.DropText(hit.point, "CB", 1f, false);
			return hit.point;
		}
		
		// soccer ball is kind of a character component binded.
		if (hit.collider.GetComponent<SoccerBall>()) {
			DebugEx.DropText(hit.point, "Ball", 1f, false);
			return hit.point;
		}
		
		if (iterationsCheck < 1) {
			return hit.point;
		}
		float radialIterationAngle = 360 / iterationsCheck;
		var randVector = Vector3.Cross(gravity, UnityEngine.Random.onUnitSphere).normalized;
		var quat = Quaternion.AngleAxis(radialIterationAngle, gravity);
		for (int i = 0; i < iterationsCheck; ++i) {
			var vectorRayFrom = position + randVector * radius;

			if (addDebugLines) {
				floorChecks.Add(vectorRayFrom);
			}
			RaycastHit hitAux;
			if (!RaycastHitEx.RaycastNonTrigger(vectorRayFrom, down, out hitAux, maxDistance)) {
				DebugEx.DropText(hit.point, "MISS " + i, 1f, false);
				if (addDebugLines) {
					floorChecks.Add(vectorRayFrom + down * maxDistance);
				}
				return Vector3.zero;
			}
			if (addDebugLines) {
				floorChecks.Add(hitAux.point);
			}
			if (Vector3.Distance(hitAux.point, hit.point) > radius * 1.5f) {
				DebugEx.DropText(hitAux.point, "FAR" + i, 1f, false);
				return Vector3.zero;
			}
			randVector = quat * randVector;
		}
		return hit.point;
	}
	
	public Gravitable gravitable;
	/// <summary>
	/// Each call shortens the current hold by one second, since the release compares Time.time with
	/// grabbingReleaseTime.
	/// </summary>
	public void GrabCounter(Net.RemoteData rd) {
		grabbingReleaseTime--;
	}
	
	Vector3 startPosition;
	/// <summary>
	/// Moves the object to the teleportPosition last chosen by RefreshTeleportPosition, spawning
	/// the optional particle prefabs at the old and new centres and playing the teleport sound.
	/// </summary>
	public void TeleportTime() {
		var dataSync = GetComponent<DataSync>();
		if (dataSync) {
			dataSync.Invalidate();
		}
		DontGoThroughThings.IgnoreFrame(gameObject);
		if (!string.IsNullOrEmpty(teleportParticlesStart)) {
			Net.Instantiate(teleportParticlesStart, Center, transform.rotation);
		}
		transform.position = teleportPosition;
		if (!string.IsNullOrEmpty(teleportParticlesEnd)) {
			Net.Instantiate(teleportParticlesEnd, Center, transform.rotation);
		}
		Net.PlaySound(audio, Sounds.Ingame.sfx.teleport, true);
	}
	
	/// <summary>
	/// Makes up to 9 attempts. Each picks a flat offset of teleportDistance around the center;
	/// while chasing, it is shifted toward the goal by up to the average distance. It rejects
	/// points outside the patrol area when not chasing, closer than 4, overlapping geometry, or
	/// without floor.
	/// </summary>
	bool RefreshTeleportPosition() {
		var size = 0.1f;
		int checks = 0;
		Vector3 center = Center;
		Collider col = collider;
		while (true) {
			++checks;
			if (checks > 9) {
				DropText("Teleport position NOT found");
				return false;
			}
			teleportPosition = UnityEngine.Random.onUnitSphere * teleportDistance.Rnd;
			teleportPosition -= Vector3.Project(teleportPosition, transform.up);
			if (moveSetToTarget) {
				Vector3 vectorB = moveToPosition - center;
				vectorB -= Vector3.Project(vectorB, transform.up);
				if (vectorB.magnitude > teleportDistance.Average) {
					vectorB = vectorB.normalized * teleportDistance.Average;
				}
				teleportPosition += vectorB;
			}
			teleportPosition += center;
			if (!moveSetToTarget && !IsInsidePatrolArea(teleportPosition)) {
				continue;
			}
			if (Vector3.Distance(teleportPosition, center) < 4f) {
				continue;
			}
			if (RaycastHitEx.OverlapSphere(teleportPosition, size, col)) {
				DebugEx.DropText(teleportPosition, "X", 0.5f, false, false);
				continue;
			}
			if (CheckFloorFallingAt(teleportPosition, 0.2f, 2f, 3, false) == Vector3.zero) {
				DebugEx.DropText(teleportPosition, "No Floor", 0.5f, false, false);
				continue;
			}
			DebugEx.DropText(teleportPosition, "Here!", 0.5f, false, false);
			return true;
		}
	}

	#endregion //BEHAVIOUR

	#region Variables
	
	NetInstance ni;
	CharacterBehaviour cb;
	Hitable hitable;
	Hazard hazard;
	Shadow shadow;
	CharacterAnimationHandler cah;
	CharacterUserInput cui;
	Nick nick;
	
	float nextAwareTime;
	
	GameObject target;	// actucal target
	Vector3 lastTargetKnownPosition;
	float lastTargetKnownPositionTime;
	/// <summary>
	/// Counts down search visits to the last known position; relentless characters keep searching
	/// while it is above 0.
	/// </summary>
	float lastTargetKnownPositionRetriesLeft;
	float lastTargetKnownPositionNextRetryTime;
	
	float lastStuckTime;
	float lastRestTime;
	float lastFleeTime;
	float lastCancelFleeTime;
	
	bool canFlee;
	bool fleeUntilItsFarAway;
	
	float nextJumpTime;
	
	bool canTurbo;
	float nextTurboTime;
	bool canDodge;
	float nextDodgeTime;
	bool canAware;
	
	bool canIdleWeird;
	float nextIdleWeirdTime;
	
	/// <summary>
	/// A relentless character keeps chasing the last known position beyond the patrol area, retries
	/// searches, and targets outside the patrol area while retries remain.
	/// </summary>
	public bool relentless = false;
	
	bool canSleep;
	float nextSleepTime;
	float nextChangeSleepPositionTime;
	float nextWakeUpTime;
	
	bool canGrab;
	NetInstance grabbingTarget;
	float grabbingReleaseTime;
	
	bool canSuicide;
	float grabbingDistance;
	float grabbingStartTime;
	public bool randomlyIdles;
	float nextIdleStartTime;
	float nextIdleReleaseTime;
	
	bool canMelee;
	bool canMeleeJumpKill;
	bool doMeleeJumpKillOnNextFrame;
	float meleeNextTime;
	public bool hitAndRun;
	
	bool canRage;
	float rageNextTime;
	float rageValue;
	float rageNextAwareTime;
	int rageAttacksDone;
	float lastJumpDamaged;
	
	bool canRangeAttack;
	
	float rangedNextTime;
	Vector3 shootDirection;
	
	bool canCharge;
	float chargeNextTime;
	public GameObject chargeGO;
	bool charging;

	bool canParry;
	bool canParryAttack;
	float lastParryTime;
	float unparryToAttackTime;
	
	bool canTeleport;
	float teleportNextTime;
	Vector3 teleportPosition;
	public string teleportParticlesStart;
	public string teleportParticlesEnd;

	Vector3 moveToPosition;
	
	public AudioClip[] audioAware;
	public AudioClip audioIdleWeird;
	public AudioClip audioAttack;
	public AudioClip audioAttack2;
	public AudioClip audioCharge;
	public AudioClip audioShield;
	public AudioClip[] audioFootstepSingle;
	public AudioClip audioFootstepLoop;
	public AudioClip audioFlyLoop;
	public AudioClip[] audios;
	
	float lastFootsetpTime;
	
	public CustomAIHandler customAIHandler;
	GameObject distanceTrigger;
	
	Weapon currentWeapon;
	
	bool
		skipDamage;
	Vector3
		lastHittedDirection;
	
	/// <summary>
	/// Set during a think only when moveToPosition is the live target; flee, attack, grab, teleport
	/// and sleep decisions all depend on it.
	/// </summary>
	bool moveSetToTarget;
	float lastTargetSeenTime;
	Collider autoAimUntilNextUpdate;
	float lastNickShowTime;
	float nextFloorNotFoundAim;
	bool skipAttackSound;
	#endregion //VARIABLES
	List<Vector3> lastTestedPath = new List<Vector3>();
	List<Vector3> floorChecks = new List<Vector3>();

}
