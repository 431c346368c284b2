/*
 * Level loading step when ingame with no client or server role: waits for map and ingame
 * readiness, reports blended progress, and requests ingame resources until done.
 */
using UnityEngine;

public class LoaderLoadLevel : LoaderCommonFlags
{
	public LoaderLoadLevel() {}

	public override string GetTitle() { return "Loading Level"; }

	protected override void UpdateInternal()
	{
		base.UpdateInternal();

		loadingTag = LoadingTag.LoadingLevel;

		if (Ingame.IsActive && !NetworkEx.isClientOrServer)
		{
			AddFlag(Map.IsReadyWithoutRestorePending,		10, "Map.IsReadyWithoutRestorePending");
			AddFlag(ingameLoaded,							10, "ingameLoaded");

			AddProgress(mapLoadingAndRENSADEXItems, 200);

			if(!done)
				AtmoResources.Request(ingameRUF);
		}
	}
}
