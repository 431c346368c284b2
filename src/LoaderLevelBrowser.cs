/*
 * While the level browser is active, waits for its resources and for the map, accepting an ongoing
 * conversion in place of map readiness, and requests LEVEL_BROWSER resources until done.
 */
using UnityEngine;

public class LoaderLevelBrowser : LoaderCommonFlags
{
	public LoaderLevelBrowser() { }

	public override string GetTitle() { return "Level Browser"; }

	protected override void UpdateInternal()
	{
		base.UpdateInternal();

		loadingTag = LoadingTag.LoadingLevelBrowser;

		if (LevelBrowser.IsActive)
		{
			AddFlag(AtmoResources.AreResourcesLoaded(Exportable.LEVEL_BROWSER),			10, "Exportable.LEVEL_BROWSER");
			AddFlag(Map.IsReadyWithoutRestorePending || LevelBrowser.IsConverting,		10, "Map.IsReadyWithoutRestorePending");

			AddProgress(mapLoadingAndRENSADEXItems, 200);

			if(!done)
				AtmoResources.Request(Exportable.LEVEL_BROWSER);
		}
	}
}
