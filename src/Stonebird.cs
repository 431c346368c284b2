/*
 * Hazard that spits a fireball forward up to triggerLength, then reloads. A Hitable in the capsule
 * trigger sets a request, which Update copies into targetDetected for one frame. A cycle lasts
 * triggerLength / fireballSpeed of travel plus fireballReloadTime. It runs from timeActivated once
 * fireTrigger fires, or with an auto-start offset continuously from world time. Each frame the
 * fireball is reset to its start, moved forward by the distance for the current time, and its
 * HitterCollider, particles and lights are turned on only while it is in flight. timeActivated is
 * synced over the network.
 */
using UnityEngine;

public class Stonebird : Hazard
{
	public GameObject fireball;

	[Hint("Fireball Speed", "Speed of the deadly spit.", "1:10:1")]
	public float fireballSpeed = 4f;

	[Hint("Trigger Length", "How long is the trigger and the spit distance.", "1:10:1")]
	public float triggerLength = 4f;

	[Hint("Reload Time", "Amount of Seconds the fireball is inactive until it can start again.", "0:10:0.5")]
	public float fireballReloadTime = 0f;

	[Hint("Auto Start Offset", "Start offset of the fireball's cycle. Use 0 to disable this options.", "0:1:0.05")]
	public float fireballAutoStartOffset = 0f;

	[HintTitled("Fire", "When this is active, the stone bird will start firing."), DefaultCondition("targetDetected"), HideInInspector]
	public Trigger fireTrigger = new Trigger();

	[Condition("Target Detected", "Is something in the spit area?"), HideInInspector]
	public bool targetDetected = false;
	/// <summary>
	/// Set by physics trigger callbacks and cleared each Update, so targetDetected reflects only
	/// contacts since the previous frame.
	/// </summary>
	private bool targetDetectedRequest;

	[Condition("Firing", "Is it spitting?"), HideInInspector]
	public bool firing = false;

	private Vector3 fireballStartPosition;
	private float timeActivated;
	public CapsuleCollider trigger;
	private float originalTriggerCenterY;
	private MapItem mi;

	private NetworkViewEx nvCache;

	private HitterCollider hc;
	private float lastDistance = 0;
	private float lastWorldTime;

	protected override void Awake()
	{
		base.Awake();

		Net.EnsureObserverdByReliable(this); // Ensure reliable messages

		fireballStartPosition = fireball.transform.localPosition;
		originalTriggerCenterY = trigger.center.y;
		mi = MapItem.FindInParents(gameObject);
		if (mi == null || !mi.IsInMap)
		{
			// Items that are not placed in a map start with effects off.
			SetEmit(false);
		}

		hc = fireball.GetComponent<HitterCollider>();
	}

	private void Restore()
	{
		// 0 marks an idle bird.
		timeActivated = 0f;
		fireball.particleEmitter.emit = false;
		fireball.transform.localPosition = fireballStartPosition;
		ParticleEmitter emitter = fireball.GetComponent<ParticleEmitter>();
		emitter.ClearParticles();
		lastDistance = 0f;
		lastWorldTime = -1f;

		targetDetected = false;
		targetDetectedRequest = false;
		firing = false;
	}

	public override void OnSerializeNetworkViewEx(BitStreamEx stream, NetworkMessageInfoEx info)
	{
		stream.Serialize(ref timeActivated);
	}

	private void Update()
	{
		targetDetected = targetDetectedRequest;
		targetDetectedRequest = false;

		// Activate
		if (isMine && timeActivated == 0f && fireballAutoStartOffset == 0f && fireTrigger.On)
		{
			timeActivated = Map.WorldTime;
		}

		// The capsule is sized in local space, so the length is divided by the largest scale axis.
		// Example: length 4 at scale 2 gives a local height of 2.
		float triggerLengthAdjusted = triggerLength * 1f / MathfEx.Max(transform.lossyScale);
		trigger.height = triggerLengthAdjusted;
		trigger.center = Vector3.up * originalTriggerCenterY + Vector3.forward * (triggerLengthAdjusted * 0.5f);
		fireball.transform.localPosition = fireballStartPosition;

		// maxDist is a travel time: 4 / 4 gives 1 s of flight, and cycleTime adds the reload.
		float maxDist = triggerLength / fireballSpeed;
		float cycleTime = maxDist + fireballReloadTime;

		// Calculate current spit distance
		float currentTime;
		if (fireballAutoStartOffset == 0f)
		{
			currentTime = Map.WorldTime - timeActivated;
		}
		else
		{			
			float autoStartOffset = cycleTime * fireballAutoStartOffset;
			float phaseOffset = autoStartOffset + Map.WorldTime;
			// Example: a cycle of 1.5 s with offset 0.5 shifts the phase by 0.75 s.
			currentTime = Mathf.Repeat(phaseOffset, cycleTime);
		}
		// The distance grows linearly and reaches triggerLength when currentTime equals maxDist.
		// At 0.5 s of a 1 s flight it is 2 units.
		float dist = Mathf.Max(currentTime / maxDist * triggerLength, 0f);
		// During reload the distance is at or past triggerLength, so the bird is not firing.
		firing = (fireballAutoStartOffset != 0f || timeActivated != 0f) && dist < triggerLength;
		hc.hitEnabled = firing;
		if (hc.hitEnabled)
		{
			fireball.transform.position += fireball.transform.forward * dist;
		}
		SetEmit(hc.hitEnabled);

		// Deactivate only locally
		if (isMine && timeActivated != 0f && currentTime > cycleTime)
		{
			timeActivated = 0f;
		}

		// The clip plays when the distance drops, which marks a new shot starting. The check runs
		// at most once per advance of world time.
		if (Map.WorldTime > lastWorldTime)
		{
			if (dist < lastDistance)
			{
				audio.PlayRequest(clip);
			}
			lastDistance = dist;
			lastWorldTime = Map.WorldTime;
		}
	}

	public AudioClip clip;

	/// <summary>
	/// Starts true so that the first SetEmit(false) really switches the effects off. Repeated calls
	/// with the same value do nothing.
	/// </summary>
	private bool emitting = true;
	private void SetEmit(bool value)
	{
		if (emitting == value)
		{
			return;
		}

		foreach (ParticleEmitter pe in fireball.GetComponentsInChildren<ParticleEmitter>(true))
		{
			pe.emit = value;
		}

		foreach (LightEffect le in fireball.GetComponentsInChildren<LightEffect>(true))
		{
			le.intensity = value ? 1f : 0f;
		}

		emitting = value;
	}	

	private void OnTriggerStay(Collider other)
	{
		if (other.GetComponentInChildren<Hitable>())
		{
			targetDetectedRequest = true;
		}
	}
}
