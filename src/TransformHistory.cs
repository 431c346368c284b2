/*
 * Records a short history of this object's recent positions and rotations, newest first. The
 * history is used to tell whether the object may be stuck, and to place a trigger ghost collider
 * where the object was at an earlier time. Enabled instances register in a static list, so
 * UpdateGhosts can rewind every ghost to one timestamp. Ghosts exist only when DebugEx allows
 * ghost hits and the object has a sphere or capsule collider.
 */
using System.Collections.Generic;
using UnityEngine;

[AddComponentMenu("AtmoGameplay/TransformHistory")]
public class TransformHistory : MonoBehaviourEx
{
	static bool ALLOW_TAIL = true;
	static int HISTORY_LENGTH = 20;
	/// <summary>
	/// Number of newest samples that must all lie near the current position before MayBeStuck
	/// reports true.
	/// </summary>
	static int historyStuckLength = HISTORY_LENGTH;
	static float HISTORY_FREQUENCY_MIN = 0.05f;

	static List<TransformHistory> registeredTHs = new List<TransformHistory>();
	private List<MotionHistory> motionHistory = new List<MotionHistory>();
	static Stamp updateGhotsStamp = Stamp.New("TransformHistory.UpdateGhosts", true);
	private GhostCollider ghostCollider = null;
	private GameObject ghostColliderGameObject = null;
	private SphereCollider ghostDetectorCollider = null;
	/// <summary>
	/// Samples taken since the last UnStuck call, capped at HISTORY_LENGTH, so a cleared flag needs
	/// a full new window before it can return.
	/// </summary>
	private int motionStuckValidCount = 0;

	private float motionChaseMagnitudeToStuck = 0.1f;
	public bool MayBeStuck
	{
		get
		{
			// False until the history is full and enough samples have been taken since UnStuck.
			if(motionHistory.Count < HISTORY_LENGTH || motionStuckValidCount < historyStuckLength)
			{
				return false;
			}

			for(int i = 0; i < motionHistory.Count && i < historyStuckLength; i++)
			{
				MotionHistory mh = motionHistory[i];

				// One sample more than motionChaseMagnitudeToStuck away from the current position
				// means the object has moved.
				if(Vector3.Distance(mh.position, transform.position) > motionChaseMagnitudeToStuck)
				{
					return false;
				}
			}

			return true;
		}
	}

	public void UnStuck()
	{
		motionStuckValidCount = 0;
	}

	class MotionHistory
	{
		public Vector3 position;
		public Quaternion rotation;
		public float time;
	}

	#region Unity Lifecycle

	private void Awake()
	{
		Collider collider = this.collider;
		SphereCollider sphereCollider = collider as SphereCollider;
		CapsuleCollider capsuleCollider = collider as CapsuleCollider;

		if(DebugEx.Instance.debugAllowGhostHit)
		{
			if(sphereCollider || capsuleCollider)
			{
				// The ghost is parented under DebugEx, not under this object, so it stays where
				// RepositionGhost puts it rather than following this transform.
				ghostColliderGameObject = new GameObject("ghost collider of " + name);
				ghostColliderGameObject.layer = 8;
				ghostCollider = ghostColliderGameObject.AddComponent<GhostCollider>();
				ghostCollider.th = this;
				ghostCollider.transform.parent = DebugEx.Instance.transform;
				ghostCollider.transform.position = transform.position;
				ghostCollider.transform.rotation = transform.rotation;

				if(sphereCollider)
				{
					SphereCollider ghostSphereCollider = ghostColliderGameObject.AddComponent<SphereCollider>();
					ghostSphereCollider.center = sphereCollider.center;
					ghostSphereCollider.radius = sphereCollider.radius;
					// A trigger, so the ghost reports overlaps without pushing anything.
					ghostSphereCollider.isTrigger = true;
				}
				else if(capsuleCollider)
				{
					CapsuleCollider ghostCapsuleCollider = ghostColliderGameObject.AddComponent<CapsuleCollider>();
					ghostCapsuleCollider.center = capsuleCollider.center;
					ghostCapsuleCollider.direction = capsuleCollider.direction;
					ghostCapsuleCollider.height = capsuleCollider.height;
					ghostCapsuleCollider.radius = capsuleCollider.radius;
					ghostCapsuleCollider.isTrigger = true;
				}
			}
		}
	}

	private void OnEnable()
	{
		registeredTHs.Add(this);
	}

	private void OnDisable()
	{
		registeredTHs.Remove(this);

		if(ghostColliderGameObject)
		{
			// Removing the ghost here also removes its GameObject, since it lives outside this
			// hierarchy.
			GameObject.DestroyImmediate(ghostColliderGameObject);
		}
	}

	float lastOldestWarningTime = 0.0f;

	public void RepositionGhost(float time)
	{
		if(!ALLOW_TAIL || !DebugEx.Instance.debugAllowGhostHit || !ghostCollider)
		{
			return;
		}

		if(motionHistory.Count < 1)
		{
			ghostCollider.transform.position = transform.position;
			ghostCollider.transform.rotation = transform.rotation;
			return;
		}

		// The current transform acts as the newest sample, so times between the last record and
		// now are covered too.
		MotionHistory first = new MotionHistory();

		first.position = transform.position;
		first.rotation = transform.rotation;
		first.time = Time.realtimeSinceStartup;

		if(time > first.time)
		{
			DebugEx.LogWarning("Can't find a time in the future: " + time + " / " + first.time);
			ghostCollider.transform.position = transform.position;
			ghostCollider.transform.rotation = transform.rotation;
			return;
		}

		for(int i = 0; i < motionHistory.Count; i++)
		{
			MotionHistory current = i == 0 ? first : motionHistory[i - 1];
			MotionHistory next = motionHistory[i];

			// Finds the pair of samples that bracket time. Example: samples at 10.00 and 9.95 with
			// time 9.97 give lerpK 0.02 / 0.05 = 0.4, placing the ghost 40% of the way from the
			// older pose to the newer one.
			if(time >= next.time && time <= current.time)
			{
				float lerpK = Mathf.Clamp01((time - next.time)/(current.time - next.time));

				ghostCollider.transform.position = Vector3.Lerp(next.position, current.position, lerpK);
				ghostCollider.transform.rotation = Quaternion.Lerp(next.rotation, current.rotation, lerpK);
				return;
			}
		}

		// Times older than the whole history land on the oldest sample, with a warning at most
		// once a second.
		MotionHistory last = motionHistory[motionHistory.Count - 1];

		ghostCollider.transform.position = last.position;
		ghostCollider.transform.rotation = last.rotation;

		if(Time.realtimeSinceStartup > lastOldestWarningTime + 1)
		{
			float delay = Time.realtimeSinceStartup - time;
			DebugEx.LogWarning("Ghost time could not find a correct time for delay: " + string.Format("{0:F4}", delay));
			lastOldestWarningTime = Time.realtimeSinceStartup;
		}
	}

	float lastMotionTime = 0.0f;

	private void Update()
	{
		if(Game.DevMode)
		{
			for(int i = 0; i < motionHistory.Count; i++)
			{
				Vector3 mhAfter = (i == 0) ? transform.position : motionHistory[i - 1].position;
				// Grey marks segments inside the window counted by motionStuckValidCount, and
				// black marks older ones.
				Debug.DrawLine(motionHistory[i].position, mhAfter, (i - 1) < motionStuckValidCount ? Color.gray : Color.black);
			}
		}

		// Samples are at least HISTORY_FREQUENCY_MIN apart by game time, but are stamped with real
		// time to match the time passed to RepositionGhost.
		if(Time.time - lastMotionTime > HISTORY_FREQUENCY_MIN)
		{
			lastMotionTime = Time.time;

			MotionHistory mh = new MotionHistory();

			mh.time = Time.realtimeSinceStartup;
			mh.position = transform.position;
			mh.rotation = transform.rotation;

			motionHistory.Insert(0, mh);
			motionStuckValidCount++;

			if(motionHistory.Count > HISTORY_LENGTH)
			{
				// Drops the oldest sample so that at most HISTORY_LENGTH are kept.
				motionHistory.RemoveAt(motionHistory.Count - 1);
				motionStuckValidCount = Mathf.Min(motionStuckValidCount, HISTORY_LENGTH);
			}
		}
	}

	#endregion

	#region Static

	/// <summary>
	/// Moves every enabled ghost to its pose at one real-time timestamp, timed under the
	/// UpdateGhosts stamp.
	/// </summary>
	public static void UpdateGhosts(float time)
	{
		updateGhotsStamp.Start();

		foreach(TransformHistory th in registeredTHs)
		{
			th.RepositionGhost(time);
		}

		updateGhotsStamp.End();
	}

	#endregion
}
