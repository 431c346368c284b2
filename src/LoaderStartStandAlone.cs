/*
 * Starts a stand-alone session: pings the server, then tries to log in with saved credentials,
 * stopping early if either nested loader fails.
 */
using System.Collections.Generic;
using System.Collections;
using UnityEngine;


public class LoaderStartStandAlone : CoroutineLoader
{
	private CoroutineStatus getLoginStatus;

	protected override IEnumerator Run()
	{
		totalProgressPoints = 2f;
		yield return StartCoroutine(WaitForLoader(new LoaderGetPing(), 1f));
		if (Failed)
		{
			yield break;
		}
		// First run is true while the isStandAloneFirstRun preference key has never been saved;
		// this loader only reads the key.
		Game.isStandAloneFirstRun = !PlayerPrefs.HasKey("isStandAloneFirstRun");
		Game.OfflineMode = false;
		yield return StartCoroutine(WaitForLoader(new LoaderTryToLogin(), 1f));
        if (Failed)
        {
            yield break;
        }
	}

}
