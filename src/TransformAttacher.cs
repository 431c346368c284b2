/*
 * Copies the target's position and rotation onto this object every frame. It goes through the
 * rigidbody when there is one, using MovePosition for kinematic bodies and direct assignment
 * otherwise.
 */
using UnityEngine;

[AddComponentMenu("Atmo/Transform Attacher")]
public class TransformAttacher : MonoBehaviour
{
	public Transform target = null;

	private Transform t = null;
	private Rigidbody rb = null;

	private void Awake()
	{
		t = this.transform;
		rb = this.rigidbody;
	}

	private void Update()
	{
		if(target)
		{
			if(rb)
			{
				if(rb.isKinematic)
				{
					rb.MovePosition(target.position);
					rb.MoveRotation(target.rotation);
				}
				else
				{
					rb.position = target.position;
					rb.rotation = target.rotation;
				}
			}
			else
			{
				t.position = target.position;
				t.rotation = target.rotation;
			}
		}
	}
}
