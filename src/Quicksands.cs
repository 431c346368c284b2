/*
 * Pulls every non-kinematic, non-trigger rigidbody inside the trigger toward the MapItem's origin.
 * It combines a pulsing pull, a swirl around transform.up and an upward lift, each applied as a
 * velocity change scaled by the frame time.
 */
using UnityEngine;

public class Quicksands : Hazard
{
	private MapItem mi;
	private static float pullForce = 35f;

	protected override void Awake()
	{
		base.Awake();
		mi = MapItem.FindInParents(gameObject);
	}

	private void OnTriggerStay(Collider otherCollider)
	{
		DoForce(otherCollider);
	}

	private void DoForce(Collider otherCollider)
	{
		Rigidbody rigidbody = otherCollider.attachedRigidbody;
		if (rigidbody == null || rigidbody.isKinematic || otherCollider.isTrigger)
		{
			return;
		}

		Vector3 quicksandsToObjectOffset = rigidbody.position - mi.transform.position;

		float dotProduct = Vector3.Dot(quicksandsToObjectOffset, transform.up);
		if (dotProduct < -0.5f) // Let objects escape the quicksands if they are at the edge
		{
			return;
		}

		float distance = quicksandsToObjectOffset.magnitude;

		SphereCollider bottomSphereCollider = collider as SphereCollider;

		float force = pullForce;
		if (bottomSphereCollider)
		{
			float dropOff = 0.8f;
			// With a bottom sphere the force fades with distance. Up to 0.8 of the radius it is
			// the full 35, at 0.9 it is (1-0.9)*35/0.2 = 17.5, and at the radius or beyond it is
			// 0.
			force = (1f - Mathf.Clamp(distance / bottomSphereCollider.radius, dropOff, 1f)) * pullForce / (1f - dropOff);
		}

		Vector3 pull = quicksandsToObjectOffset / distance;
		float time = Time.deltaTime;
		// The pull factor swings between -0.4 and 1.0 times force, so objects are also briefly
		// pushed outward.
		float forceMagnitude = (force * 0.3f + force * 0.7f * Mathf.Sin(Map.WorldTime * 7f)) * time;
		rigidbody.AddForce(-pull * forceMagnitude, ForceMode.VelocityChange);

		Vector3 vortex = Vector3.Cross(transform.up, pull).normalized;
		float vortexForceMagnitude = force * 0.8f * Mathf.Sin(Map.WorldTime * 5f) * time;
		rigidbody.AddForce(vortex * vortexForceMagnitude, ForceMode.VelocityChange);

		// The lift drops as the object sits higher along up: Clamp01(1 - dot/3) reaches 0 at a dot
		// product of 3.
		float upMagnitude = (force * 0.3f + Mathf.Clamp01(1f - dotProduct / 3f) * force * 0.6f * Mathf.Abs(Mathf.Sin(Map.WorldTime * 3f))) * time;
		rigidbody.AddForce(transform.up * upMagnitude, ForceMode.VelocityChange);
	}
}
