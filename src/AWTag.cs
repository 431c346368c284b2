/*
 * Plain value pair that holds an AnimationTag together with a WeaponTag.
 */
using UnityEngine;


public struct AWTag
{
	public AnimationTag animationTag;
	public WeaponTag weaponTag;
}
