/// <summary>
/// Weapon sound kinds numbered 0 to 7, with none set apart at 99.
/// </summary>
public enum WeaponSoundTag
{
	def,
	hands,
	saber,
	steel,
	toon,
	wood,
	cannon,
	laser,
	none = 99
}
