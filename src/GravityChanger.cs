/*
 * On collection by the owner, points gravity along the map item's downward axis with the set
 * force, or the current strength when force is 0. The particle fall speed is kept at a quarter of
 * that effective strength.
 */
using UnityEngine;

[RequireComponent(typeof(Collectable))]
public class GravityChanger : BaseProp
{
	[Hint("Force", "The new gravity force. 0 means it will preserve the current force.", "0:20:0.1")]
	public float force = 0;

	Collectable collectable;
	/// <summary>
	/// Starting at -1 makes the first Update always set the particle velocity.
	/// </summary>
	float lastForce = -1;
    float lastGravityMagnitude = -1;

	void Start()
	{
		collectable = (Collectable)GetComponent(typeof(Collectable));
        collectable.Collected += OnCollected;
	}

	public void Update()
	{
		// With force 0 the effect follows world gravity, so changes in its magnitude also trigger
		// a refresh.
		if(lastForce != force || (force == 0 && lastGravityMagnitude != Physics.gravity.magnitude))
		{
			lastForce = force;
            lastGravityMagnitude = Physics.gravity.magnitude;

			ParticleEmitter[] particleEmitters = GetComponentsInChildren<ParticleEmitter>(true);

			foreach(ParticleEmitter particleEmitter in particleEmitters)
			{
				// With force 0 and gravity 9.81, particles move down at about 2.45.
				particleEmitter.localVelocity = -Vector3.up * ((force == 0 ? Physics.gravity.magnitude : force) * 0.25f);
			}
		}
	}

	void OnCollected(bool value, Collector collector)
	{
		if (collectable.isMine && value)
		{
			MapItem mapItem = MapItem.FindInParents(gameObject);
			Physics.gravity = -mapItem.transform.up * (force == 0 ? Physics.gravity.magnitude : force);
		}
	}
}
