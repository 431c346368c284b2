/*
 * Networked door prop that moves through four states, Closed, Opening, Opened and Closing, stepped
 * in Update from the configurable open trigger combined with the lock. Only the owner can change
 * State, Locked and DoorOpenedOnce; other peers receive them, together with the shared
 * stateChangeTime, through OnSerializeNetworkViewEx. Movement progress comes from stateChangeTime
 * and the opening or closing time, and DoorPart reads it each physics step to place the door.
 * DoorPart forwards collector contacts, which mark the door as touched. While the door is closed
 * and locked, a contact also sends the touching player's instance a key request. Lock meshes and
 * the start, loop and end sounds follow the state.
 */
using System.Collections.Generic;
using UnityEngine;

public class Door : BaseProp
{
	public AudioClip soundStart;
	public AudioClip soundLoop;
	public AudioClip soundEnd;
	
	[Hint("Opening Time", "Seconds the door takes to open.", "0.5:30:0.5")]
	public float openingTime = 2;
	[Hint("Closing Time", "Seconds the door takes to close.", "0.5:30:0.5")]
	public float closingTime = 2;
	[Hint("Time Opened", "Seconds the door remains open. 0 means forever.", "0:120:0.5")]
	public float timeOpened = 0;
	
	[HideInInspector]
	[Condition("Opened Time Reached", "Has the door been opened the defined time?")]
	public bool timeOpenedReached = false;
	
	[HideInInspector]
	[Condition("Default Open Condition", "Should the door be opened? This will happen if the character touches the door when is not locket and the door is closed, or if its already opening and it has stayed open the defined time.")]
	public bool defaultOpenCondition = false;
	
	[HideInInspector]
	[DefaultCondition("defaultOpenCondition")]
	[HintTitled("Open Door", "When this is active, the door will open. Otherwise, it will close.")]
	public Trigger openTrigger2 = new Trigger();
	
	[Condition("Door Closing", "Is the door closing?")]
	[HideInInspector]
	public bool closing = false;
	[HideInInspector]
	[Condition("Door Closed", "Is the door closed?")]
	public bool closed = false;
	[HideInInspector]
	[Condition("Door Opening", "Is the door opening?")]
	public bool opening = false;
	[HideInInspector]
	[Condition("Door Opened", "Is the door opened?")]
	public bool opened = false;
	[HideInInspector]
	[Condition("Character colliding with Door", "Is the character colliding with the door?")]
	public bool colliding = false;

/// <summary>
/// Each entry marks where Awake spawns a lock mesh; the copy takes the entry's parent and local
/// pose.
/// </summary>
public List<Transform> lockTransforms = new List<Transform> ();
List<GameObject> lockGameObjects = new List<GameObject> ();

	[HintTitled("Lock When Closed", "If enabled, door locks when closed.")]
	[HideInInspector]
	public bool lockWhenClosed = false;
	[HintTitled("Start Locked", "If enabled, door starts locked.")]
	[HideInInspector]
	public bool appearLocked = false;
	
	/// <summary>
	/// World time of the last collector contact; 0 means there has been none yet.
	/// </summary>
	float collidingTime = 0;
	DoorState state = DoorState.Closed;
	DoorState lastState = DoorState.Closed;
	/// <summary>
	/// World time at which the current movement began, shared by both position properties and
	/// synced over the network.
	/// </summary>
	float stateChangeTime = 0;
	bool doorOpenedOnce = false;
	/// <summary>
	/// Set whenever the door is moving or open, and it decides between lockWhenClosed and
	/// appearLocked when the door closes.
	/// </summary>
	bool DoorOpenedOnce
	{
		get
		{
			return doorOpenedOnce;
		}
		set
		{
			if(!isMine)
			{
				return;
			}
			doorOpenedOnce = value;
		}
	}
	bool locked = false;
	bool wasLocked = false;
	/// <summary>
	/// Set by Restore so that the next Update plays no lock sound.
	/// </summary>
	bool skipSound = false;
	public bool Locked
	{
		get
		{
			return locked;
		}
		set
		{
			if(!isMine)
			{
				return;
			}
			locked = value;
		}
	}
	/// <summary>
	/// Fraction from 0 to 1 of the opening movement; with openingTime 2 and 0.5 s elapsed it is
	/// 0.25, and the setter moves stateChangeTime back so the getter returns the given fraction.
	/// </summary>
	public float OpeningPosition01
	{
		get
		{
			return Mathf.Clamp01((Map.WorldTime - stateChangeTime) / openingTime);
		}
		set
		{
			stateChangeTime = Map.WorldTime - Mathf.Clamp01(value) * openingTime;
		}
	}
	public float ClosingPosition01
	{
		get
		{
			return Mathf.Clamp01((Map.WorldTime - stateChangeTime) / closingTime);
		}
		set
		{
			stateChangeTime = Map.WorldTime - Mathf.Clamp01(value) * closingTime;
		}
	}
	public DoorState State
	{
		get
		{
			return state;
		}
		set
		{
			if(!isMine)
			{
				return;
			}
			
			// Reversing mid-move converts the progress so the door carries on from the same place:
			// opening at 0.25 becomes closing at 0.75, which with closingTime 2 puts
			// stateChangeTime 1.5 s in the past.
			if(state == DoorState.Opening && value == DoorState.Closing)
			{
				ClosingPosition01 = 1.0f - OpeningPosition01;
			}
			else if(state == DoorState.Closing && value == DoorState.Opening)
			{
				OpeningPosition01 = 1.0f - ClosingPosition01;
			}
			else 
			{
				stateChangeTime = Map.WorldTime;
			}
			state = value;
			
			// With lockWhenClosed false and appearLocked true, the door locks on closing until it
			// has been opened once, and stays unlocked on every later close.
			if(value == DoorState.Closed)
			{
				Locked = (DoorOpenedOnce && lockWhenClosed) || (!DoorOpenedOnce && appearLocked);
			}
		}
	}
	float soundLoopVolume = 0;
	AudioSource sourceStartEnd;
	AudioSource sourceLoop;
	Renderer oneRenderer;
	float incSpeed;
	float decSpeed;
	protected override void Awake()
	{
		base.Awake();
		
		Net.EnsureObserverdByReliable(this);
		
		State = DoorState.Closed;
		lastState = state;
		MoveToClosedPosition();

		// Lock visibility follows the renderer of a DoorPart found under the enclosing MapItem.
		if(oneRenderer == null)
		{
			MapItem mapItem = MapItem.FindInParents(gameObject);
			DoorPart doorPart = mapItem.GetComponentInChildren<DoorPart>();
			oneRenderer = doorPart.renderer;
		}
		
		GameObject go=(GameObject)AtmoResources.Get("myLock");
		if (go)
			{
			lockGameObjects.Clear();
			// Every spawned lock gets this door assigned, and its GameObject is kept so
			// UpdateLocks can toggle its renderers.
			foreach(var trans in lockTransforms)
				{
				GameObject g = (GameObject)Instantiate(go);
				
				g.transform.parent=trans.parent;
				g.transform.localPosition=trans.localPosition;
				g.transform.localRotation=trans.localRotation;
				g.transform.localScale=trans.localScale;
				
				Lock l = g.GetComponentInChildren<Lock>();
				
				if (l)
					{
					l.door=this;
					}
				
				lockGameObjects.Add(g);
				}
			}
		else {DebugEx.LogError("locks wasn't loaded yet");}
		
		// sourceStartEnd reuses an existing AudioSource if there is one, while sourceLoop is a
		// second source so the loop can play alongside the one-shots.
		sourceStartEnd = gameObject.audio;
		if(sourceStartEnd == null)
		{
			sourceStartEnd = gameObject.AddComponent<AudioSource>();
		}
		if(sourceLoop == null)
		{
			sourceLoop = gameObject.AddComponent<AudioSource>();
		}
	}
	
	void Start()
	{
		// Loop volume rises to full over one start-clip length and fades out in a quarter of the
		// end-clip length; a 0.5 s start clip gives incSpeed 2 per second.
		incSpeed = 1.0f / AudioEx.GetUsedAudioClip(soundStart).length;
		decSpeed = 4.0f / AudioEx.GetUsedAudioClip(soundEnd).length;
	}

	void Restore()
	{
		if(isMine)
		{
			State = DoorState.Closed;
			MoveToClosedPosition();
			DoorOpenedOnce = false;
			Locked = appearLocked;
			lastCollisionTimes.Clear();
		}
		// don't play sound on full observer syncronization
		skipSound = true;
		collidingTime = 0;
	}
	public override void OnSerializeNetworkViewEx(BitStreamEx stream, NetworkMessageInfoEx info)
	{
		// Reading and writing use the same field order, and the enum travels as an int; non-owners
		// get state and lock here without going through the owner-only setters.
		stream.Serialize(ref stateChangeTime);
		int tmp = (int)state;
		stream.Serialize(ref tmp);
		state = (DoorState)tmp;
		stream.Serialize(ref locked);
		stream.Serialize(ref doorOpenedOnce);
	}
	void Update()
	{
		
		UpdateConditions();
	
		// A contact counts for 0.2 s after the last collector touch recorded by OnCollisionStay.
		colliding = collidingTime > 0	
			&& Map.WorldTime - collidingTime < 0.2f;
	
		// True only in Opened, and never when timeOpened is 0, which keeps the door open
		// indefinitely.
		timeOpenedReached = (state == DoorState.Opened)  && (Map.WorldTime - stateChangeTime > timeOpened) && timeOpened!=0;
		
		// Default trigger input: a touch opens a closed door, an opening door keeps opening, and
		// an opened door stays open until its time runs out; && binds tighter than ||.
		this.defaultOpenCondition = colliding && state==DoorState.Closed || state==DoorState.Opening || ((state==DoorState.Opened)  && !timeOpenedReached);
		
		// A locked door never opens, whatever the trigger says.
		bool opeen = openTrigger2.On && !locked;
		if(State == DoorState.Opening)
		{
				// Any moving or open state marks the door as used and unlocked; these setters do
				// nothing on non-owners.
				DoorOpenedOnce = true;
				Locked = false;
			
			// Releasing the trigger reverses the door at once; otherwise it becomes Opened when
			// the clamped progress reaches exactly 1.
			if(!opeen)
			{
				State = DoorState.Closing;
			}
			else if(OpeningPosition01 == 1.0f)
			{
				State = DoorState.Opened;
			}
		}
		else if(State == DoorState.Closing)
		{
				DoorOpenedOnce = true;
				Locked = false;
			
			if(opeen)
			{
				State = DoorState.Opening;
			}
			else if(ClosingPosition01 == 1.0f)
			{
				State = DoorState.Closed;
				Locked = (DoorOpenedOnce && lockWhenClosed) || (!DoorOpenedOnce && appearLocked);
			}
		}
		else if(State == DoorState.Opened)
		{
				DoorOpenedOnce = true;
				Locked = false;
			
			if(!opeen)
				{
				State = DoorState.Closing;
				}
		}
		else if(State == DoorState.Closed && opeen)
		{
			State = DoorState.Opening;
		}
			
		UpdateLocks();
		// Run again so the condition flags reflect any transition made above in the same frame.
		UpdateConditions();
		
		
		// The lock or unlock sound plays whenever the lock flag changes, including changes
		// received through serialization.
		if(wasLocked != locked && !skipSound)
		{
			AudioEx.PlayOneShot(sourceStartEnd, locked ? Sounds.Ingame.sfx.lockClose : Sounds.Ingame.sfx.lockOpen);
		}
		wasLocked = locked;
		skipSound = false;
		
		// sound logic
		
		if(lastState != state)
		{
			// The start sound plays when a movement begins, and the end sound plays when the door
			// comes to rest.
			if(state == DoorState.Opening || state == DoorState.Closing)
			{
				AudioEx.PlayOneShot(sourceStartEnd, soundStart);
			}
			else if(state == DoorState.Closed || state == DoorState.Opened)
			{
				AudioEx.PlayOneShot(sourceStartEnd, soundEnd);
			}
		}
		
		float inc = state == DoorState.Opening || state == DoorState.Closing ? incSpeed : -decSpeed;
		soundLoopVolume = Mathf.Clamp01(soundLoopVolume + inc * Time.deltaTime);
		// The loop keeps playing until its volume has faded all the way to 0.
		if(soundLoopVolume == 0)
		{
			if(sourceLoop.isPlaying)
			{
				sourceLoop.Stop();
			}
		}
		else
		{
			if(!sourceLoop.isPlaying)
			{
				AudioEx.Play(sourceLoop, soundLoop);
			}
		}
			Volumer.UpdateAudio(sourceStartEnd, false, 1);
		Volumer.UpdateAudio(sourceLoop, false, soundLoopVolume);
		
		// Must come last so the next frame can detect a state change.
		lastState = state;
	}

	void UpdateConditions()
	{
		opening = State == DoorState.Opening;
		opened = State == DoorState.Opened;
		closing = State == DoorState.Closing;
		closed = State == DoorState.Closed;
	}

	void MoveToClosedPosition()
	{
		foreach(DoorPart doorPart in gameObject.GetComponentsInChildren<DoorPart>(true))
		{
			doorPart.MoveToClosedPosition();
		}
	}
	
	/// <summary>
	/// Real time of the last unlock request sent to each player instance, used to throttle
	/// requests.
	/// </summary>
	Dictionary<NetInstance, float> lastCollisionTimes = new Dictionary<NetInstance, float>(); 
	public void OnCollisionStay(Collision collision)
	{
		// this is called on whoever owns this door
		if(!isMine)
		{
			return;
		}
		Collector collector = collision.gameObject.GetComponentInChildren<Collector>();
		if(collector)
		{
			collidingTime = Map.WorldTime;
			if(State == DoorState.Closed)
			{
				NetPlayer netPlayer = NetPlayer.Find(collision.gameObject);
				if(Locked && netPlayer)
				{
					NetInstance instance = NetInstance.FindInParents(netPlayer.gameObject);
					if(instance)
					{
						// limit number of requests
						if(lastCollisionTimes.ContainsKey(instance))
						{
							float lastTime = lastCollisionTimes[instance];
							// At most one request per second per player instance while that player
							// keeps touching the door.
							if(Time.realtimeSinceStartup - lastTime < 1)
							{
								return;
							}
						}
						
						
						lastCollisionTimes[instance] = Time.realtimeSinceStartup;
						
						MapItem mapItem = MapItem.FindInParents(gameObject);

						// send request to unlock to owner client
						Net.BroadcastRemoteMessage(mapItem, instance, "KeyConsumeRequest", "OpenDoorRequest");
					}
				}
			}
		}
	}
	
	public void OpenDoorRequest(Net.RemoteData data)
	{
		if(!isMine)
		{
			DebugEx.LogWarning("OpenDoorRequest received, on a Door that is not mine");
			return;
		}
		
		// Confirms only while still locked, so a request arriving after the door has unlocked gets
		// no reply.
		if(Locked)
		{
			// send confirm
			Net.BroadcastRemoteMessage(gameObject, data.sender, "KeyConsumeConfirm");
			
			DoorOpenedOnce = true;
			Locked = false;
		}
		
	}

	void UpdateLocks()
	{
		// locks
		bool isClosed = oneRenderer.enabled;
		// Lock meshes are visible only while the door part's renderer is enabled and the door is
		// locked.
		foreach(GameObject go in lockGameObjects)
		{
			foreach(Renderer r in go.GetComponentsInChildren<Renderer>(true))
			{

				r.enabled = (isClosed && locked);
				
			}

		}
	}
	
	public override void OnFieldValueChanged(string fieldName)
	{
		base.OnFieldValueChanged(fieldName);
		
		// A change to appearLocked takes effect at once, but only on a door that has never been
		// opened.
		if(fieldName == "appearLocked")
		{
			Locked = appearLocked && !DoorOpenedOnce;
		}
	}
}
