using UnityEngine;

/// <summary>
/// Sound bank of the GUI bundle, reached through Sounds.Buttons: the click of a pressed button, the
/// hover sound, and the hover and select sounds of the level browser's cards. Its presence marks a
/// resource as part of the GUI (Exportable.AutoSetUsageFlags).
/// </summary>
[AddComponentMenu("Audio/ButtonsSounds")]
public class ButtonsSounds : MonoBehaviour
{
	public AudioClip click;
	public AudioClip select;
	public AudioClip levelBrowserHover;
	public AudioClip levelBrowserSelect;
}
