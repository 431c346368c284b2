/*
 * Hazard that raises spikes in a cycle of reaction time, raised time and hide time. timeActivated
 * holds the start of the cycle, or -1 when idle. Only the IsMine instance changes it, and it is
 * synced with colliding through OnSerializeNetworkViewEx. A non-owner touched by its own object
 * broadcasts "Activate" at most every 0.1 s, which sets collisionReport on the receiver. Update
 * turns reports into colliding, runs the cycle in triggered or auto-offset mode, moves the spikes
 * and enables the HitterCollider only above half height.
 */
using UnityEngine;

public class SpikeTrap : Hazard
{
	[Hint("Reaction Time", "Amount of Seconds to fire up the spikes. 0 means instant.", "0:10:0.1")]
	public float spikesReactionTime = 1;

	[Hint("Raised Time", "Amount of Seconds the spikes stays raised. 0 means forever.", "0:10:0.1")]
	public float spikesRaisedTime = 0.8f;

	[Hint("Hide Time", "Amount of Seconds the spikes takes to hide.", "0.1:10:0.1")]
	public float spikesHideTime = 0.2f;

	[Hint("Auto Start Offset", "Start offset of the spike trap's cycle. Use 0 to disable this options.", "0:1:0.05")]
	public float spikesAutoStartOffset = 0f;

	private float timeActivated;
	private HitterCollider hc;
	private static float spikesHeight = 0.2f;
	[Condition("Spikes Raised", "Are the spikes raised?"), HideInInspector]
	public bool raised;
	[Condition("Colliding", "Is something colliding that may raise the spikes?"), HideInInspector]
	public bool colliding;
	private bool wasRaised = true;
	private NetworkViewEx nvCache;
	private bool IsMine
	{
		get
		{
			nvCache = Net.FindObserverInChildren(this, nvCache);
			// Also true when no observer is found or when the game is neither client nor server,
			// so offline play acts as owner.
			return nvCache == null || Net.IsMine(nvCache) || !(NetworkEx.isClient || NetworkEx.isServer);
		}
	}

	[HideInInspector, HintTitled("Raise", "When this is active, the spikes will raise."), DefaultCondition("defaultRiseCondition")]
	public Trigger raiseTrigger = new Trigger();
	[Condition("Default Raise Condition", "Should the spikes rise? This will happen if something is stepping them or if the auto start offest is greather than zero."), HideInInspector]
	public bool defaultRiseCondition;

	private AudioSource source;
	public AudioClip clip;
	private float nextActivateSendTime = 0f;

	protected override void Awake()
	{
		base.Awake();

		Net.EnsureObserverdByReliable(this); // Ensure reliable messages

		hc = GetComponent<HitterCollider>();
		// The hitter stays off until Update raises the spikes far enough.
		hc.hitEnabled = false;
	}

	private void Start()
	{
		source = audio;
	}

	private void Restore()
	{
		if (IsMine)
		{
			timeActivated = -1f;
		}
		hc.hitEnabled = false;
		wasRaised = true; // Force sound to play only in update
		raised = false;

		collisionReport = false;
		collisionTime = 0f;
		lastLocalTime = 0f;
	}

	public override void OnSerializeNetworkViewEx(BitStreamEx stream, NetworkMessageInfoEx info)
	{
		stream.Serialize(ref timeActivated);
		stream.Serialize(ref colliding);
	}

	private bool collisionReport = false;
	private float collisionTime = 0f;

	private float lastLocalTime = 0f;

	private void OnCollisionStay(Collision collisionInfo)
	{
		if (IsMine)
		{
			collisionReport = true;
		}
		else if (timeActivated == -1 && Time.realtimeSinceStartup > nextActivateSendTime && Net.IsMine(collisionInfo.collider.gameObject))
		{
			nextActivateSendTime = Time.realtimeSinceStartup + 0.1f;
			MapItem mapItem = MapItem.FindInParents(gameObject);
			Net.BroadcastRemoteMessage(mapItem, "Activate", string.Empty, false);
		}
	}

	private void Activate(Net.RemoteData data)
	{
		collisionReport = true;
	}

	private void Update()
	{
		if (collisionReport)
		{
			collisionReport = false;
			collisionTime = Map.WorldTime;
		}
		// colliding stays true for 0.1 s of world time after the last report. A collisionTime of 0
		// means no report yet.
		colliding = collisionTime != 0f && Map.WorldTime - collisionTime < 0.1f;
		// With an auto-start offset, the default condition is always true.
		defaultRiseCondition = spikesAutoStartOffset == 0f ? colliding : true;

		bool riseOn = raiseTrigger.On;

		float localTimeActivated = 0f;
		bool isActivated = false;

		// Example: 1 + 0.8 + 0.2 gives a 2-second cycle.
		float cycleTimeDuration = spikesReactionTime + spikesRaisedTime + spikesHideTime;

		if (spikesAutoStartOffset == 0f)
		{
			if (timeActivated != -1f)
			{
				localTimeActivated = Map.WorldTime - timeActivated;

				// Last if condition is only true if spike is not going to be raised again
				if (localTimeActivated < cycleTimeDuration || spikesRaisedTime == 0f)
				{
					isActivated = true;
				}
				else if (spikesRaisedTime != 0f)
				{
					// Deactivate!
					localTimeActivated = 0f;
					if (IsMine)
					{
						timeActivated = -1;
					}
				}
			}
			else if (IsMine) // No auto activation, so we check for it
			{
				if (riseOn)
				{
					timeActivated = Map.WorldTime;
				}
			}
		}
		else
		{
			if (timeActivated != -1f)
			{
				isActivated = true;
				// The offset shifts the phase by a fraction of the cycle. An offset of 0.5 on a
				// 2-second cycle shifts it by 1 s. Mathf.Repeat then wraps the time into [0,
				// cycle), even when it is negative.
				float initialTime = (spikesAutoStartOffset * (cycleTimeDuration)) + timeActivated;
				localTimeActivated = Map.WorldTime - initialTime;
				if (spikesRaisedTime != 0f)
				{
					localTimeActivated = Mathf.Repeat(localTimeActivated, cycleTimeDuration);
					// Deactivate in the next cyle beginning
					if (IsMine && lastLocalTime > localTimeActivated && !riseOn)
					{
						isActivated = false;
						timeActivated = -1;
					}
					lastLocalTime = localTimeActivated;
				}
			}
			else if (IsMine) // We have to activate it
			{
				if (riseOn)
				{
					timeActivated = Map.WorldTime;
				}
			}
		}

		float y = 0f;
		raised = false;
		// Nothing rises while spikesHideTime is 0, or before the reaction time has elapsed.
		if (isActivated && spikesHideTime != 0 && localTimeActivated >= spikesReactionTime)
		{
			if (spikesRaisedTime == 0f)
			{
				y = spikesHeight;
			}
			else
			{
				// Full height while raised, then a linear fall during hide. With 1/0.8/0.2, local
				// time 1.9 gives (1 - 0.1/0.2) * 0.2 = 0.1.
				y = (1f - Mathf.Clamp01((localTimeActivated - (spikesReactionTime + spikesRaisedTime)) / (spikesHideTime))) * spikesHeight;
			}
			raised = true;
		}

		// The clip plays only on the frame the spikes go from lowered to raised.
		if (raised && !wasRaised && source)
		{
			source.PlayRequest(clip);
		}
		wasRaised = raised;

		Vector3 pos = transform.localPosition;
		// The 0.01 offset keeps the spikes slightly above their base even when lowered.
		pos.y = y + 0.01f;
		transform.localPosition = pos;

		// Hitting needs y above 0.1. In the example above, at local time 1.9 the spikes sit at
		// exactly 0.1 and no longer hit.
		hc.hitEnabled = y > spikesHeight * 0.5f;
	}
}
