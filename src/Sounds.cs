using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The sound banks of the loaded resources: ButtonsSounds of the GUI bundle, LevelBrowserSounds of
/// the level browser and IngameSounds of the in-game resources. The banks stay prefabs inside their
/// resources, so on first use every resource is looked through once, and after that each resource
/// as AtmoResources reports it loaded. A getter is null until its bank has loaded.
/// </summary>
public static class Sounds
{
	private static IngameSounds ingame;
	private static ButtonsSounds buttons;
	private static LevelBrowserSounds levelBrowser;
	private static bool listening = false;
	/// <summary>
	/// Source of the clips played by Play; created on the first call and kept across levels.
	/// </summary>
	private static AudioSource source;

	public static IngameSounds Ingame { get { Listen(); return ingame; } }
	public static ButtonsSounds Buttons { get { Listen(); return buttons; } }
	public static LevelBrowserSounds LevelBrowser { get { Listen(); return levelBrowser; } }

	/// <summary>
	/// Plays a clip once from a source that belongs to no level object, so it sounds the same
	/// wherever the camera is: button clicks, the checkpoint bell, the competitive announcer.
	/// </summary>
	public static void Play(AudioClip clip)
	{
		if (!source)
		{
			GameObject go = new GameObject("Sounds");
			Object.DontDestroyOnLoad(go);
			source = go.AddComponent<AudioSource>();
		}
		AudioEx.PlayOneShot(source, clip);
	}

	/// <summary>
	/// Every component of type T in the loaded resources, inactive children included.
	/// </summary>
	public static List<T> FindInResources<T>() where T : Component
	{
		List<T> found = new List<T>();
		foreach (string resourceName in AtmoResources.GetResourcesNames())
		{
			GameObject resource = AtmoResources.Get(resourceName);
			if (resource)
			{
				found.AddRange(resource.GetComponentsInChildren<T>(true));
			}
		}
		return found;
	}

	private static void Listen()
	{
		if (listening)
		{
			return;
		}
		listening = true;
		AtmoResources.ResourceLoaded += RegisterSounds;
		foreach (string resourceName in AtmoResources.GetResourcesNames())
		{
			RegisterSounds(resourceName);
		}
	}

	private static void RegisterSounds(string resourceName)
	{
		GameObject resource = AtmoResources.Get(resourceName);
		if (!resource)
		{
			return;
		}
		foreach (IngameSounds s in resource.GetComponentsInChildren<IngameSounds>(true))
		{
			ingame = s;
			// Items and abilities send these clips through Net.PlaySound, which only plays
			// clips registered with Net.
			Net.RegisterClips(s.sfx);
			Net.RegisterClips(s.competitive);
			Net.RegisterClips(s.music);
			// Music plays the end-of-level clips as event music and the dance clip as the
			// current music, so they take the music volume.
			SetAsMusic(s.music.win);
			SetAsMusic(s.music.lose);
			SetAsMusic(s.sfx.dance);
		}
		foreach (ButtonsSounds s in resource.GetComponentsInChildren<ButtonsSounds>(true))
		{
			buttons = s;
		}
		foreach (LevelBrowserSounds s in resource.GetComponentsInChildren<LevelBrowserSounds>(true))
		{
			levelBrowser = s;
			SetAsMusic(s.levelBrowserSymphony);
		}
	}

	private static void SetAsMusic(AudioClip clip)
	{
		// AudioEx keeps the per-clip settings, so it has to be awake.
		if (AudioEx.Instance)
		{
			AudioEx.SetAsMusic(clip);
		}
	}
}
