using UnityEngine;

/// <summary>
/// Keeps the AudioSource of its object at the volume that AudioEx gives its clip (the options'
/// music or effects volume, the clip's own volume and the pause fade) for as long as it plays, so
/// a looping sound follows a change of the options or the pause. The source's own part of the
/// volume starts as the volume set on the source and is whatever was last passed to UpdateAudio
/// for it. With autoPlay the source's clip starts when the object starts, as Unity's play-on-awake
/// would, but at that volume.
/// </summary>
public class Volumer : MonoBehaviour
{
	public bool autoPlay = false;

	private AudioSource source;
	private float localVolume = 1f;

	public AudioSource Source { get { return source; } }

	void Awake()
	{
		source = audio;
		if (source)
		{
			localVolume = source.volume;
		}
	}

	void Start()
	{
		if (autoPlay && source)
		{
			DoAutoPlay(source, source.loop, false);
		}
	}

	void LateUpdate()
	{
		if (source)
		{
			UpdateAudio(source, true, localVolume);
		}
	}

	/// <summary>
	/// Plays the clip of this object's source on the given source: once, over whatever that source
	/// plays (oneShot), or as its clip, looping or not. A projectile passes the source of the weapon
	/// that fired it, so its shot is heard from the weapon.
	/// </summary>
	public void DoAutoPlay(AudioSource target, bool loop, bool oneShot)
	{
		AudioClip clip = source ? source.clip : null;
		if (!clip || !target)
		{
			return;
		}
		if (oneShot)
		{
			AudioEx.PlayOneShot(target, clip);
		}
		else
		{
			AudioEx.SetLoop(target, loop);
			AudioEx.Play(target, clip, localVolume);
		}
	}

	/// <summary>
	/// Sets a source to its clip's volume from AudioEx times localVolume; onlyIfPlaying leaves a
	/// stopped source alone. When the source is the one of a Volumer, that Volumer keeps applying
	/// this local volume every frame.
	/// </summary>
	public static void UpdateAudio(AudioSource source, bool onlyIfPlaying, float localVolume)
	{
		if (!source || (onlyIfPlaying && !source.isPlaying))
		{
			return;
		}
		Volumer volumer = source.GetComponent<Volumer>();
		if (volumer && volumer.source == source)
		{
			volumer.localVolume = localVolume;
		}
		AudioEx.UpdateAudio(source, localVolume);
	}
}
