/*
 * Sends a ping and waits each frame for its callback. A failed ping records GetPing as the last
 * error and falls back to the level browser.
 */
using System.Collections;
using UnityEngine;



public class LoaderGetPing : CoroutineLoader
{
    private CoroutineStatus getPingStatus;

    protected override IEnumerator Run()
    {
        Request.GetPing(OnPingSuccess, OnPingFail);
        // The ping value passed to OnPingSuccess is discarded; only success or failure matters
        // here.
        while (getPingStatus == CoroutineStatus.running)
        {
            yield return new WaitForEndOfFrame();
        }
        if (getPingStatus == CoroutineStatus.error)
        {
            lastError = "GetPing";
            status = "GetPing Failed";
            DebugEx.LogWarning("Ping failed");
            Login.InitialState = InitialLoadingState.levelBrowser;
            Game.SwitchToLevelBrowser(LevelBrowser.CurrentMode);
            yield break;
        }
    }

    private void OnPingSuccess(long ping)
    {
        getPingStatus = CoroutineStatus.success;
    }

    private void OnPingFail()
    {
        getPingStatus = CoroutineStatus.error;
    }
}
