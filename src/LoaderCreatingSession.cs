/*
 * Server-side session setup: registers map and ingame readiness, reports blended progress and
 * requests ingame resources until done.
 */
using UnityEngine;

public class LoaderCreatingSession : LoaderCommonFlags
{
	private string sessionName = string.Empty;

	public LoaderCreatingSession() {}

	public override string GetTitle() { return "Configuring Session" + sessionName; }

	protected override void UpdateInternal()
	{
		base.UpdateInternal();

		loadingTag = LoadingTag.CreatingSession;

		if (Ingame.IsActive && NetworkEx.isServer)
		{
			AddFlag(Map.IsReadyWithoutRestorePending, 10, "LevelBrowser.IsActive");
			AddFlag(ingameLoaded, 10, "LevelBrowser.IsActive");

			float tmp_progressInPercent =
				Map.LoadingProgressWithResourcesLoading * 0.8f
				+ RENSADEXItems.LoadingProgress() * 0.2f;

			// Progress counts as zero until Net.IsReady, even when the map is already loading.
			AddProgress(Net.IsReady ? tmp_progressInPercent : 0, 200);

			if (!done)
			{
				AtmoResources.Request(ingameRUF);
				// The name is only refreshed while not done, so the title keeps the last one.
				sessionName = Net.CurrentSession != null ? ": " + Net.CurrentSession.name : string.Empty;
			}
		}
	}
}
