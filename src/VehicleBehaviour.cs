/*
 * ModelLocation spawns a model prefab under an anchor transform and can wipe that anchor's
 * children. VehicleBehaviour's Start calls Refresh, which builds one WheelCollider per wheel and
 * sorts it into front, back and traction lists by which side of the vehicle it sits on. Update
 * handles the jump, derives engine RPM from the front wheels and shifts gears. FixedUpdate applies
 * drag, engine pitch and steering on every instance, and throttle, braking, body torque and up to
 * three roll stabilisers only on the owner. Inputs are set from outside and synced through
 * OnDataSync together with EngineRPM and CurrentGear.
 */
using UnityEngine;
using System.Collections.Generic;

[System.Serializable]
public class ModelLocation
{
    public Transform location;
    public GameObject model;
    public float angleZ;

    [HideInInspector]
    private GameObject _instantiatedModel;
    public GameObject instantiatedModel { get { return _instantiatedModel; } }

    /// <summary>
    /// Destroys every child of location, not just the model spawned earlier, so wheel colliders
    /// that Refresh added there go too. The children are copied to a list first so that the loop
    /// does not iterate a hierarchy it is changing. DestroyImmediate also works from the edit-mode
    /// context menu.
    /// </summary>
    public void Clear(){
        if(location != null && model != null){
            List<GameObject> children = new List<GameObject>();
            foreach(Transform child in location){
                children.Add(child.gameObject);
            }
            foreach(GameObject child in children){
                Object.DestroyImmediate(child);
            }
        }
        _instantiatedModel = null;
    }
    public void Instantiate(){
        if(location != null && model != null){
            // The prefab root's own local offset and rotation are reapplied after parenting, so
            // they act relative to the anchor.
            _instantiatedModel = (GameObject) Object.Instantiate(model, location.position, location.rotation);
            _instantiatedModel.transform.parent = location;
            _instantiatedModel.transform.localPosition = model.transform.localPosition;
            _instantiatedModel.transform.localRotation = model.transform.localRotation;
        }
    }
}

public class VehicleBehaviour : MonoBehaviour
{
	public float inputSteer;
	private float currentSteer;
	public float steerCatchSpeed = 10f;
	public float inputThrottle;
	private float currentThrottle;
	public float throttleCatchSpeed = 10f;
	public float speedToBreak = 0.5f;
	public bool inputJump;
	public Vector2 inputBody;

	public GameObject slideParticles;
	public Transform centerOfMass;

	public float bodyForce = 1f;
	public ModelLocation body = new ModelLocation();

	public ModelLocation steering = new ModelLocation();

	/// <summary>
	/// Filled by Refresh. One collider can be in frontWheels or backWheels, in allWheels, and in
	/// tractionWheels at the same time.
	/// </summary>
	private List<WheelCollider> frontWheels = new List<WheelCollider>();
	private List<WheelCollider> backWheels = new List<WheelCollider>();
	private List<WheelCollider> allWheels = new List<WheelCollider>();
	private List<WheelCollider> tractionWheels = new List<WheelCollider>();
	public List<ModelLocation> wheels = new List<ModelLocation>();
	public bool frontTraction = true;
	public bool backTraction;
	public WheelCollider wheelColliderReference;

	public int CurrentGear;
	private float EngineRPM;
	/// <summary>
	/// CurrentGear indexes this array and has to stay inside its bounds. Lower indices hold larger
	/// ratios.
	/// </summary>
	public float[] GearRatio = new float[]
	{ 4.31f, 2.71f, 1.88f, 1.41f, 1.13f, 0.93f };
	public float EngineTorque = 400.0f;
	public float MaxEngineRPM = 3000.0f;
	public float MinEngineRPM = 1000.0f;
	public float BrakeTorque = 100f;
	public float maxSpeedDrag = 250f;
	public float maxSteerAngle = 10f;
	public float fullPitch = 1f;
	public float maxPitch = 2f;

	public AnimationCurve accelCurveForward;
	public AnimationCurve accelCurveBackward;
	public float jumpSpeed = 5f;

	public float antiFlip;

	public float keepHeadUpMaxForce = Mathf.Infinity;
	public float keepHeadUpSpring;
	public float keepHeadUpDamping;
	public float keepHeadUpSteerAngle;
	public bool keepHeadUpOnGroundOnly = true;
	public float keepHeadUpSteerVelocity;
	public float keepHeadUpMaxSpeed = Mathf.Infinity;

	private Rigidbody rb;
	private AudioSource source;
	private bool isMine;
	private bool mustReleaseJump;
	private float rpm;

	public float keepHeadUpTime;
	public float keepHeadUpVel;

	public float keepHeadUpAcel;

	/// <summary>
	/// Requires a DataSync component on the same object. The handler registered here carries the
	/// inputs, RPM and gear over the network.
	/// </summary>
	void Awake(){
		var di = GetComponent<DataSync>();
		di.customDataHandler = OnDataSync;
		this.EnsureObserverdByReliable();

		rb = rigidbody;
	}

	/// <summary>
	/// isMine decides whether FixedUpdate applies torque and stabilisers; other instances only
	/// steer from the synced inputs.
	/// </summary>
	void OnInstantiate(bool mine){
		isMine = mine;
	}

	public bool applyWheelDataOnEveryFrame;

	[ContextMenu("Clear")]
	void Clear(){
		body.Clear();
		steering.Clear();
		foreach(var wheel in wheels){
			wheel.Clear();
		}
	}

	[ContextMenu("Refresh")]
	void Refresh(){
		Clear();
		allWheels.Clear();
		frontWheels.Clear();
		backWheels.Clear();
		tractionWheels.Clear();

		body.Instantiate();
		steering.Instantiate();

		foreach(var wheel in wheels){
			var location = wheel.location;
			wheel.Instantiate();

			var obj = new GameObject("wheel collider");

			obj.transform.parent = wheel.location;
			obj.transform.position = wheel.location.position;
			obj.transform.rotation = wheel.location.rotation;
			// The collider is rolled about its local z by angleZ, converted to radians for
			// RotateAroundLocal.
			obj.transform.RotateAroundLocal(Vector3.forward, wheel.angleZ * Mathf.Deg2Rad);
			var col = obj.AddComponent<WheelCollider>();

			// A wheel ahead of the vehicle origin along forward counts as a front wheel; a wheel
			// exactly level with the origin counts as a back wheel.
			if(Vector3.Dot(transform.forward, location.position - transform.position) > 0){
				frontWheels.Add(col);
				if(frontTraction)
					tractionWheels.Add(col);
			}
			else{
				backWheels.Add(col);
				if(backTraction)
					tractionWheels.Add(col);
			}
			allWheels.Add(col);

			if(wheelColliderReference)
				CopyWheelData(wheelColliderReference, col);

			if(wheel.instantiatedModel){
				var wa = wheel.instantiatedModel.AddComponent<WheelAlignment>();
				wa.CorrespondingCollider = col;
				wa.SlipPrefab = slideParticles;
			}
		}
	}

	void UpdateCenterOfMass(){
		if(centerOfMass){
			// The rigidbody expects a centre of mass in its local space, so the marker's world
			// position is converted first.
			rb.centerOfMass = rigidbody.transform.InverseTransformPoint(centerOfMass.position);
		}
	}

	void Start(){
		UpdateCenterOfMass();

		source = audio;

		Refresh();
	}

	void Update(){
		// Jump fires on the edge of the press: one upward velocity change, and no more until
		// inputJump goes false again.
		if(inputJump){
			if(!mustReleaseJump){
				mustReleaseJump = true;
				rb.AddForce(transform.up * jumpSpeed, ForceMode.VelocityChange);
			}
		}
		else{
			mustReleaseJump = false;
		}

		// Averages the front wheels only and stays zero when there are none. Front wheels at 100
		// and 120 rpm give 110, and in gear 0 (ratio 4.31) that makes EngineRPM 474.1.
		rpm = 0;
		if(frontWheels.Count > 0){
			foreach(var wheel in frontWheels){
				rpm += wheel.rpm;
			}
			rpm = rpm / frontWheels.Count;
		}
		EngineRPM = rpm * GearRatio[CurrentGear];

		ShiftGears();

		// Reapplies the reference collider settings and the centre of mass every frame so they can
		// be tuned live.
		if(applyWheelDataOnEveryFrame && wheelColliderReference){
			foreach(var wheel in allWheels){
				CopyWheelData(wheelColliderReference, wheel);
			}
			UpdateCenterOfMass();
		}
	}

	void CopyWheelData(WheelCollider from, WheelCollider to){
		to.radius = from.radius;
		to.suspensionDistance = from.suspensionDistance;
		to.suspensionSpring = from.suspensionSpring;
		to.forwardFriction = from.forwardFriction;
		to.sidewaysFriction = from.sidewaysFriction;
	}

	void FixedUpdate(){
		// Drag grows with speed: at 25 with the default 250, drag is 0.1.
		rb.drag = rb.velocity.magnitude / maxSpeedDrag;

		if(source){
			// At EngineRPM 1500, MaxEngineRPM 3000 and fullPitch 1, pitch is 1.5. It is capped at
			// maxPitch.
			source.pitch = Mathf.Abs(EngineRPM / MaxEngineRPM) * fullPitch + 1;
			if (source.pitch > maxPitch) {
				source.pitch = maxPitch;
			}
		}

		float targetSteerAngle = maxSteerAngle * Mathf.Clamp(inputSteer, -1f, 1f);
		// Moves a fraction steerCatchSpeed*dt of the way to the target. With 10 and dt 0.02 that
		// is 20% per step, and a fraction of 1 or more snaps straight to the target.
		currentSteer = Mathf.Lerp(currentSteer, targetSteerAngle, steerCatchSpeed * Time.deltaTime);

		//Steering
		foreach(var wheel in frontWheels){
			wheel.steerAngle = currentSteer;
		}

		if(isMine){
			float targetThrottle = Mathf.Clamp(inputThrottle, -1f, 1f);
			currentThrottle = Mathf.Lerp(currentThrottle, targetThrottle, throttleCatchSpeed * Time.deltaTime);

			//Traction
			float torque = EngineTorque / GearRatio[CurrentGear] * currentThrottle;
			float torqueBrake = Mathf.Abs(BrakeTorque * currentThrottle);

			// Both torques are zeroed each step so that only the branch chosen below takes effect.
			// Zero throttle leaves every wheel coasting.
			foreach(var wheel in allWheels){
				wheel.brakeTorque = 0;
				wheel.motorTorque = 0;
			}

			// speedToBreak is a dead band. Pressing forward while rolling backward faster than
			// speedToBreak brakes all wheels instead of driving them, and reverse throttle works
			// the same way the other way round.
			float forwardSpeed = Vector3.Dot(rb.velocity, transform.forward);
			
			if(currentThrottle > 0){
				if(forwardSpeed > -speedToBreak){ //try to go in front
					foreach(var wheel in tractionWheels){
						wheel.motorTorque = torque;
					}
				}else{ //break
					foreach(var wheel in allWheels){
						wheel.brakeTorque = torqueBrake;
					}
				}
			}else if(currentThrottle < 0){
				if(forwardSpeed < speedToBreak){ //try to go back
					foreach(var wheel in tractionWheels){
						wheel.motorTorque = torque;
					}
				}else{ //break
					foreach(var wheel in allWheels){
						wheel.brakeTorque = torqueBrake;
					}
				}
			}

			//Manual body control
			Vector3 gravity = Physics.gravity.normalized;
			if(inputBody.sqrMagnitude > 0.001f){
				// Mouse y pitches about -right and mouse x rolls about -forward, with an immediate
				// angular velocity change.
				rb.AddTorque((-transform.right * inputBody.y - transform.forward * inputBody.x) * this.bodyForce, ForceMode.VelocityChange);
			}

			//extra stability
			if(allWheels.Count > 0){
				float wheelsToTheFloor = 0;
				foreach(var wheel in allWheels){
					if(wheel.isGrounded)
						wheelsToTheFloor += 1f;
				}

				// The grounded fraction, from 0 to 1, scales the stabilisers. Two of four wheels
				// down gives 0.5.
				wheelsToTheFloor /= allWheels.Count;

				//anti flip
				if(antiFlip != 0){
					// Opposes the current roll rate about forward, more strongly as more wheels
					// touch the ground.
					float t = -Vector3.Dot(rigidbody.transform.forward, rb.angularVelocity) * wheelsToTheFloor * antiFlip * Time.deltaTime;
					Vector3 tv = transform.forward * t;
					rb.AddTorque(tv, ForceMode.VelocityChange);
					Debug.DrawRay(transform.position, tv * 2, Color.yellow);
				}
				
				//Keep head up
				if(keepHeadUpSpring != 0){
					// localUp is the horizontal axis perpendicular to forward, and localZUp is the
					// upright direction perpendicular to forward. The angle between transform.up
					// and localZUp is the roll, and its sign comes from which side localUp points
					// to.
					Vector3 localUp = Vector3.Cross(transform.forward, -gravity).normalized;
					Vector3 localZUp = Vector3.Cross(localUp, transform.forward).normalized;

					float angle = Vector3.Angle(transform.up, localZUp);
					while(angle > 180) angle -= 360;

					if(Vector3.Dot(transform.up, localUp) < 0){
						angle *= -1;
					}

					Debug.DrawRay(transform.position, localUp, Color.red);
					Debug.DrawRay(transform.position, localZUp, Color.green);

					if(!keepHeadUpOnGroundOnly){
						wheelsToTheFloor = 1;
					}

					Vector3 vel = rb.velocity - Vector3.Project(rb.velocity, gravity);
					Debug.DrawRay(transform.position, vel, Color.blue);
					DebugEx.Log(gameObject, string.Format("Vel: {0:0.00}", vel.magnitude));
					DebugEx.Log(gameObject, "Angle: " + (int)angle);


					// The target lean grows with steering and horizontal speed and is zero when
					// keepHeadUpSteerVelocity is not positive. It is then clamped to
					// ±maxSteerAngle.
					float targetAngle = keepHeadUpSteerVelocity > 0 
						? keepHeadUpSteerAngle * (-currentSteer / maxSteerAngle) * (vel.magnitude / keepHeadUpSteerVelocity)
						: 0;
					targetAngle = Mathf.Clamp(targetAngle, -maxSteerAngle, maxSteerAngle);
					DebugEx.Log(gameObject, "targetAngle: " + (int)targetAngle);

					float speed = Vector3.Dot(rigidbody.transform.forward, rb.angularVelocity);
					float damping = keepHeadUpDamping * speed * Time.deltaTime;
					// Capping damping at the roll rate's magnitude keeps damping alone from
					// reversing the roll.
					if(Mathf.Abs(damping) > Mathf.Abs(speed)){
						damping = speed;
					}

					// A spring torque toward the target lean, scaled by the grounded fraction;
					// after damping it is clamped to ±keepHeadUpMaxForce.
					float force = keepHeadUpSpring * wheelsToTheFloor * (targetAngle - angle) * Time.deltaTime;

					float finalForce = Mathf.Clamp(force - damping, -keepHeadUpMaxForce, keepHeadUpMaxForce);
					DebugEx.Log(gameObject, string.Format("Force: {0:0.00}", finalForce));

					Vector3 fv = transform.forward * finalForce;
					rb.AddTorque(fv, ForceMode.VelocityChange);
					Debug.DrawRay(transform.position, fv * 2, Color.magenta);
				}

				//Keep head up Smooth
				if(keepHeadUpTime != 0){
					Vector3 localUp = Vector3.Cross(transform.forward, -gravity).normalized;
					Vector3 localZUp = Vector3.Cross(localUp, transform.forward).normalized;

					float angle = Vector3.Angle(transform.up, localZUp);
					while(angle > 180) angle -= 360;

					if(Vector3.Dot(transform.up, localUp) < 0){
						angle *= -1;
					}

					Debug.DrawRay(transform.position, localUp, Color.red);
					Debug.DrawRay(transform.position, localZUp, Color.green);

					DebugEx.Log(gameObject, "Angle: " + (int)angle);

					if(!keepHeadUpOnGroundOnly){
						wheelsToTheFloor = 1;
					}

					// keepHeadUpVel is overwritten each step with the measured roll rate.
					// SmoothDamp then updates it, and the difference is applied as the angular
					// velocity change.
					keepHeadUpVel = Vector3.Dot(rigidbody.transform.forward, rb.angularVelocity);
					float lastSpeed = keepHeadUpVel;
					// SmoothDamp works in radians and always eases toward zero roll.
					float newAngle = Mathf.SmoothDamp(angle * Mathf.Deg2Rad, 0, ref keepHeadUpVel, keepHeadUpTime, keepHeadUpMaxSpeed, Time.deltaTime);

					Vector3 force = -transform.forward * (keepHeadUpVel - lastSpeed);

					rb.AddTorque(force, ForceMode.VelocityChange);
					Debug.DrawRay(transform.position, force * 2, Color.magenta);
				}

				//Keep Head up smooth - Apply Acceleration
				if(keepHeadUpAcel != 0){
					Vector3 localUp = Vector3.Cross(transform.forward, -gravity).normalized;
					Vector3 localZUp = Vector3.Cross(localUp, transform.forward).normalized;

					float angle = Vector3.Angle(transform.up, localZUp);
					while(angle > 180) angle -= 360;

					if(Vector3.Dot(transform.up, localUp) < 0){
						angle *= -1;
					}

					Debug.DrawRay(transform.position, localUp, Color.red);
					Debug.DrawRay(transform.position, localZUp, Color.green);

					DebugEx.Log(gameObject, "Angle: " + (int)angle);

					if(!keepHeadUpOnGroundOnly){
						wheelsToTheFloor = 1;
					}

					float targetSpeed = 0;
					float targetAngle = 0;

					float currentAngle = angle * Mathf.Deg2Rad;
					float distance = targetAngle - currentAngle;

					if(Mathf.Abs(distance) > 0.01f && wheelsToTheFloor > 0){
						// The acceleration points toward zero roll and is scaled by the grounded
						// fraction. Nothing is applied when no wheel is grounded or the roll is
						// within 0.01 rad.
						float acel = distance > 0 ? keepHeadUpAcel : -keepHeadUpAcel;
						acel *= wheelsToTheFloor;

						float currentSpeed = Vector3.Dot(rigidbody.transform.forward, rb.angularVelocity);
						float t1;
						float t2;
						// When MathfEx.Cuadratic returns true for the coefficients (-acel/2,
						// currentSpeed, distance) and either root is positive, the acceleration is
						// reversed. The roots are logged either way.
						if(MathfEx.Cuadratic(-acel * 0.5f, currentSpeed, distance, out t1, out t2)){
							if (t1 > 0 || t2 > 0){ //get out of the way
								acel = -acel;
							}
						}
						DebugEx.Log(gameObject, string.Format("distance: {0:0.00}", distance));
						DebugEx.Log(gameObject, string.Format("currentSpeed: {0:0.00}", currentSpeed));
						DebugEx.Log(gameObject, string.Format("t1: {0:0.00}", t1));
						DebugEx.Log(gameObject, string.Format("t2: {0:0.00}", t2));
						DebugEx.Log(gameObject, string.Format("Acel: {0:0.00}", acel));

						Vector3 force = transform.forward * (acel * Time.deltaTime);
						
						rb.AddTorque(force, ForceMode.VelocityChange);
						Debug.DrawRay(transform.position, force * 2, Color.magenta);
					}
				}

			}//extra stability
		}//is mine
	}

	/// <summary>
	/// Runs only in Game.DevMode. For each WheelAlignment it draws forward slip (cyan), sideways
	/// slip (red) and the contact normal (green) at the contact point.
	/// </summary>
	void OnDrawGizmos(){
		if(!Game.DevMode)
			return;

		if(rb){
			DebugEx.DrawPoint(rb.worldCenterOfMass, 0.2f, Color.white);
		}

		var wheels = GetComponentsInChildren<WheelAlignment>(false);
		foreach(var wheel in wheels){
			Gizmos.color = Color.cyan;
			Gizmos.DrawRay(wheel.wheelHit.point, wheel.wheelHit.forwardSlip * wheel.wheelHit.forwardDir);
			Gizmos.color = Color.red;
			Gizmos.DrawRay(wheel.wheelHit.point, wheel.wheelHit.sidewaysSlip * wheel.wheelHit.sidewaysDir);
			Gizmos.color = Color.green;
			Gizmos.DrawRay(wheel.wheelHit.point, wheel.wheelHit.normal * 0.2f);
		}
	}

	/// <summary>
	/// Above MaxEngineRPM, picks the lowest gear index whose rpm*ratio drops below the maximum. For
	/// example, at rpm 800 in gear 0 (3448), index 1 gives 2168 and is chosen. At or below
	/// MinEngineRPM, it picks the highest index still above the minimum. If no gear fits, the
	/// current gear is kept. Negative EngineRPM forces gear 0.
	/// </summary>
	void ShiftGears()
	{ 
		if(EngineRPM >= MaxEngineRPM){
			int gear = CurrentGear;
			for (int i = 0; i < GearRatio.Length; i++) {
				if (rpm * GearRatio[i] < MaxEngineRPM) {
					gear = i;
					break;
				}
			}
			CurrentGear = gear;
		}

		if(EngineRPM <= MinEngineRPM){
			int gear = CurrentGear;
			for (int i = GearRatio.Length-1; i >= 0; i--) {
				if (rpm * GearRatio[i] > MinEngineRPM) {
					gear = i;
					break;
				}
			}
			CurrentGear = gear;
		}
		
		if(EngineRPM < 0){
			CurrentGear = 0;
		}
	}

	/// <summary>
	/// The same method reads or writes through ref, so this field order is the wire format. Steer
	/// and throttle are packed as chars over the range -1..1.
	/// </summary>
	void OnDataSync(BitStreamEx stream, NetworkMessageInfoEx info){
		stream.SerializeAsChar(ref inputSteer, -1,1);
		stream.SerializeAsChar(ref inputThrottle, -1,1);

		stream.Serialize(ref EngineRPM);
		stream.Serialize(ref CurrentGear);
	}
}
