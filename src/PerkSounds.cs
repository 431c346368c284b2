using UnityEngine;

/// <summary>
/// Clips of the perks (the abilities of the quick bar). The banks sit in the in-game resources;
/// RegisterClips, run when those have loaded, registers their clips with Net so that they can be
/// played on every peer through Net.PlaySound.
/// </summary>
[AddComponentMenu("Audio/PerkSounds")]
public class PerkSounds : MonoBehaviour
{
	public AudioClip[] clips;

	public static void RegisterClips()
	{
		foreach (PerkSounds perkSounds in Sounds.FindInResources<PerkSounds>())
		{
			Net.RegisterClips(perkSounds.clips);
		}
	}
}
