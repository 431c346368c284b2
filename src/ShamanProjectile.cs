/*
 * Spirals toward a target point on the owning peer only; other copies disable themselves in Start.
 * Each frame it rolls by a random speed, tilts its heading off the target along its up axis and
 * flies forward at vel. It stops steering within 1 unit of the target.
 */
using UnityEngine;

public class ShamanProjectile : Projectile
{
	public Vector3 target;
	
	bool spin = true;
	float vel = 8f;
	float rotationSpeed = 0.2f;
	
	void Start ()
	{
		rotationSpeed = Random.Range(-10f, 10f);
		transform.Rotate(transform.forward, Random.Range(0, 360));
		
		if(!Net.IsMine(gameObject))
		{
			enabled = false;
			return;
		}
	}
	
	protected override void Update ()
	{
		base.Update();
		
		if(spin)
		{
			var diff = target - transform.position;
			var diffMag = diff.magnitude;
			if(diffMag < 1f)
			{
				spin = false;
			}
			else
			{
				var norm = diff / diffMag;
				
				transform.RotateAroundLocal(Vector3.forward, rotationSpeed * Time.deltaTime);
				// The tilt grows with roll speed: a speed of 10 adds up times 0.5 to the target
				// direction, about 27 degrees off.
				var deltaAngle = Mathf.Abs(rotationSpeed) * 0.05f;
				var desiredUp = transform.up * deltaAngle + norm;
				transform.LookAt(transform.position + desiredUp, transform.up);
				rigidbody.velocity = transform.forward * vel;
			}
		}
		
		Debug.DrawRay(transform.position, transform.forward, Color.red);
		Debug.DrawRay(transform.position, transform.up, Color.black);
		
	}
}
