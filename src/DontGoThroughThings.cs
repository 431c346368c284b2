/*
 * Stops moving objects from tunnelling through colliders by raycasting along each physics step's
 * motion. Awake derives sizes from the collider bounds. FixedUpdate casts from the previous
 * position towards the predicted one; on the first solid hit it moves the object back to just
 * before the hit, caps rigidbody speed and raises Collided. IgnoreFrame and Restore set a flag
 * that Update turns into a skipped stretch of steps.
 */
using UnityEngine;

[AddComponentMenu("TaldevioGameplay/DontGoThroughThings")]
public class DontGoThroughThings : MonoBehaviour {

	public float skinWidth = 0.1f;
	public bool alwaysTest = false;
	
	const bool reducePenetratingVelocity = true;

	bool ignoreFrame = false;
	float minimumExtent;
	float partialExtent;
	float sqrMinimumExtent;
	Vector3 previousPosition;
	bool ignoringFrame=false;
	bool ignoringFrameCheck=false;

	public event DGTTHandler Collided;

	void Awake(){
		// Without a collider the extents stay 0, so any movement above zero is cast.
		if (!collider){
			DebugEx.LogError("DontGoThroughThings needs a collider");
			return;
		}

		//cache the collider bounds extents and calculate the square of the minimum of them
		minimumExtent = Mathf.Min(Mathf.Min(collider.bounds.extents.x, collider.bounds.extents.y), collider.bounds.extents.z);
		// For example, extents (0.5, 0.2, 0.3) give minimum 0.2, partial 0.18 with skinWidth 0.1,
		// and a squared threshold of 0.04.
		partialExtent = Mathf.Max(minimumExtent*(1.0f-skinWidth),0);
		sqrMinimumExtent = minimumExtent * minimumExtent;

		ignoringFrame = false;
	}

	void Start(){
		
		//get the current position
		previousPosition = rigidbody ? rigidbody.position : transform.position;
	}

	void Update(){
		// The skip ends at the first Update after at least one FixedUpdate has run with
		// ignoringFrame set.
		if (ignoringFrameCheck){
			ignoringFrame = false;
		}
		
		if (ignoreFrame){
			ignoringFrame = true;
			ignoringFrameCheck = false;
			ignoreFrame = false;
		}
	}

	void FixedUpdate () {

		ignoringFrameCheck = true;

		//have we moved more than our minimum extent?
		Vector3 movementThisStep = (rigidbody ? rigidbody.position+rigidbody.velocity * Time.deltaTime : transform.position) - previousPosition;

		float mySqrMag = movementThisStep.sqrMagnitude;
		
		if (!ignoringFrame && !ignoreFrame){
			// Casts once the motion reaches the smallest half-extent, or, with alwaysTest,
			// anything above 0.01 units.
			if (mySqrMag > sqrMinimumExtent || (alwaysTest && mySqrMag>0.0001f)) {
				// In dev mode, holding Period on an object whose name contains "rope" draws the
				// cast points and pauses the editor.
				bool dgttDebug = Game.DevMode && Input.GetKey(KeyCode.Period) && name.Contains("rope");
				if (dgttDebug){
					DebugEx.DrawPoint(previousPosition,0.08f,Color.blue);
					DebugEx.DrawPoint(previousPosition+movementThisStep,0.08f,Color.magenta);
					DebugEx.DrawPoint(transform.position,0.04f,Color.white);
				}
				float castDistance = movementThisStep.magnitude;
				Vector3 direction = movementThisStep.normalized;

				float epsilonBack = 0.1f;

				// Starts 0.1 back to catch surfaces at the start point; mask -5 clears only bit 2,
				// so layer 2 is never hit.
				RaycastHit[] hits = RaycastHitEx.RaycastAllSorted(previousPosition-direction*epsilonBack,direction,castDistance+epsilonBack,-5);
				foreach(RaycastHit hitInfo in hits){

					if (hitInfo.collider != collider && !hitInfo.collider.isTrigger){
						Vector3 nposition = hitInfo.point - direction*partialExtent;
						// Objects without a rigidbody report zero velocity to Collided.
						Vector3 velocityReference = Vector3.zero;
						if (rigidbody){
							velocityReference=rigidbody.velocity;
							rigidbody.position = nposition;
							if (reducePenetratingVelocity){
								float maxVelocity = minimumExtent*0.7f;
								float velocityMagnitude = rigidbody.velocity.magnitude;
								// Speed above minimumExtent is scaled to 0.7 of it, e.g. 5 becomes
								// 0.14 when minimumExtent is 0.2.
								if (velocityMagnitude>minimumExtent){
									rigidbody.velocity = rigidbody.velocity*(maxVelocity/velocityMagnitude);
								}
							}
						} else {
							transform.position = nposition;
						}

						if (Collided!=null){
							Collided(hitInfo,velocityReference);
						}
						// Only the first qualifying hit, in the returned order, is handled.
						break;
					}
				}

				if (dgttDebug){
					Debug.Break();
				}
			}
		}
		

		//assign the positions for the next frame
		previousPosition = rigidbody ? rigidbody.position : transform.position;

	}

	public static void IgnoreFrame(GameObject go){
		foreach(DontGoThroughThings dgtt in go.GetComponentsInChildren<DontGoThroughThings>(true)){
			dgtt.ignoreFrame = true;
		}
	}

	public void Restore(){
		ignoreFrame = true;
	}
}
