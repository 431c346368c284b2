/*
 * Requests the red carpet, character creator and level browser maps together. Each request reports
 * through its own success and failure callbacks, which set one status field per map. The coroutine
 * polls every frame until no field is still running. If any fetch failed, the game falls back to
 * offline mode at the level browser.
 */
using System.Collections;
using UnityEngine;


public class LoaderDefaultMaps : CoroutineLoader
{
	/// <summary>
	/// Each status field is written only by its own pair of callbacks below.
	/// </summary>
	private CoroutineStatus getRedCarpetMapStatus;

	private CoroutineStatus getCCMapStatus;


	private CoroutineStatus getLevelBrowserMapStatus;

	protected override IEnumerator Run()
	{
		status = "Requesting maps";
		Request.GetMap(MainMenu.redCarpetMap.id, MainMenu.redCarpetMap, OnGetRedcarpetMapSucceed, OnGetRedcarpetMapFailed);
		Request.GetMap(MainMenu.ccMap.id, MainMenu.ccMap, OnGetCCMapSucceed, OnGetCCMapFailed);
		Request.GetMap(MainMenu.levelBrowserMap.id, MainMenu.levelBrowserMap, OnGetLevelBrowserMapSucceed, OnGetLevelBrowserMapFailed);
		// Keeps waiting while any of the three requests is pending, so the error check below sees
		// all three results.
		while (getRedCarpetMapStatus == CoroutineStatus.running || getCCMapStatus == CoroutineStatus.running || getLevelBrowserMapStatus == CoroutineStatus.running)
		{
			yield return new WaitForEndOfFrame();
		}
		if (getRedCarpetMapStatus == CoroutineStatus.error || getCCMapStatus == CoroutineStatus.error || getLevelBrowserMapStatus == CoroutineStatus.error)
		{
			status = "maps failed";
            lastError = "GetMaps";
			Interface.ShowErrorLite("Default Maps");
			// A single failed map is enough to enter offline mode and make the level browser the
			// initial state.
			Game.OfflineMode = true;
			Login.InitialState = InitialLoadingState.levelBrowser;
			Game.SwitchToLevelBrowser(LevelBrowser.CurrentMode);
			yield break;
		}
	}

	private void OnGetRedcarpetMapSucceed()
	{
		getRedCarpetMapStatus = CoroutineStatus.success;
	}

	private void OnGetRedcarpetMapFailed()
	{
		getRedCarpetMapStatus = CoroutineStatus.error;
	}

	private void OnGetCCMapSucceed()
	{
		getCCMapStatus = CoroutineStatus.success;
	}

	private void OnGetCCMapFailed()
	{
		getCCMapStatus = CoroutineStatus.error;
	}

	private void OnGetLevelBrowserMapSucceed()
	{
		getLevelBrowserMapStatus = CoroutineStatus.success;
	}

	private void OnGetLevelBrowserMapFailed()
	{
		getLevelBrowserMapStatus = CoroutineStatus.error;
	}
}
