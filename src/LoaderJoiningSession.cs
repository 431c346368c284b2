/*
 * Client-side join step: while ingame as a client it registers map and ingame readiness flags,
 * requests ingame resources (plus DESIGN in Test mode) on each unfinished update, refreshes the
 * session name for the title and reports blended progress.
 */
using UnityEngine;

public class LoaderJoiningSession : LoaderCommonFlags
{
	/// <summary>
	/// Cleared after the first unfinished update, so the diagnostic dump is written once per loader
	/// instance.
	/// </summary>
	bool logJoiningScreenFlags = true;
	private string sessionName = string.Empty;

	public LoaderJoiningSession() {}

	public override string GetTitle() { return "Joining Session" + sessionName; }

	protected override void UpdateInternal()
	{
		base.UpdateInternal();

		loadingTag = LoadingTag.JoiningSession;

		if (Ingame.IsActive && NetworkEx.isClient)
		{
			AddFlag(Map.IsReadyWithoutRestorePendingF(false),	10, "Map.IsReadyWithoutRestorePendingF(false)");
			AddFlag(ingameLoaded, 10, "ingameLoaded");

			if (!done)
			{
				if (logJoiningScreenFlags)
				{
					DebugEx.LogWarning("Loading Screen appearing!");

					DebugEx.Log("(*) ingameLoaded: " + ingameLoaded);
					DebugEx.Log("(*) Map.IsReadyWithoutRestorePendingF(false): " + Map.IsReadyWithoutRestorePendingF(false));
					DebugEx.Log("(*) Rulebook.AreBPInstancesLoaded: " + Rulebook.AreBPInstancesLoaded);
					DebugEx.Log("(*) IsBusy: " + Map.IsBusy);
					DebugEx.Log("(*) Net.IsReady: " + Net.IsReady);
					DebugEx.Log("(*) Map.IsSynchronizedF(false): " + Map.IsSynchronizedF(false));
					DebugEx.Log("(*) IsSynchronizedInternal: " + Map.IsSynchronizedInternal);
					DebugEx.Log("(*) Time.realtimeSinceStartup < extendSynchronizedTime: " + (Time.realtimeSinceStartup < Map.extendSynchronizedTime));
				}

				logJoiningScreenFlags = false;

				AtmoResources.Request(ingameRUF);

				// test from design
				if (Rulebook.GameMode == GameMode.Test)
				{
					AtmoResources.Request(Exportable.DESIGN);
				}
			}

			// Refreshed on each update while ingame as a client, so a session that appears later
			// still reaches the title.
			sessionName = Net.CurrentSession != null ? ": " + Net.CurrentSession.name : string.Empty;

			AddProgress(mapLoadingAndRENSADEXItems, 200);
		}
	}
}
