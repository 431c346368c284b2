/*
 * Projectile weapon built on Ranged. On a hit time with no BulletData entries, it spends one ammo
 * and spawns one projectile. With entries, it starts a firing sequence that spawns each entry once
 * the elapsed firing time passes its time. Instantiate finds a spawn point by raycasting from the
 * player's body toward the muzzle so projectiles do not start inside geometry. It then
 * network-instantiates the prefab and hands this weapon's NetInstance to the damage components of
 * the prefab and of any objects it spreads into. In sniper secondary mode, shots get no random
 * spread, and the weapon's renderers are hidden in first person.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

[AddComponentMenu("Weapon/Ranged Object")]
public class RangedObject : Ranged
{
	public List<BulletData> bullets = new List<BulletData>();
	public bool lineShoot = false;
	public float velocity = 10f;
	public float bulletPrecisionLoss = 0.01f;
	public string resourceName;
	public float predictVelocity = 0f;

	private bool firing = false;
	private float currentFiringTime = 0f;
	private bool wasOnSecondaryMode = false;
	/// <summary>
	/// How far ahead of the muzzle a projectile spawns when no collider is in the way.
	/// </summary>
	private float spawnDistance = 0.2f;

	public float PredictVelocity
	{
		get
		{
			// Falls back to velocity when predictVelocity is zero or negative.
			return predictVelocity > 0f? predictVelocity : velocity;
		}
	}

	protected override void Restore()
	{
		base.Restore();
		firing = false;
		currentFiringTime = 0f;
	}

	public override bool InUse()
	{
		// Stays true while a firing sequence runs, which keeps Ranged.UpdateTrigger from starting
		// another shot.
		return firing;
	}

	public override void UpdateTrigger()
	{
		base.UpdateTrigger();

		if(ConsumeHitTime())
		{
			if(bullets.Count == 0)
			{
				if(ConsumeAmmo(1))
				{
					Quaternion rot = Quaternion.identity;
					if(!(secondaryMode && alternateAction == AlternateAction.sniper))
						rot = MathfEx.RotateByPrecision(Quaternion.identity, PlayerPrecisionLoss);

					// A zero position means the projectile starts at this weapon's Position.
					Instantiate(resourceName, Vector3.zero, rot, velocity, 1f);

					PlayShootSound();
					// Under HardcoreAim, each shot widens the owner's spread by precisionLoss.
					PlayerPrecisionLoss += precisionLoss;
				}
			}
			else
			{
				if(firing == false)
				{
					firing = true;
					currentFiringTime = 0;
				}
			}
		}

		if(firing)
		{
			float lastFiringTime = currentFiringTime;
			currentFiringTime += Time.deltaTime;
			int left = 0;
			bool soundPlayed = false;
			int bulletsShooted = 0;
			// One base spread rotation per frame is shared by all bullets spawned in that frame;
			// each bullet then adds its own bulletPrecisionLoss.
			Quaternion fireRotation = MathfEx.RotateByPrecision(Quaternion.identity, PlayerPrecisionLoss);
			foreach(BulletData bd in bullets)
			{
				// Half-open window [last, current) fires each entry exactly once. Example: time
				// 0.1 with 0.05 frames is skipped at [0.05, 0.1) and fires at [0.1, 0.15).
				if(lastFiringTime <= bd.time && currentFiringTime > bd.time)
				{
					bool spawn = false;
					if(bd.consumeAmmo > 0)
					{
						if(bd.endsFiring)
						{
							// An ending bullet spawns only when loaded ammo exactly equals its
							// cost and nothing else spawned this frame; only then does it stop the
							// sequence.
							if(AmmoLoaded == bd.consumeAmmo && bulletsShooted == 0)
							{
								spawn = ConsumeAmmo(bd.consumeAmmo);
								firing = false;
							}
						}
						else
						{
							spawn = ConsumeAmmo(bd.consumeAmmo);
						}

						// Spread grows for every ammo-costing entry reached, whether or not the
						// ammo was actually consumed.
						PlayerPrecisionLoss += precisionLoss;
					}
					else
					{
						spawn = true;
					}

					if(spawn)
					{
						Quaternion rot = Quaternion.identity;
						if(!(secondaryMode && alternateAction == AlternateAction.sniper))
							rot = MathfEx.RotateByPrecision(fireRotation, bulletPrecisionLoss);

						rot *= Quaternion.Euler(bd.angleX, bd.angleY, 0f);
						// An empty resourceName, a zero velocity or a zero scale takes the
						// weapon's value instead.
						Instantiate(string.IsNullOrEmpty(bd.resourceName)? resourceName : bd.resourceName, bd.position, rot, bd.velocity != 0f? bd.velocity : velocity, bd.scale != 0f? bd.scale : 1f);
						bulletsShooted++;
						if(!soundPlayed)
						{
							PlayShootSound();
							soundPlayed = true;
						}
					}
				}
				else if(currentFiringTime < bd.time)
				{
					left++;
				}

				if(!firing)
					break;
			}

			// left counts entries still in the future; once none remain, the sequence ends.
			if(left <= 0)
				firing = false;
		}

		// Renderers are toggled only when secondaryMode changes, not every frame.
		if(wasOnSecondaryMode != secondaryMode)
		{
			foreach(Renderer r in GetComponentsInChildren<Renderer>(true))
			{
				r.enabled = !(secondaryMode && alternateAction == AlternateAction.sniper && FollowCamera.UsingFirstPersonOn(customizer.transform));
			}
		}

		wasOnSecondaryMode = secondaryMode;
	}

	private float PlayerPrecisionLoss
	{
		get
		{
			// Reads as 0, and ignores writes, unless HardcoreAim is on and a RangedOwner was
			// found.
			if(DebugEx.HardcoreAim && rangedOwner)
			{
				return rangedOwner.precision;
			}

			return 0f;
		}

		set
		{
			if(DebugEx.HardcoreAim && rangedOwner)
			{
				rangedOwner.precision = value;
			}
		}
	}

	private void Instantiate(string bulletResourceName, Vector3 bulletPosition, Quaternion bulletRotation, float bulletVelocity, float scale)
	{
		Rigidbody playerRigidbody = customizer? customizer.rigidbody : null;

		Vector3 direction = GetDirection(bulletRotation);

		// bulletPosition is rotated by the weapon transform and then offset from Position.
		Vector3 bulletBasePosition = transform.TransformDirection(bulletPosition) + this.Position;
		RaycastHit raycastHit;
		Vector3 spawnPosition;
		float playerVelocityPortion = 0f;
		if(playerRigidbody)
		{
			Vector3 diff = bulletBasePosition - playerRigidbody.position;
			// Projects the offset from the player body onto the shot direction. Example: muzzle
			// 0.5 ahead gives a ray from the body of length 0.7, which catches walls between body
			// and muzzle.
			playerVelocityPortion = Vector3.Dot(diff, direction);
		}

		if(RaycastHitEx.RaycastNonTrigger(bulletBasePosition - direction * playerVelocityPortion, direction, out raycastHit, spawnDistance + playerVelocityPortion, -1, playerRigidbody? playerRigidbody.collider : null))
		{
			// On a hit, the projectile spawns 0.2 units back along the direction from the hit
			// point.
			spawnPosition = raycastHit.point - direction * 0.2f;
		}
		else
		{
			spawnPosition = bulletBasePosition + direction * spawnDistance;
		}

		// lineShoot aligns the projectile with its travel direction; otherwise its orientation is
		// random.
		Quaternion rotation = lineShoot ? Quaternion.LookRotation(direction, transform.up) : UnityEngine.Random.rotation;
		MathfEx.SanityCheck(ref rotation, "RangedObject.Instantiate");

		Vector3 initialVelocity = direction * bulletVelocity;
		NetInstance netInstance = NetInstance;
		if(netInstance)
		{
			DebugEx.DropText(netInstance.gameObject, "lite1");
		}

		GameObject go = Net.Instantiate(bulletResourceName, spawnPosition, rotation, scale, initialVelocity, string.Empty, netInstance, NetworkEx.player);
		if(go)
		{
			// Collects the spawned object plus every object its SpreadInstantiater children
			// produce, so each gets this weapon's NetInstance as owner.
			List<GameObject> absobedSpreadables = new List<GameObject>();
			absobedSpreadables.Add(go);
			foreach(SpreadInstantiater si in go.GetComponentsInChildren<SpreadInstantiater>(true))
				absobedSpreadables.AddRange(si.Apply());

			foreach(GameObject spreaded in absobedSpreadables)
			{
				foreach(Explodable ex in spreaded.GetComponentsInChildren<Explodable>(true))
					ex.owner = netInstance;

				foreach(DestroyOnContact dc in spreaded.GetComponentsInChildren<DestroyOnContact>(true))
					dc.owner = netInstance;

				foreach(RopeBullet rb in spreaded.GetComponentsInChildren<RopeBullet>(true))
					rb.owner = netInstance;
			}

			// Shoot particles play only when the projectile has no LiteInstantiate child.
			if(go.GetComponentInChildren<LiteInstantiate>() == null)
			{
				InstantiateShootParticles();
			}
		}
	}
}
