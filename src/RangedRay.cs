/*
 * Ranged weapon that, on each hit time, deals ray damage along Direction up to distance, plays
 * shoot effects, then spends one ammo.
 */
using UnityEngine;

[AddComponentMenu("Weapon/Ranged Ray")]
public class RangedRay : Ranged
{
	public string data = "ray";
	public float distance = 1f;

	public override void UpdateTrigger()
	{
		base.UpdateTrigger();

		if(ConsumeHitTime())
		{
			NetHit.RayDamage(Position, Direction, distance, 1f, damage, data, impulse, NetInstance, string.Empty);

			InstantiateShootParticles();
			ConsumeAmmo(1);
		}
	}
}
