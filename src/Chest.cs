using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Runs a chest that opens from a trigger, can be locked until a player spends a key, and plays
/// open, close and hit animations. The owner computes touch, lock and open state in Update and
/// syncs it; every peer turns changes in open state or hit count into animations and lock sounds.
/// Collisions arrive from ChestCollider through OnChestCollision, which asks a locked chest's
/// toucher to spend a key. The reply comes back in OpenChestRequest. Opening is delayed so that
/// ChestCollector hands out contents only after the animation has had time to run.
/// </summary>
[AddComponentMenu("AtmoGameplay/Chest")]
public class Chest : BaseProp
{
	public GameObject lockGO;
	public AudioClip soundOpen;
	public AudioClip soundClose;

	Animation anim;

	Hitable hitable;
	int hitCount;
	int hitCountProcesed;
	AudioSource source;

	/// <summary>
	/// Extra seconds after opening before ChestCollector may hand out contents.
	/// </summary>
	static float TIME_TO_ENABLE_CHEST_COLLECTOR = 0.5f;

	[HintTitled("Open Chest", "When this is active, the chest will open. Otherwise, it will close.")]
	[HideInInspector]
	[DefaultCondition("defaultOpenCondition")]
	public Trigger openTrigger = new Trigger();

	bool _appearLocked;
	[HintTitled("Start Locked", "If enabled, chest starts locked.")]
	[HideInInspector]
	public bool AppearLocked
	{
		get { return _appearLocked; }
		// Only the owner copies the start-locked setting into the live lock state.
		set { _appearLocked = value; if (isMine) { locked = _appearLocked; } }
	}

	[Condition("Locked", "Is the chest locked?")]
	[HideInInspector]
	public bool locked;
	bool wasLocked;
	bool skipSound;

	[HideInInspector]
	[Condition("Opened", "Is the chest opened?")]
	public bool opened;
	bool shouldBeOpen;
	bool lastShouldBeOpen;
	float shouldBeOpenTime;
	public float reallyOpenedDelay = 0.2f;
	bool openedForCollector;
	public bool OpenedForCollector
	{
		get { return openedForCollector; }
	}


	[HideInInspector]
	[Condition("Default Open Condition", "Should the chest be opened? This is active if it has been touched, or if its broken, or if its already opened.")]
	public bool defaultOpenCondition;

	[HideInInspector]
	[Condition("Touched", "Is the chest touched by a player?")]
	public bool touched;
	MapItem mi;
	float lastTouchedTime;
	public bool canContainCollectables = true;

	public MapItem InteractiveAtCell
	{
		// Null until OnInstantiate has set mi.
		get { return mi ? Map.GetAtCell(mi.CellPosition, MapLayer.interactive) : null; }
	}

	protected override void Awake()
	{
		base.Awake();

		Net.EnsureObserverdByReliable(this);
		anim = animation;
		if (anim == null)
		{
			DebugEx.LogError("Chest needs an animation: " + name);
		}
		hitable = GetComponent<Hitable>();
		hitable.Hitted += OnHitted;
		hitable.Killed += OnKilled;
	}

	void Start()
	{
		source = gameObject.audio;

		if (source == null)
		{
			DebugEx.LogError("Chest needs an AudioSource: " + name);
		}
	}

	public override void OnInstantiate(bool mine)
	{
		base.OnInstantiate(mine);
		mi = GetComponent<MapItem>();
	}

	void Restore()
	{
		shouldBeOpen = false;
		shouldBeOpenTime = 0;
		lastShouldBeOpen = shouldBeOpen;
		hitCount = 0;
		hitCountProcesed = 0;
		touched = false;
		lastTouchedTime = 0f;
		locked = AppearLocked;
		wasLocked = locked;
		// Keeps the lock sound from playing for this state change.
		skipSound = true;
		// Jumps straight to the closed idle pose with no sound.
		Play(false, true);
		lastCollisionTimes.Clear();
	}

	void OnHitted(HitableBase hitable, HitSourceInfo info, ref HitResultInfo result)
	{
		if (isMine)
		{
			// The synced count lets every peer play a hit animation by comparing it with
			// hitCountProcesed.
			hitCount++;
		}
	}

	void OnKilled()
	{
		if (isMine)
		{
			locked = false;
		}
	}

	public override void OnSerializeNetworkViewEx(BitStreamEx stream, NetworkMessageInfoEx info)
	{
		stream.Serialize(ref shouldBeOpen);
		stream.Serialize(ref opened);
		stream.Serialize(ref hitCount);
		stream.Serialize(ref locked);
		stream.Serialize(ref touched);
	}

	/// <summary>
	/// Holds, per player instance, the real time of the last key request, throttling requests to
	/// one per second.
	/// </summary>
	Dictionary<NetInstance, float> lastCollisionTimes = new Dictionary<NetInstance, float>();
	public void OnChestCollision(Collision collision)
	{
		Collider collider = collision.collider;

		if (CanHandle(collider))
		{
			if (isMine)
			{
				lastTouchedTime = Map.WorldTime;

				NetPlayer np = NetPlayer.Find(collision.gameObject);
				if (locked && np)
				{
					NetInstance netInstance = NetInstance.FindInParents(np.gameObject);
					if (netInstance)
					{
						if (lastCollisionTimes.ContainsKey(netInstance))
						{
							float lastCollisionTimeForInstance = lastCollisionTimes[netInstance];
							if (Time.realtimeSinceStartup - lastCollisionTimeForInstance < 1f)
							{
								// A request to the same player within the last real second is
								// skipped.
								return; // avoid sending multiple requests
							}
						}

						lastCollisionTimes[netInstance] = Time.realtimeSinceStartup;

						MapItem mapItem = MapItem.FindInParents(gameObject);
						// Asks that player to consume a key, naming OpenChestRequest as the reply
						// handler.
						Net.BroadcastRemoteMessage(mapItem, netInstance, "KeyConsumeRequest", "OpenChestRequest", false);
					}
				}
			}
		}
	}

	public void OpenChestRequest(Net.RemoteData data)
	{
		if (!isMine)
		{
			DebugEx.LogWarning("OpenChestRequest received, on a Chest that is not mine");
			return;
		}
		// Checking locked again means repeated confirmations unlock only once and consume one key.
		if (locked)
		{
			Net.BroadcastRemoteMessage(gameObject, data.sender, "KeyConsumeConfirm", string.Empty, false);
			locked = false;
		}
	}

	bool CanHandle(Collider collider)
	{
		if (collider.GetComponent<Collector>() == null)
		{
			return false;
		}

		return true;
	}

	void Update()
	{
		if (isMine)
		{
			// A touch counts for 0.2 s of world time after the last reported collision.
			touched = lastTouchedTime != 0f && Map.WorldTime - lastTouchedTime < 0.2f;

			// This reads shouldBeOpen before it is updated below, so it uses the previous frame's
			// value.
			defaultOpenCondition = (touched && hitable.IsInvincible) || !hitable.Alive || shouldBeOpen;
			shouldBeOpen = openTrigger.On && !locked;

			if (!lastShouldBeOpen && shouldBeOpen)
			{
				shouldBeOpenTime = Map.WorldTime;
			}
			// With the default delays, opened becomes true 0.2 s after shouldBeOpen turns on and
			// openedForCollector at 0.7 s.
			opened = shouldBeOpen && (Map.WorldTime - shouldBeOpenTime > reallyOpenedDelay);
			openedForCollector = opened && Map.WorldTime - shouldBeOpenTime > reallyOpenedDelay + TIME_TO_ENABLE_CHEST_COLLECTOR;
		}

		// Runs on all peers using synced values, so the animations follow the owner.
		if (lastShouldBeOpen != shouldBeOpen || hitCount != hitCountProcesed)
		{
			Play(hitCount != hitCountProcesed, false);

			lastShouldBeOpen = shouldBeOpen;
			hitCountProcesed = hitCount;
		}

		if (lockGO != null)
		{
			if (lockGO.active != locked)
			{
				GameObjectEx.SetActiveRecursively(lockGO, locked);
			}
		}
		else if (isMine)
		{
			// A chest without a lock object cannot stay locked.
			locked = false;
		}

		if (wasLocked != locked && !skipSound)
		{
			AudioClip clip = locked ? Sounds.Ingame.sfx.lockClose : Sounds.Ingame.sfx.lockOpen;
			AudioEx.PlayOneShot(source, clip);
		}
		wasLocked = locked;
	}

	void Play(bool hit, bool immediateIdle)
	{
		bool PlayingOpeningOrCloseAnimation = AnimationEx.IsPlaying(anim, "opening") || AnimationEx.IsPlaying(anim, "closing");

		if (shouldBeOpen)
		{
			if (immediateIdle)
			{
				PlayAnim("idle_open", false);
			}
			else {
				// A hit during an opening or closing animation replays the plain animation instead
				// of the hit variant.
				PlayAnim(hit && !PlayingOpeningOrCloseAnimation ? "open_hit" : "opening", false);
				// The idle clip is queued to follow once the current clip completes.
				PlayAnim("idle_open", true);

				if (!hit && soundOpen)
				{
					AudioEx.PlayOneShot(source, soundOpen);
				}
			}
		}
		else {
			if (immediateIdle)
			{
				PlayAnim("idle_close", false);
			}
			else {
				PlayAnim(hit && !PlayingOpeningOrCloseAnimation ? "close_hit" : "closing", false);
				PlayAnim("idle_close", true);

				if (!hit && soundClose)
				{
					AudioEx.PlayOneShot(source, soundClose);
				}
			}
		}
	}

	void PlayAnim(string containing, bool queued)
	{
		// Looks up a clip whose name contains the given text; an empty result means no match.
		string name = AnimationEx.FindAnimation(anim, containing, false);

		if (name == string.Empty)
		{
			DebugEx.LogError("animation: " + containing + " not found on: " + this.name);
			return;
		}

		if (queued)
		{
			anim.PlayQueued(name, QueueMode.CompleteOthers, PlayMode.StopAll);
		}
		else {
			anim.Play(name);
		}
	}
}
