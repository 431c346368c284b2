/*
 * While its chest is open for collecting and may hold items, hands the collectable at the chest's
 * cell to any collector inside this trigger and stops other colliders from touching it.
 */
using UnityEngine;

public class ChestCollector : MonoBehaviour
{
	public Chest chest;

	void OnTriggerStay(Collider collision)
	{
		if (chest && chest.canContainCollectables && chest.OpenedForCollector)
		{
			Collector collector = collision.collider.GetComponent<Collector>();
			if (collector)
			{
				MapItem mapItem = chest.InteractiveAtCell;

				if (mapItem)
				{
					Collectable collectable = mapItem.GetComponentInChildren<Collectable>();

					if (collectable)
					{
						collectable.RequestColletor(collector);
					}
				}
			}
			else {
				Physics.IgnoreCollision(collider, collision.collider, true);
			}
		}
	}
}
