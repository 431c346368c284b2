/*
 * Drives this object's Animation from the character's bone-root animation through a table of
 * substitute clips. Awake registers the clips locally, and OnCustomized finds the root Animation
 * and event handler under the customizer. Update then maps whichever root state is playing to a
 * clip and cross-fades to it each frame.
 */
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class AnimationMapData
{
	public AnimationClip clip;
	public string[] names;
	public TagDirection[] tags;
}

[System.Serializable]
public class TagDirection
{
	public AnimationTag tag;
	public DirectionTag direction;
}

[AddComponentMenu("Char/Animation Map")]
public class AnimationMap : MonoBehaviour
{
	public AnimationMapData[] datas;

	Dictionary<string, AnimationMapData> nameToData = new Dictionary<string, AnimationMapData>();
	BoneRoot boneRoot;
	Animation rootAnim;

	/// <summary>
	/// Removes all configured clips before re-adding them, so repeated calls leave one copy per
	/// clip name; entries without a clip are skipped.
	/// </summary>
	void Apply()
	{
		nameToData.Clear();
		
		if (animation == null)
		{
			DebugEx.LogWarning("AnimationMap could not found an Animation.", this);
			return;
		}
		
		foreach (var data in datas)
		{
			if (data.clip && animation[data.clip.name])
			{
				animation.RemoveClip(data.clip.name);
			}
		}

		foreach (var data in datas)
		{
			if (data.clip == null) continue;
			animation.AddClip(data.clip, data.clip.name);
			nameToData[data.clip.name] = data;
		}
	}

	void Awake()
	{
		Apply();
	}

	public AnimationMapData this[string name]
	{
		get { return name != null && nameToData.ContainsKey(name) ? nameToData[name] : null; }
	}

	/// <summary>
	/// Explicit names win: every entry's names list is searched first, in array order, before any
	/// tag matching.
	/// </summary>
	public AnimationClip Map(string requiredName)
	{
		foreach (var map in datas)
		{
			foreach (var name in map.names)
			{
				if (requiredName == name)
				{
					return map.clip;
				}
			}
		}

		// Fallback: the handler's tag and direction for the name must equal one of an entry's tag
		// pairs, and the first match in array order wins.
		if (aeh)
		{
			foreach (var map in datas)
			{
				foreach (var tagDir in map.tags)
				{
					var data = aeh[requiredName];
					if (data != null && data.tag == tagDir.tag &&  data.direction == tagDir.direction)
					{
						return map.clip;
					}
				}
			}
		}
		return null;
	}
	
	public AnimationClip Map(AnimationTag tag, DirectionTag direction)
	{
		return null;
	}

	AnimationEventHandler aeh;

	void OnCustomized(Customizer customizer)
	{
		boneRoot = null;
		rootAnim = null;
		aeh = null;
		
		if (customizer)
		{
			boneRoot = (BoneRoot)customizer.GetComponentInChildren(typeof(BoneRoot));
			if (boneRoot)
			{
				rootAnim = boneRoot.animation;
			}

			aeh = customizer.GetComponentInChildren<AnimationEventHandler>();
		}
	}

	void Update()
	{
		var anim = animation;
		if (anim && rootAnim)
		{
			AnimationState current = null;
			// A playing state replaces the current pick when its time is smaller or its weight
			// larger, so the result can depend on enumeration order.
			foreach (AnimationState state in rootAnim)
			{
				if (rootAnim.IsPlaying(state.name))
				{
					if (current == null || state.time < current.time || state.weight > current.weight)
					{
						current = state;
					}
				}
			}

			AnimationClip clip = null;
			if (current) {
				clip = Map(current.name);
			}
			else {
				clip = Map("default");
			}

			if (clip)
			{
				anim.CrossFade(clip.name, 0.1f, PlayMode.StopAll);
				if (current) {
					// Copying time and wrap mode keeps the mapped clip in step with the root state
					// it stands in for.
					anim[clip.name].time = current.time;
					anim[clip.name].wrapMode = current.wrapMode;
				}

				if (DebugEx.DebugAnimNames)
				{								
					var text = "WrapMode: " + anim.wrapMode + "\n";
					foreach(AnimationState state in anim)
					{
						if(anim.IsPlaying(state.name))
						{
							text = text + state.name + " " + string.Format("{0:F2}", state.time) + " " + state.wrapMode + "\n";
						}	
					}
	
					string[] tokens = text.Split('\n');
					for (int i = tokens.Length; i < 4; i++)
					{
						text += "\n";
					}
	
					gameObject.SetText("AnimationMap:", Vector3.up * 1.0f);
					gameObject.AddText(current != null ? current.name : "-");
					gameObject.AddText(clip.name);
					gameObject.AddText(text);
				}
	
			}
			else
			{
				anim.Stop();
			}
		}
	}
}
