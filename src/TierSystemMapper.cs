/*
 * Static lookups that turn a gear tier value and a count of pluses into combat numbers for weapons
 * and shields. Each result is a table entry for the tier plus pluses times a fixed step. Unlisted
 * gear types return 0.
 */
using UnityEngine;

public class TierSystemMapper : MonoBehaviour
{
	public static int GetConvertedDamage (int pointsValue, int pluses, GearType type)
	{
		switch (type)
		{
			case GearType.Weapon:
				int pluseWeaponDamageFactor = 3;
				int[] weaponDamageConvertedValues = { 10, 15, 22, 31, 40, 50 };
				// Tier indexes from 0 here (valid 0 to 5); example: tier 2 with 1 plus gives 22 +
				// 3 = 25.
				return weaponDamageConvertedValues [pointsValue] + (pluses * pluseWeaponDamageFactor);

			case GearType.Shield:
				int pluseShieldDamageFactor = 1;
				int[] shieldDamageConvertedValues = {0, 0, 5, 10, 15, 20};
				return shieldDamageConvertedValues [pointsValue] + (pluses * pluseShieldDamageFactor);

			default:
				return 0;
		}
	}

	public static int GetConvertedImpulse (int pointsValue, int pluses, GearType type)
	{
		switch (type)
		{
			case GearType.Weapon:
				int pluseWeaponImpulseFactor = 40;
				int[] weaponImpulseConvertedValues = { 0, 100, 300, 500, 700, 900};
				return weaponImpulseConvertedValues[pointsValue] + (pluses * pluseWeaponImpulseFactor);

			case GearType.Shield:
				int pluseShieldImpulseFactor = 40;
				int[] shieldImpulseConvertedValues = { 0, 200, 400, 600, 800, 1000 };
				// Shield impulse indexes from 1 (valid 1 to 6); example: tier 2 with 2 pluses
				// gives 200 + 80 = 280.
				return shieldImpulseConvertedValues[pointsValue-1] + (pluses * pluseShieldImpulseFactor);

			default:
				return 0;
		}
	}
	
	public static int GetConvertedBlockFactor (int pointsValue, int pluses, GearType type)
	{
		switch (type)
		{
		case GearType.Weapon:
			int plusesWeaponBlockFactor = 2;
			int[] weaponBlockFactorConvertedValues = {10, 15, 20, 30, 40};
			// Block factors index from 1 (valid 1 to 5); example: weapon tier 3 with 1 plus gives
			// 20 + 2 = 22.
			return weaponBlockFactorConvertedValues [pointsValue-1] + (pluses * plusesWeaponBlockFactor);
			
		case GearType.Shield:
			int plusesShieldBlockFactor = 3;
			int[] shieldBlockFactorConvertedValues = { 15, 22, 30, 40, 50 };
			return shieldBlockFactorConvertedValues [pointsValue -1] + (pluses * plusesShieldBlockFactor);
			
		default:
			return 0;
		}
	}
	
	public static int GetConvertedImpulseReducerFactor (int pointsValue, int pluses, GearType type)
	{
		switch (type)
		{
		case GearType.Weapon:
			int pluseWeaponImpulseReducerFactor = 20;
			int[] weaponImpulseReducerConvertedValues = {50, 150, 250, 350, 450};
			// Only weapons have an impulse reducer; valid tiers are 1 to 5, and tier 1 with 2
			// pluses gives 50 + 40 = 90.
			return weaponImpulseReducerConvertedValues [pointsValue -1] + (pluses * pluseWeaponImpulseReducerFactor);
			
		default:
			return 0;
		}
	}
}
