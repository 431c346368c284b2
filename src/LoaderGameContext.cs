/*
 * Requests the game context and waits for one of two callbacks; on failure it shows an error,
 * falls back to offline mode and switches to the level browser.
 */
using System.Collections;
using UnityEngine;

public class LoaderGameContext : CoroutineLoader
{
	private CoroutineStatus getGameContextStatus;

	public LoaderGameContext() {}

	protected override IEnumerator Run()
	{
		status = "Waiting for GameContext";

		// Set before the request so a callback that fires during the call is not overwritten.
		getGameContextStatus = CoroutineStatus.running;

		Request.GetGameContext(OnGameContextSucceed, OnGameContextFailed);

		while (getGameContextStatus == CoroutineStatus.running)
			yield return new WaitForEndOfFrame();

		if (getGameContextStatus == CoroutineStatus.error)
		{
			status = "GameContext Error";
			lastError = "GameContext";
			Interface.ShowErrorLite("Game Context");

			Game.OfflineMode = true;
			Login.InitialState = InitialLoadingState.levelBrowser;

			Game.SwitchToLevelBrowser(LevelBrowser.CurrentMode);
			yield break;
		}
	}

	private void OnGameContextSucceed() { getGameContextStatus = CoroutineStatus.success; }
	private void OnGameContextFailed() { getGameContextStatus = CoroutineStatus.error; }
}
