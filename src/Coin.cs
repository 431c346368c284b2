/*
 * Refreshes the parent map item's visibility whenever a field value changes.
 */
using UnityEngine;

public class Coin : BaseProp
{
	public override void OnFieldValueChanged(string fieldName)
	{
		base.OnFieldValueChanged(fieldName);

		MapItem mapItem = MapItem.FindInParents(gameObject);
		if (mapItem)
		{
			mapItem.UpdateVisibility();
		}
	}
}
