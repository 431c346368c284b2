/*
 * Spins props in step around their local Z axis. StaticUpdate builds one shared rotation from
 * world time. Each enabled instance applies that rotation on top of the local rotation it recorded
 * in OnInstantiate.
 */
using UnityEngine;

public class PropRotate : MonoBehaviour
{
	private Quaternion originalRotation;

	private bool rotateEnabled;

	private static float rotationSpeed = 100f;

	private static Quaternion commonRotation;

	private void OnInstantiate(bool mine)
	{
		rotateEnabled = true;
		originalRotation = base.transform.localRotation;
	}

	private void Update()
	{
		if (rotateEnabled)
		{
			base.transform.localRotation = originalRotation * commonRotation;
		}
	}

	public static void StaticUpdate()
	{
		// At a speed of 100, the angle grows by 100 degrees for each unit of world time.
		commonRotation = Quaternion.AngleAxis(Map.WorldTime * rotationSpeed, new Vector3(0f, 0f, 1f));
	}
}
