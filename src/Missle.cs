/*
 * A projectile that adds fuelVelocity per second of forward velocity until fuelTime runs out, 40
 * in total by default.
 */
using UnityEngine;

public class Missle : Projectile {
	public float fuelTime = 1f;
	public float fuelVelocity = 40f;
	
	protected override void Update() {
		base.Update();
		
		float deltaTime = Mathf.Min(Time.deltaTime, fuelTime);
		if(deltaTime > 0){
			fuelTime -= deltaTime;
			float velocity = deltaTime * fuelVelocity;
			rigidbody.AddForce(transform.forward * velocity, ForceMode.VelocityChange);
		}
	}
}
