/*
 * Spins the object about its local rotateAxis by rotateVelocity per second of frame time; a zero
 * velocity skips the call.
 */
using UnityEngine;

[AddComponentMenu("Effects/Rotate Effect")]
public class RotateEffect : MonoBehaviour
{
	public float rotateVelocity;
	public Vector3 rotateAxis = Vector3.forward;
	void Update ()
	{
		if (rotateVelocity != 0)
			transform.RotateAroundLocal (rotateAxis, rotateVelocity * Time.deltaTime);
	}
}
