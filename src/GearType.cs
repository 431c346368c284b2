/// <summary>
/// Gear kinds: Weapon (the default 0), Shield or Armor.
/// </summary>
public enum GearType
{
	Weapon,
	Shield,
	Armor,
}
