/*
 * Writes local keyboard and mouse input into the sibling VehicleBehaviour. This happens only on
 * the owning instance with handleInput set, while the cursor is locked and chat is not being
 * typed. Holding the right mouse button turns mouse motion into body torque input and stops the
 * follow camera from using that frame's input.
 */
using UnityEngine;

public class VehicleUserInput : MonoBehaviour {
	[HideInInspector]
	public bool handleInput;
	private bool isMine;
	private VehicleBehaviour vb;

	void Awake(){
		vb = GetComponent<VehicleBehaviour>();
	}

	void OnInstantiate(bool mine){
		isMine = mine;
	}

	void Update(){
		if(!isMine || !handleInput)
			return;


		if(Cursor.Lock && !Chat.IsWritting){
			float inputThrottle = InputEx.GetAxis("Vertical");
			float inputSteer = InputEx.GetAxis("Horizontal");
			vb.inputThrottle = inputThrottle;
			vb.inputSteer = inputSteer;
			vb.inputJump = InputEx.Jump;

			Vector2 inputBody = Vector2.zero;
			if(Input.GetMouseButton(1)){
				inputBody.x = InputEx.GetAxis("Mouse X");
				inputBody.y = InputEx.GetAxis("Mouse Y");
				FollowCamera.Instance.IgnoreInputOnThisFrame();
			}
			vb.inputBody = inputBody;
		}
	}
}
