/// <summary>
/// Weapon kind codes: none is 0, hands 5, and the rest are multiples of ten from 10 to 170.
/// </summary>
public enum WeaponTag
{
	none,
	hands = 5,
	one_hand = 10,
	double_wield = 20,
	katana = 30,
	staff = 40,
	shield = 70,
	cannon = 100,
	laser = 110,
	rocket = 120,
	handgun = 130,
	lightgun = 140,
	mediumgun = 150,
	heavygun = 160,
	longrangegun = 170
}
