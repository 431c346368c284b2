/*
 * Lid-based bundleable whose lids object holds the six named faces; occlusion applies only when on
 * and owned by a MapItem that is not freely placed.
 */
using UnityEngine;

[AddComponentMenu("Atmo/BundleableLids")]
public class BundleableLids : Bundleable
{
	public GameObject lids;

	[HideInInspector]
	public bool on = true;

	public bool occludeDifferentMaterials = true;

	public bool OccludeEnabled
	{
		get
		{
			if (!on)
			{
				return false;
			}
			MapItem mapItem = ComponentEx.FindInParents<MapItem>(base.gameObject);
			if (mapItem == null)
			{
				return false;
			}
			if (mapItem.IsFreelyPlaced)
			{
				return false;
			}
			return true;
		}
	}
}
