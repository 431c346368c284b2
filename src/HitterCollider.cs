/*
 * Pushes and damages objects that touch this collider, through both collision and trigger
 * contacts. OnCollisionStay and OnTriggerStay turn off contact with MovingPlatform colliders, stop
 * if hitEnabled is false, and pass a contact point and push direction to Hit. Hit lets
 * hitableHandler veto the target. It then acts only on objects that Net.IsMine accepts and that
 * are not in ignores: it records the hit time, changes the rigidbody's velocity, damages any
 * Hitable and notifies HitableReporter. Update drops ignore entries once minHitFrequency has
 * passed, so one object is hit at most once per window, and Restore clears them all.
 */
using UnityEngine;
using System.Collections.Generic;

public class HitterCollider : MonoBehaviour
{
	/// <summary>
	/// Filters single contact points: when null every contact counts, and a false result skips that
	/// point.
	/// </summary>
	public HitterColliderContactHandler contactHandler;
	/// <summary>
	/// Can veto a whole target object before any push, damage or report happens.
	/// </summary>
	public HitterColliderHitableHandler hitableHandler;
	public event HitterColliderReportHandler HitableReporter;

	public bool hitEnabled = true;

	/// <summary>
	/// The push size is gravityRepulsionForce times the target's gravity magnitude plus
	/// constantRepulsionForce, for example 0.1 * 9.81 + 0 ≈ 0.98.
	/// </summary>
	public float gravityRepulsionForce = 0.1f;
	public float constantRepulsionForce = 0f;

	public float defaultDamage = 20f;
	public float minHitFrequency = 0.5f;

	/// <summary>
	/// Maps each recently hit object to the Time.time of its hit. While an object is in here, Hit
	/// ignores it.
	/// </summary>
	private Dictionary<GameObject, float> ignores = new Dictionary<GameObject, float>();

	public string damageData = "collider";

	private void Restore()
	{
		ResetIgnores();
		requestPlaySound = false;
	}

	private void OnBrushInstantiated()
	{
		hitEnabled = false;
	}

	private void Update()
	{
		// Expired keys go into a separate list first, because removing from a Dictionary while
		// enumerating it throws.
		List<GameObject> remove = new List<GameObject>();
		foreach (KeyValuePair<GameObject, float> kvp in ignores)
		{
			// Example: an object hit at 10.0 with minHitFrequency 0.5 stays ignored until
			// Time.time passes 10.5.
			if (Time.time > kvp.Value + minHitFrequency)
			{
				remove.Add(kvp.Key);
			}
		}

		foreach (GameObject go in remove)
		{
			ignores.Remove(go);
		}

		if (requestPlaySound)
		{
			requestPlaySound = false;
		}
	}

	public void ResetIgnores()
	{
		ignores.Clear();
	}

	private static ForceMode forceMode = ForceMode.VelocityChange;
	/// <summary>
	/// Static and shared by every instance. While it is false, Hit sets the rigidbody velocity
	/// directly and does not call AddForce.
	/// </summary>
	private static bool useAddForce;

	public AudioClip audioHit;
	private bool requestPlaySound;

	private void OnCollisionStay(Collision collision)
	{
		if (collision.collider.GetComponent<MovingPlatform>())
		{
			// Disables contact between this pair, so a moving platform is never pushed or damaged
			// by this hitter.
			Physics.IgnoreCollision(collider, collision.collider, true);
			return;
		}

		if (!hitEnabled)
		{
			return;
		}

		foreach (ContactPoint contact in collision.contacts)
		{
			if (contactHandler == null || contactHandler(contact))
			{
				// Several contact points on the same object in one frame still give one hit,
				// because the first call adds the object to ignores.
				Hit(contact.otherCollider, contact.point, -contact.normal);
			}
		}
	}

	private void OnTriggerStay(Collider otherCollider)
	{
		if (otherCollider.GetComponent<MovingPlatform>())
		{
			Physics.IgnoreCollision(collider, otherCollider, true);
			return;
		}

		if (!hitEnabled)
		{
			return;
		}
		// Trigger contacts carry no contact data. The point is approximated by the other bounds'
		// point closest to this transform, and the direction runs from that point to the other
		// object's center.
		Vector3 contactPoint = otherCollider.ClosestPointOnBounds(transform.position);
		Hit(otherCollider, contactPoint, otherCollider.gameObject.Center() - contactPoint);
	}

	private void Hit(Collider otherCollider, Vector3 contactPoint, Vector3 normal)
	{
		GameObject gameObject = otherCollider.gameObject;

		Hitable hitable = gameObject.GetComponent<Hitable>();

		if (hitableHandler != null && !hitableHandler(gameObject))
		{
			return;
		}

		// The ignores check limits each object to one hit per minHitFrequency window.
		if (Net.IsMine(gameObject) && !ignores.ContainsKey(gameObject))
		{
			ignores[gameObject] = Time.time;

			Rigidbody rb = gameObject.GetComponent<Rigidbody>();
			if (rb)
			{
				normal = normal.normalized;
				Vector3 target = normal * (gravityRepulsionForce * rb.gameObject.GetUsedGravity().magnitude + constantRepulsionForce);
				if (useAddForce)
				{
					if (gameObject.collider)
					{
						Vector3 closestPoint = gameObject.collider.ClosestPointOnBounds(contactPoint);
						rb.AddForceAtPosition(target, closestPoint, forceMode);
					}
					else
					{
						rb.AddForce(target, forceMode);
					}
				}
				else if (!rb.isKinematic)
				{
					// Removes the velocity along the normal, then adds target, so the object
					// leaves at exactly the target speed along the normal and keeps its sideways
					// motion. Example: velocity (0,-5,2), normal up, target (0,1,0) gives (0,1,2).
					rb.velocity -= Vector3.Project(rb.velocity, normal);
					rb.velocity += target;
				}

				if (target.magnitude > 0.1f) // prevent slippery slope on slopes
				{
					CharacterBehaviour cb = gameObject.GetComponent<CharacterBehaviour>();
					if (cb)
					{
						cb.DisableLand();
					}
				}
			}


			if (hitable)
			{
				// A Hazard in this object's MapItem overrides defaultDamage. A resulting damage of
				// 0 skips hitable.Hit.
				float damage = defaultDamage;
						
				MapItem mapItem = MapItem.FindInParents(base.gameObject);
				if (mapItem)
				{
					Hazard hazard = mapItem.GetComponentInChildren<Hazard>();
					if (hazard)
					{
						damage = hazard.damage;
					}
				}

				if (damage != 0f )
				{
					HitSourceInfo info;
					info.position = base.gameObject.Center();
					info.damage = damage;
					info.data = damageData;
					info.impulse = 0f;
					// The sender prefers the parent NetInstance and falls back to the MapItem.
					info.sender = NetInstance.FindInParents(base.gameObject);
					if (info.sender == null)
					{
						info.sender = MapItem.FindInParents(base.gameObject);
					}
					hitable.Hit(info);
				}
			}
			// The report fires for every accepted object, even one with no Hitable or Rigidbody.
			if (HitableReporter != null)
			{
				HitableReporter(gameObject);
			}
			requestPlaySound = true;
		}
	}
}
