/*
 * Reports one play of a map to the server, with no callbacks and no result for the caller. Run
 * posts the map id up to three times, pausing two real-time seconds after each transport error,
 * and stops early on mustStop. A server error code is only logged as a warning, and no other state
 * changes.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

//-----------------------------------------------------------------------------
public class UpdateMapPlayCountRequest : RequestRoutine
{
    /// <summary>
    /// Only the id is read from the map.
    /// </summary>
    private MapInfo map;

    //-------------------------------------------------------------------------
    public UpdateMapPlayCountRequest(MapInfo map) : 
        base(typeof(UpdateMapPlayCountRequest).ToString(), true, true, Request.SecurityToken)
    {
        this.map = map;
    }

    //-------------------------------------------------------------------------
    public override IEnumerator Run()
    {
        sendBody.Add("_t", "updatePlaycountReq");
        sendBody.Add("levelId", map.id);
        AddBody();

        if ((sendParams.Count > 0) &&
            (Request.ServiceURL != string.Empty))
        {
            jsonParams = JSON.JsonEncode(sendParams);
            paramsForm = new WWWForm();
            paramsForm.AddField("json", jsonParams);

            DebugEx.LogVerbose("UPDATE MAP PLAYCOUNT REQUEST: " + jsonParams);
            for (int retry = 0; retry < 3; ++retry)
            {
                Measurable m = new Measurable("updatePlaycountReq");
                wwwRequest = Request.NewWWW(Request.ServiceURL, paramsForm);
                while (!wwwRequest.isDone && !mustStop)
                {
                    yield return new WaitForEndOfFrame();
                }
                #region check must stop
                // A stop disposes the pending transfer and ends the routine; no further attempt is
                // made.
                if (mustStop)
                {
                    Finished();
                    wwwRequest.Dispose();
                    yield break;
                }
                #endregion

                if ((wwwRequest.error == null) ||
                    (wwwRequest.error == string.Empty))
                {
                    m.Stop();
                    DebugEx.LogVerbose("UPDATE MAP PLAYCOUNT RESPONSE: " + wwwRequest.text);
                    Hashtable recvResponse = (Hashtable)JSON.JsonDecode(wwwRequest.text);
                    Hashtable recvBody = Response.GetBody(recvResponse);
                    int result = Response.CheckError(recvBody);
                    // A non-zero result is not retried: the loop still breaks below, because the
                    // transfer itself succeeded.
                    if (result != 0)
                    {
                        DebugEx.LogWarning("Error updating the map playcount: " + Response.GetErrorText(result));
                    }

                    wwwRequest.Dispose();
                    // The field is nulled after each dispose on the success and retry paths, so it
                    // never keeps a reference to a transfer that has been disposed there.
                    wwwRequest = null;
                    break;
                }

                DebugEx.Log("Error trying to update the map playcount. Retry#" + retry + ", Error: " + wwwRequest.error);
                float end = Time.realtimeSinceStartup + 2.0f;
                while (Time.realtimeSinceStartup < end)
                    yield return new WaitForEndOfFrame();

                // After a third failure the loop simply ends; the failure is only logged.
                wwwRequest.Dispose();
                wwwRequest = null;
            }
        }

        Finished();
    }
}
