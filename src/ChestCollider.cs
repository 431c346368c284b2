/*
 * Links a chest's solid colliders to the Chest on the parent map item, ignoring contacts between
 * chest colliders and forwarding all other ongoing contacts.
 */
using UnityEngine;

public class ChestCollider : MonoBehaviour
{
	Chest chest;

	void Awake()
	{
		MapItem mapItem = MapItem.FindInParents(gameObject);
		if (mapItem)
		{
			chest = mapItem.GetComponent<Chest>();
		}

		if (chest == null)
		{
			DebugEx.LogError("ChestCollider could not find a Chest: " + name);
		}
	}

	void OnCollisionEnter(Collision collision)
	{
		if (collision.collider.GetComponent<ChestCollider>())
		{
			Physics.IgnoreCollision(collider, collision.collider, true);
		}
	}

	void OnCollisionStay(Collision collision)
	{
		if (chest)
		{
			chest.OnChestCollision(collision);
		}
	}
}
