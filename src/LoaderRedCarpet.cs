/*
 * While the red carpet flow is active, waits for the map and its own required CC resources and
 * requests the ingame resource set until done; progress blends map and item loading.
 */
using UnityEngine;

public class LoaderRedCarpet : LoaderCommonFlags
{
	public LoaderRedCarpet() {}

	public override string GetTitle() { return "Welcome to Atmosphir!"; }

	protected override void UpdateInternal()
	{
		base.UpdateInternal();

		loadingTag = LoadingTag.RedCarpetCharacterCreator;

		if (RedCarpet.IsActive)
		{
			AddFlag(Map.IsReadyWithoutRestorePending,					10, "Map.IsReadyWithoutRestorePending");
			AddFlag(RedCarpet.AreRedCarpetRequiredCCResourcesLoaded,	10, "AreRedCarpetRequiredCCResourcesLoaded");

			AddProgress(mapLoadingAndRENSADEXItems, 200);

			if (!done)
				AtmoResources.Request(ingameRUF);
		}
	}
}
