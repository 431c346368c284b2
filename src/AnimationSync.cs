/*
 * Synchronizes, over the network, which animation clip plays on each sync layer of a legacy
 * Animation, along with its time and speed. On the owner, UpdateSend samples the playing state of
 * each layer into three parallel arrays, and OnSerializeNetworkViewEx writes them as a short index
 * plus two range-packed floats. On other peers the same method reads them back, and UpdateReceive
 * applies them by cross-fading, stopping, and adjusting time or speed. Indexes refer to states
 * sorted by clip name, which RefreshSortedAnimationList rebuilds whenever the observed Animation
 * changes.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

[AddComponentMenu("TaldevioGameplay/Animation Sync")]
public class AnimationSync : MonoBehaviourEx
{
	/// <summary>
	/// Setting this also caches the AnimationEventHandler on the same object, or null, and that
	/// choice selects the send and receive paths below.
	/// </summary>
	public Animation ObservedAnimation
	{
		get { return observedAnimation; }
		set
		{
			observedAnimation = value;
			aeh = observedAnimation ? observedAnimation.GetComponent<AnimationEventHandler>() : null;
		}
	}
	
	/// <summary>
	/// Upper bound for packed speed; a higher speed is logged on send.
	/// </summary>
	static float maxAnimationSpeed = 10;
	
	private Animation observedAnimation;
	private AnimationEventHandler aeh;
	
	/// <summary>
	/// Marks a slot with no state to sync; it must stay above the state count, which is checked on
	/// rebuild, and it fits the short it is sent as.
	/// </summary>
	static int invalidID = 666;

	private Animation lastObservedAnimation;
	private List<AnimationState> sortedStates = new List<AnimationState>();
	private Dictionary<AnimationState, int> stateToIndex = new Dictionary<AnimationState, int>();
	int[] currentAnimIndex;
	float[] currentAnimTime;
	float[] currentAnimSpeed;
	
	float maxAnimationTime;
	void Awake()
	{
		Net.EnsureObserverdByUnreliable(this);

		// Falls back to this object's Animation, going through the setter so the handler is cached
		// too.
		if (observedAnimation == null)
		{
			this.ObservedAnimation = this.animation;
		}
	}
	
	static bool UPDATE_ON_SERIALIZATION = true;
	static bool USE_OPTIMIZED_SYNC = true;
	public static int MAX_LAYER_SYNC = 10;
	static int MOD = 10;

	/// <summary>
	/// Maps an Animation layer to its sync slot: layers 0, 10 and 20 give slots 0, 1 and 2, while a
	/// layer such as 15 gives -1 and is not synced.
	/// </summary>
	public static int GetSyncIndex(int layer)
	{
		if (layer % MOD != 0)
		{
			return -1;
		}
		
		return layer / MOD;
	}
	
	public static int SyncIndexToLayer(int index)
	{
		return index * MOD;
	}
	
	static Stamp updateStamp = Stamp.New("AnimationSync.Update", true);
	
	static bool DEBUG_SYNC = false;
	
	int layers = 1;
	double lastTimeReceived = 0;

	public override void OnSerializeNetworkViewEx(BitStreamEx stream, NetworkMessageInfoEx info)
	{
		if (stream.isReading) 
		{
			// When discarding is on, a packet stamped earlier than the last accepted one is
			// dropped before any state is touched.
			if (info.timestamp < lastTimeReceived && DataSync.discardOldMessages) 
			{
				return;
			}
			lastTimeReceived = info.timestamp;
		}
		
		RefreshSortedAnimationList();
		
		// Arrays are sized to the current slot count before use, so writer and reader loop over
		// the same number of slots.
		if (currentAnimIndex == null || this.layers != currentAnimIndex.Length)
		{
			currentAnimIndex = new int[this.layers];
			
			for(int i = 0; i < currentAnimIndex.Length; i++)
			{
				currentAnimIndex[i] = invalidID;
			}
		}
		
		if (currentAnimTime == null || this.layers != currentAnimTime.Length)
		{
			currentAnimTime = new float[this.layers];
		}

		if (currentAnimSpeed == null || this.layers != currentAnimSpeed.Length)
		{
			currentAnimSpeed = new float[this.layers];
		}
		
		// Writing samples the local animation into the arrays first; reading applies the arrays as
		// they stand, before this packet's values are read below.
		if (UPDATE_ON_SERIALIZATION)
		{
            if (stream.isWriting)
            {
                UpdateSend();
            }
            else if (stream.isReading)
            {
                UpdateReceive();
            }
		}

		
		for(int i = 0; i < this.layers; i++)
		{
			// Each slot travels as a short index, then time packed in 0..maxAnimationTime and
			// speed packed in 0..maxAnimationSpeed.
			short shortValue = (short) currentAnimIndex[i];
			stream.Serialize(ref shortValue);
			currentAnimIndex[i] = shortValue;

			float time = currentAnimTime[i];
			
			stream.SerializeAsChar(ref time, 0, maxAnimationTime);

			if (stream.isWriting && currentAnimSpeed[i] > maxAnimationSpeed)
			{
				Debug.LogError("maxAnimationSpeed must be incremented to " + currentAnimSpeed[i] + " for " + sortedStates[i].clip.name);
			}

			var speed = currentAnimSpeed[i];
			stream.SerializeAsChar(ref speed, 0, maxAnimationSpeed);

			if (stream.isReading)
			{
				currentAnimTime[i] = time;
				currentAnimSpeed[i] = speed;

				if (DebugEx.Instance && DebugEx.Instance.debugAnimSyncEstimatesDelay)
				{
					// The optional lag estimate pushes time forward by average ping in seconds
					// times speed, e.g. 100 ms at speed 1.5 adds 0.15 s.
					float delta = NetworkEx.GetAveragePing(info.sender) / 1000.0f;
					currentAnimTime[i] += delta * currentAnimSpeed[i];
				}
			}
		}
	}    

	/// <summary>
	/// Orders states by clip name with clip-less states last, so a clip gets the same index on
	/// every peer holding the same clips; equal names are logged because List.Sort gives such
	/// states no fixed order.
	/// </summary>
	private static int AnimationStateComparison(AnimationState s1, AnimationState s2)
	{
		if (s1 == s2) return 0;
		if (s1.clip == null && s2.clip == null) return 0;
		if (s1.clip == null) return 1;
		if (s2.clip == null) return -1;

		var comp = s1.clip.name.CompareTo(s2.clip.name);
		if (comp == 0) DebugEx.LogError("AnimationStateComparison is zero: " + s1.clip.name);
		
		return comp;
	}

	void RefreshSortedAnimationList()
	{	
		// in case it changed the root animation ( clothes )
		if (observedAnimation != lastObservedAnimation)
		{
			sortedStates.Clear();
			stateToIndex.Clear();
			maxAnimationTime = 0;
			layers = 0;
			
			if (observedAnimation)
			{
				foreach (AnimationState state in observedAnimation)
				{
					sortedStates.Add(state);

					// layers ends as the highest slot found, e.g. states on layers 0 and 20 give
					// 2, which the increment below turns into three slots; maxAnimationTime is the
					// longest synced clip plus one second, the ceiling for packing time.
					var syncIndex = GetSyncIndex(state.layer);
					if (syncIndex >= 0)
					{
						layers = Mathf.Max(layers, syncIndex);
						maxAnimationTime = Mathf.Max(maxAnimationTime, state.clip.length + 1);
					}
				}
				
				sortedStates.Sort(AnimationStateComparison);
				
				if (sortedStates.Count >= short.MaxValue)
				{
					DebugEx.LogError("Too many animations! It cannot be synchronized as a short! " + name, this);
				}
				
				for(int i = 0; i < sortedStates.Count; i++)
				{
					stateToIndex.Add(sortedStates[i], i);
				}
					
				// A zero ceiling would leave no range to pack time into, so 1 is used.
				if (maxAnimationTime == 0)
				{
					DebugEx.LogWarning("AnimationSync: There is no animation lasting more than 0 seconds.");
					maxAnimationTime = 1; // needed for correct seriation
				}
			}
			
			// Turns the highest slot into a count; with no Animation this still gives one slot.
			layers++;
			
			lastObservedAnimation = observedAnimation;
			
			if (sortedStates.Count > invalidID)
			{
				DebugEx.LogError("invalidID must be increased " + invalidID + " / " + sortedStates.Count);
			}
		}
	}
	void Update()
	{
		// Per-frame path, used only when updates are not driven by serialization.
		if (!UPDATE_ON_SERIALIZATION && observedAnimation) // only in the player animation sync
		{
			if (this.isMine)
			{
				UpdateSend();
			}
			else
			{
				UpdateReceive();
			}
		}
		
		if (DEBUG_SYNC && currentAnimIndex != null && currentAnimIndex.Length >= this.layers)
		{
			DebugEx.Log(this.gameObject, string.Format("layers: {0} count: {1}", layers, sortedStates.Count));
			
			for(int i = 0; i < this.layers; i++)
			{
				string stateName = "?";
				// Debug output per slot, showing state name, time and speed.
				if (currentAnimIndex[i] == invalidID || sortedStates == null)
				{
					stateName = "INVALID";
				}
				else
				{
					var state = sortedStates[currentAnimIndex[i]];
					stateName = state ? state.name : "NULL";
				}
				
				DebugEx.Log(this.gameObject, string.Format("i:{0}:{1}\n{2}\nt:{3:0.00} s:{4:0.00}", i, currentAnimIndex[i], stateName, currentAnimTime[i], currentAnimSpeed[i]));
			}
		}
	}	
	
	static Stamp sendStamp = Stamp.New("AnimationSync.UpdateSend", true);
	void UpdateSend()
	{	
        updateStamp.Start();
		sendStamp.Start();
		// Exceptions are logged so the profiling stamps opened above are still ended.
		try
		{
			UpdateSendInternal();
        }
		catch (Exception e)
		{
			DebugEx.LogError("Exception on AnimationSync.UpdateSendInternal: " + e);
		}
		sendStamp.End();
        updateStamp.End();
	}

	void UpdateSendInternal()
	{
		if (observedAnimation == null)
		{
			DebugEx.LogError("Cannot sync-send: Observed animation is null");
			return;
		}
		
		if (!this.isMine)
		{
			DebugEx.LogError("Cannot sync-send: its not mine");
			return;
		}
		
		RefreshSortedAnimationList();
		
		// A new player was received
		if (currentAnimIndex == null || this.layers != currentAnimIndex.Length)
		{
			currentAnimIndex = new int[this.layers];
		}
		
		if (currentAnimTime == null || this.layers != currentAnimTime.Length)
		{
			currentAnimTime = new float[this.layers];
		}
		
		if (currentAnimSpeed == null || this.layers != currentAnimSpeed.Length)
		{
			currentAnimSpeed = new float[this.layers];
		}
		
		// Every slot starts invalid, so a layer where no state is found sends invalidID.
		for(int i = 0; i < currentAnimIndex.Length; i++)
		{
			currentAnimIndex[i] = invalidID;
		}
		
		bool multilayerSupported = true;
		
		for(int i = 0; i < this.layers; i++)
		{
			int layer = SyncIndexToLayer(i);

			AnimationState state;

			if (aeh && USE_OPTIMIZED_SYNC)
			{
				// Once a forced idle has been chosen, later layers skip the handler and also take
				// the idle state, so every slot sends it.
				state = multilayerSupported ? aeh.GetCurrentAnim(layer) : null;

				// search for the idle animation and force the others?
				if (Customization.IsActive && state && i == 0 )
				{
					foreach( var ca in CharAnimation.CharAnimations)
					{
						if( !ca.Owned)
						{
							foreach( var clipName in ca.animationNames)
							{
								if( clipName == state.name)
								{
									multilayerSupported = false;
									break;
								}
							}
						}
                    }
				}

				if( !multilayerSupported)
				{
					var idleName = "none_idle_soft";
					state = aeh.Anim[idleName];
					if( state == null)
					{
						DebugEx.LogWarning("Forced anim not found: " + idleName);
                    }
				}
			}
			else
			{
				// In some cases (c4) the speed of the animations is 0 because we use Animation.blendLinear
				state = AnimationEx.GetPlayingAnim(observedAnimation, layer);
			}

			if (state)
			{
				// An _fps variant is sent as its base clip, e.g. run_fps as run, looked up through
				// the handler.
				if (DebugEx.UseFPSAnimations && aeh && state.name.EndsWith("_fps"))
				{
					state = aeh.Anim[state.name.Replace("_fps", String.Empty)];
				}

				if (stateToIndex.ContainsKey(state))
				{
					currentAnimIndex[i] = stateToIndex[state];
				}
				else
				{
					DebugEx.LogError("State to index not found for: " + state.name);
					// IndexOf gives -1 for a state not in the list; the receiver logs such an
					// index as out of bounds.
					currentAnimIndex[i] = sortedStates.IndexOf(state);
				}
			}
			else
			{
				currentAnimIndex[i] = invalidID;
			}
			
			// Repeat folds looping time into one clip length, e.g. time 5.5 on a 2 s clip gives
			// 1.5, keeping it under maxAnimationTime.
			currentAnimTime[i] = state ? Mathf.Repeat(state.time, state.clip.length) : 0;
			if (currentAnimTime[i] > maxAnimationTime)
			{
				DebugEx.LogError("currentAnimTime[i] " + currentAnimTime[i] + " > state.clip.length " + state.clip.length + " state.name " + state.name + " state.time " + state.time);	
			}
			
			currentAnimSpeed[i] = state ? state.speed : 0;
		}
	}
	

    static Stamp receiveStamp = Stamp.New("AnimationSync.UpdateReceive", true);
	void UpdateReceive()
	{
        updateStamp.Start();
        receiveStamp.Start();
		try
        {
			UpdateReceiveInternal();
        }
		catch (Exception e)
		{
			DebugEx.LogError("Exception receiving on AnimationSync.UpdateReceiveInternal: " + e);
		}
        receiveStamp.End();
        updateStamp.End();
	}
	
	static bool USE_SMOOTH { get { return DebugEx.Instance && DebugEx.Instance.debugAnimSyncSmooth; } }
	float NEXT_ELAPSED_WEIGHT { get { return nextElapsedWeight; } }
	float nextElapsedWeight = 0.02f;
	float SPEED_CATCH_K { get { return speedCatchK; } }
	float speedCatchK = 0.01f;
	
	float lastReceiveTime = 0;
	float elapsedSinceLastReceive = 0;
	void UpdateReceiveInternal()
	{
		if (observedAnimation == null)
		{
			// can spam log on a prefab
			DebugEx.LogWarning("Cannot sync-receive: Observed animation is null on " + this.name, this);
			return;
		}
		
		if (this.isMine)
		{
			DebugEx.LogError("Cannot sync-receive: is mine");
			return;
		}
		
		RefreshSortedAnimationList();
		
		// elapsedSinceLastReceive is a moving average of gaps between receives: the first gap is
		// taken as is, and later ones weigh 0.02, e.g. an average of 0.1 and a new gap of 0.2 give
		// 0.102.
		if (lastReceiveTime != 0)
		{
			float elapsed = Time.realtimeSinceStartup - lastReceiveTime;
			
			if (elapsedSinceLastReceive == 0)
			{
				elapsedSinceLastReceive = elapsed;
			}
			else
			{
				elapsedSinceLastReceive = elapsedSinceLastReceive * (1 - NEXT_ELAPSED_WEIGHT) + elapsed * NEXT_ELAPSED_WEIGHT;
			}
		}
		
		lastReceiveTime = Time.realtimeSinceStartup;
		
		if (currentAnimIndex != null && currentAnimTime != null)
		{
			if (aeh)
			{
				for (int i = 0; i < layers; i++)
				{
					var layer = SyncIndexToLayer(i);
					
					AnimationState currentState = null;
					if (currentAnimIndex[i] != invalidID)
					{
						var index = currentAnimIndex[i];
						// Indexes outside the local list are logged and the slot is treated as
						// having no state.
						if (index >= 0 && index < sortedStates.Count)
						{
							currentState = sortedStates[index];
						}
						else
						{
							DebugEx.LogError("CurrentAnimIndex is out of bounds: " + index + " on layer: " + i + " sortedStates: " + sortedStates.Count + " observed: " + (observedAnimation ? observedAnimation.name : "null"));
						}
					}
					
					// The reception is asynchronous, a chaos! these times can be wrong! because .state is received before currentAnimIndex and/or other layer happened
					if (currentState)
					{
						if (!aeh.IsPlaying(currentState.name))
						{
							aeh.CrossFade(currentState.name);
						}
						
						currentState.speed = currentAnimSpeed[i]; // we need to send speed, because cooldowns and such
						// Paused states, and the non-smooth mode, snap to the received time.
						if (currentState.speed == 0 || !USE_SMOOTH)
						{
							currentState.time = currentAnimTime[i];
						}
						else
						{
							// that 0.05 is a magic number, it works with W and you'll find it in aeh.UpdateSpeed too
							float elapsedError = currentAnimTime[i] - currentState.time;
							// An error over 0.8 s, or receives averaging under 0.05 s apart, snap
							// the time; otherwise speed is nudged toward the sender, e.g. an error
							// of 0.2 over a 0.1 s average adds 0.02.
							if (Mathf.Abs(elapsedError) > 0.8f || elapsedSinceLastReceive < 0.05f)
							{
								currentState.time = currentAnimTime[i];
							}
							else
							{
								currentState.speed += elapsedError / elapsedSinceLastReceive * this.SPEED_CATCH_K;
							}
						}
					}
					else
					{
						// With nothing to play on this slot, whatever the handler plays on that
						// layer is stopped.
						currentState = aeh.GetCurrentAnim(layer);
						
						if (currentState)
						{
							aeh.Stop(currentState.name);
						}
					}
				}
			}
			else
			{
				// order is important
				int stateIndex = 0;
				
				foreach (AnimationState state in sortedStates)
				{
					for (int i = 0; i < layers; i++)
					{
						var layer = SyncIndexToLayer(i);
						if (state.layer == layer)
						{
							if (stateIndex == this.currentAnimIndex[i])
							{
								float fadeLength = 0.1f;
								
								if (aeh)
								{
									AnimationData data = aeh[state.name];
									
									if (data != null)
									{
										fadeLength = data.fadeLength;
									}
								}
								
								observedAnimation.CrossFade(state.name, fadeLength);
								
								if (aeh == null)
								{
									state.wrapMode = WrapMode.ClampForever;
								}
								
								state.speed = currentAnimSpeed[i];
								
								// Time is only pulled back, or set while paused; a local clip
								// running behind keeps playing at the received speed.
								if (state.speed == 0 || state.time > currentAnimTime[i])
								{
									state.time = currentAnimTime[i];
								}
									
								// old comment: hack: animation Blending to upperBody layer is not working ramdomly (no animation mixing :S) (29/1/2012)
								if (state.layer != 0)
								{
									// Non-base layers ease their weight toward 1 at ten times the
									// frame time; the 1.1 target is clamped, so full weight is
									// actually reached.
									state.weight = Mathf.Clamp01(Mathf.Lerp(state.weight, 1.1f, Time.deltaTime * 10));
								}
							}
							else
							{
								// Invalid is not sent on the upperbody but you have to stop it really
								if (currentAnimIndex[i] == invalidID)
								{
									if (state.layer != 0 && state.weight > 0.1f)
									{
										state.weight = Mathf.Lerp(state.weight, 0, Time.deltaTime * 10);
									}
									else
									{
										observedAnimation.Stop(state.name);
									}
								}
							}
						}
					}
					
					stateIndex++;
				}
			}
		}
	}
}
