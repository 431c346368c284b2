/*
 * A single Unity camera that orbits a target, follows it from behind or over the shoulder, or sits
 * at its head in first person. Mouse orbit and scroll input set yaw, pitch and distance, optional
 * auto-rotation can steer the view, and the highest-priority registered CameraItem can override
 * the target. Update reads input, then chooses whether FixedUpdate, LateUpdate or OnPreRender runs
 * the main UpdateTransform. UpdateTransform turns a rest orientation toward the head normal, adds
 * the orbit angles, places the camera, and pulls it closer when a visibility ray hits geometry.
 * Static request flags set by other code last for one Update.
 */
using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// Meant to exist once: Awake overwrites the static instance, and every static helper reads that
/// field.
/// </summary>
public class FollowCamera : MonoBehaviour {
  
	/// <summary>
	/// Assigned in Awake. Static members that read it return a fallback (false, Physics.gravity)
	/// while it is null.
	/// </summary>
	private static FollowCamera instance = null;

	public Transform target;

	/// <summary>
	/// Switching to ViewMode.normal copies fieldOfView into shoulderFieldOfView, so the next
	/// shoulder view starts unzoomed.
	/// </summary>
	private ViewMode viewMode;

	/// <summary>
	/// Raises the look point above targetPosition along headNormal: the full value while
	/// Cursor.LockForSomeFrames is set, otherwise 30% of it.
	/// </summary>
	public float targetHeight = 0.2f;

	public bool visibilityCastCheck = true;

	public bool handleInput = true;

	// follow relaxed (not tank-ish)
	public bool headFromGravity = true;

	// from gravity or followed object normal
	
	public bool useEndForward = true;

	/// <summary>
	/// Vector3.zero means no head normal. The Forward setter then uses the current up instead, and
	/// rest-rotation smoothing is skipped.
	/// </summary>
	public Vector3 headNormal = Vector3.up; // here we'll store current up for smoothing purposes
	
	/// <summary>
	/// User-chosen orbit distance. UpdateTransform clamps it between the mode's minimum and
	/// distanceMax each step, and currentDistance chases it.
	/// </summary>
	public float distance = 4.0f;
		
	public float distanceMin = 1f;

	/// <summary>
	/// Lower distance limit in plain third person, unless a recent collision pull-in or forced
	/// first person allows distanceMin instead.
	/// </summary>
	public float distanceMinForUser = 2f;
		
	public float distanceMax = 20f;

	/// <summary>
	/// Serves as both the desired distance and the minimum in first person, with a camera item, or
	/// when there is no target.
	/// </summary>
	public float firstPersonDistance;

	/// <summary>
	/// Yaw in degrees, relative to restRotation. Orbit input wraps it into [0, 360), but the
	/// Forward setter can leave it negative.
	/// </summary>
	public float currentX;

	/// <summary>
	/// Pitch in degrees. EndRotation negates it, so positive values tilt the view upward and the
	/// camera drops below the target.
	/// </summary>
	public float currentY;
	
	/// <summary>
	/// The distance actually used for placement. It is smoothed toward the desired distance and cut
	/// short by the visibility raycast.
	/// </summary>
	private float currentDistance;

	/// <summary>
	/// Set to distanceDisableTime whenever the visibility ray shortens the camera. While it is
	/// positive, currentDistance can only shrink, which stops the camera from pumping in and out
	/// against a wall.
	/// </summary>
	private float disableZoomOutTimeLeft = 0f;

	/// <summary>
	/// Snaps rotation, position, distance and field of view for one UpdateTransform, which clears
	/// it at the end.
	/// </summary>
	private bool instantMoveRequest = false;

	/// <summary>
	/// Target viewport that ViewportLerp moves Camera.rect toward in every Update.
	/// </summary>
	public Rect normalizedViewportRect = new Rect (0, 0, 1, 1);
	
	/// <summary>
	/// Requested shoulder mode. It only takes effect when no CameraItem is active and
	/// Ingame.CCInUse is false.
	/// </summary>
	private bool shoulderMode = false; // shoulder mode

	/// <summary>
	/// The effective shoulder mode from the previous UpdateTransform. It scales orbit speed, blocks
	/// scroll zoom, and resets the distance catch ramp when it changes.
	/// </summary>
	private bool lastShoulderMode = false; // shoulder mode

	public bool shoulderRight = true; // on the right shoulder?

	public float fieldOfView = 45f;

	/// <summary>
	/// Smoothed field of view that is written to the Camera each UpdateTransform.
	/// </summary>
	private float currentFieldOfView;
	
	/// <summary>
	/// Field of view for shoulder mode, set through ProcessShoulderFieldOfViewInput. A value below
	/// fieldOfView in first person counts as scoping.
	/// </summary>
	private float shoulderFieldOfView = 40f;

	// shake

	
	private float shakeTimeLeft = 0f;

	
	/// <summary>
	/// A 0..1 ramp that scales how fast the camera moves outward. It is reset to 0 while zoom-out
	/// is locked or the shoulder mode changes, and grows by distanceCatchFactorSpeed per second (1
	/// second to reach full at speed 1).
	/// </summary>
	private float distanceCatchFactor;

	/// <summary>
	/// Blend from the straight-behind offset (0) to the shoulderPosition direction (1).
	/// </summary>
	private float shoulderPositionK;
		
    /// <summary>
    /// Current auto-rotation rate. It drops at once to a lower target rate and eases up toward a
    /// higher one.
    /// </summary>
    private float autoRotateSpeedCurrent;

    /// <summary>
    /// Set after orbit input. Auto-rotation stays off until it counts down to zero at the end of
    /// UpdateTransform.
    /// </summary>
    private float autoRotateDisableTimeLeft;

	// not mouse orbit based but ccTV based
	public bool ccMode;

	/// <summary>
	/// Degrees of yaw per unit of mouse axis, scaled down by the shoulder zoom ratio in
	/// ProcessOrbitInput.
	/// </summary>
	public float xSpeed = 2.0f;
	public float ySpeed = 2.0f;
	public float incrementByZoom = 0.1f;
	/// <summary>
	/// Each scroll unit multiplies distance by this value raised to the input. For example,
	/// distance 4 with input 1 becomes 4.8, and with input -1 becomes about 3.33.
	/// </summary>
	public float distanceScaleSpeed = 1.2f;
	/// <summary>
	/// Rate at which currentDistance closes the gap to the desired distance. It is doubled in first
	/// person.
	/// </summary>
	public float distanceCatchSpeed = 5f;

	/// <summary>
	/// How long zoom-out stays locked after the visibility ray pulls the camera in.
	/// </summary>
	public float distanceDisableTime = 0.1f;

	public float distanceCatchFactorSpeed = 1f;

	/// <summary>
	/// Slerp rate of the transform toward its end rotation. The two following rates play the same
	/// role for position and for the rest-frame up.
	/// </summary>
	public float rotationCatchSpeed = 10f;
	public float positionCatchSpeed = 10f;
	public float headRotationCatchSpeed = 3f;

	/// <summary>
	/// Pitch limits applied only by ProcessOrbitInput. Auto-rotation clamps pitch separately to
	/// ±80.
	/// </summary>
	public float yMinLimit = -90f;
	public float yMaxLimit = 90f;

	// fiedl of view
	public float fieldOfViewMin = 20;

	/// <summary>
	/// Lerp rate of currentFieldOfView toward the field of view computed for the frame.
	/// </summary>
	public float fieldOfViewCatchSpeed = 10;

	public float fieldOfViewScaleSpeed = 1.2f;

	/// <summary>
	/// Outside Design, the field of view widens by sqrt(lag) times this factor, where lag is how
	/// far the desired position lies ahead of the camera. With factor 2, a lag of 4 adds 4 degrees.
	/// </summary>
	public float fieldOfViewIncreaseFactor = 2f;

	/// <summary>
	/// Its length (about 1.16 for the default) is the desired distance in shoulder mode. Only its
	/// direction is used for placement, scaled by currentDistance.
	/// </summary>
	public Vector3 shoulderPosition = new Vector3 (0.5f, 0.3f, -1);

	// shake
	public float shakeValueMax = 50;

	/// <summary>
	/// Shake(value) maps value / shakeValueMax to up to this many seconds.
	/// </summary>
	public float shakeTimeMax = 0.3f;

	/// <summary>
	/// Peak shake angle, reached when the remaining time equals shakeTimeMax. The angle falls with
	/// the square of the remaining time, so half the time gives a quarter of the angle.
	/// </summary>
	public float shakeAngleMax = 30;

	// not mouse orbit based but ccTV based
	
	public float ccAngleX = 20;

	public float ccMaxAngleY = 20;

	public float ccMaxDistance = 5;

	/// <summary>
	/// Multiplies the delta time in ViewportLerp. SetDefaultValues sets it to 100.
	/// </summary>
	public float viewportSpeed = 30;

	/// <summary>
	/// World units per second for WASD-style and Q/E movement when there is no target.
	/// </summary>
	public float freeMoveSpeed = 10f;

	public float freeRotateSpeed = 90f;

    /// <summary>
    /// Auto-rotation rate when not aiming. The aiming rate is used in shoulder mode with a
    /// CharacterBehaviour target.
    /// </summary>
    public float autoRotateSpeedNotAiming = 1f;

	public float autoRotateSpeedAiming = 8;

	/// <summary>
	/// How fast autoRotateSpeedCurrent rises toward a higher target rate.
	/// </summary>
	public float autoRotateAimingChangeSpeed = 2f;

	/// <summary>
	/// Local to the target. Tipping forward downward makes auto-rotation look down at the target
	/// from above.
	/// </summary>
	public Vector3 autoRotateForward = Vector3.forward - 0.3f * Vector3.up;

	/// <summary>
	/// Rate of shoulderPositionK. It is doubled while auto-rotation is off.
	/// </summary>
	public float shoulderPositionKSpeed = 0.5f;

	/// <summary>
	/// Delay before auto-rotation may resume after the user orbits.
	/// </summary>
	public float autoRotationDisableTimeWhenOrbiting = 4f;
	
	/// <summary>
	/// Fog and ambient targets that Update lerps the current values toward. Underwater values
	/// override the fog while submerged.
	/// </summary>
	public Color fogColor = new Color (0.5f, 0.5f, 0.5f, 1f);
	public Color ambientColor = new Color (0.5f, 0.5f, 0.5f, 1f);

	public float fogDensity;
	
	public float underwaterFogDensity = 0.5f;
	public Color underwaterFogColor = new Color (0.3f, 0.3f, 0.8f, 1f);

	public Color currentFogColor = new Color (0.5f, 0.5f, 0.5f, 1f);
	public Color currentAmbientColor = new Color (0.5f, 0.5f, 0.5f, 1f);
	
	public float currentFogDensity;

	// first person view params
	public float firstPersonHeight = 0.15f;
	/// <summary>
	/// Eye-point shifts used when looking down without aiming, weighted by the horizontal direction
	/// of view relative to the character.
	/// </summary>
	public float firstPersonLookDownOffsetForward = 0.26f;
	public float firstPersonLookDownOffsetSides = 0.26f;
	public float firstPersonLookDownOffsetBackward = 0.13f;

	
    /// <summary>
    /// Set to 2 by IgnoreInputOnThisFrame. Input is read only at 0, and the count drops after the
    /// check, so the next two Updates skip input.
    /// </summary>
    private int ignoreInputFramesLeft = 0;
	
	/// <summary>
	/// Set from the active CameraItem's perspective flag. Update applies it to the Camera along
	/// with matching clip planes.
	/// </summary>
	private bool ortho;

	/// <summary>
	/// After a camera item switch, TransformDirection keeps the captured basis for this many
	/// seconds, or until both movement axes read zero.
	/// </summary>
	public float lastTransformUsageTime = 0.3f;
	
	/// <summary>
	/// These fields hold the input basis that TransformDirection uses. It is recaptured each Update
	/// unless frozen by lastTransformTimeLeft.
	/// </summary>
	private float lastTransformTimeLeft;
	
	private Vector3 lastTransformRight;
	
	private Vector3 lastTransformForward;
	
	private Vector3 lastTransformUp;

	/// <summary>
	/// Its up axis is slerped toward headNormal. It is initialized from the transform's rotation in
	/// Awake.
	/// </summary>
	private Quaternion restRotation = Quaternion.identity; // internal orientation

	/// <summary>
	/// The head normal captured together with the input basis.
	/// </summary>
	private Vector3 lastHeadNormal;

	/// <summary>
	/// Cleared at the end of every Update, so a request only affects the next input step.
	/// </summary>
	private static bool updateRequest = false; // to update mouse orbit -- works only in second frame of mouse button down state.

	/// <summary>
	/// Ignored while the dev debug GUI is shown.
	/// </summary>
	public static void UpdateRequest(){
		if ( Game.DevMode && DebugEx.ShowDebugGUI ) return;
		updateRequest = true;
	}

	/// <summary>
	/// Real time of the last orbit input. UpdateAuto measures idle time from it.
	/// </summary>
	private static float lastUpdateInputTime;

	/// <summary>
	/// One-frame override for the transform whose axes become the input basis. Update clears it, so
	/// callers must set it again each frame.
	/// </summary>
	private Transform nextInputTransform;

	private static bool updateFreeMove; // to process movement input only when required -- if update input.

	public bool isUnderWater;
	
	/// <summary>
	/// Update copies this into autoRotateRequested and then clears it, so a request covers one
	/// Update-to-Update window.
	/// </summary>
	private static bool autoRotateRequest; // wait till next inputUpdate

	private static bool autoRotateRequested; // already done. wait for next autoRotateRequest.

	public static FollowCamera Instance {
		get {
			return instance;
		}
	}

	/// <summary>
	/// Uses q's axes for direction but the captured head normal for flattening.
	/// </summary>
	public Vector3 TransformDirection( float inputHorizontal, float inputVertical, bool makeHorizontal, Quaternion q ){
		return TransformDirection( inputHorizontal, inputVertical, makeHorizontal, MathfEx.QuaternionForward( q ), MathfEx.QuaternionUp( q ), MathfEx.QuaternionRight( q ), lastHeadNormal );
	}

	/// <summary>
	/// Uses the basis captured in Update, which may be frozen after a camera item switch.
	/// </summary>
	public Vector3 TransformDirection( float inputHorizontal, float inputVertical, bool makeHorizontal ){
		return TransformDirection( inputHorizontal, inputVertical, makeHorizontal, lastTransformForward, lastTransformUp, lastTransformRight, lastHeadNormal );
	}

	/// <summary>
	/// Maps stick input onto the basis. When flattening, it removes the part along h and restores
	/// the original length. Looking nearly straight up or down (|f·h| &gt; 0.9), forward has almost
	/// no horizontal part, so u is used instead. Example: f = -h, input (0, 1) gives d = -1, so the
	/// velocity is u.
	/// </summary>
	private Vector3 TransformDirection( float inputHorizontal, float inputVertical, bool makeHorizontal, Vector3 f, Vector3 u, Vector3 r, Vector3 h){
		
		Vector3 velocity = r * inputHorizontal + f * inputVertical;
		
		if ( makeHorizontal ){
			float d = Vector3.Dot( f, h );
			if ( d > 0.9f ){
				velocity = r * inputHorizontal - u * inputVertical;
			}
			if ( d < -0.9f ){
				velocity = r * inputHorizontal + u * inputVertical;
			}
			
			
			// If the velocity lies entirely along h, the flattened vector is zero and so is the
			// result.
			float vm = velocity.magnitude;
			velocity -= Vector3.Project( velocity, h );
			velocity = velocity.normalized * vm;
		}
		
		return velocity;

	}
    /// <summary>
    /// Any change copies fieldOfView into shoulderFieldOfView, so shoulder zoom always starts
    /// unzoomed.
    /// </summary>
    public bool ShoulderMode {
        get {
            return shoulderMode;
        }
        set {
            if (value != shoulderMode) {
                shoulderMode = value;
                shoulderFieldOfView = fieldOfView;
            }
        }
    }

	public ViewMode ViewMode {
		get {
			return viewMode;
		}
		set {
			if (viewMode != value) {
				if (value == ViewMode.normal)
					shoulderFieldOfView = fieldOfView;
				viewMode = value;
			}
		}
	}

	
	/// <summary>
	/// A second instance logs an error but still replaces the first.
	/// </summary>
	void Awake(){
		if ( instance != null ){
			DebugEx.LogError( "There can be only one FollowCamera instance!", this );
		}
		instance = this;
		// Must be captured before SetDefaultValues, which does not touch it.
		restRotation = transform.rotation;
		SetDefaultValues ();
	}

	/// <summary>
	/// Adds a LODTrigger child at the camera's origin with identity local transform, so it moves
	/// with the camera.
	/// </summary>
	private void Start() {
		if (DebugEx.UseLODItems) {
			GameObject lodTrigger = new GameObject("LODTrigger");
			
			if (lodTrigger) {
				lodTrigger.transform.parent = transform;
				lodTrigger.transform.localPosition = Vector3.zero;
				lodTrigger.transform.localScale = Vector3.one;
				lodTrigger.transform.localRotation = Quaternion.identity;
				lodTrigger.AddComponent<LODTrigger>();
			}
		}
	}

    /// <summary>
    /// The flag is cleared by orbit input and set again here or by AutoRotateRequest.
    /// </summary>
    public void AllowAutoRotation() {
        autoRotateAllowed = true;
    }

    private bool autoRotateAllowed = true;

    /// <summary>
    /// Also the last followed target position. With no target, free-move input adds to it.
    /// </summary>
    public Vector3 FreeMoveTargetPosition {
        get {
            return targetPosition;
        }
        set {
            targetPosition = value;
        }
    }

    /// <summary>
    /// True when the shoulder zoom is narrower than normal and first person is active.
    /// </summary>
    public bool IsScoping {
        get {
            return shoulderFieldOfView < fieldOfView && UsingFirstPerson;
        }
    }
	
	/// <summary>
	/// The sfovk term scales orbit by the zoom ratio in shoulder mode. For example, a shoulder
	/// field of view of 22.5 against 45 halves the speed. Input is ignored in paused first person.
	/// </summary>
	public void ProcessOrbitInput( float inputX, float inputY){

        float sfovk = lastShoulderMode ? shoulderFieldOfView / fieldOfView : 1;

		float yMax = yMaxLimit;
        float yMin = yMinLimit;

        if ( UsingFirstPerson && Ingame.IsActive && Ingame.GameIsPaused ) return;
		
        // Wraps yaw, for example 350 + 20 becomes 10.
        currentX = Mathf.Repeat( currentX + inputX * xSpeed * sfovk, 360 );
	    
        currentY = Mathf.Clamp( currentY + inputY * ySpeed * sfovk, yMin, yMax );

        // Any non-zero input turns auto-rotation off until AllowAutoRotation or AutoRotateRequest,
        // and also starts the delay timer.
        if (inputX != 0 || inputY != 0) {
            autoRotateAllowed = false;
            autoRotateDisableTimeLeft = autoRotationDisableTimeWhenOrbiting;
        }
	}

	/// <summary>
	/// Scales the vector by 1 + distance * incrementByZoom. With distance 4 and 0.1, that is 1.4.
	/// </summary>
	public Vector3 IncrementByZoom( Vector3 vector ){
        return vector * (distance * incrementByZoom + 1);
	}

	/// <summary>
	/// Only changes the target distance, which UpdateTransform later clamps and chases. Non-zero
	/// input unlocks zoom-out at once.
	/// </summary>
	public void ProcessDistanceInput( float inputD ){

		inputD = Mathf.Clamp( inputD, -1, 1 );
		distance = distance * Mathf.Pow( distanceScaleSpeed, inputD );

        if (inputD != 0)
            disableZoomOutTimeLeft = 0;
	}

	public void ProcessShoulderFieldOfViewInput(float requestedFOV){
		shoulderFieldOfView = requestedFOV;
	}

	/// <summary>
	/// True in shoulder mode while the shoulder zoom equals the normal field of view.
	/// </summary>
	public bool UsingMaxFieldOfView{
		get{
			return lastShoulderMode && shoulderFieldOfView == fieldOfView;
		}
	}

    /// <summary>
    /// The getter is derived from EndRotation. The setter turns a world direction into currentX and
    /// currentY relative to restRotation, using headNormal, or the current up when that is zero, as
    /// vertical.
    /// </summary>
    public Vector3 Forward {
        get {
            return MathfEx.QuaternionForward(EndRotation);
        }
        set {
            Quaternion rotation = EndRotation;
			
            Vector3 initialForward = MathfEx.QuaternionForward(restRotation);
			
            Vector3 initialRight = MathfEx.QuaternionRight(restRotation);
            Vector3 normal;
            if (headNormal != Vector3.zero)
                normal = headNormal;
            else
                normal = MathfEx.QuaternionUp(rotation);

            Quaternion desiredRotation = Quaternion.LookRotation(value, normal);
			
            MathfEx.SanityCheck(ref desiredRotation, "Camera.Forward");
			
            Vector3 desiredForwardHorizontal = MathfEx.QuaternionForward(desiredRotation);

            Vector3 projectOrto = Vector3.Project(desiredForwardHorizontal, normal);
			
            // desiredForwardVertical is the part of the direction perpendicular to the normal,
            // meaning its heading on the ground plane.
            Vector3 desiredForwardVertical = desiredForwardHorizontal - projectOrto;
			
            float yAngle = currentY;
            float xAngle = currentX;
			
            // Below 0.1 the direction is almost parallel to the normal, so yaw is kept and pitch
            // is set to ±90.
            if (desiredForwardVertical.magnitude > 0.1f) {
                // Unsigned angle from the rest forward to the heading, made negative on the left
                // side. A direction along the rest right gives 90.
                xAngle = Vector3.Angle(initialForward, desiredForwardVertical);
                if (Vector3.Dot(desiredForwardHorizontal, initialRight) < 0)
                    xAngle = -xAngle;
                // Elevation above the ground plane, negative below it.
                yAngle = Vector3.Angle(desiredForwardHorizontal, desiredForwardVertical);
                if (Vector3.Dot(desiredForwardHorizontal, normal) < 0)
                    yAngle = -yAngle;
            } else {
                if (Vector3.Dot(normal, desiredForwardHorizontal) > 0)
                    yAngle = 90;
                else
                    yAngle = -90;
            }
			
            currentX = xAngle;
            currentY = yAngle;
        }
    }

    public Vector3 Up {
        get {
            return MathfEx.QuaternionUp(EndRotation);
        }
    }

    public Vector3 Right {
        get {
            return MathfEx.QuaternionRight(EndRotation);
        }
    }

    /// <summary>
    /// Yaw about the rest up axis, then pitch about the resulting right axis, applied on top of
    /// restRotation.
    /// </summary>
    public Quaternion EndRotation {
        get {
            return restRotation * Quaternion.Euler(-currentY, currentX, 0);
        }
    }

    /// <summary>
    /// Falls back to Physics.gravity when there is no camera or no target.
    /// </summary>
    public static Vector3 UsedGravity {
        get {
            if (instance == null || instance.target == null)
                return Physics.gravity;
            return Gravitable.GetUsedGravity(instance.target.gameObject);
        }
    }
	
	/// <summary>
	/// Leaves distance as it is but copies it into currentDistance, so the camera starts at that
	/// distance without zooming.
	/// </summary>
	public void SetDefaultValues () {
        normalizedViewportRect = new Rect(0, 0, 1, 1);
        fieldOfView = 45f;
        visibilityCastCheck = true;
        handleInput = true;
        currentDistance = distance;
        disableZoomOutTimeLeft = 0;
        headFromGravity = true;
        distanceMax = 20;
        currentFieldOfView = fieldOfView;
        shoulderFieldOfView = 40;
        // Runs after shoulderFieldOfView = 40. If shoulder mode was on, the property overwrites
        // that 40 with fieldOfView.
        ShoulderMode = false;
        lastShoulderMode = false;
        shoulderRight = true;
        shakeTimeLeft = 0;
        ccMode = false;
        autoRotateAllowed = true;
        autoRotateDisableTimeLeft = 0f;
        viewportSpeed = 100f;
        ortho = false;
	}

	public void InstantMoveRequest(){
		instantMoveRequest = true;
	}
	
	/// <summary>
	/// Flipped by the FPS toggle key in Update, and combined with Rulebook.fpsMode in
	/// RequestedFPSView.
	/// </summary>
	public bool fpsToggled = false;
	
	private CameraItem lastCameraItem = null;

    private static bool viewportInstantSet = false;

    private Vector3 targetPosition = Vector3.zero;

    /// <summary>
    /// Takes effect only if called before this frame's Update captures the basis.
    /// </summary>
    public void SetNextInputTransform(Transform t) {
        nextInputTransform = t;
    }

    /// <summary>
    /// Also pushes the auto target search 10 seconds into the future, so an active user keeps their
    /// target.
    /// </summary>
    public static void ResetLastUpdateInputTime() {
        lastUpdateInputTime = Time.realtimeSinceStartup;
        nextFindTargetTime = Time.realtimeSinceStartup + 10;
    }

    private void Update () {
        if (Cursor.Lock && !Chat.IsWritting && InputEx.ToggleFPSDown)
            fpsToggled = !fpsToggled;
		
		
        // A one-shot set request passes a factor of 1 instead of a time-scaled one, then falls
        // back to gradual lerping.
        if (viewportInstantSet) {
            viewportInstantSet = false;
            ViewportLerp(normalizedViewportRect, 1, 1);
        } else {
            ViewportLerp(normalizedViewportRect, TimeEx.UpdateDeltaTimeSmooth, viewportSpeed);
        }

        // While frozen, the captured basis stays unchanged. Releasing both movement axes ends the
        // freeze early, so the new view's basis takes over only between key presses.
        if (lastTransformTimeLeft > 0) {
            lastTransformTimeLeft = Mathf.Max(lastTransformTimeLeft - TimeEx.UpdateDeltaTimeSmooth, 0);
            if (InputEx.GetAxis("Horizontal") == 0 && InputEx.GetAxis("Vertical") == 0)
                lastTransformTimeLeft = 0;
        } else {
            Transform t = (nextInputTransform != null) ? nextInputTransform : transform;
            lastTransformForward = t.forward;
            lastTransformUp = t.up;
            lastTransformRight = t.right;
            lastHeadNormal = headNormal;
        }

        nextInputTransform = null;

        updateFreeMove = false;
        // Input is read when the cursor is locked and chat is closed, or when external code
        // requested an update. Orbiting also requires a lock or a held left button.
        if (!Game.DevMode || !DebugEx.ShowDebugGUI) {
            if ((handleInput && Cursor.Lock && !Chat.IsWritting) || updateRequest) {
                updateFreeMove = true;
                if (ignoreInputFramesLeft == 0) {
                    if (Cursor.Lock || Input.GetMouseButton(0)) {
                        UpdateOrbitInput();
                        ResetLastUpdateInputTime();
                    }
					
                    UpdateZoomInput();
                }
            }
        }

        updateRequest = false;
        if (ignoreInputFramesLeft > 0)
            ignoreInputFramesLeft--;

        // Auto-rotation reads autoRotateRequested, so a request made during this frame is seen
        // from the next UpdateTransform.
        autoRotateRequested = autoRotateRequest;
        autoRotateRequest = false;

        // Keeps the camera moving from Update when time scale is near zero and fixed updates are
        // the scheduled path.
        if (UPDATE_ON_UPDATE || (TimeEx.TimeScale <= 0.01f && UPDATE_ON_FIXED_UPDATE))
            UpdateTransform();

		shakeTimeLeft = Mathf.Max(shakeTimeLeft - Time.deltaTime, 0);

        UpdateRender();

		// process underwater

		isUnderWater = false;

        RaycastHit underwaterHit = new RaycastHit();
	    Vector3 upGravity = UsedGravity.normalized;

	    // Counts as underwater if water lies within 2 units below along gravity, or within 2 units
	    // ahead on a near-vertical water face (|normal · up| < 0.2).
	    if (RaycastHitEx.RaycastWater(transform.position, -upGravity, out underwaterHit, 2)) {
		    isUnderWater = true;
	    }	
				
	    if (RaycastHitEx.RaycastWater(transform.position, transform.forward, out underwaterHit, 2) && Mathf.Abs(Vector3.Dot(underwaterHit.normal, upGravity)) < 0.2f) {
		    isUnderWater = true;
	    }
		
        // fog

        currentFogColor = Color.Lerp(currentFogColor, fogColor, TimeEx.UpdateDeltaTime * SkyboxItem.SPEED);
	    currentFogDensity = Mathf.Lerp(currentFogDensity, fogDensity, TimeEx.UpdateDeltaTime * SkyboxItem.SPEED);
	    currentAmbientColor = Color.Lerp(currentAmbientColor, ambientColor, TimeEx.UpdateDeltaTime * SkyboxItem.SPEED);

        Color usedFogColor = isUnderWater ? underwaterFogColor : currentFogColor;
        float usedFogDensity = isUnderWater ? underwaterFogDensity : currentFogDensity;

	    RenderSettings.fogColor = usedFogColor;
	    RenderSettings.fogDensity = usedFogDensity;
	    RenderSettings.ambientLight = currentAmbientColor;		
	
	    BlurEffect be = GetComponent<BlurEffect>();
	    if (be)
		    be.enabled = isUnderWater;

        // In orthographic mode the clip range -50..50 also draws objects behind the camera plane.
        // Outside Design, the perspective far plane follows the visibility option.
        GetComponent<Camera>().orthographic = ortho;

        if (GetComponent<Camera>().orthographic) {
            GetComponent<Camera>().nearClipPlane = -50f;
            GetComponent<Camera>().farClipPlane = 50f;
        } else {
            GetComponent<Camera>().nearClipPlane = 0.1f;
            if (Design.IsActive)
                GetComponent<Camera>().farClipPlane = 1000f;
            else
                GetComponent<Camera>().farClipPlane = (float)Options.Visibility;
        }

	    if (!Chat.IsWritting && Cursor.Lock)
		    if (InputEx.resetCamera.IsPressed || InputEx.resetCameraAlt.IsPressed)
			    ResetPosition();

        // Prunes destroyed camera items before CurrentCameraItem is read in the next
        // UpdateTransform.
        UpdateCameraItems();

        // Chooses the update path for the following frames. With a target, UpdateTransform runs on
        // fixed steps. Without one, it runs in LateUpdate and OnPreRender, each with its own
        // real-time delta.
        if (target) {
            // Update logic
            UPDATE_ON_UPDATE = false;
            UPDATE_ON_FIXED_UPDATE = true;
            UPDATE_ON_LATE_UPDATE = false;
            UPDATE_ON_PRE_RENDER = false;
        } else {
            // Update visuals
            UPDATE_ON_UPDATE = false;
            UPDATE_ON_FIXED_UPDATE = false;
            UPDATE_ON_LATE_UPDATE = true;
            UPDATE_ON_PRE_RENDER = true;
        }
    }
	
	/// <summary>
	/// Aims along the target's forward, then lowers the pitch by 30 so the camera sits above it.
	/// Distance 10 is reached gradually, not instantly.
	/// </summary>
	public void ResetPosition(){
		if ( target ){
			Forward = target.forward;
			currentY -= 30f;
			distance = 10f;
		}
	}

	/// <summary>
	/// The camera renders only when one of the listed modes is active and no loading or level
	/// conversion is in progress.
	/// </summary>
	public void UpdateRender() {
		if ( LoadingScreen.IsShown || LevelBrowser.IsConverting || !( LevelBrowser.IsActive || Ingame.IsActive || Design.IsActive || RedCarpet.IsActive || WebCC.IsActive ) ){
			GetComponent<Camera>().enabled = false;
		}else{
			GetComponent<Camera>().enabled = true;
		}
	}

	private void UpdateOrbitInput () {
        ProcessOrbitInput(InputEx.GetAxis("Mouse X"), InputEx.GetAxis("Mouse Y"));
	}

	/// <summary>
	/// Scroll is ignored outside this camera's pixel rect and in shoulder mode, where the distance
	/// comes from shoulderPosition.
	/// </summary>
	private void UpdateZoomInput () {
		if ( !GetComponent<Camera>().pixelRect.Contains( Input.mousePosition ) ){
			return;
		}

		if (lastShoulderMode){
			return;
		}

        ProcessDistanceInput(InputEx.GetAxis("Mouse ScrollWheel"));
	}
	
	/// <summary>
	/// Zero means the parameterless UpdateTransform has not run yet, so its first call only records
	/// the time.
	/// </summary>
	private float lastRealTime;

	/// <summary>
	/// Runs only while a target is followed, using the fixed delta from TimeEx.
	/// </summary>
	private void FixedUpdate() {
		if ( UPDATE_ON_FIXED_UPDATE ){
			UpdateTransform( TimeEx.FixedUpdateDeltaTime );
		}
	}

	private void LateUpdate() {
		if ( UPDATE_ON_LATE_UPDATE ){
			UpdateTransform();
		}

	}

	public void IgnoreInputOnThisFrame(){
		ignoreInputFramesLeft = 2;
	}

    /// <summary>
    /// Off in first-person shoulder view. Otherwise it needs the option while in game with a locked
    /// cursor, or a pending request with a target, plus an expired delay and the allowed flag.
    /// </summary>
    public static bool AutoRotateEnabled {
        get {
            if (instance == null)
                return false;
            if (instance.lastShoulderMode && instance.UsingFirstPerson)
                return false;
            return ((Options.AutoRotateCamera && Ingame.IsActive && Cursor.Lock) || (autoRotateRequested && instance.target != null))
                && instance.autoRotateDisableTimeLeft == 0
                && instance.autoRotateAllowed;
        }
    }
	
	public static void AutoRotateRequest(){
		autoRotateRequest = true;
        instance.autoRotateAllowed = true;
	}

	/// <summary>
	/// Uses real time, so the camera keeps moving while game time is slowed or stopped.
	/// </summary>
	public void UpdateTransform(){
		
		float rt = Time.realtimeSinceStartup;
		float dt = Time.realtimeSinceStartup - lastRealTime;

		if ( lastRealTime != 0 ){
			UpdateTransform( dt );
		}
		
		lastRealTime = rt;
	}

    public static bool RequestedFPSView {
        get {
            return Rulebook.fpsMode || (instance != null && instance.fpsToggled);
        }
    }

    // MAIN TRANSFORM UPDATE
	public void UpdateTransform ( float dt ){
        
		// Overwrite stript values using signal data.
		CameraItem newCameraItem = CurrentCameraItem;
        // When the top camera item changes, the camera snaps if either the old or the new item
        // asks for an instant move, and the input basis is frozen for lastTransformUsageTime.
        if (newCameraItem != lastCameraItem) {
            if (newCameraItem != null && newCameraItem.instantMove || lastCameraItem != null && lastCameraItem.instantMove)
                instantMoveRequest = true;
            lastTransformTimeLeft = lastTransformUsageTime;
        }
		lastCameraItem = newCameraItem;

        Transform cameraItemTarget = newCameraItem != null ? newCameraItem.Target : null;
		
		Transform usedTarget = (cameraItemTarget != null) ? cameraItemTarget : target;

		bool
			usedHeadFromGravity = (cameraItemTarget != null ? newCameraItem.UseHeadFromGravity : headFromGravity),
			usedUseRotation = (cameraItemTarget != null ? newCameraItem.UseRotation : false),
			usedLookAtPlayer = (cameraItemTarget != null ? newCameraItem.LookAtPlayer : false);
		
		float usedDistance = (cameraItemTarget != null ? newCameraItem.distance : 0);
		
		// An item without a target still sets projection and repositions itself, but the camera
		// keeps following its own target.
		if (newCameraItem) {
			ortho = !newCameraItem.perspective;
            if (target)
                newCameraItem.Reposition(target.transform);
		} else {
			ortho = false;
		}
		
		usingCameraItem = cameraItemTarget != null;

        // The camera must stay unparented, since positions and rotations here are set in world
        // space.
        if ( transform.parent ){
			transform.parent = null;
			DebugEx.LogWarning( "Detaching camera! It should not have parent..." );
		}

        bool isShoulderMode = shoulderMode && !Ingame.CCInUse && newCameraItem == null;

        // First person is a sub-case of effective shoulder mode, and it is suppressed while the
        // Customizer takes a screenshot.
        bool firstPerson = isShoulderMode && !Customizer.TakingScreenshot && RequestedFPSView && newCameraItem == null;
        
        wasFirstPersonUsed = firstPerson;

        bool ignoreForceFirstPersonOnThisFrame = true;
        bool instantRotation = instantMoveRequest;
		bool instantPosition = instantMoveRequest;
		// First person snaps position every frame, because the eye must stay locked to the head.
		bool instantDistanceCatch = firstPerson ? true : instantMoveRequest;
        bool instantFieldOfView = instantMoveRequest;

        bool visibilityCheck = visibilityCastCheck;

        bool autoRotation = AutoRotateEnabled;

        // Auto-rotation steers Forward toward the character's strafe direction when aiming in
        // shoulder mode, otherwise toward autoRotateForward in the target's space.
        if (autoRotation && usedTarget) {
            Vector3 desiredForward;
            float desiredAAs;

            CharacterBehaviour cb = usedTarget.GetComponent<CharacterBehaviour>();
		    if (isShoulderMode && cb) {
			    desiredForward = cb.strafeForward;
                desiredAAs = autoRotateSpeedAiming;
            } else {
				desiredForward = usedTarget.TransformDirection( autoRotateForward );
                desiredAAs = autoRotateSpeedNotAiming;
			}

		    // Lower target rates apply at once, higher ones ease in. For example, switching from
		    // aiming to not aiming drops the rate from 8 to 1 immediately.
		    if (desiredAAs < autoRotateSpeedCurrent)
                autoRotateSpeedCurrent = desiredAAs;
            else
                autoRotateSpeedCurrent = Mathf.Lerp(autoRotateSpeedCurrent, desiredAAs, Mathf.Clamp01(dt * autoRotateAimingChangeSpeed));
            Forward = Vector3.Lerp(Forward, desiredForward, Mathf.Clamp01(dt * autoRotateSpeedCurrent));
            // Pitch is kept within ±80 so the Forward setter stays away from its ±90 fallback.
            currentY = Mathf.Min(Mathf.Max(currentY, -80f), 80);
        }

        bool useCCRotation = ccMode && headNormal != Vector3.zero;
		useCCRotation = false;
		
		float usedDistanceMin;
        // Minimum distance: first-person distance when there is no orbit target to back away from,
        // distanceMin right after a collision or while forced into first person, otherwise
        // distanceMinForUser.
        if (firstPerson || newCameraItem != null || usedTarget == null)
            usedDistanceMin = firstPersonDistance;
        else if (disableZoomOutTimeLeft > 0 || useCCRotation || UsingForcedFirstPerson)
            usedDistanceMin = distanceMin;
        else
            usedDistanceMin = distanceMinForUser;

        // Desired distance comes from the camera item, the first-person distance, the shoulder
        // offset length, or the user distance, in that order.
        float desiredDistance;
        float usedDistanceCatchSpeed = distanceCatchSpeed;
        if (usedTarget == cameraItemTarget && usedTarget != null)
            desiredDistance = usedDistance;
        else if (firstPerson) {
            desiredDistance = firstPersonDistance;
            usedDistanceCatchSpeed *= 2;
		} else if (isShoulderMode)
			desiredDistance = shoulderPosition.magnitude;
		else
			desiredDistance = distance;
		
        distance = Mathf.Clamp(distance, usedDistanceMin, useCCRotation ? ccMaxDistance : distanceMax);

        float currentDistanceDifference = desiredDistance - currentDistance;
        distanceCatchFactor = (disableZoomOutTimeLeft <= 0 && lastShoulderMode == isShoulderMode)
            ? Mathf.Min(distanceCatchFactor + dt * distanceCatchFactorSpeed, 1) : 0;

        // Moving closer always runs at the full rate. Moving outward is scaled by the ramp and
        // blocked while zoom-out is locked. Example: dt 0.02, speed 5 and a gap of -2 move the
        // camera 0.2 closer.
        if (currentDistanceDifference < 0 || disableZoomOutTimeLeft <= 0)
            currentDistance = currentDistance + currentDistanceDifference * Mathf.Clamp01(dt * usedDistanceCatchSpeed * ((currentDistanceDifference > 0) ? distanceCatchFactor : 1));

        // The timer may go below zero, since it is only compared with 0.
        disableZoomOutTimeLeft -= dt;

        if (instantPosition) {
            currentDistance = desiredDistance;
            disableZoomOutTimeLeft = 0;
        }

        // Head normal comes from gravity, or from the camera item target's up. Otherwise it keeps
        // its last value.
        if (usedHeadFromGravity){
			headNormal = -UsedGravity.normalized;
        } else if ( cameraItemTarget != null ){
            headNormal = (usedTarget != null) ? usedTarget.up : Vector3.zero;
		}else{
			//headNormal remains
		}
		
		// These default to the previous target position and current head normal when there is no
		// target or it is out of bounds.
		Vector3 lastKnownTargetPosition = targetPosition;
		Vector3 lastKnownHeadNormal = headNormal;
		if ( usedTarget != null ){
            DestroyWhenOutOfBounds dwbb = usedTarget.GetComponent<DestroyWhenOutOfBounds>();
            // An out-of-bounds target's position is frozen and the camera turns to watch it.
            if (dwbb && dwbb.IsOutOfBounds && !Map.IsPaused) {
                Forward = (usedTarget.position - transform.position).normalized;
            } else {
                targetPosition = usedTarget.position;
                CharacterBehaviour cb = usedTarget.GetComponent<CharacterBehaviour>();
                if (cb && !cb.hangConstantMove)
                    targetPosition += usedTarget.right * cb.HangMovedDistance * 1;
                if (usedTarget.GetComponentInChildren<Flag>())
                    targetPosition += usedTarget.up * 1;
                lastKnownTargetPosition = targetPosition;
                if (cb) {
                    // While aiming, the strafe up becomes the eye-point normal.
                    if (cb.strafeForward.sqrMagnitude > 0.1f && cb.strafeUp.sqrMagnitude > 0.1f) {
                        lastKnownHeadNormal = cb.strafeUp.normalized;
                    }
                    Customizer customizer = cb.GetComponent<Customizer>();
                    BoneRoot br = customizer ? customizer.BoneRoot : null;
                    CharacterAnimationHandler cah = customizer ? customizer.GetComponent<CharacterAnimationHandler>() : null;

                    // With a skeleton and animation handler, the eye point is the head bone rather
                    // than the root position.
                    if (br && cah) {
                        Quaternion characterRotation = cb.transform.rotation;

                        lastKnownTargetPosition = br.head.Position;

                        Vector3 cbForward = characterRotation * Vector3.forward;
                        Vector3 cbUp = characterRotation * Vector3.up;
                        Vector3 cbRight = characterRotation * Vector3.right;

                        bool applyFirstPersonLookDownOffset = cb.strafeForward.sqrMagnitude > 0.1f && !cah.IsPlaying(AnimationTag.reload);

                        // The look-down offset applies when not aiming, or while reloading, and
                        // the camera faces downward relative to the character. It shifts the eye
                        // point toward the viewing heading, more the steeper the view.
                        if (!applyFirstPersonLookDownOffset && Vector3.Dot(transform.forward, cbUp) < 0) {
                            Vector3 horizontalCameraVector;
                            // Looking nearly straight down leaves forward with little horizontal
                            // part, so the camera's up gives the heading instead.
                            if (Mathf.Abs(Vector3.Dot(transform.forward, cbUp)) < 0.9f)
                                horizontalCameraVector = transform.forward;
                            else
                                horizontalCameraVector = transform.up;
                            horizontalCameraVector -= Vector3.Project(horizontalCameraVector, cbUp);
                            horizontalCameraVector.Normalize();

                            Vector3 localOffset = Vector3.zero;
                            localOffset += cbForward * Mathf.Clamp01(Vector3.Dot(horizontalCameraVector, cbForward)) * firstPersonLookDownOffsetForward;
                            localOffset += -cbForward * Mathf.Clamp01(Vector3.Dot(horizontalCameraVector, -cbForward)) * firstPersonLookDownOffsetBackward;
                            localOffset += cbRight * Vector3.Dot(horizontalCameraVector, cbRight) * firstPersonLookDownOffsetSides;

                            // Example: viewing straight ahead and 45 degrees down gives about 0.71
                            // × 0.26 ≈ 0.18 forward.
                            localOffset *= Vector3.Dot(transform.forward, -cbUp);

                            lastKnownTargetPosition += localOffset;
                        }

                        if (firstPerson)
                            targetPosition = lastKnownTargetPosition;

						// While ALLOW_FORCE_FIRST_PERSON is false, the ignore flag stays true, so
						// forced first person is reset each frame.
						if (!Ingame.CCInUse) {
							if (ALLOW_FORCE_FIRST_PERSON)
								ignoreForceFirstPersonOnThisFrame = false;
						}
                    }
                }
            }
		}
		
		// Minimal rotation that brings the rest frame's up onto headNormal, smoothed unless the
		// move is instant.
		if ( headNormal != Vector3.zero ){
			Quaternion newRestRotation = Quaternion.FromToRotation( MathfEx.QuaternionUp( restRotation ), headNormal) * restRotation;
			
			restRotation = Quaternion.Slerp( restRotation, newRestRotation, Mathf.Clamp01(dt * headRotationCatchSpeed) );

    		if (instantRotation)
				restRotation = newRestRotation;
			
		}

        if (useCCRotation)
            currentY = Mathf.Max( Mathf.Min( currentY, ccMaxAngleY ), -ccMaxAngleY );
		
		// Looking at the player aims from the camera item target toward the followed target.
		// Otherwise the item's own rotation or the orbit rotation is used.
		Quaternion endRotation;
		if ( usedLookAtPlayer ){
			DebugEx.Log( "target != usedTarget && target && usedTarget: " + ( target != usedTarget && target && usedTarget ).ToString() );
			if ( target != usedTarget && target && usedTarget ){
				Vector3 towardsPlayer = ( target.position - usedTarget.position ).normalized;
				MathfEx.SanityCheck( ref towardsPlayer, "Camera.UpdateTransform1" );
				endRotation = Quaternion.LookRotation( towardsPlayer, headNormal );
				MathfEx.SanityCheck( ref endRotation, "Camera.UpdateTransform2" );
			}else{
				endRotation = usedTarget.rotation;
			}
		}else if ( usedUseRotation ){
			endRotation = usedTarget.rotation;
		}else{
			endRotation = EndRotation;
		}
		
		Quaternion usedEndRotation = endRotation;
		
		if ( useCCRotation ){
			usedEndRotation = endRotation;
			usedEndRotation *= Quaternion.Euler( 0, -ccAngleX, 0 );
			usedEndRotation = Quaternion.LookRotation( MathfEx.QuaternionForward( usedEndRotation ), headNormal );
			MathfEx.SanityCheck( ref usedEndRotation, "Camera.UpdateTransform3" );
		}

        // Smoothed rotation, snapped on instant moves.
        transform.rotation = Quaternion.Slerp(transform.rotation, usedEndRotation, Mathf.Clamp01(dt * rotationCatchSpeed));

	    if (instantRotation)
		    transform.rotation = usedEndRotation;		

        // Random Euler offset scaled by shakeTimeLeft². Because of the factor, it equals
        // shakeAngleMax at shakeTimeLeft = shakeTimeMax.
        if (shakeTimeLeft > 0 && Ingame.IsActive && !Map.IsPaused) {
            float shakeFactor = shakeAngleMax / (shakeTimeMax * shakeTimeMax);
            transform.rotation = Quaternion.Euler ( Random.onUnitSphere * shakeTimeLeft * shakeTimeLeft * shakeFactor ) * transform.rotation;
        }

        // Free flight without a target, relative to the current camera axes. Q lowers and E raises
        // the camera.
        if (usedTarget == null && updateFreeMove) {
            float forwardMove = InputEx.GetAxis("Vertical") * freeMoveSpeed * dt;
            float rightMove = InputEx.GetAxis("Horizontal") * freeMoveSpeed * dt;
            float upMove = ((Input.GetKey(KeyCode.Q) ? -1 : 0) + (Input.GetKey(KeyCode.E) ? 1 : 0)) * freeMoveSpeed * dt;

            targetPosition += transform.forward * forwardMove + transform.right * rightMove + transform.up * upMove;

        }

        float usedPositionCatchSpeed;
		if ( firstPerson || newCameraItem || isShoulderMode)
			usedPositionCatchSpeed = positionCatchSpeed * 2;
		else
			usedPositionCatchSpeed = positionCatchSpeed;

		// Eases out of the shoulder offset twice as fast while auto-rotation is off.
		shoulderPositionK = Mathf.Lerp( shoulderPositionK, (isShoulderMode && !firstPerson && !newCameraItem) ? 1 : 0, Mathf.Clamp01( dt * shoulderPositionKSpeed * (autoRotation ? 1 : 2) ));
		
		// With K = 0 and distance 4 the offset is (0, 0, -4). With K = 1 it is
		// shoulderPosition.normalized * 4.
		Vector3 desiredLocalPosition = Vector3.Lerp( Vector3.forward * ( -currentDistance ), shoulderPosition.normalized * currentDistance, shoulderPositionK );
		
		Vector3 desiredRelativePosition;
		// Rotating by the end rotation, not the lagging transform rotation, keeps the position
		// from inheriting rotation smoothing.
		if ( useEndForward ){
			desiredRelativePosition = endRotation * desiredLocalPosition;
		}else{
			desiredRelativePosition = transform.TransformDirection( desiredLocalPosition );
		}

		Vector3 usedTargetPosition;
		if (firstPerson) {
			usedTargetPosition = targetPosition + lastKnownHeadNormal * firstPersonHeight;
		} else {
			if (Cursor.LockForSomeFrames)
				usedTargetPosition = targetPosition + headNormal * targetHeight;
			else
				usedTargetPosition = targetPosition + headNormal * (targetHeight * 0.3f);
		}

		Vector3 currentPosition = usedTargetPosition + desiredRelativePosition;

		// Eye point that forced first person blends toward.
		Vector3 desiredPosition = lastKnownTargetPosition + lastKnownHeadNormal * firstPersonHeight;

		// The lerp aims past 0 and 1 and is then clamped, so the blend reaches exactly 0 or 1
		// instead of approaching it forever.
		forceFirstPersonK = Mathf.Clamp01(Mathf.Lerp (forceFirstPersonK, forceFirstPersonTimeLeft > 0 ? 1.1f : -0.1f, dt * 10f));
		forceFirstPersonTimeLeft = Mathf.Max( forceFirstPersonTimeLeft - dt, 0 );
		if (ignoreForceFirstPersonOnThisFrame) {
			forceFirstPersonK = 0;
			forceFirstPersonTimeLeft = 0;
		}

		Vector3 usedTransformPosition = Vector3.Lerp (currentPosition, desiredPosition, forceFirstPersonK);

        transform.position = Vector3.Lerp(transform.position, usedTransformPosition, Mathf.Clamp01(dt * usedPositionCatchSpeed));

        // Snaps on instant moves, in first person, and once forced first person is nearly
        // complete.
        if (instantDistanceCatch || forceFirstPersonK >= 0.99f)
            transform.position = usedTransformPosition;

		// Field of view comes from the camera item (when non-zero), the shoulder zoom, or the
		// normal value.
		float usedFov;
        if (newCameraItem != null && newCameraItem.fov != 0)
            usedFov = newCameraItem.fov;
        else if (isShoulderMode)
            usedFov = shoulderFieldOfView;
        else
			usedFov = fieldOfView;

        if (!Design.IsActive) {
            // Positive when the desired position is still ahead of the camera. Zero or negative
            // lag adds nothing.
            float fovD = Mathf.Max(0f, Vector3.Dot(transform.forward, currentPosition - transform.position));
            usedFov += Mathf.Sqrt(fovD) * fieldOfViewIncreaseFactor;
        }

        currentFieldOfView = Mathf.Lerp(currentFieldOfView, usedFov, Mathf.Clamp01(dt * fieldOfViewCatchSpeed));

        if (instantFieldOfView)
            currentFieldOfView = usedFov;
		
		GetComponent<Camera>().fieldOfView = currentFieldOfView;
		
		// The ray is cast from the look point toward the camera and extended by a margin, so the
		// camera stops partialVis short of any hit.
		if ( visibilityCheck ){
			RaycastHit raycastHit;
            Vector3 vecToCamera = transform.position - usedTargetPosition;

			float distToCamera = vecToCamera.magnitude;
			
            float partialVis = firstPerson ? 0.15f : 0.4f;
			
			if ( distToCamera > 0.01f ){
				Vector3 dirToCamera = vecToCamera / distToCamera;
                if (RaycastHitEx.RaycastVisibility(usedTargetPosition, dirToCamera, out raycastHit, distToCamera + partialVis)) {
					// A negative distance puts the camera on the far side of the look point. The
					// hit distance minus the margin is stored negated.
					if ( currentDistance < 0 ){
						currentDistance = -( raycastHit.distance - partialVis );
						transform.position = usedTargetPosition + dirToCamera * (-currentDistance);
                        disableZoomOutTimeLeft = distanceDisableTime;
					}else{
						// Example: a hit at 2.5 with margin 0.4 gives 2.1. Below the minimum, the
						// distance is raised to it. The camera jumps only when the new distance is
						// shorter.
						float beforeDistance = currentDistance;
						currentDistance = raycastHit.distance - partialVis;
						if ( currentDistance < usedDistanceMin ){
							if ( ! firstPerson && currentDistance < distanceMin && !ignoreForceFirstPersonOnThisFrame ){
								forceFirstPersonTimeLeft = 0.4f;
							}
							currentDistance = usedDistanceMin;
						}
                        disableZoomOutTimeLeft = distanceDisableTime;
						if ( currentDistance < beforeDistance )
							transform.position = usedTargetPosition + dirToCamera * currentDistance;
					}
				}
			}
			
			// While forcing first person, this checks the unobstructed desired spot and keeps
			// forcing for at least 0.2 seconds while the path is blocked closer than distanceMin +
			// 0.15.
			if ( forceFirstPersonTimeLeft > 0 && !ignoreForceFirstPersonOnThisFrame ){
				
				vecToCamera = currentPosition - usedTargetPosition;
				
				distToCamera = vecToCamera.magnitude;
				
				if ( distToCamera > 0.01f ){
					Vector3 dirToCamera = vecToCamera / distToCamera;
					if ( RaycastHitEx.RaycastVisibility( usedTargetPosition, dirToCamera, out raycastHit, distToCamera + partialVis ) ){
						if ( raycastHit.distance - partialVis < distanceMin + 0.15f ){
							forceFirstPersonTimeLeft = Mathf.Max( forceFirstPersonTimeLeft, 0.2f ); // force first person for 0.2s.
						}
					}
				}
			}
		}

        instantMoveRequest = false;
        lastShoulderMode = isShoulderMode;

		// Counted down with the same delta as the rest of this step.
		autoRotateDisableTimeLeft = Mathf.Max( autoRotateDisableTimeLeft - dt, 0 );
	}
	
	// SETTINGS
	
	private void ViewportLerp(Rect target, float dt, float viewportSpeed){
		// Clamped afterwards so the normalized rect stays within 0..1.
		GetComponent<Camera>().rect = MathfEx.Lerp( GetComponent<Camera>().rect, target, dt * viewportSpeed );
		GetComponent<Camera>().rect = MathfEx.Clamp01( GetComponent<Camera>().rect );
	}
	
	public void ViewportRequestLerpNormalized(Rect target){
		viewportInstantSet = false;
		normalizedViewportRect = target;
	}

	public void ViewportRequestSetNormalized(Rect target){
		viewportInstantSet = true;
		normalizedViewportRect = target;
	}

    /// <summary>
    /// Rewritten by Update according to whether there is a target. All start true, so the first
    /// frame runs through every path.
    /// </summary>
    public bool UPDATE_ON_PRE_RENDER = true;
    public bool UPDATE_ON_FIXED_UPDATE = true;
    public bool UPDATE_ON_UPDATE = true;
    public bool UPDATE_ON_LATE_UPDATE = true;

    /// <summary>
    /// Unity calls this on the camera just before it renders, giving one last real-time update.
    /// </summary>
    public void OnPreRender() {
        if (enabled && UPDATE_ON_PRE_RENDER) {
            UpdateTransform();
        }
    }

    public float ingameZoomK = 0.5f;
    
    /// <summary>
    /// One-shot captures after rendering. Each resizes the picture, releases the full-size texture
    /// and clears its request flag.
    /// </summary>
    public void OnPostRender() {
        if (Customization.CapturingPicture) {
            Texture2D screen = Texture2DEx.TakePicture(Customization.captureRect);
            Customization.avatarScreenshot = Texture2DEx.Resize(screen, 200, 200);
            Texture2DEx.DestroySafely(screen);
            screen = null;
            Customization.CapturingPicture = false;
        }

        if (Design.CapturingPicture) {
            Texture2D screen = Texture2DEx.TakePicture(Design.captureRectLocal);
            Design.mapScreenshot = Texture2DEx.Resize(screen, 400, 280);
            Texture2DEx.DestroySafely(screen);
            screen = null;
            Design.CapturingPicture = false;
        }
    }

    /// <summary>
    /// Seconds of forced first person left, set by the visibility check.
    /// </summary>
    private float forceFirstPersonTimeLeft = 0;

	private float forceFirstPersonK = 0; // 0 - not first person; 1 - first person

    /// <summary>
    /// Plain first person as decided in the last UpdateTransform.
    /// </summary>
    private bool wasFirstPersonUsed = false;

    public bool UsingForcedFirstPerson {
        get {
            return forceFirstPersonK > 0;
        }
    }

    public bool UsingFirstPerson {
        get {
            return UsingForcedFirstPerson || wasFirstPersonUsed;
        }
    }

    public static bool UsingFirstPersonOn(Transform who) {
        return Instance && Instance.UsingFirstPerson && Instance.target == who;
    }

	/// <summary>
	/// Never shortens a running shake. With the defaults, value 25 gives 0.5 × 0.3 = 0.15 seconds.
	/// </summary>
	public void Shake( float value ){
		shakeTimeLeft = Mathf.Max( Mathf.Clamp01( value / shakeValueMax ) * shakeTimeMax, shakeTimeLeft );
	}
	
	/// <summary>
	/// With the defaults this lasts 1 / 50 × 0.3 = 0.006 seconds.
	/// </summary>
	public void Shake(){
		Shake( 1f );
	}

	/// <summary>
	/// Advances only while idle orbiting runs, scaled by intensity.
	/// </summary>
	private float autoRotationTime = 0;

	/// <summary>
	/// Idle showcase orbit that eases yaw, pitch and distance toward slowly drifting values.
	/// Non-positive intensity leaves everything unchanged.
	/// </summary>
	private void UpdateAutoRotation(float intensity){

		if (intensity <= 0)
			return;

		bool holdingFlag = false;
		if (target != null)
			if (target.GetComponentInChildren<Flag> () != null)
				holdingFlag = true;

		
		intensity = Mathf.Clamp01(intensity);

		float dt = TimeEx.UpdateDeltaTimeSmooth;
		autoRotationTime += dt * intensity;

		float ax = Mathf.Repeat( autoRotationTime * 3, 360f );
		float ay = Mathf.Sin( autoRotationTime * 0.04f ) * 10 - 5; // swing between -15 and 5.
		// Distance swings around 4, or around 8 while the target holds a flag, by ±3.
		float ad = (holdingFlag ? 8 : 4) + Mathf.Cos( autoRotationTime * 0.1f ) * 3;

		float aas = 1;

		// Shortest signed yaw difference. For example, ax 10 and currentX 350 give -340, which
		// wraps to 20.
		float diffAX = ax - currentX;
		diffAX = Mathf.Repeat (diffAX, 360f);
		if (diffAX > 180)
			diffAX -= 360f;
		if (diffAX < -180)
			diffAX += 360f;

		// A fraction of the gap is closed each call, proportional to intensity and dt.
		currentX += diffAX * intensity * dt * aas;
		currentY += (ay - currentY) * intensity * dt * aas;
		distance += (ad - distance) * intensity * dt * aas;
	}
	
	private static float nextFindTargetTime;

	/// <summary>
	/// Skipped during requested auto-rotation, in dev mode without permission, and in first person.
	/// The target is searched for every 0.5 seconds while none exists, otherwise every 10 seconds.
	/// </summary>
	public void UpdateAuto(){
        if (autoRotateRequested || (!DebugEx.Instance.debugAllowAutoCamera && Game.DevMode) || (Instance && Instance.UsingFirstPerson))
            return;
		
		if ( Time.realtimeSinceStartup > nextFindTargetTime && Map.IsReady ){
			FindInterestingTarget();
			nextFindTargetTime = Time.realtimeSinceStartup + ( target == null ? 0.5f : 10f );
		}

        float timeIntensityPreDelay = 10;
        float timeIntensityPreScale = Time.realtimeSinceStartup - lastUpdateInputTime - timeIntensityPreDelay;
        float timeIntensityScale = 20f;

        // Intensity is (idle - 10) / 20. Idle 20 seconds gives 0.5, up to 10 seconds gives
        // nothing, and 30 seconds or more reaches the full value of 1.
        UpdateAutoRotation(timeIntensityPreScale / timeIntensityScale);
	}
	
	/// <summary>
	/// Makes the next UpdateAuto search at once, once the map is ready.
	/// </summary>
	public static void ForceFindInterestingTargetOnNextUpdate(){
		nextFindTargetTime = 0;
	}

	/// <summary>
	/// Views the character from the front, opposite its forward, at distance 2.
	/// </summary>
	public static void LookAtCharacter ( GameObject go ){
		if ( go != null && instance ){
			instance.Forward = -go.transform.forward;
			instance.distance = 2;
		}
	}

	/// <summary>
	/// Prefers the local player's last spawn. Otherwise, if there is no character target, it picks
	/// a random spawn position, or in design a FlagStart item and then a Flag item. An empty list
	/// keeps the current target.
	/// </summary>
	private void FindInterestingTarget(){
		GameObject spawn = NetPlayer.MyLastSpawn;
		if ( spawn ){
			target = spawn.transform;
		}else if ( target == null || target.GetComponent<CharacterBehaviour>() == null ){
			List<Transform> transforms = new List<Transform>();
			NetPlayer me = NetPlayer.Me;
			if ( me ){
				if (!me.HasLostAllLives || !Ingame.IsActive)
					transforms.AddRange( me.GetSpawnPositions() );
			}else{
				// we are in design

				foreach ( FlagStart flagStart in Map.GetComponentsInItems(  typeof ( FlagStart ) ) ){
					transforms.Add( MapItem.FindInParents( flagStart.gameObject ).transform );
				}
				if ( transforms.Count == 0 ){
					foreach ( Flag flag in Map.GetComponentsInItems( typeof ( Flag ) ) ){
						transforms.Add( MapItem.FindInParents( flag.gameObject ).transform );
					}
				}
			}
			if ( transforms.Count > 0 ){
				target = transforms[ UnityEngine.Random.Range( 0, transforms.Count ) ];
			}
		}
	}

	/// <summary>
	/// Filled with the first Skybox under the camera, including inactive ones. A destroyed
	/// component compares equal to null, so it is searched for again.
	/// </summary>
	private static Skybox skyBoxCache;

	public static Skybox Skybox{
		get{
			if ( skyBoxCache == null ){
				FollowCamera camera = FollowCamera.Instance;
				if ( camera != null ){
					foreach ( Skybox skybox in camera.GetComponentsInChildren<Skybox>( true ) ){
						skyBoxCache = skybox;
						break;
					}
				}
			}
			return skyBoxCache;
		}
	}

	private List<CameraEffectItem> effectList = new List<CameraEffectItem>();
	
	private List<CameraItem> cameraItemsList = new List<CameraItem>();
	
	/// <summary>
	/// Adding an item already present, or removing one that is absent, changes nothing.
	/// </summary>
	public static void RegisterEffect(CameraEffectItem item, bool value) {
		if (instance == null) {
			DebugEx.LogError("Cannot register the effect: "+item.name+" The Camera was not Awakened yet");
			return;
		}	

		if (value) {
			if (!instance.effectList.Contains(item))
				instance.effectList.Add(item);
		}
		else
		if (instance.effectList.Contains(item))
			instance.effectList.Remove(item);
	}	
	
	/// <summary>
	/// Same add or remove rule as effects. CurrentCameraItem chooses among these items.
	/// </summary>
	public static void RegisterCameraItem(CameraItem item, bool value) {
		if (instance == null) {
			DebugEx.LogError("Cannot register the CameraItem: "+item.name+" The Camera was not Awakened yet");
			return;
		}	
		
		bool hasCameraItem = instance.cameraItemsList.Contains(item);
		
		if (value) {
			if (!hasCameraItem)
				instance.cameraItemsList.Add(item);
		}
		else
		if (hasCameraItem)
			instance.cameraItemsList.Remove(item);
	}		

	/// <summary>
	/// Destroyed items compare equal to null in Unity and are dropped here.
	/// </summary>
	private void UpdateCameraItems(){
		List<CameraItem> removeList = new List<CameraItem>();
		foreach ( CameraItem item in cameraItemsList ){
			if ( item == null ){
				removeList.Add( item );
			}
		}
		foreach ( CameraItem remove in removeList ){
			cameraItemsList.Remove( remove );
			DebugEx.LogError( "Removing CameraItem: " + remove.name );
		}
	}
	
	/// <summary>
	/// Highest priority wins. Because of &gt;=, ties go to the later entry, so priorities [1, 3, 3]
	/// select the third.
	/// </summary>
	public CameraItem CurrentCameraItem
	{
	    get
	    {
	        if (cameraItemsList.Count == 0)
	            return null;
			
	        CameraItem returnItem = null;
	        foreach (CameraItem currentItem in cameraItemsList)
	            if (returnItem == null || currentItem.priority >= returnItem.priority)
	                returnItem = currentItem;
			
	        return returnItem;
	    }
	}
	
	/// <summary>
	/// Set in every UpdateTransform. It is true only while a camera item supplies a target.
	/// </summary>
	private static bool usingCameraItem;
	public static bool UsingCameraItem{
		get{
			return usingCameraItem;
		}
	}
	
	/// <summary>
	/// Gate for forced first person. While it is false, the collision fallback to first person
	/// stays disabled.
	/// </summary>
	private static bool ALLOW_FORCE_FIRST_PERSON = false;
}
