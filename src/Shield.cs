/*
 * Melee weapon whose priority is one below the base Melee priority.
 */
using UnityEngine;

[AddComponentMenu("Weapon/Shield")]
public class Shield : Melee
{
	public override int GetPriority()
	{
		return base.GetPriority() - 1;
	}
}
