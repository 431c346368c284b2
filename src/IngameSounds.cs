using System;
using UnityEngine;

/// <summary>
/// Sound bank of the in-game resources, reached through Sounds.Ingame. The clips come in three
/// groups: the effects of level items and abilities, the competitive announcer, and the music
/// played at the end of a level.
/// </summary>
[AddComponentMenu("Audio/IngameSounds")]
public class IngameSounds : MonoBehaviour
{
	[Serializable]
	public class SfxClips
	{
		public AudioClip bell;
		public AudioClip teleport;
		public AudioClip spawner;
		public AudioClip shake;
		public AudioClip sink;
		public AudioClip lockOpen;
		public AudioClip lockClose;
		public AudioClip collected;
		public AudioClip collected_powerup;
		public AudioClip firestar;
		public AudioClip dance;
	}

	[Serializable]
	public class CompetitiveClips
	{
		public AudioClip victory_sound;
		public AudioClip victory_sound2;
		public AudioClip victory_sound3;
		public AudioClip defeat_sound;
		public AudioClip defeat_sound2;
		public AudioClip defeat_sound3;
		public AudioClip draw_sound;
	}

	[Serializable]
	public class MusicClips
	{
		public AudioClip win;
		public AudioClip lose;
	}

	public SfxClips sfx = new SfxClips();
	public CompetitiveClips competitive = new CompetitiveClips();
	public MusicClips music = new MusicClips();
}
