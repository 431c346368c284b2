using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Clips known by name, for the sounds of animations: AnimationData names a sound and
/// AnimationEventHandler plays the clip of that name. Each resource adds the clips of its holders
/// as it loads (RegisterClips is an AtmoResources.ResourceLoaded handler); a later clip of the same
/// name replaces the earlier one.
/// </summary>
[AddComponentMenu("Audio/AudioClipHolder")]
public class AudioClipHolder : MonoBehaviour
{
	public AudioClip[] clips;

	private static Dictionary<string, AudioClip> registeredClips = new Dictionary<string, AudioClip>();

	public static void RegisterClips(string resourceName)
	{
		GameObject resource = AtmoResources.Get(resourceName);
		if (!resource)
		{
			return;
		}
		foreach (AudioClipHolder holder in resource.GetComponentsInChildren<AudioClipHolder>(true))
		{
			if (holder.clips == null)
			{
				continue;
			}
			foreach (AudioClip clip in holder.clips)
			{
				if (clip)
				{
					registeredClips[clip.name] = clip;
				}
			}
		}
	}

	/// <summary>
	/// The clip of that name, or null when no loaded resource holds one.
	/// </summary>
	public static AudioClip Get(string name)
	{
		AudioClip clip;
		registeredClips.TryGetValue(name, out clip);
		return clip;
	}
}
