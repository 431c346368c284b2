using UnityEngine;

/// <summary>
/// The character motor. CharacterUserInput (the local player) and CharacterAI (enemies) write the
/// input fields every frame; FixedUpdate turns them into velocity and position with the used
/// gravity, the timed power-ups and the contact modifiers. Only the owner simulates; remote copies
/// are moved by DataSync and only probe the floor for their animations.
/// </summary>
[AddComponentMenu("Atmo/CharacterBehaviour")]
public class CharacterBehaviour : MonoBehaviourEx {
	
	#region INPUT (written by CharacterUserInput and CharacterAI)
	[HideInInspector] public Vector3 inputVector = Vector3.zero;	// world direction, magnitude 0..1
	[HideInInspector] public float inputHorizontal;
	[HideInInspector] public float inputVertical;
	[HideInInspector] public bool inputJump;
	[HideInInspector] public bool canControl = true;
	[HideInInspector] public Vector3 aimingForward = Vector3.zero;
	[HideInInspector] public Vector3 strafeForward = Vector3.zero;
	[HideInInspector] public Vector3 strafeUp = Vector3.up;
	[HideInInspector] public Vector3 lastDirection = Vector3.zero;	// the way the body turns to
	// Written by the animation handler from its directional clips: how far off the aim a move may
	// go backwards or sideways while strafing before the body turns to the move.
	[HideInInspector] public float backwardsMoveDot = 0.5f;
	[HideInInspector] public float sideMoveDot = 1f;
	bool strafeEnabled = false;
	public bool StrafeEnabled {
		get { return strafeEnabled; }
		set { strafeEnabled = value; }
	}
	#endregion
	
	#region TUNING
	public float runSpeed = 4f;
	public float jumpSpeed = 7f;
	public int jumpCountMax = 0;			// extra jumps in the air
	public bool alwaysFly = false;			// flying enemies never use the floor
	public float hangRayHeight = 1.7f;		// hands height over the feet
	public float climbUpTime = 0.15f;
	public float climbDownTime = 0.4f;
	public float hangMoveDistance = 0.5f;	// one shimmy step
	public bool hangConstantMove = false;	// false: the body moves a whole step at once
	[HideInInspector] public float handsScale = 1f;
	[HideInInspector] public bool allowJump = true;
	[HideInInspector] public bool allowAirMove = true;
	[HideInInspector] public bool allowFastAirMove = false;
	[HideInInspector] public bool allowLadder = false;
	[HideInInspector] public bool allowHang = false;
	[HideInInspector] public bool disableCollision = false;	// no floor, ladder or ledge probing
	[HideInInspector] public bool fastCollision = false;		// floor probing only
	
	public static bool USE_STEPPED_MOVING = true;	// carried by the platform stood on
	
	const float GROUND_ACCELERATION = 20f;
	const float AIR_ACCELERATION = 5f;
	const float LADDER_SPEED = 2f;
	const float HANG_SPEED = 1.5f;
	const float TURN_SPEED = 10f;
	const float HARD_LANDING_SPEED = 12f;
	const float RECENT_FLOOR_TIME = 1.5f;
	#endregion
	
	#region STATE
	Vector3 velocity = Vector3.zero;
	bool onFloor = false;
	bool onLadder = false;
	bool hanging = false;
	float climbTimeLeft = 0f;
	Vector3 ledgePoint, wallNormal;
	float hangMovedDistance = 0f;
	float ladderSpeed = 0f;
	int landedFrame = -1;
	bool landedHard = false;
	int jumpsUsed = 0;
	bool jumpHeld = false;
	bool jumpDisabledUntilFall = false;
	float landDisabledUntil = 0f;
	float regrabAllowedTime = 0f;
	float floorContactTime = -1f, ladderContactTime = -1f;
	Ladder contactLadder;
	float stuckTime = 0f;
	Vector3 lastOnFloorPosition;
	float lastOnFloorTime = -100f;
	float headRotationDisabledUntil = 0f;
	Transform relativeTransform;
	Vector3 relativeLastPosition;
	
	// Timed power-ups: the end times are in game time, so they stop while the map is paused
	float runTimedValue, runTimedEnd;
	float jumpTimedValue, jumpTimedEnd;
	int jumpCountTimedValue;
	float jumpCountTimedEnd;
	float flyingEnd, stickyEnd;
	
	// Contact modifiers (water, mud, slippery floors, being grabbed): run, jump, control, brake
	float contactRunK = 1f, contactJumpK = 1f, contactControlK = 1f, contactBrakeK = 1f;
	float contactEnd = 0f;
	
	Gravitable gravitable;
	Customizer customizer;
	#endregion
	
	#region PROPERTIES
	public float RunSpeed {
		get {
			float s = runSpeed + (RunTimeLeft > 0f ? runTimedValue : 0f);
			return s * (customizer ? customizer.runSpeedMultiplier : 1f) * contactRunK;
		}
	}
	public float JumpSpeed {
		get {
			float s = jumpSpeed + (JumpTimeLeft > 0f ? jumpTimedValue : 0f);
			return s * (customizer ? customizer.jumpSpeedMultiplier : 1f) * contactJumpK;
		}
	}
	public float LadderSpeed { get { return ladderSpeed; } }
	
	public bool IsOnFloor { get { return alwaysFly || onFloor; } }
	public bool IsOnLadder { get { return onLadder; } }
	public bool IsHanging { get { return hanging; } }
	public bool IsClimbing { get { return climbTimeLeft > 0f; } }
	public bool HasLanded { get { return landedFrame == Time.frameCount; } }
	public bool LandedHard { get { return landedHard; } }
	public bool MayBeStuck { get { return stuckTime > 1f; } }
	public bool CanTriggerWeapon { get { return !hanging && !onLadder && !IsClimbing; } }
	public bool AlwaysFly { get { return alwaysFly; } }
	public bool IsFlyingAllowed { get { return alwaysFly || FlyingTimeLeft > 0f; } }
	public bool LastOnFloorPositionIsRecent { get { return Time.time - lastOnFloorTime < RECENT_FLOOR_TIME; } }
	public Vector3 LastOnFloorPosition { get { return lastOnFloorPosition; } }
	public float HangMovedDistance { get { return hanging ? hangMovedDistance : 0f; } }
	
	public Vector3 PlanarVelocity {
		get {
			Vector3 v = rigidbody ? rigidbody.velocity : velocity;
			return v - Vector3.Project(v, Up);
		}
	}
	
	public float RunTimeLeft { get { return Mathf.Max(runTimedEnd - Time.time, 0f); } }
	public float JumpTimeLeft { get { return Mathf.Max(jumpTimedEnd - Time.time, 0f); } }
	public float JumpCountTimeLeft { get { return Mathf.Max(jumpCountTimedEnd - Time.time, 0f); } }
	public float FlyingTimeLeft { get { return Mathf.Max(flyingEnd - Time.time, 0f); } }
	public float StickyTimeLeft { get { return Mathf.Max(stickyEnd - Time.time, 0f); } }
	
	public BoneRoot BoneRoot { get { return customizer ? customizer.BoneRoot : null; } }
	
	/// <summary>
	/// The platform the character stands on, when relative positions are in use.
	/// </summary>
	public Transform RelativeTransform {
		get { return DebugEx.Instance != null && !DebugEx.Instance.debugUseRelativePos ? null : relativeTransform; }
	}
	
	/// <summary>
	/// Names the platform the same way on every peer: 0 for none, otherwise from the map cell of its
	/// item (or its name for anything else).
	/// </summary>
	public byte RelativeSyncCode {
		get {
			Transform t = RelativeTransform;
			if (t == null) return 0;
			MapItem mi = MapItem.FindInParents(t.gameObject);
			int hash = mi ? mi.CellPosition.ToString().GetHashCode() : t.name.GetHashCode();
			return (byte)(1 + (hash & 0x7fffffff) % 255);
		}
	}
	
	Vector3 Up {
		get {
			Vector3 g = gravitable ? gravitable.UsedGravity : Physics.gravity;
			return g.sqrMagnitude > 0.0001f ? -g.normalized : transform.up;
		}
	}
	
	float FeetHeight {
		get {
			CapsuleCollider capsule = collider as CapsuleCollider;
			return capsule ? capsule.center.y - capsule.height * 0.5f : 0f;
		}
	}
	#endregion
	
	#region POWER-UPS
	public void EnableRunTimed(float value, float seconds) { runTimedValue = value; runTimedEnd = Time.time + seconds; }
	public void EnableJumpTimed(float value, float seconds) { jumpTimedValue = value; jumpTimedEnd = Time.time + seconds; }
	public void EnableJumpCountTimed(int count, float seconds) { jumpCountTimedValue = count; jumpCountTimedEnd = Time.time + seconds; }
	public void EnableFlying(float seconds) { flyingEnd = Time.time + seconds; }
	public void EnableStickyTimed(float seconds) {
		stickyEnd = Time.time + seconds;
		if (gravitable) gravitable.sticky = true;
	}
	public void DisableRunTimed() { runTimedEnd = 0f; }
	public void DisableJumpTimed() { jumpTimedEnd = 0f; }
	public void DisableJumpCount() { jumpCountTimedEnd = 0f; }
	public void DisableFlying() { flyingEnd = 0f; }
	
	void DisableTimedPowerUps() {
		runTimedEnd = jumpTimedEnd = jumpCountTimedEnd = flyingEnd = stickyEnd = 0f;
		if (gravitable) gravitable.sticky = false;
	}
	#endregion
	
	#region ACTIONS
	public void UnStuck() {
		stuckTime = 0f;
	}
	
	public void ReleaseHang() { ReleaseHang(false); }
	/// <summary>
	/// With keepReleased the same ledge or ladder is not grabbed again for climbDownTime.
	/// </summary>
	public void ReleaseHang(bool keepReleased) {
		if (!hanging && climbTimeLeft <= 0f) return;
		hanging = false;
		climbTimeLeft = 0f;
		hangMovedDistance = 0f;
		if (keepReleased) regrabAllowedTime = Time.time + climbDownTime;
	}
	
	public void ReleaseLadder() { ReleaseLadder(false); }
	public void ReleaseLadder(bool keepReleased) {
		if (!onLadder) return;
		onLadder = false;
		ladderSpeed = 0f;
		if (keepReleased) regrabAllowedTime = Time.time + climbDownTime;
	}
	
	/// <summary>
	/// Scales run speed, jump speed, control (acceleration) and brake (friction) for duration
	/// seconds; every contact renews it.
	/// </summary>
	public void SetContactModifier(float runK, float jumpK, float controlK, float brakeK, float duration) {
		contactRunK = runK;
		contactJumpK = jumpK;
		contactControlK = controlK;
		contactBrakeK = brakeK;
		contactEnd = Time.time + duration;
	}
	
	public void DisableHeadRotation(float seconds) {
		headRotationDisabledUntil = Mathf.Max(headRotationDisabledUntil, Time.time + seconds);
	}
	
	public void DisableJumpUntilFall() {
		jumpDisabledUntilFall = true;
	}
	
	/// <summary>
	/// Keeps the character off the floor for a moment, so a push is not eaten by floor friction.
	/// </summary>
	public void DisableLand() {
		landDisabledUntil = Time.time + 0.2f;
		onFloor = false;
	}
	
	/// <summary>
	/// A map restore brings the items back, so every running power-up ends with it.
	/// </summary>
	public static void StaticRestore() {
		foreach (CharacterBehaviour cb in Object.FindObjectsOfType(typeof(CharacterBehaviour))) {
			cb.DisableTimedPowerUps();
			cb.ReleaseHang();
			cb.ReleaseLadder();
			cb.UnStuck();
		}
	}
	#endregion
	
	#region SOUNDS
	CharacterSounds Sounds { get { return customizer ? customizer.Sounds : GetComponentInChildren<CharacterSounds>(); } }
	
	void Play(AudioClip[] clips) {
		if (audio && clips != null) Net.PlaySound(audio, clips, true);
	}
	void Play(AudioClip clip) {
		if (audio && clip) Net.PlaySound(audio, clip, true);
	}
	
	public void PlayJump() { CharacterSounds s = Sounds; if (s) Play(s.jump); }
	public void PlayFall() { CharacterSounds s = Sounds; if (s) Play(s.fall); }
	public void PlayCheckpoint() { CharacterSounds s = Sounds; if (s) Play(s.checkpoint); }
	public void PlayRespawn() { CharacterSounds s = Sounds; if (s) Play(s.respawn); }
	public void PlayWin() { CharacterSounds s = Sounds; if (s) Play(s.win); }
	public void PlayLose() { CharacterSounds s = Sounds; if (s) Play(s.lose); }
	public void PlayExtraTime() { CharacterSounds s = Sounds; if (s) Play(s.extraTime); }
	public void PlayExtraLife() { CharacterSounds s = Sounds; if (s) Play(s.extraLife); }
	#endregion
	
	#region MOTION
	void Awake() {
		gravitable = GetComponent<Gravitable>();
		customizer = GetComponent<Customizer>();
		lastOnFloorPosition = transform.position;
	}
	
	void Update() {
		if (Time.time > contactEnd) {
			contactRunK = contactJumpK = contactControlK = contactBrakeK = 1f;
		}
		if (stickyEnd > 0f && Time.time > stickyEnd) {
			stickyEnd = 0f;
			if (gravitable) gravitable.sticky = false;
		}
		// Hands are busy while hanging, climbing or on a ladder, and come back in a fifth of a second
		handsScale = Approach(handsScale, CanTriggerWeapon ? 1f : 0f, Time.deltaTime * 5f);
	}
	
	void FixedUpdate() {
		float dt = Mathf.Min(TimeEx.FixedUpdateDeltaTime, 0.1f);
		Vector3 up = Up;
		RaycastHit floorHit;
		bool wasOnFloor = onFloor;
		Vector3 v = rigidbody ? rigidbody.velocity : velocity;
		float vertical = Vector3.Dot(v, up);
		
		onFloor = !alwaysFly && !onLadder && !hanging && Time.time > landDisabledUntil && vertical < 0.5f
			&& (ProbeFloor(up, wasOnFloor, out floorHit) || Time.time - floorContactTime < 0.1f);
		if (onFloor) {
			lastOnFloorPosition = transform.position;
			lastOnFloorTime = Time.time;
		}
		if (onFloor && !wasOnFloor) {
			landedFrame = Time.frameCount;
			landedHard = -vertical > HARD_LANDING_SPEED;
		}
		if (!isMine || dt <= 0f) {
			return;
		}
		if (HasLanded) {
			CharacterSounds s = Sounds;
			if (s) Play(landedHard ? s.landgrunt : s.landstep);
		}
		
		// Stepped moving: the platform's own displacement is added first
		if (USE_STEPPED_MOVING && onFloor && relativeTransform != null) {
			transform.position += relativeTransform.position - relativeLastPosition;
		}
		
		Vector3 move = !canControl ? Vector3.zero : (inputVector.magnitude > 1f ? inputVector.normalized : inputVector);
		bool jumpPressed = canControl && inputJump && !jumpHeld;
		jumpHeld = inputJump;
		if (jumpDisabledUntilFall) {
			jumpPressed = false;
			if (!onFloor && vertical < 0f) jumpDisabledUntilFall = false;
		}
		
		if (climbTimeLeft > 0f) {
			// Climbing up a ledge: the body goes over the edge when the time is up
			v = Vector3.zero;
			climbTimeLeft -= dt;
			if (climbTimeLeft <= 0f) {
				climbTimeLeft = 0f;
				transform.position = ledgePoint - wallNormal * 0.4f - up * FeetHeight;
				onFloor = true;
			}
		} else if (onLadder) {
			v = UpdateLadder(up, move, jumpPressed);
		} else if (hanging) {
			v = UpdateHang(up, move, jumpPressed, dt);
		} else if (IsFlyingAllowed && !onFloor) {
			// Flying moves in every direction and jump rises; there is no gravity
			Vector3 target = (move + (inputJump ? up : Vector3.zero)) * RunSpeed;
			v = Approach(v, target, GROUND_ACCELERATION * contactControlK * dt);
			if (move != Vector3.zero) lastDirection = move - Vector3.Project(move, up);
		} else {
			v = UpdateWalk(up, v, move, jumpPressed, dt);
		}
		
		// Stuck: trying to move without getting anywhere
		if (move.magnitude > 0.1f && onFloor && PlanarVelocity.magnitude < RunSpeed * move.magnitude * 0.1f) {
			stuckTime += dt;
		} else if (move.magnitude <= 0.1f) {
			stuckTime = 0f;
		}
		
		if (rigidbody) rigidbody.velocity = v;
		velocity = v;
		transform.position += v * dt;
		if (onFloor && !disableCollision && ProbeFloor(up, true, out floorHit)) {
			// Feet are kept on the floor; what is stood on is followed when it moves
			transform.position += up * Vector3.Dot(floorHit.point - (transform.position + up * FeetHeight), up);
			relativeTransform = floorHit.collider.rigidbody ? floorHit.collider.transform : null;
			if (relativeTransform) relativeLastPosition = relativeTransform.position;
		} else {
			relativeTransform = null;
		}
		Turn(up, dt);
		
		if (!onLadder && !hanging && climbTimeLeft <= 0f) {
			TryToGrab(up, move, vertical);
		}
	}
	
	Vector3 UpdateWalk(Vector3 up, Vector3 v, Vector3 move, bool jumpPressed, float dt) {
		float vertical = Vector3.Dot(v, up);
		Vector3 planar = v - up * vertical;
		Vector3 planarMove = move - Vector3.Project(move, up);
		if (planarMove != Vector3.zero) {
			planarMove = planarMove.normalized * move.magnitude;
		}
		
		float acceleration;
		if (onFloor) {
			acceleration = GROUND_ACCELERATION * (planarMove == Vector3.zero ? contactBrakeK : contactControlK);
			jumpsUsed = 0;
			vertical = Mathf.Max(vertical, 0f);
		} else {
			acceleration = !allowAirMove ? 0f : (allowFastAirMove ? GROUND_ACCELERATION : AIR_ACCELERATION) * contactControlK;
			Vector3 g = gravitable ? gravitable.UsedGravity : Physics.gravity;
			if (!gravitable || gravitable.UseGravity) {
				vertical -= g.magnitude * dt;
			}
		}
		// Walking with no input on the floor only brakes; in the air there is no drag
		if (onFloor || planarMove != Vector3.zero) {
			planar = Approach(planar, planarMove * RunSpeed, acceleration * dt);
		}
		
		// Leaving the floor without jumping spends the floor jump; the rest are air jumps
		int extraJumps = jumpCountMax + (JumpCountTimeLeft > 0f ? jumpCountTimedValue : 0);
		if (!onFloor && jumpsUsed == 0) jumpsUsed = 1;
		if (jumpPressed && allowJump && (onFloor || jumpsUsed <= extraJumps)) {
			jumpsUsed++;
			vertical = JumpSpeed;
			onFloor = false;
			landDisabledUntil = Time.time + 0.1f;
			PlayJump();
		}
		
		if (planarMove != Vector3.zero) {
			lastDirection = planarMove;
		}
		if (strafeEnabled && strafeForward.sqrMagnitude > 0.01f) {
			// While strafing the body keeps facing the aim for moves its clips cover: forward,
			// backwards within the backwards cone, sideways within the side cone.
			Vector3 aim = strafeForward - Vector3.Project(strafeForward, up);
			if (aim != Vector3.zero) {
				aim.Normalize();
				Vector3 moveDir = planarMove.normalized;
				float d = Vector3.Dot(moveDir, aim);
				float s = Mathf.Abs(Vector3.Dot(moveDir, Vector3.Cross(up, aim)));
				if (planarMove == Vector3.zero || d >= 0f || d <= -backwardsMoveDot || s >= sideMoveDot) {
					lastDirection = aim;
				}
			}
		}
		return planar + up * vertical;
	}
	
	Vector3 UpdateLadder(Vector3 up, Vector3 move, bool jumpPressed) {
		ladderSpeed = inputVertical * LADDER_SPEED;
		if (inputVertical == 0f) {
			// Pushing toward the ladder climbs, away from it goes down
			ladderSpeed = -Vector3.Dot(move, wallNormal) * LADDER_SPEED;
		}
		lastDirection = -wallNormal;
		if (jumpPressed) {
			ReleaseLadder(true);
			PlayJump();
			return wallNormal * RunSpeed * 0.5f + up * JumpSpeed * 0.5f;
		}
		RaycastHit floorHit;
		if (Time.time - ladderContactTime > 0.2f || (ladderSpeed < 0f && ProbeFloor(up, false, out floorHit))) {
			ReleaseLadder();
		}
		return up * ladderSpeed;
	}
	
	Vector3 UpdateHang(Vector3 up, Vector3 move, bool jumpPressed, float dt) {
		Vector3 right = Vector3.Cross(up, -wallNormal).normalized;
		float side = inputHorizontal != 0f ? inputHorizontal : Vector3.Dot(move, right);
		float forward = inputVertical != 0f ? inputVertical : -Vector3.Dot(move, wallNormal);
		lastDirection = -wallNormal;
		if (forward > 0.5f || jumpPressed) {
			hanging = false;
			hangMovedDistance = 0f;
			climbTimeLeft = climbUpTime;
			CharacterSounds s = Sounds;
			if (s) Play(s.climb);
			return Vector3.zero;
		}
		if (forward < -0.5f) {
			ReleaseHang(true);
			return Vector3.zero;
		}
		if (Mathf.Abs(side) > 0.1f) {
			float step = side * HANG_SPEED * dt;
			hangMovedDistance += step;
			if (hangConstantMove) {
				transform.position += right * step;
				ledgePoint += right * step;
			}
			if (Mathf.Abs(hangMovedDistance) >= hangMoveDistance) {
				// A whole step is done: the body (stepped) or only the counter (constant) starts over
				if (!hangConstantMove) {
					Vector3 offset = right * (hangMovedDistance > 0f ? hangMoveDistance : -hangMoveDistance);
					transform.position += offset;
					ledgePoint += offset;
				}
				hangMovedDistance = 0f;
			}
		} else {
			hangMovedDistance = Approach(hangMovedDistance, 0f, HANG_SPEED * dt);
		}
		if (!disableCollision && !RaycastHitEx.RaycastNonTrigger(ledgePoint - up * 0.2f + wallNormal * 0.5f, -wallNormal, 1f, collider)) {
			ReleaseHang();	// the ledge ended
		}
		return Vector3.zero;
	}
	
	void TryToGrab(Vector3 up, Vector3 move, float vertical) {
		if (disableCollision || Time.time < regrabAllowedTime) return;
		// A touched ladder is taken when in the air or when pushing up or toward it
		bool touchingLadder = allowLadder && contactLadder && Time.time - ladderContactTime < 0.2f;
		if (touchingLadder && (!onFloor || inputVertical > 0.1f || Vector3.Dot(move, transform.forward) > 0.1f)) {
			wallNormal = -(transform.forward - Vector3.Project(transform.forward, up)).normalized;
			onLadder = true;
			CharacterSounds s = Sounds;
			if (s) Play(s.ladder);
			return;
		}
		if (!allowHang || fastCollision || onFloor || vertical > 0f) return;
		// A ledge: a wall in front at chest height, free space over the hands, and a top to hold
		Vector3 forward = lastDirection != Vector3.zero ? lastDirection.normalized : transform.forward;
		Vector3 feet = transform.position + up * FeetHeight;
		RaycastHit wallHit, topHit;
		if (!RaycastHitEx.RaycastNonTrigger(feet + up * (hangRayHeight - 0.3f), forward, out wallHit, 0.8f, collider)) return;
		Ladder ladder = ComponentEx.FindInParents<Ladder>(wallHit.collider.gameObject);
		if (ladder && !ladder.canBeHanged) return;
		if (RaycastHitEx.RaycastNonTrigger(feet + up * (hangRayHeight + 0.3f), forward, 0.8f, collider)) return;
		if (!RaycastHitEx.RaycastNonTrigger(wallHit.point - wallHit.normal * 0.1f + up * 0.6f, -up, out topHit, 0.8f, collider)) return;
		hanging = true;
		wallNormal = wallHit.normal;
		ledgePoint = topHit.point;
		hangMovedDistance = 0f;
		transform.position = ledgePoint + wallNormal * 0.3f - up * (hangRayHeight + FeetHeight);
		if (rigidbody) rigidbody.velocity = Vector3.zero;
		velocity = Vector3.zero;
		CharacterSounds sounds = Sounds;
		if (sounds) Play(sounds.ledgeHang);
	}
	
	bool ProbeFloor(Vector3 up, bool sticking, out RaycastHit hit) {
		hit = new RaycastHit();
		if (disableCollision) return false;
		// Standing keeps the feet down on small steps; falling only lands on what is just below
		Vector3 feet = transform.position + up * FeetHeight;
		if (!RaycastHitEx.RaycastNonTrigger(feet + up * 0.5f, -up, out hit, 0.5f + (sticking ? 0.3f : 0.05f), collider)) return false;
		if (Vector3.Dot(hit.normal, up) < 0.6f) return false;	// too steep to stand on
		if (gravitable && hit.collider.renderer) {
			gravitable.HandleContact(hit.normal, hit.collider.renderer.sharedMaterial);
		}
		return true;
	}
	
	static Vector3 Approach(Vector3 from, Vector3 to, float step) {
		Vector3 d = to - from;
		float m = d.magnitude;
		return m <= step ? to : from + d * (step / m);
	}
	static float Approach(float from, float to, float step) {
		return from < to ? Mathf.Min(from + step, to) : Mathf.Max(from - step, to);
	}
	
	void Turn(Vector3 up, float dt) {
		Vector3 dir = lastDirection - Vector3.Project(lastDirection, up);
		if (dir.sqrMagnitude < 0.000001f) return;
		Quaternion target = Quaternion.LookRotation(dir, up);
		transform.rotation = Quaternion.Slerp(transform.rotation, target, Mathf.Clamp01(TURN_SPEED * dt));
	}
	
	void LateUpdate() {
		// The upper body looks along the aim unless the animations aim by themselves
		if (DebugEx.AnimationAiming || Time.time < headRotationDisabledUntil || aimingForward.sqrMagnitude < 0.01f) return;
		BoneRoot br = BoneRoot;
		if (br && br.spine != null) {
			br.UpdateRotations(Quaternion.LookRotation(aimingForward, strafeUp.sqrMagnitude > 0.01f ? strafeUp : transform.up), strafeEnabled);
		}
	}
	
	void OnCollisionStay(Collision collision) {
		Vector3 up = Up;
		foreach (ContactPoint cp in collision.contacts) {
			if (Vector3.Dot(cp.normal, up) > 0.6f) {
				floorContactTime = Time.time;
				break;
			}
		}
		OnTriggerStay(collision.collider);
	}
	
	void OnTriggerStay(Collider other) {
		Ladder ladder = ComponentEx.FindInParents<Ladder>(other.gameObject);
		if (ladder) {
			contactLadder = ladder;
			ladderContactTime = Time.time;
		}
	}
	#endregion
}
