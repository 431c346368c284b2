/*
 * A platform that shakes, then sinks and vanishes once fallTrigger fires, and may come back later.
 * By default the trigger follows colliding, which stays true for 0.1 s after a contact from above.
 * Only the owner stamps the activation world time, timeActivated, and serializes it. Every
 * instance works out the shake, sink, existence and position from the time elapsed since then. A
 * non-owner whose own object lands on the platform broadcasts Activate so the activation gets
 * recorded. Separate audio sources carry the shake and sink sounds, and their volumes fade.
 */
using UnityEngine;


public class FallingPlatform : BaseProp, RendererVisibilityHandler {
	// everything could be changed in inspector
	[Hint("Fall Time", "Time (in seconds) it takes for the platform to start falling.", "0:10:0.1")]
	public float platformFallTime = 1.0f;
	[Hint("Players Only", "If this check is on, only the players can activate the platform. Otherwise, enemies and interactive items can activate it.", "")]
	public bool activableOnlyByPlayers = false;
	public bool platformShake = true;
	[Hint("Always Fall", "If enabled, the platform will always fall after being touched by the player, even if the player leaves the platform before it starts falling.", "")]
	public bool platformAlwaysFall = true;
	[Hint("Fall Speed", "Fall speed in meters per second.", "0:10:0.1")]
	public float platformFallSpeed = 2.0f;
	[Hint("Fall Distance", "The distance the platform will fall before disappearing.", "0:30:0.5")]
	public float platformFallDistance = 4.0f;
	[Hint("Respawn Time", "Time it takes for the platform to reappear after starting to fall. 0 means it will not reappear.", "0:60:0.1")]
	public float platformRespawnTime = 10.0f;
	[Condition("Falling", "Has this platform started falling?")]
	[HideInInspector]
	public bool startedFalling = false;
	[HideInInspector]
	[Condition("Shaking", "Is this platform shaking?")]
	public bool shaking = false;
	[HintTitled("Fall", "When this is active, the falling platform will start falling. Otherwise, it will remain still.")]
	[HideInInspector]
	[DefaultCondition("colliding")]
	public Trigger fallTrigger = new Trigger();
	[Condition("Colliding", "Is this platform colliding with something that may make it fall?")]
	[HideInInspector]
	public bool colliding = false;
	private float timeActivated  = 0.0f;
	private Vector3 startPosition;
	float collidingTime = 0;
	bool exist = true;

	MapItem mi = null;

	AudioSource source1;
	AudioSource source2;
	float incSpeed;
	bool forceVisibilityRefresh;	
	float nextActivateSendTime;
	float lastTimeActivated;
	float shakeVolume = 0;
	float sinkVolume = 0;
	bool wasFalling;
	
	/// <summary>
	/// The renderers stay visible only while the platform exists.
	/// </summary>
	public bool CanBeVisible() {
		return exist;
	}

	protected override void Awake() {
		base.Awake();

		Net.EnsureObserverdByReliable(this);

		mi = MapItem.FindInParents(gameObject);
		startPosition = transform.position;
		source1 = gameObject.audio;
		if (source1 == null) {
			source1 = gameObject.AddComponent<AudioSource>();
		}		
		// source2 is always null here, so a second source is always added for the sink sound.
		if (source2 == null) {
			source2 = gameObject.AddComponent<AudioSource>();
		}
	}	

	void Start() {
		// This rate lets the shake volume go from 0 to 1 in a fifth of the clip's length; a 2 s
		// clip gives 2.5 per second, so 0.4 s.
		incSpeed = 5.0f/AudioEx.GetUsedAudioClip(Sounds.Ingame.sfx.shake).length;
	}

	public override void OnSerializeNetworkViewEx(BitStreamEx stream, NetworkMessageInfoEx info) {
		// Only the activation time is exchanged; the rest is recomputed from it in Update.
		stream.Serialize(ref timeActivated);
	}

	void Restore() {
		// Only the owner moves the platform back and clears the shared activation time; every
		// instance resets its local state.
		if (isMine) {
			timeActivated = 0.0f;
			transform.position = startPosition;
			collider.isTrigger = false;
		}
		collidingTime = 0;
		lastTimeActivated = 0;
		exist = true;
		wasFalling = false;
		shakeVolume = 0;
		forceVisibilityRefresh = true;
		startedFalling = false;
	}

	void OnCollisionStay(Collision collisionInfo) {
		foreach(ContactPoint contact in collisionInfo.contacts) {
			Collider o = contact.otherCollider;
			// Triggers and other falling platforms are ignored from now on.
			if (o.isTrigger || o.GetComponent<FallingPlatform>()) {
				gameObject.IgnoreCollision(o, true);
				continue;
			}
			// With players only, a contact counts only when it carries a Collector.
			if (activableOnlyByPlayers && !o.GetComponentInChildren<Collector>()) {			
				continue;
			}
			
			float dot = Vector3.Dot(-contact.normal, mi.transform.up);
			// Only contacts from above count, within about 45.6 degrees of the platform's up (cos
			// 0.7).
			if (dot < 0.7f) {
				continue;
			}

			if (isMine) {
				collidingTime = Time.realtimeSinceStartup;
			} else if (timeActivated == 0 && Time.realtimeSinceStartup > nextActivateSendTime && Net.IsMine(collisionInfo.collider.gameObject)) {
				nextActivateSendTime = Time.realtimeSinceStartup + 0.1f;
				Net.BroadcastRemoteMessage(mi, "Activate", string.Empty);
			}
			// The first contact that counts is enough.
			return;
		}		
	}
	
	void Activate(Net.RemoteData data) {
		collidingTime = Time.realtimeSinceStartup;
	}
		
	void Update() {
		if (!collider) {
			return;
		}

		bool stickyVisibility = CanBeVisible();

		// Contacts refresh collidingTime each physics step, so colliding stays true for 0.1 s
		// after the last one.
		colliding = (Time.realtimeSinceStartup < (collidingTime + 0.1f));

		bool activated = fallTrigger.On;
		if (activated && timeActivated == 0.0f && isMine) {
			timeActivated = Map.WorldTime;
		}
		// The state flags are recomputed from scratch each frame.
		startedFalling = false;
		exist = true;
		bool falling = false;
		shaking = false;
		if (timeActivated != 0.0f) {
			float time = Map.WorldTime - timeActivated;
			// When always-fall is off and nothing holds the trigger before the fall time, the
			// owner cancels and resets.
			if(time < platformFallTime && !platformAlwaysFall && !activated && isMine) {
				timeActivated = 0.0f;
				rigidbody.MovePosition(startPosition);
				shaking = true;
			} else {
				float startFallDistance = 0.1f;
				if(time < platformFallTime) {
					shaking = true;
					Vector3 wavePos = Vector3.zero;
					wavePos = UnityEngine.Random.insideUnitSphere*0.02f*shakeVolume;
					wavePos.y = 0;
					rigidbody.MovePosition(startPosition + mi.transform.TransformDirection(wavePos));
				} else {
					startedFalling = true;
					time -= platformFallTime;
					// Example: fall speed 2 and fall distance 4; 1.5 s into the fall, d is 3.1 and
					// the platform still sinks; past 1.95 s, d goes over 4 and it stops existing.
					float d = time*platformFallSpeed + startFallDistance;
					// A respawn time of 0 keeps the platform sunk and hidden; otherwise the owner
					// resets once the time since the fall began reaches the respawn time.
					if(time < platformRespawnTime || platformRespawnTime == 0.0f) {
						rigidbody.MovePosition(startPosition - mi.transform.up*d);
						if (d > platformFallDistance) {
							exist = false;
						} else {
							falling = true;
						}
					} else if (platformRespawnTime > 0 && isMine) {
						timeActivated = 0.0f;
						rigidbody.position = startPosition;
						exist = false;
					}
				}
			}
		} else {                
			// An idle platform sits at its start position.
			rigidbody.position = startPosition;
		}
		// The shake volume ramps toward 1 while shaking and toward 0 after, clamped to 0 to 1.
		shakeVolume = Mathf.Clamp01(shakeVolume + Time.deltaTime*(shaking? incSpeed : -incSpeed));
		if (shakeVolume == 0) {
			if(source1.isPlaying) {
				source1.Stop();
			}
		} else if (!source1.isPlaying) {
			AudioEx.Play(source1, Sounds.Ingame.sfx.shake);
		}
		if (falling) {
			if (!wasFalling) {
				// The sink sound starts on the first falling frame only.
				AudioEx.Play(source2, Sounds.Ingame.sfx.sink);
			}
			sinkVolume = Mathf.Clamp01(sinkVolume + Time.deltaTime*incSpeed);
		} else {
			sinkVolume = 0;
		}
		Volumer.UpdateAudio(source1, false, shakeVolume);
        Volumer.UpdateAudio(source2, false, sinkVolume);

		// A platform that doesn't exist turns into a trigger, so nothing can stand on it.
		collider.isTrigger = !exist;

		// Visibility is refreshed only when existence changes or after Restore.
		if (stickyVisibility != CanBeVisible() || forceVisibilityRefresh) {
			forceVisibilityRefresh = false;
			mi.UpdateVisibility();
		}
		lastTimeActivated = timeActivated;
		wasFalling = falling;
	}
}
