/*
 * Physics prop that returns to its start pose. Start scales the mass by the object's average scale
 * and disables the component on non-owners. Update tracks which character colliders touch it and
 * respawns it after 5 seconds out of bounds, or after interactiveRespawnTime with no character
 * contact while away from its start. GoBack acts only if the start spot is free of non-trigger
 * colliders. It restores the transform through RestoreTransform, resets timers and velocity, and
 * sets interactiveRespawned until the next Update.
 */
using UnityEngine;
using System.Collections.Generic;

[RequireComponent(typeof(RestoreTransform)), AddComponentMenu("AtmoGameplay/Interactive Object")]
public class InteractiveObject : BaseProp
{
	private Vector3 startCenter;
	private RestoreTransform rt;

	/// <summary>
	/// Time of the last character contact, or of the last frame spent near the start position.
	/// </summary>
	private float lastCollisionTime;
	private float lastInsideMapTime;

	[Condition("Respawned", "Has this interactive respawned?"), HideInInspector]
	public bool interactiveRespawned;

	/// <summary>
	/// Holds only colliders that have a CharacterUserInput, as CanHandle checks.
	/// </summary>
	private List<Collider> collidingWith = new List<Collider>();

	private Rigidbody rb;

	[HintTitled("Respawn If Fall From Level", "Should it respawn if it falls from the level?")]
	public bool interactiveRespawnIfFalls = true;

	[Hint("Respawn If Left", "Amount of time since the character stops touching this object until it respawns. 0 means it will never respawn.", "0:120:1")]
	public float interactiveRespawnTime = 0f;

	private void Restore()
	{
		lastCollisionTime = Time.time;
		lastInsideMapTime = Time.time;
		interactiveRespawned = false;
		collidingWith.Clear();
		// A kinematic rigidbody's velocity is left alone.
		if (!rb.isKinematic)
		{
			rb.velocity = Vector3.zero;
		}		
	}

	protected override void Awake()
	{
		base.Awake();
		rb = rigidbody;
		rt = GetComponent<RestoreTransform>();
		// To make sure the object has always gravity, even if a gravity provider isn't in the map more
		Gravitable.GetOrAdd(gameObject);
	}

	private void OnBrushInstantiated()
	{
		Collider col = collider;
		if (col)
		{
			// A brush-created instance becomes a kinematic trigger.
			col.isTrigger = true;
		}

		if (rb)
		{
			rb.isKinematic = true;
		}
	}

	private void Start()
	{
		Vector3 v = transform.lossyScale;
		// Example: scale (1,2,3) averages 2, so a mass of 1 becomes 2.
		float s = (v.x + v.y + v.z) / 3f; // take mass scaling into account by multiplying it with the average scaled size:
		rb.mass = rb.mass * s;

		if (!Net.IsMine(gameObject))
		{
			enabled = false;
		}
		else
		{
			startCenter = gameObject.Center();
		}
	}

	private void Update()
	{
		if (collidingWith.Count != 0)
		{
			lastCollisionTime = Time.time;

			for (int i = 0; i < collidingWith.Count; i++)
			{
				// Destroyed colliders compare equal to null. The index steps back after each
				// removal so the next entry isn't skipped.
				if (collidingWith[i] == null)
				{
					collidingWith.RemoveAt(i);
					i--;
				}
			}
		}

		// Cleared every frame, so a respawn is flagged only until the next Update.
		interactiveRespawned = false;

		if (interactiveRespawnIfFalls && Map.IsOutOfBounds(transform.position ))
		{
			if(Time.time > lastInsideMapTime + 5f )
			{
				// If CanRestore is false, nothing happens and the respawn is retried each frame.
				GoBack();
			}
		}
		else
		{
			lastInsideMapTime = Time.time;
		}


		if (interactiveRespawnTime != 0f)
		{
			// A squared distance under 3 means within about 1.73 units of the start. That counts
			// as resting and keeps the timer fresh.
			if ((startCenter - gameObject.Center()).sqrMagnitude < 3)
			{
				lastCollisionTime = Time.time;
			}
			else
			if (Time.time > lastCollisionTime + interactiveRespawnTime)
			{
				GoBack();
			}
		}
	}

	private void GoBack()
	{
		if (CanRestore)
		{
			rt.Restore();
			Restore();
			interactiveRespawned = true;
		}
	}

	private void OnCollisionEnter(Collision collision)
	{
		Collider c = collision.collider;
		if (CanHandle(c) && !collidingWith.Contains(c))
		{
			collidingWith.Add(c);
		}
	}

	private void OnCollisionExit(Collision collision)
	{
		Collider c = collision.collider;
		if (CanHandle(c) && collidingWith.Contains(c))
		{
			collidingWith.Remove(c);
		}
	}

	private bool CanHandle(Collider c)
	{
		return c.GetComponent<CharacterUserInput>() != null;
	}

	public bool CanRestore
	{
		get
		{
			// A 0.3-radius sphere at the start center; any non-trigger collider there blocks the
			// respawn.
			Collider[] colliders = Physics.OverlapSphere(startCenter, 0.3f);
			foreach (Collider c in colliders)
			{
				if( !c.isTrigger )
				{
					return false;
				}
			}
			return true;
		}
	}
}
