using UnityEngine;

/// <summary>
/// Puts a wheel model where the wheel of its WheelCollider is: on the ground under the suspension,
/// or hanging at full suspension length in the air, turned by the steering angle and spun by the
/// wheel's rpm. wheelHit is the wheel's contact of the last frame (zero in the air); a wheel that
/// slides sideways leaves SlipPrefab (skid particles) at its contact point.
/// </summary>
public class WheelAlignment : MonoBehaviour
{
	/// <summary>
	/// Sideways slip above which the wheel counts as sliding.
	/// </summary>
	private const float SLIP_LIMIT = 2f;

	public WheelCollider CorrespondingCollider;
	public GameObject SlipPrefab;
	public WheelHit wheelHit;

	private float rotationValue = 0f;

	void Update()
	{
		if (!CorrespondingCollider)
		{
			return;
		}
		Transform colliderTransform = CorrespondingCollider.transform;
		Vector3 center = colliderTransform.TransformPoint(CorrespondingCollider.center);
		RaycastHit hit;
		if (Physics.Raycast(center, -colliderTransform.up, out hit, CorrespondingCollider.suspensionDistance + CorrespondingCollider.radius))
		{
			transform.position = hit.point + colliderTransform.up * CorrespondingCollider.radius;
		}
		else
		{
			transform.position = center - colliderTransform.up * CorrespondingCollider.suspensionDistance;
		}
		transform.rotation = colliderTransform.rotation * Quaternion.Euler(rotationValue, CorrespondingCollider.steerAngle, 0f);
		// rpm is turns per minute, so each one is 360/60 degrees per second.
		rotationValue = Mathf.Repeat(rotationValue + CorrespondingCollider.rpm * (360f / 60f) * Time.deltaTime, 360f);

		if (!CorrespondingCollider.GetGroundHit(out wheelHit))
		{
			wheelHit = new WheelHit();
			return;
		}
		if (SlipPrefab && Mathf.Abs(wheelHit.sidewaysSlip) > SLIP_LIMIT)
		{
			Instantiate(SlipPrefab, wheelHit.point, Quaternion.identity);
		}
	}
}
