/*
 * Moves one rigidbody piece of a door each physics step between its closed and opened poses,
 * following the owning Door's state and progress fraction, and forwards its collisions to that
 * Door. Opening interpolates from closed to opened by OpeningPosition01, Closing from opened to
 * closed by ClosingPosition01, and the two rest states snap to their pose.
 */
using UnityEngine;

public class DoorPart : MonoBehaviour {
	
	public Door door;
	public Transform closed;
	public Transform opened;
	
	Rigidbody rb;
	void Awake()
	{
		if(door == null)
		{
			DebugEx.LogError("Door not found on: " + name);
		}
		rb = rigidbody;
	}
	 
	public void MoveToClosedPosition()
	{
		transform.position = closed.position;
		transform.rotation = closed.rotation;
	}
	
	void FixedUpdate() 
	{
		Vector3 position = closed.position;
		Quaternion rotation = closed.rotation;
		if(door.State == DoorState.Opening)
		{
			position = Vector3.Lerp(closed.position, opened.position, door.OpeningPosition01);
			rotation = Quaternion.Slerp(closed.rotation, opened.rotation, door.OpeningPosition01);
		}
		else if(door.State == DoorState.Closing)
		{
			position = Vector3.Lerp(opened.position, closed.position, door.ClosingPosition01);
			rotation = Quaternion.Slerp(opened.rotation, closed.rotation, door.ClosingPosition01);
		}
		else if(door.State == DoorState.Opened)
		{
			position = opened.position;
			rotation = opened.rotation;
		}
		else if(door.State == DoorState.Closed)
		{
			position = closed.position;
			rotation = closed.rotation;
		}
		
		rb.MovePosition(position);
		rb.MoveRotation(rotation);
	}
	
	void OnCollisionStay(Collision collision)
	{
		door.OnCollisionStay(collision);
	}
}
