/*
 * Pulls nearby characters and teleportable bodies toward its center, then stops their motion and
 * removes itself. Update keeps a trigger sphere at the radius and fades the pull over the last
 * fifth of the TimedDestructor lifetime. On the owning peer it broadcasts SuckVelocity and
 * destroys the object once the pull is gone or a body reaches the center. Stay callbacks steer
 * each locally owned body through HandleCollision.
 */
using UnityEngine;

public class BlackMatter : Projectile
{
	SphereCollider sphereCollider;

	public float radius = 5f;
	public float force = 40f;
	public float applySpeed = 1f;
	public float forceSin = 30f;
	public float forceSinSpeed = 5f;

    TimedDestructor td;
	Explodable e;
    ParticleEmitter[] pes;
	
	float attract01;
	bool destroyRequest;

	protected override void Awake()
	{
		base.Awake();
		Net.EnsureObserverdByReliable(this);
        
        td = GetComponent<TimedDestructor>();
        pes = GetComponentsInChildren<ParticleEmitter>(true);
		e = GetComponent<Explodable>();
	}
	
	protected override void Update()
	{
		base.Update();

		// The radius is rewritten every frame so that a value received through serialization takes
		// effect.
		if(sphereCollider == null && radius != 0f)
		{
			sphereCollider = gameObject.AddComponent<SphereCollider>();
			sphereCollider.isTrigger = true;
		}
		
		if(sphereCollider)
		{
			sphereCollider.radius = radius;
		}
		
		if(td)
		{
			const float END01 = 0.8f;
			bool emit = td.AliveTime01 < END01;
            foreach(var pe in pes)
            {
                if(pe)
                {
                    pe.emit = emit;
                }
            }
			// Full pull until 80% of lifetime, then a linear fade: at 0.9 this is 1 - 0.1/0.2 =
			// 0.5, and at the end it is 0.
			attract01 = Mathf.Clamp01(1f - (td.AliveTime01 - END01) / (1f - END01));
			if(attract01 <= 0f || destroyRequest)
			{
				if(isMine)
				{
					Net.BroadcastRemoteMessage(gameObject, "SuckVelocity", string.Empty, true);
					attract01 = 0f;
					Net.Destroy(gameObject);
				}
			}
		}
	}
	
	public void SuckVelocity(Net.RemoteData data)
	{
		// Each locally owned body keeps a share of its velocity equal to its distance over the
		// radius: with radius 5, one 2 units away keeps 40%, and one at the center stops.
		Collider[] colliders = Physics.OverlapSphere(transform.position, radius);
		foreach(var collider in colliders)
		{
			if(collider == null || !Net.IsMine(collider.gameObject))
			{
				continue;
			}
			
			var rigidbody = collider.rigidbody;
			if(rigidbody == null || rigidbody.isKinematic)
			{
				continue;
			}
			
			var diff = transform.position - collider.transform.position;
			var diffMag = diff.magnitude;
			float attract = diffMag / radius;
			if(attract > 1f)
			{
				continue;
			}
			
			var effectiveVelocity =
				rigidbody.velocity * attract;
			
			rigidbody.AddForce(
				effectiveVelocity - rigidbody.velocity,
				ForceMode.VelocityChange);
		}
	}
	
	public override void OnSerializeNetworkViewEx (BitStreamEx stream, NetworkMessageInfoEx info)
	{
		stream.Serialize(ref radius);
		stream.Serialize(ref force);
		// Optional fields are written only when the component exists, so both ends need the same
		// components for the stream to line up.
		if(td)
		{
			stream.Serialize(ref td.timeToDestroy);
		}
		if(e)
		{
			stream.Serialize(ref e.owner);
		}
	}

	void OnTriggerStay(Collider collider)
	{
		HandleCollision(collider);
	}
	
	void OnCollisionStay(Collision collision)
	{
		HandleCollision(collision.collider);
	}
	
	void HandleCollision(Collider c)
	{
		if(force <= 0f ||
			radius <= 0f ||
			attract01 <= 0f)
			return;
		
		if(!CanBeAttracted(c.gameObject))
		{
			Physics.IgnoreCollision(collider, c, true);
			return;
		}
		
		if(Net.IsMine(c.gameObject))
		{
			var diff = transform.position - c.transform.position;
			var effDiffMag = diff.magnitude;
			if(effDiffMag > 0.1f)
			{
				var norm = diff / effDiffMag;
                
				var rigidbody = c.rigidbody;
				
				// Target speed is force plus a sine wobble, times attract01 and closeness: force
				// 40, no wobble and 2.5 units from the center of radius 5 gives 20 inward.
				var currentForce = (force + (td ? forceSin * Mathf.Sin(td.AliveTime * forceSinSpeed) : 0f)) * attract01;
				var effectiveVelocity = norm * currentForce * Mathf.Clamp01(1f - (effDiffMag / radius));
				
				var changeVelocity = effectiveVelocity - rigidbody.velocity;
				// Only applySpeed times deltaTime of the velocity gap is added per frame, so
				// bodies ease toward that speed.
				rigidbody.AddForce(changeVelocity * applySpeed * Time.deltaTime, ForceMode.VelocityChange);
				if(rigidbody.IsSleeping())
				{
					rigidbody.AddForce(Random.insideUnitSphere * force, ForceMode.Impulse);
					rigidbody.WakeUp();
				}
			}
		}
		
		if(isMine)
		{
			var pt = c.ClosestPointOnBounds(transform.position);
			// A body touching the center makes Update destroy the object on the next frame.
			if(Vector3.Distance(pt, transform.position) < 0.1f)
			{
				destroyRequest = true;
			}
		}
	}

	bool CanBeAttracted(GameObject go)
	{
		if(go.GetComponent<MovingPlatform>())
			return false;
			
		if(!(go.GetComponent<CharacterBehaviour>() || go.GetComponent<Teleportable>()))
			return false;
		
		if(e.owner != null && Afiliable.AreFriendly(e.owner.gameObject, go))
		{
			return false;
		}
		
		var rigidbody = go.rigidbody;
		if(rigidbody == null)
			return false;
		
		if(rigidbody.isKinematic)
			return false;
		
		return true;
	}
}
