/*
 * Hazard that turns a pivot around the map item's up axis and spins two spike arms in opposite
 * directions around their local X axis. Each angle is computed from Map.WorldTime, so every pose
 * depends only on time. FixedUpdate moves the rigidbodies smoothly, while Restore snaps them at
 * once. Update retunes the push strength and hit frequency of every HitterCollider under the
 * pivot.
 */
using UnityEngine;

public class WoodenOwl : Hazard
{
	public GameObject pivot;
	public GameObject spikeLeft;
	public GameObject spikeRight;

	public Rigidbody rigidbodyLeft;
	public Rigidbody rigidbodyRight;

	[Hint("Rotation Speed", "Pivot Rotation Stick.", "-5:5:0.25")]
	public float rotateSpeed = 1f;

	[Hint("Spikes Rotation Speed", "Spin speed of the deadly spikes.", "-10:10:0.5")]
	public float spikesSpeed = 1f;

	public float rotationFactor = 50;

	private MapItem mi;

	private Quaternion originalRotation;

	protected override void Awake()
	{
		base.Awake();
		mi = MapItem.FindInParents(gameObject);
		originalRotation = pivot.transform.rotation;
	}

	bool inMap;
	public override void OnInstantiate(bool mine)
	{
		base.OnInstantiate(mine);
		// inMap is fixed at instantiation. Outside a map the owl never moves.
		inMap = mi != null ? mi.IsInMap : false;
	}

	private void Restore()
	{
		UpdateInternal(true);
	}

	private void Update()
	{
		foreach (HitterCollider child in pivot.GetComponentsInChildren(typeof(HitterCollider), true))
		{
			// The push scales with rotateSpeed: a speed of 1 gives 0.2.
			child.gravityRepulsionForce = rotateSpeed * 0.2f;
			// A spikesSpeed of 2 gives 0.5 s between hits on one object. Speeds below 0.5 are
			// capped at 2 s.
			child.minHitFrequency = 1f / Mathf.Max(0.5f, Mathf.Abs(spikesSpeed));
		}
	}

	private void FixedUpdate()
	{
		UpdateInternal(false);
	}

	private void UpdateInternal(bool immediate)
	{
		if (!inMap)
		{
			return;
		}

		float noiseInput = Map.WorldTime;

		// Example: world time 10, rotateSpeed 1 and rotationFactor 50 give 500° around the item's
		// up axis.
		Quaternion targetRotation = Quaternion.AngleAxis(noiseInput * rotateSpeed * rotationFactor, MathfEx.QuaternionUp(mi.WorldRotation)) * originalRotation;
		if (immediate)
		{
			// Restore writes the transform directly. FixedUpdate uses MoveRotation, so the physics
			// engine moves it.
			pivot.rigidbody.transform.rotation = targetRotation;
		}
		else
		{
			pivot.rigidbody.MoveRotation(targetRotation);
		}

		spikeLeft.transform.localRotation = Quaternion.Euler(noiseInput * spikesSpeed * rotationFactor, 0f, 0f);
		spikeRight.transform.localRotation = Quaternion.Euler(noiseInput * -spikesSpeed * rotationFactor, 0f, 0f);

		// The separate arm rigidbodies copy the world pose of the rotated spike transforms.
		rigidbodyLeft.MovePosition(spikeLeft.transform.position);
		rigidbodyLeft.MoveRotation(spikeLeft.transform.rotation);
		rigidbodyRight.MovePosition(spikeRight.transform.position);
		rigidbodyRight.MoveRotation(spikeRight.transform.rotation);
	}
}
