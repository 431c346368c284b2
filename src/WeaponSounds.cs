using UnityEngine;

/// <summary>
/// Clips of the weapons, in one array per use, indexed by WeaponSoundTag: entry 0 is def, 1 hands,
/// 2 saber and so on in the enum's order; WeaponSoundTag.none (99) lies past the end and gets no
/// clip. The bank sits in an in-game resource. RegisterClips, run when the in-game resources have
/// loaded, finds it there and registers its clips with Net, since weapons play them through
/// Net.PlaySound.
/// </summary>
[AddComponentMenu("Audio/WeaponSounds")]
public class WeaponSounds : MonoBehaviour
{
	public AudioClip[] impact;
	public AudioClip[] use;
	public AudioClip[] equip;

	private static WeaponSounds instance;

	public static void RegisterClips()
	{
		foreach (WeaponSounds weaponSounds in Sounds.FindInResources<WeaponSounds>())
		{
			instance = weaponSounds;
			Net.RegisterClips(weaponSounds);
		}
	}

	public static AudioClip GetImpact(WeaponSoundTag tag)
	{
		return instance ? Get(instance.impact, tag) : null;
	}

	public static AudioClip GetUse(WeaponSoundTag tag)
	{
		return instance ? Get(instance.use, tag) : null;
	}

	public static AudioClip GetEquip(WeaponSoundTag tag)
	{
		return instance ? Get(instance.equip, tag) : null;
	}

	private static AudioClip Get(AudioClip[] clips, WeaponSoundTag tag)
	{
		int index = (int)tag;
		return clips != null && index < clips.Length ? clips[index] : null;
	}
}
