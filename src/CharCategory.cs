/*
 * Character customization slots, numbered in steps of five or ten from gender at 10 to
 * firearmWeapon at 180, with none as 0.
 */
using UnityEngine;

public enum CharCategory
{
	none = 0,

	gender = 10,
	skin = 15,
	hair = 20,
	head = 30,
	glasses = 35,
	eyebrows = 40,
	eyes = 50,
	nose = 60,
	mouth = 70,
	upperBody = 80,
	hands = 90,
	back = 100,
	lowerBody = 110,
	legs = 120,
	meleeWeapon = 130,
	rangedWeapon = 140,
	shield = 150,
	bombWeapon = 160,
	perk = 170,
	firearmWeapon = 180,
}
