/*
 * While the web character creator is active, waits for equipped items and BP instances; it reports
 * no progress and requests no resources.
 */
using UnityEngine;

public class LoaderWebCC : Loader
{
	public LoaderWebCC() {}

	public override string GetTitle() { return "Web Character Creator"; }

	protected override void UpdateInternal()
	{
		base.UpdateInternal();

		loadingTag = LoadingTag.LoadingWebCC;

		if (WebCC.IsActive)
		{
			AddFlag(RENSADEXItems.EquippedItemsLoaded,		10, "RENSADEXItems.EquippedItemsLoaded");
			AddFlag(Rulebook.AreBPInstancesLoaded,		10, "Rulebook.AreBPInstancesLoaded");
		}
	}
}
