/*
 * Networked smoke area that spawns its particle effect once it is synchronised, and is destroyed
 * by its owner after duration seconds of world time.
 */
using UnityEngine;

public class Smoke : MonoBehaviourEx
{
	public string particles = string.Empty;
	public float duration = 10.0f;
	public float radius = 3.0f;

	float startTime;
	bool initialized;

	void Awake()
	{
		Net.EnsureObserverdByReliable(this);
	}

	void Start()
	{
		startTime = Map.WorldTime;
		var col = GetComponent<SphereCollider>();
		if (col) col.radius = radius;
	}

	public override void OnSerializeNetworkViewEx(BitStreamEx stream, NetworkMessageInfoEx info)
	{
		// Only particles and radius are synchronised; duration and start time stay local.
		stream.Serialize(ref particles);
		stream.Serialize(ref radius);
	}

	void Update()
	{
		if (!initialized && isSynchronized)
		{
			initialized = true;
			AtmoResources.Instantiate(particles, transform, true);
		}

		if (isMine && Map.WorldTime > startTime + duration )
		{
			Net.Destroy(gameObject);
		}
	}
}
