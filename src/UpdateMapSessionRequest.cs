/*
 * Sends a map session's id, state, perk flag and play mode to the server. Run builds the body and
 * posts it up to three times, with a two-second real-time pause after each transport error. It
 * turns the reply's check result into lastError and then calls OnSuccess or OnError. It passes
 * false, false to the base constructor, and its wait loop ignores mustStop, so once started it
 * runs until the transfer ends.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

//-----------------------------------------------------------------------------
public class UpdateMapSessionRequest : RequestRoutine
{
    private MapSessionInfo session;
	private bool		dissallowedPerkUsed;

    private event Request.RequestCallback OnSuccess;
    private event Request.RequestCallback OnError;

    //-------------------------------------------------------------------------
    public UpdateMapSessionRequest(MapSessionInfo session, bool dissallowedPerkUsed, Request.RequestCallback success_cb, Request.RequestCallback error_cb) : 
        base(typeof(UpdateMapSessionRequest).ToString(), false, false, Request.SecurityToken)
    {
        this.session = session;
		this.dissallowedPerkUsed = dissallowedPerkUsed;
        OnSuccess += success_cb;
        OnError += error_cb;
    }

    //-------------------------------------------------------------------------
    public override IEnumerator Run()
    {
        sendBody.Add("_t", "updateLevelSessionReq");
        sendBody.Add("sessionId", session.id);
        sendBody.Add("state", session.state);
		// The key usedPerc carries the dissallowedPerkUsed flag as a bool, not as a string.
		sendBody.Add ("usedPerc", dissallowedPerkUsed);

        // Unset and Test sessions send no mode at all.
        if (session.mode != GameMode.Unset &&
            session.mode != GameMode.Test)
        {
            // Solo maps to "SOLO", Coop to "COOP", and every other mode to "COMP".
            string mode = session.mode == GameMode.Solo ? "SOLO" :
			              session.mode == GameMode.Coop ? "COOP" : "COMP";
            sendBody.Add("levelSessionMode", mode);
        }

        AddBody();

        if ((sendParams.Count > 0) &&
            (Request.ServiceURL != string.Empty))
        {
            jsonParams = JSON.JsonEncode(sendParams);
            paramsForm = new WWWForm();
            paramsForm.AddField("json", jsonParams);

            DebugEx.Log("UPDATE MAP SESSION REQUEST: " + jsonParams);
            for (int retry = 0; retry < 3; ++retry)
            {
                Measurable m = new Measurable("updateLevelSessionReq");
                wwwRequest = Request.NewWWW(Request.ServiceURL, paramsForm);
                while (!wwwRequest.isDone)
                {
                    yield return new WaitForEndOfFrame();
                }

                if ((wwwRequest.error == null) ||
                    (wwwRequest.error == string.Empty))
                {
                    m.Stop();
                    DebugEx.Log("UPDATE MAP SESSION RESPONSE: " + wwwRequest.text);
                    Hashtable recvResponse = (Hashtable)JSON.JsonDecode(wwwRequest.text);
                    Hashtable recvBody = Response.GetBody(recvResponse);
                    int result = Response.CheckError(recvBody);
                    // A non-zero result is final: it sets lastError and breaks without another
                    // attempt.
                    if (result == 0)
                    {
                        lastError = string.Empty;
                    }
                    else
                    {
                        lastError = "Error updating the map session: " + Response.GetErrorText(result);
                    }
                    wwwRequest.Dispose();
                    break;
                }

                // Transport errors are logged as errors on every attempt, not only the last.
                DebugEx.LogError("Error requesting the update map session. Retry #" + retry + ", Error: " + wwwRequest.error);
                float end = Time.realtimeSinceStartup + 2.0f;
                while (Time.realtimeSinceStartup < end)
                    yield return new WaitForEndOfFrame();

                // Only the third failed transfer sets lastError and shows the request error; the
                // two before it just log and retry.
                if (retry == 2)
                {
                    Request.ShowRequestError("Update Map Session", false);
                    lastError = "Error: Update Map Session Request";
                }
                wwwRequest.Dispose();
            }

            // Callbacks run only inside the send branch; with no params or no service URL, neither
            // is called.
            if (lastError == string.Empty)
            {
                if (OnSuccess != null)
                    OnSuccess();
            }
            else
            {
                DebugEx.LogError(lastError);
                if (OnError != null)
                    OnError();
            }
        }

        Finished();
    }
}
