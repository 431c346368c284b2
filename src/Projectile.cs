/*
 * Shared base for projectiles. Awake makes sure the object has Gravitable and LiteInstantiate
 * components. Start follows LiteInstantiate to the shooter, plays the current weapon's sound
 * source through this object's Volumer, and spawns muzzle and shell particles at the ranged
 * weapon's shoot origin. Update turns Laser objects to face their velocity.
 */
using UnityEngine;

public class Projectile : MonoBehaviourEx
{
	public string muzzleParticles = string.Empty;
	public string shellParticles = string.Empty;
	
	bool matchVelocityForward;
	
	protected virtual void Awake()
	{
		Gravitable.GetOrAdd(gameObject);
		
		if(!GetComponent<LiteInstantiate>())
			gameObject.AddComponent<LiteInstantiate>();
	}
	
	Rigidbody prb;

	void Start()
	{
		prb = rigidbody;
		
		matchVelocityForward = gameObject.GetComponent<Laser>() != null;

		var liteInstantiate = GetComponentInChildren<LiteInstantiate>();
		if(liteInstantiate)
		{
			var owner = liteInstantiate.lite;
			if(owner)
			{
				var customizer = owner.GetComponentInChildren<Customizer>();
				var weapon = customizer ? customizer.CurrentWeaponNoHands : null;
				if(weapon)
				{
					var volumer = GetComponent<Volumer>();
					if(volumer)
					{
						var source = weapon.Volumer ? weapon.Volumer.Source : null;
						if(source)
						{
							volumer.DoAutoPlay(source, false, true);
						}
					}
				}
				// The particles need a Ranged weapon with a shoot origin; the sound only needs a
				// weapon.
				var ranged = weapon as Ranged;
				if(ranged != null && ranged.shootOrigin)
				{
					if(!string.IsNullOrEmpty(muzzleParticles))
					{
                        AtmoResources.Instantiate(muzzleParticles, ranged.shootOrigin, true);
					}

					if(!string.IsNullOrEmpty(shellParticles))
					{
						var shellParticlesGO = AtmoResources.Instantiate(shellParticles, ranged.shootOrigin, false);
						if(shellParticlesGO)
						{
							Particles.Add(shellParticlesGO);
						}
					}
				}
			}
		}
	}
	
	protected virtual void Update()
	{
		if(matchVelocityForward && prb != null)
		{
			var velocity = prb.velocity;
            if(velocity.sqrMagnitude > 0.01f)
            {
			    // Rotating by the minimal arc from forward to velocity keeps roll; speeds below
			    // 0.1 are skipped because their direction is unreliable.
			    transform.rotation = Quaternion.FromToRotation(transform.forward, velocity.normalized) * transform.rotation;
            }
		}
	}
	
}
