using UnityEngine;

/// <summary>
/// Sound bank of the level browser, reached through Sounds.LevelBrowser: the music of the level
/// browser and of the Red Carpet. Its presence marks a resource as part of the level browser
/// (Exportable.AutoSetUsageFlags).
/// </summary>
[AddComponentMenu("Audio/LevelBrowserSounds")]
public class LevelBrowserSounds : MonoBehaviour
{
	public AudioClip levelBrowserSymphony;
}
