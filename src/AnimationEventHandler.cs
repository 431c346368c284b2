/*
 * Builds a character's animation set from the inspector-defined AnimationData list, then plays
 * animations, answers tag-based queries and relays animation events. Awake calls Apply, which
 * registers each clip on the Animation component and fills the name, tag and weapon-tag lookup
 * tables. Those tables drive the random, directional and magnitude-based selection helpers, and
 * the Play, CrossFade and UpdateMoveAnim calls record each layer's current state. LateUpdate
 * clears the IsPlaying caches and starts or stops the looping sound tied to the weighted current
 * animations. Event methods forward each animation event to the hierarchy under `from`, and some
 * of them only do so when Net.IsMine is true.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
/**
 * It is use to add events to animation and for storing an playing animations.
 * It also caches calls to IsPlaying.
 */
[AddComponentMenu("Char/Event Handler")]
[RequireComponent(typeof(Animation))]
public class AnimationEventHandler : MonoBehaviour
{
	public AnimationData[] datas;
	
	private Animation anim = null;
	private AnimationState[] complementAnimsCache = null;
	private Dictionary<string, AnimationData> nameToData = new Dictionary<string, AnimationData>();
	private Dictionary<string, float> nameToSpeedFactor = new Dictionary<string, float>();
	private Dictionary<AWTag, List<AnimationData>> awtagToAnimations = new Dictionary<AWTag, List<AnimationData>>();
	private Dictionary<AnimationTag, List<AnimationData>> tagToAnimations = new Dictionary<AnimationTag, List<AnimationData>>();
	
	// To avoid 2 CrossFades with the same animation, producing a extrange effect, In some cases,
	// lastPlayedAnimName store the last played animation.
	public string lastPlayedAnimName = string.Empty;
	
	private Dictionary<int, AnimationState> currentLayerAnim = new Dictionary<int, AnimationState>();
	
	public Transform from;
	bool isMine = false;
	
	//IsPlaying cache
	private Hashtable isPlayingCache = new Hashtable();
	private Hashtable isPlayingTagCache = new Hashtable();
	private Hashtable isPlayingWeaponTagCache = new Hashtable();
	private CharacterUserInput cui = null;
	private int cacheFramesLeft = 0;
	private int clearCacheFrameCount = 0;
	private AudioSource source = null;
	private AudioClip lastClip = null;
	private bool sourceInitialized = false;
	
	//MoveAnim
	private WeaponTag moveAnimWT = WeaponTag.none;
	private AnimationTag moveAnimAT = new AnimationTag();
	
	/// <summary>
	/// Rebuilds every lookup table from `datas`. It needs `anim` to be set, so Awake assigns it
	/// first.
	/// </summary>
	void Apply()
	{
		if(DebugEx.Instance && DebugEx.Instance.debugSkipAnimationEventHandlerApply) return;
		
		nameToData.Clear();
		nameToSpeedFactor.Clear();
		awtagToAnimations.Clear();
		tagToAnimations.Clear();
		if(anim == null)
		{
			DebugEx.LogWarning("AnimationEventHandler could not found an Animation.", this);
			return;
		}		
		
		// Only logs if the Animation component already holds any state, and logs at most once. It
		// then goes on to apply anyway.
		foreach(AnimationState clip in anim)
		{
			DebugEx.LogError("AnimationEventHandler: observed animation must be empty before apply: " + anim.name + " " + clip, this);
			break;
		}
		
		foreach(AnimationData data in datas)
		{
			data.wrapMode = data.WrapMode;
			// Removes any state already on the component under the same clip name, so the AddClip
			// below does not collide with it.
			if(data.clip && anim[data.clip.name] != null) anim.RemoveClip(data.clip.name);
		}
		
		//Add animations
		foreach(AnimationData data in datas)
		{
			// Skips entries with no clip, entries marked ignored, and dev-only entries when the
			// game is not in DevMode.
			if(data.clip == null  || data.ignored || (!Game.DevMode && data.dev)) continue;
			anim.AddClip(data.clip, data.clip.name);
			anim[data.clip.name].layer = data.layer;
			anim[data.clip.name].wrapMode = data.WrapMode;
			anim[data.clip.name].blendMode = data.blendMode;
			// On a duplicate name the later entry replaces the earlier one in nameToData, but both
			// entries stay in the tag lists.
			if(nameToData.ContainsKey(data.clip.name)) DebugEx.LogWarning("Duplicated clip name found: " + data.clip.name);
			nameToData[data.clip.name] = data;
			AWTag tag = new AWTag();
			tag.animationTag = data.tag;
			tag.weaponTag = data.weapon;
			if(!awtagToAnimations.ContainsKey(tag)) awtagToAnimations.Add(tag, new List<AnimationData>());
			awtagToAnimations[tag].Add(data);
			
			if(!tagToAnimations.ContainsKey(data.tag)) tagToAnimations.Add(data.tag, new List<AnimationData>());
			tagToAnimations[data.tag].Add(data);
			
			// Speed factor is clip length over distance. For example, a 1.2 s clip that covers 2.4
			// units gives 0.5, so a move speed of 4 later yields an animation speed of 2. A
			// distance of 0 leaves the clip without a factor.
			if(data.distance != 0f) nameToSpeedFactor[data.clip.name] = data.clip.length / data.distance;
			
			// clipsDefined is static and shared by every handler. Because AddEvent changes the
			// clip itself, a clip that several characters share gets its events only once.
			if(!clipsDefined.Contains(data.clip))
			{
				clipsDefined.Add(data.clip);
			
				foreach(EventData ed in data.events)
				{
					
					if(ed.functionName == string.Empty) 
					{
						DebugEx.LogWarning("Function name not defined for an animation event in: " + data.clip.name, this);
						continue;
					}
					data.clip.AddEvent(ed.CreateAnimationEventData());
				}
			}
		}
	}
	
	
	public Animation Anim
	{
		get{ return anim; }
	}

	/// <summary>
	/// Built lazily on first access and never rebuilt. It returns null while `anim` is missing. It
	/// keeps the states whose layer has a positive AnimationSync sync index.
	/// </summary>
	public AnimationState[] ComplementAnims
	{//Fill the cache with all animations that has form a sync layer
		get
		{
			if(complementAnimsCache == null && anim)
			{
				List<AnimationState> complementAnimsCacheList = new List<AnimationState>();
				foreach(AnimationState s in this.anim)
				{
					if(AnimationSync.GetSyncIndex(s.layer) > 0) complementAnimsCacheList.Add(s);
				}
				complementAnimsCache = complementAnimsCacheList.ToArray();
			}
			return complementAnimsCache;
		}
	}
	
	public string LastPlayedAnimName
	{
		get
		{
			return lastPlayedAnimName;
		}
	}
	
	/// <summary>
	/// Each name matches a public method of this class that takes an AnimationEvent, so an
	/// animation event can target it by function name.
	/// </summary>
	public static string[] GetFunctionNames()
	{
		return new string[] {"HitTime", "SpawnTime", "TrailBeginTime", "TrailEndTime", "FootstepTime", "MoveTime", "StartRagdoll", "RemoveCollision", "SoundTime", "ReloadTime", "Invoke"};
	}
	
	//Events
	public void HitTime(AnimationEvent ae)
	{
		// Each simple event handler relays the event as "On" plus its own name to every component
		// under `from`. A missing receiver is not an error.
		if(from) from.BroadcastMessage("OnHitTime", ae, SendMessageOptions.DontRequireReceiver);		
	}	
	
	public void SpawnTime(AnimationEvent ae)
	{
		if(!from) return;
		
		from.BroadcastMessage("OnSpawnTime", ae, SendMessageOptions.DontRequireReceiver);
		
		//Check for scripted format
		string sp = ae.GetStringParameter();
		string[] scriptedParams = sp.Split(new char[] {';'});
		
		foreach(string scriptedParam in scriptedParams)
		{
			string boneName = string.Empty;
			Transform bone = null; 
			string prefabName = string.Empty;
	
			
			if(scriptedParam.IndexOf(':') != -1)
			{
				string[] tokens = scriptedParam.Split(new char[] { ':'});
				boneName = tokens[0];
				// Only the first two ':'-separated tokens are used.
				prefabName = tokens[1];
			} else prefabName = scriptedParam;
			
			
			
			bool childParticle = boneName.StartsWith("*");
		
			if(childParticle) boneName = boneName.Substring(1);
	
			if(!string.IsNullOrEmpty(boneName))
			{
				// The search includes inactive children and takes the first transform whose name
				// matches.
				foreach(Transform t in from.GetComponentsInChildren<Transform>(true))
				{
					if(t.name == boneName)
					{
						bone = t;
						break;
					}
				}//for each child of from
				
				// When the bone is missing the warning is shown, and the prefab still spawns at
				// `from` below.
				if(bone == null) 
				{
					string msg = "Bone not found: " + boneName + " at: " + base.name;
					DebugEx.LogWarning(msg);
					DebugEx.DropText(from.gameObject, msg);
				}//if bone not found
			}//if not empty bone name
			
			if(!string.IsNullOrEmpty(prefabName))
			{
				GameObject newObject = AtmoResources.Instantiate(prefabName, bone ? bone : from, childParticle);
				if(newObject)
				{
					if(!childParticle)
					{
					ParticleAnimator pa = newObject.GetComponent<ParticleAnimator>();
				
					// Evaluated as (pa && pa.autodestruct) || TimedDestructor present. Only
					// non-child spawns that destroy themselves are tracked in Particles.
					if(pa && pa.autodestruct || newObject.GetComponent<TimedDestructor>()) Particles.Add(newObject);
					}
				}
				else 
				{
					string msg = "Prefab not found: " + prefabName + " at: " + base.name;
					DebugEx.LogWarning(msg);
					DebugEx.DropText(from.gameObject, msg);
				}//if newObject
			}//if not empty prefab name
		}
	}
	
	public void Spawned(AnimationEvent ae)
	{
		if(from) from.BroadcastMessage("OnSpawned", ae, SendMessageOptions.DontRequireReceiver);
	}

	public void TrailBeginTime(AnimationEvent ae)
	{
		if(from) from.BroadcastMessage("OnTrailBeginTime", ae, SendMessageOptions.DontRequireReceiver);
	}

	public void TrailEndTime(AnimationEvent ae)
	{
		if(from) from.BroadcastMessage("OnTrailEndTime", ae, SendMessageOptions.DontRequireReceiver);
	}

	public void FootstepTime(AnimationEvent ae)
	{
		if(from) from.BroadcastMessage("OnFootstepTime", ae, SendMessageOptions.DontRequireReceiver);
	}
	
	
	public void StartTime(AnimationEvent ae)
	{
		if(from) from.BroadcastMessage("OnStartTime", ae, SendMessageOptions.DontRequireReceiver);
	}
	
	public void ComboBeginTime(AnimationEvent ae)
	{
		if(from) from.BroadcastMessage("OnComboBeginTime", ae, SendMessageOptions.DontRequireReceiver);
		
	}
	
	public void ComboEndTime(AnimationEvent ae)
	{
		if(from) from.BroadcastMessage("OnComboEndTime", ae, SendMessageOptions.DontRequireReceiver);
		
	}
	
	public void MoveTime(AnimationEvent ae)
	{
		if(from) from.BroadcastMessage("OnMoveTime", ae, SendMessageOptions.DontRequireReceiver);
		
	}
	
	public void StartRagdoll(AnimationEvent ae)
	{
		if(from) from.BroadcastMessage("OnStartRagdoll", ae, SendMessageOptions.DontRequireReceiver);
	}
	
	
	public void RemoveCollision(AnimationEvent ae)
	{
		if(from) from.BroadcastMessage("OnRemoveCollision", ae, SendMessageOptions.DontRequireReceiver);
	}
	
	public void SoundTime(AnimationEvent ae)
	{
		//Because they are played on the audio of the eye, we cannot
		//let non mine objects to play sounds.
		if(!isMine) return;
				
		if(from)
		{
			from.BroadcastMessage("OnSoundTime", ae, SendMessageOptions.DontRequireReceiver);
			string name = ae.GetStringParameter();
			if(!string.IsNullOrEmpty(name))
			{
				// Searches from this object upward for an AudioSource on each call, independently
				// of the `source` field used in LateUpdate.
				AudioSource source = ComponentEx.FindInParents<AudioSource>(this.gameObject);
				if(source == null) DebugEx.LogError("Could not find an AudioSource to play a SoundTime event on: " + ae.animationState.name);
				else Net.PlaySound(source, name, true);
			}	
		}
	}
	
	public void ReloadTime(AnimationEvent ae)
	{
		if(!isMine) return;
		if(from) from.BroadcastMessage("OnReloadTime", ae, SendMessageOptions.DontRequireReceiver);
	}
	
	/// <summary>
	/// Unlike the other handlers, this one broadcasts the event's string parameter itself as the
	/// message name, with no argument.
	/// </summary>
	public void Invoke(AnimationEvent ae)
	{
		if(!isMine) return;
		if(from)
		{
			if(string.IsNullOrEmpty(ae.stringParameter))
			{
				DebugEx.LogWarning("string parameter is empty on Invoke event on: " + ae.animationState.name);
				return;
			}
			
			from.BroadcastMessage(ae.stringParameter, SendMessageOptions.DontRequireReceiver);
		}
	}
	
	public void Awake()
	{
		anim = base.animation;
		if(anim == null) DebugEx.LogError("Animation component required by AnimationEventHandler.", this);
		
		// Apply runs in Awake so the clips are already registered when other components call Play
		// or CrossFade in their Start.
		Apply();
		
	}
	
	public void Start()
	{
		isMine = Net.IsMine(gameObject);
		cui = GetComponent<CharacterUserInput>();
		// With no explicit target, events go to the parent transform.
		if(from == null) from = transform.parent;
		
		Net.RegisterClips(this.gameObject);
		
	}
	
	/// <summary>
	/// Returns the state last recorded for the layer by Play or CrossFade. If that state has
	/// stopped, it is replaced with whatever GetPlayingAnim reports for the layer. A layer never
	/// played through this class returns null.
	/// </summary>
	public AnimationState GetCurrentAnim(int layer)
	{
		if(anim == null) 
		{
			DebugEx.LogError("AEH was not Awaken yet");
			return null;
		}
		if(currentLayerAnim.ContainsKey(layer))
		{
			AnimationState state = currentLayerAnim[layer];
			if(state && !anim.IsPlaying(state.name)) currentLayerAnim[layer] = anim.GetPlayingAnim(layer);
		}
		return currentLayerAnim.ContainsKey(layer) ? currentLayerAnim[layer] : null;
	}
	
	
	
	/// <summary>
	/// Keys the state by its own layer, so a later play on the same layer replaces the earlier
	/// entry.
	/// </summary>
	private void UpdateCurrentAnim(AnimationState state)
	{
		if(currentLayerAnim == null)
		{
			DebugEx.LogError("currentLayerAnim is null");
			return;
		}
		if(state == null)
		{
			DebugEx.LogError("AEH: current animation is null. An animation may not be properly defined.");
			return;
		}
		currentLayerAnim[state.layer] = state;
	}
	
	private static List<AnimationClip> clipsDefined = new List<AnimationClip>();		
		
	public void LateUpdate()
	{
		clearCacheFrameCount = (cui != null && cui.handleInput) ? 0 : 2;
		clearCacheFrameCount = 0;
		
		// The three IsPlaying caches are cleared once cacheFramesLeft reaches
		// clearCacheFrameCount. With a count of 0, they are cleared on every LateUpdate.
		if(cacheFramesLeft < clearCacheFrameCount) cacheFramesLeft++;
		else
		{//Clear animation state cache
			isPlayingCache.Clear();	
			isPlayingTagCache.Clear();
			isPlayingWeaponTagCache.Clear();
			cacheFramesLeft = 0;
		}
		
		
		// The source is looked up once: first on this object, then on the parent. If both are
		// missing, sounds stay disabled for the component's lifetime.
		if(!sourceInitialized)
		{
			sourceInitialized = true;
			source = audio;
			//Try parent
			if(source == null && transform.parent) source = transform.parent.audio;
			
			if(source == null) DebugEx.LogWarning("AudioSource not found on: " + name + " Animation sounds will not play.", this);
		}
		
		if(source && anim)
		{
			AudioClip clip = null;
			// While time is almost stopped no clip is chosen, so the sound started last is stopped
			// below.
			if(TimeEx.TimeScale > 0.01f)
			{
				// When several weighted layers define a sound, the one visited last in the
				// dictionary wins.
				foreach(KeyValuePair<int, AnimationState> kvp in currentLayerAnim)
				{
					AnimationState state = kvp.Value;
					if(state && state.weight > .1f)
					{
						AnimationData ad = this[state.name];
						if(ad && !string.IsNullOrEmpty(ad.sound)) clip = AudioClipHolder.Get(ad.sound);
					}
				}
			}
			if(clip)
			{
				// The sound restarts only if it is not already playing, so calling this every
				// frame does not retrigger it.
				if(!source.IsPlaying(clip))	AudioEx.Play(source, clip, 1f);
			}
			else 
			{
				// Stops the source only when the clip it started is still playing. A sound started
				// elsewhere is left alone.
				if(lastClip && source.IsPlaying(lastClip)) AudioEx.Stop(source);
			}
			lastClip = clip;	
		}
		
	}
	
	public bool Play(AnimationData data)
	{
		if(anim == null) 
		{
			DebugEx.LogError("AEH was not Awaken yet");
			return false;			
		}
		if(data == null || data.clip == null) return false;
		AnimationState state = anim[data.clip.name];
		if(state == null)
		{
			DebugEx.LogError("Play: No AnimationState found for the requested data: " + data.clip.name);
			return false;
		}
		lastPlayedAnimName = data.clip.name;
		// StopAll stops every other animation, not just those on the clip's layer. The current
		// layer state is recorded only if Play succeeds.
		bool result = anim.Play(data.clip.name, PlayMode.StopAll);
		if(result) UpdateCurrentAnim(state);
		return result;
	}
	
	public void Stop(string name)
	{
		if(anim == null) 
		{
			DebugEx.LogError("AEH was not Awaken yet");
			return;			
		}		
		anim.Stop(name);
	}
	
	/// <summary>
	/// Unlike Play, this records the state whether or not the fade actually starts. It returns null
	/// when the data, its clip or its registered state is missing.
	/// </summary>
	public AnimationState CrossFade(AnimationData data, PlayMode playMode)
	{
		if(anim == null) 
		{
			DebugEx.LogError("AEH was not Awaken yet");
			return null;			
		}		
		if(data == null || data.clip == null) return null;
		AnimationState state = anim[data.clip.name];
		if(state == null) return null;
		lastPlayedAnimName = data.clip.name;
		if(data.CrossFadeStopsAnimFirst && state.wrapMode == WrapMode.ClampForever && state.enabled)
		{
			// The log is skipped for clips whose name contains "idle".
			if(!state.clip.name.Contains("idle"))
			{
				DebugEx.Log("CrossFade is canceling anim: " + state.name, this);
			}
			anim.Stop(state.name); //Required because it was causing a bug where forever playing animations continue playing when they are crossfaded
		}
		
		anim.CrossFade(data.clip.name, data.fadeLength, playMode);
		
		UpdateCurrentAnim(state);
		
		return state;
		
	}

	public AnimationState CrossFadeQueued(AnimationData data, bool duplicate)
	{
		if(anim == null) 
		{
			DebugEx.LogError("AEH was not Awaken yet");
			return null;			
		}		
		if(data == null || data.clip == null) return null;
		AnimationState state = anim[data.clip.name];
		if(state == null) return null;
		lastPlayedAnimName = data.clip.name;
		
		// This check only runs in DevMode. It looks for an AnimationSync below this object or in
		// its parents.
		if(duplicate && Game.DevMode)
		{
		GameObject owner = this.gameObject;
		if(base.GetComponentInChildren<AnimationSync>() != null || ComponentEx.FindInParents(owner, typeof(AnimationSync)) != null)
		{
			DebugEx.LogError("duplicating animation states cannot be used with AnimationSync");
		}
		}
		
		// With duplicate set, PlayNow starts a copy of the state at once. Otherwise the fade waits
		// for the other animations to complete. When the call returns a state, that state is the
		// one recorded and returned.
		AnimationState queuedState = anim.CrossFadeQueued(data.clip.name, data.fadeLength, duplicate ? QueueMode.PlayNow : QueueMode.CompleteOthers, PlayMode.StopSameLayer);
		if(queuedState != null) state = queuedState;
		
		UpdateCurrentAnim(state);
		
		return state;
		
	}	
	
	public AnimationState CrossFadeQueued(string animName, bool duplicate)
	{
		AnimationData data = this[animName];
		if(data == null) return null;
		return CrossFadeQueued(data, duplicate);
	}	

	public AnimationState CrossFade(AnimationData data)
	{
		return CrossFade(data, PlayMode.StopSameLayer);
	}
	
	public AnimationState CrossFade(string name, PlayMode playMode)
	{
		AnimationData data = this[name];
		if(data == null) return null;
		return CrossFade(data, playMode);
	}
	
	public AnimationState CrossFade(string name)
	{	
		AnimationState result = CrossFade(name, PlayMode.StopSameLayer);
		// CrossFade has already recorded the state, so this second call only adds an error log
		// when the name is unknown and the result is null.
		UpdateCurrentAnim(result);
		return result;
	}
	
	/// <summary>
	/// True if any clip registered under the tag is playing, checked through IsPlaying(string). The
	/// cached answer is only read while clearCacheFrameCount is nonzero.
	/// </summary>
	public bool IsPlaying(AnimationTag tag)
	{
		if(clearCacheFrameCount != 0 && isPlayingTagCache[tag] != null) return (bool)isPlayingTagCache[tag];
		bool playing = false;
		List<AnimationData> animList = this[tag];
		if(animList != null)
		{
			foreach(AnimationData data in animList)
			{
				if(data.clip != null && this.IsPlaying(data.clip.name))
				{
					playing = true;
					break;
				}
			}
		}
		isPlayingTagCache[tag] = playing;
		return playing;
	}
	
	/// <summary>
	/// Same check as the tag overload, but restricted to clips registered under both this weapon
	/// tag and this animation tag.
	/// </summary>
	public bool IsPlaying(WeaponTag wTag, AnimationTag aTag)
	{
		if(anim == null)
		{
			DebugEx.LogError("AEH was not Awaken yet");
			return false;
		}
		
		AWTag awt = new AWTag();
		awt.weaponTag = wTag;
		awt.animationTag = aTag;
		if(clearCacheFrameCount != 0 && isPlayingWeaponTagCache[awt] != null) return (bool)isPlayingWeaponTagCache[awt];
		bool playing = false;
		List<AnimationData> animList = this[awt];
		if(animList != null)
		{
			foreach(AnimationData data in animList)
			{
				if(data.clip != null && this.IsPlaying(data.clip.name))
				{
					playing = true;
					break;
				}
			}
		}
		isPlayingWeaponTagCache[awt] = playing;
		return playing;
	}
	
	public bool IsPlaying(string name)
	{
		if(anim == null)
		{
			DebugEx.LogError("AEH was not Awaken yet");
			return false;
		}
		
		if(clearCacheFrameCount != 0 && isPlayingCache[name] != null) return (bool)isPlayingCache[name];
		AnimationState state = anim[name];
		bool playing = anim.IsPlaying(name) && state != null && state.enabled;
		// ClampForever states keep reporting as playing after their last frame. Past the clip's
		// end they count as stopped unless their data sets IsPlayingReturnsTrueForever. For
		// example, at time 1.3 on a 0.8 s clip the result is false.
		if(playing && state.wrapMode == WrapMode.ClampForever)
		{//anim.IsPlaying returns true forever with clamp forever animations
			if(state.time >= state.clip.length)
			{//Active forever
				AnimationData ad = this[name];
				if(ad == null || !ad.IsPlayingReturnsTrueForever) playing = false;
			}
		}
		isPlayingCache[name] = playing;
		return playing;
	}
	
	public float PlayingTime01(string name)
	{
		if(anim == null)
		{
			DebugEx.LogError("AEH was not Awaken yet");
			return 0f;
		}		
		AnimationState state = anim[name];
		if(state == null) return 0f;
		// Clamped to 0..1, so a looping state past its first cycle reports 1.
		return Mathf.Clamp01(state.time/state.clip.length);
	}	

	public float GetSpeed(string animName,float moveSpeed)
	{
		// A clip with no distance defined reports a neutral speed of 1 whatever the move speed is.
		if(nameToSpeedFactor.ContainsKey(animName)) return moveSpeed * nameToSpeedFactor[animName];
		return 1.0f;
	}

	public void UpdateSpeed(string animName,float moveSpeed)
	{
		if(anim == null) 
		{
			DebugEx.LogError("AEH was not Awaken yet");
			return;
		}
		// Clips without a speed factor keep their current speed.
		if(nameToSpeedFactor.ContainsKey(animName)) anim[animName].speed = moveSpeed * nameToSpeedFactor[animName];
	}
	
	public AnimationData this[string name]
	{
		get
		{
			if(name == null) return null;
			return nameToData.ContainsKey(name) ? nameToData[name] : null;
		}
	}
	
	/// <summary>
	/// An unknown tag yields a new empty list instead of null. For a known tag, the internal list
	/// itself is returned, so changing it changes the lookup.
	/// </summary>
	public List<AnimationData> this[AWTag tag]
	{
		get
		{
			if(!awtagToAnimations.ContainsKey(tag)) return new List<AnimationData>();
			return awtagToAnimations[tag];
		}
	}
	
	public List<AnimationData> this[AnimationTag tag]
	{
		get
		{
			if(!tagToAnimations.ContainsKey(tag)) return new List<AnimationData>();
			return tagToAnimations[tag];
		}
	}
	
	public AnimationData GetRandomContaining(BaseAnimationTag bTag, WeaponTag wTag, AnimationTag aTag, string name)
	{
		AWTag awt = new AWTag();
		awt.weaponTag = wTag;
		awt.animationTag = aTag;		
		List<AnimationData> animList = this[awt];
		if(animList == null) return null;
		List<AnimationData> list = new List<AnimationData>();
		foreach(AnimationData data in animList)
		{
			if(data.clip == null) continue;
			string clipName = data.clip.name;
			// Matches by substring of the clip name, for example "attack" matches
			// "sword_attack_02". The choice among the matches then prefers the exact base tag.
			if(clipName.Contains(name) == false) continue;
			list.Add(data);
		}
		return GetBestByBaseTag(list, bTag, true);
	}
	
	public bool HasTag(WeaponTag wTag, AnimationTag aTag)
	{
		AWTag tag = new AWTag();
		tag.animationTag = aTag;
		tag.weaponTag = wTag;
		return this[tag].Count > 0;
	}
	
	public AnimationData GetRandomByTag(BaseAnimationTag bTag, WeaponTag wTag, AnimationTag aTag)
	{
		return GetRandomByTag(bTag, wTag, aTag, true, true);
	}
	
	public AnimationData GetRandomByTag(BaseAnimationTag bTag, WeaponTag wTag, AnimationTag aTag, bool tryWithNoneBase, bool tryWithNoneWeapon)
	{
		AWTag awt = new AWTag();
		awt.animationTag = aTag;
		awt.weaponTag = wTag;
		// Falls back to WeaponTag.none only when the weapon combination has no entry at all. The
		// recursive call passes false, so the fallback happens at most once.
		if(!awtagToAnimations.ContainsKey(awt)) return wTag == WeaponTag.none || !tryWithNoneWeapon ? null : GetRandomByTag(bTag, WeaponTag.none, aTag, tryWithNoneBase, false);
		List<AnimationData> list = awtagToAnimations[awt];
		return GetBestByBaseTag(list, bTag, tryWithNoneBase);
	}
	
	/// <summary>
	/// Picks at random among entries with exactly the given base tag. Entries whose base tag is
	/// none are used only if none match exactly and tryWithNoneBase is true. It returns null when
	/// both groups are empty.
	/// </summary>
	private static AnimationData GetBestByBaseTag(List<AnimationData> list, BaseAnimationTag bTag, bool tryWithNoneBase)
	{
		if(list == null) return null;
		List<AnimationData> list1, list2;
		SeparateByBaseTag(list, out list1, out list2, bTag);
		
		if(list1.Count > 0) return list1[Random.Range(0, list1.Count)];
		if(tryWithNoneBase && list2.Count > 0) return list2[Random.Range(0, list2.Count)];
		
		return null;
	}
	
	/// <summary>
	/// Entries with a different, non-none base tag go into neither list, and neither do entries
	/// without a clip.
	/// </summary>
	private static void SeparateByBaseTag(List<AnimationData> list, out List<AnimationData> list1, out List<AnimationData> list2, BaseAnimationTag bTag)
	{
			list1 = new List<AnimationData>();
			list2 = new List<AnimationData>();

			foreach(AnimationData data in list)
			{
				if(data.clip == null) continue;
				if(data.baseTag == bTag) list1.Add(data);
				else if(data.baseTag == BaseAnimationTag.none) list2.Add(data);
			}		
		
	}
	
	public AnimationData GetFirstByTagDirection(BaseAnimationTag bTag, WeaponTag wTag, AnimationTag aTag, DirectionTag dir)
	{
		AWTag awt = new AWTag();
		awt.animationTag = aTag;
		awt.weaponTag = wTag;
		// Recursion stops at WeaponTag.none because that key is not retried.
		if(!awtagToAnimations.ContainsKey(awt)) return wTag == WeaponTag.none ? null : GetFirstByTagDirection(bTag, WeaponTag.none, aTag, dir);
		List<AnimationData> list = awtagToAnimations[awt];
		if(list.Count == 0) return null;
		List<AnimationData> list1, list2;
		SeparateByBaseTag(list, out list1, out list2, bTag);
		// Entries with the exact base tag are searched before the generic ones, and within each
		// group the first matching direction in registration order wins.
		foreach(AnimationData data in list1)
		{//Direction
			if(data.direction == dir) return data;
		}
		
		foreach(AnimationData data in list2)
		{//Direction
			if(data.direction == dir) return data;
		}
		
		return null;
	}
	
	public AnimationData GetFirstByTagDirection(BaseAnimationTag bTag, WeaponTag wTag, AnimationTag aTag, Vector3 dir)
	{
		return GetFirstByTagDirection(bTag, wTag, aTag, GetDirectionTag(dir));
	}	

	public static DirectionTag GetDirectionTag(Vector3 direction)
	{
		Vector3 axisDirection = MathfEx.ToAxis(direction);

		// Each axis is tested in turn with a 0.9 dot threshold, in the order forward, back, right,
		// left, up, down. A direction matching none of them returns none.
		if(Vector3.Dot(axisDirection, Vector3.forward) > .9f)
		{
			return DirectionTag.forward;
		}

		if(Vector3.Dot(axisDirection, -Vector3.forward) > .9f)
		{
			return DirectionTag.backwards;
		}

		if(Vector3.Dot(axisDirection, Vector3.right) > .9f)
		{
			return DirectionTag.right;
		}

		if(Vector3.Dot(axisDirection, -Vector3.right) > .9f)
		{
			return DirectionTag.left;
		}

		if(Vector3.Dot(axisDirection, Vector3.up) > .9f)
		{
			return DirectionTag.up;
		}

		if(Vector3.Dot(axisDirection, -Vector3.up) > .9f)
		{
			return DirectionTag.down;
		}
	
		return DirectionTag.none;
	}
	
	public AnimationData GetByTagAndHandle(BaseAnimationTag bTag, WeaponTag wTag, AnimationTag aTag, float magnitude, Vector3 direction, int index, bool tryWithWeaponNone)
	{
		AWTag awt = new AWTag();
		awt.animationTag = aTag;
		awt.weaponTag = wTag;
		
		List<AnimationData> list = this[awt];
	
		if(list != null)
		{
			bool directionDefined = false;
			List<AnimationData> allResults = new List<AnimationData>(); //all animation of this tag, ignores bone 
			List<AnimationData> bTagResults = new List<AnimationData>(); //results by animation with the same bone as provided
			
			foreach(AnimationData data in list)
			{
				if(data.clip == null) continue;
				// Entries without a direction take precedence. The first one that handles the
				// input clears any directional results collected earlier, and all later
				// directional entries are skipped. For example, [walk_fwd (forward), walk_any
				// (none)] ends with only walk_any.
				if(data.direction != DirectionTag.none && directionDefined) continue;
				if(!data.Handles(magnitude,direction)) continue;
				if(data.direction == DirectionTag.none)
				{
					if(!directionDefined)
					{
						bTagResults.Clear();
						allResults.Clear();
					}
					// When the requested base tag is none, every handling entry goes into
					// allResults. Otherwise only entries whose base tag is none do.
					if(data.baseTag == BaseAnimationTag.none || bTag == BaseAnimationTag.none) allResults.Add(data);
					if(data.baseTag == bTag) bTagResults.Add(data);
					directionDefined = true;
				}
				else
				{
					if(directionDefined) continue;
					if(data.baseTag == BaseAnimationTag.none || bTag == BaseAnimationTag.none) allResults.Add(data);
					if(data.baseTag == bTag) bTagResults.Add(data);				
				}
			}
			
			// Exact base tag matches win over the general pool.
			List<AnimationData> finalResults = bTagResults.Count > 0 ? bTagResults : allResults;
			
			if(finalResults.Count > 0)
			{
				if(index < 0) return finalResults[Random.Range(0, finalResults.Count)];
				// A non-negative index picks deterministically with wraparound. For example, index
				// 5 over 3 results selects the third.
				return finalResults[index % finalResults.Count];
			}
		}
        // If nothing matched, the search retries once with WeaponTag.none when tryWithWeaponNone
        // is set.
        return wTag == WeaponTag.none || !tryWithWeaponNone ? null : GetByTagAndHandle(bTag, WeaponTag.none, aTag, magnitude, direction, index, false);
	}
	
	public string UpdateMoveAnim(string moveAnim, BaseAnimationTag bTag, WeaponTag wTag, AnimationTag aTag, float magnitude, Vector3 direction, int index, bool showWarning)
	{
		AnimationData currentMoveData = this[moveAnim];
		// Hands share the animations registered under WeaponTag.none.
		if(wTag == WeaponTag.hands) wTag = WeaponTag.none;
		if(moveAnim != string.Empty)
		{
			// The current move animation is kept only while it still handles this magnitude and
			// direction, is still playing, and was chosen for the same weapon and animation tags.
			if(currentMoveData == null || !currentMoveData.Handles(magnitude, direction) || !this.IsPlaying(moveAnim) || moveAnimWT != wTag || moveAnimAT != aTag)
			{
				moveAnim = string.Empty;
			}
		}
		
		if(moveAnim == string.Empty)
		{
			currentMoveData = this.GetByTagAndHandle(bTag, wTag, aTag, magnitude, direction, index, true);
			if(currentMoveData == null || currentMoveData.clip == null)
			{
				return string.Empty;
			}
			moveAnim = currentMoveData.clip.name;
			// The tags are remembered so that a tag change on a later call forces a new choice,
			// even when the old clip would still handle the motion.
			moveAnimWT = wTag;
			moveAnimAT = aTag;
		}
		if(moveAnim != string.Empty)
		{
			// The cross-fade and speed update run on every call, so the playback speed keeps
			// following magnitude through the distance-based factor.
			CrossFade(moveAnim);
			UpdateSpeed(moveAnim, magnitude);
		}
		return moveAnim;
	}
	
	public bool IsTagged(string name, AnimationTag tag)
	{
		AnimationData data = this[name];
		if(data == null) return false;
		return data.tag == tag;
	}
	
	public bool EnsurePlayingByTag(BaseAnimationTag bTag, WeaponTag wTag, AnimationTag aTag, bool queued)
	{
		if(IsPlaying(wTag, aTag)) return true;
		// The weapon fallback inside GetRandomByTag is only allowed for hands and shield. Other
		// weapons reach the generic animations through the final recursion instead.
		AnimationData data = GetRandomByTag(bTag, wTag, aTag, true, wTag == WeaponTag.hands || wTag == WeaponTag.shield);
		if(data == null) return false;
		
		// A generic animation was chosen for a specific weapon and one with this tag is already
		// playing, so no new fade is started.
		if(wTag != WeaponTag.none && data.weapon == WeaponTag.none && IsPlaying(WeaponTag.none, aTag)) return true;
		if(queued)
		{
			if(this.CrossFadeQueued(data, false) != null) return true;
		}
		else if (this.CrossFade(data) != null) return true;
		
		if(wTag == WeaponTag.none) return false;
		// When the fade fails for a specific weapon, the whole check is retried once with
		// WeaponTag.none. That call returns false rather than recursing further.
		return EnsurePlayingByTag(bTag, WeaponTag.none, aTag, queued);
	}
}
