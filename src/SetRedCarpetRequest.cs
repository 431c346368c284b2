/*
 * Tells the server that a profile's player has finished the red carpet, and marks the profile as
 * done. Run posts the request up to three times, waiting two real-time seconds after each
 * transport error. Any answer without a transport error sets profileInfo.redCarpetDone and counts
 * as success. Callbacks run only when a request was actually sent, and a stop through mustStop
 * skips them.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

//-----------------------------------------------------------------------------
public class SetRedCarpetRequest : RequestRoutine
{
    private ProfileInfo profileInfo;

    private event Request.RequestCallback OnSuccess;
    private event Request.RequestCallback OnError;

    //-------------------------------------------------------------------------
    public SetRedCarpetRequest(ProfileInfo profileInfo, Request.RequestCallback success_cb, Request.RequestCallback error_cb) : 
        base(typeof(SetRedCarpetRequest).ToString(), true, true, Request.SecurityToken)
    {
        this.profileInfo = profileInfo;
        OnSuccess += success_cb;
        OnError += error_cb;
    }

    //-------------------------------------------------------------------------
    public override IEnumerator Run()
    {
        sendBody.Add("_t", "setRedCarpetReq");          
        sendBody.Add("userId", profileInfo.playerInfo.id);
        AddBody();

        // If there are no params or no service URL, nothing is sent and neither callback is
        // called.
        if ((sendParams.Count > 0) && (Request.ServiceURL != string.Empty))
        {
            jsonParams = JSON.JsonEncode(sendParams);
            paramsForm = new WWWForm();
            paramsForm.AddField("json", jsonParams);

            DebugEx.Log("SET REDCARPET DONE REQUEST: " + jsonParams);
            for (int retry = 0; retry < 3; ++retry)
            {
                Measurable m = new Measurable("setRedCarpetReq");
                wwwRequest = Request.NewWWW(Request.ServiceURL, paramsForm);
                while (!wwwRequest.isDone && !mustStop)
                {
                    yield return new WaitForEndOfFrame();
                }

                #region check must stop
                if (mustStop)
                {
                    Finished();
                    wwwRequest.Dispose();
                    yield break;
                }
                #endregion

                // The reply body is logged but not decoded, so a server-side error code still
                // counts as success here.
                if ((wwwRequest.error == null) ||
                    (wwwRequest.error == string.Empty))
                {
                    lastError = string.Empty;
                    m.Stop();
                    DebugEx.Log("SET REDCARPET DONE RESPONSE: " + wwwRequest.text);
                    // The flag is set only on this path; a stop or three failed attempts leave it
                    // unchanged.
                    profileInfo.redCarpetDone = true;
                    wwwRequest.Dispose();
                    break;
                }

                // Each failed attempt overwrites lastError, so after the third failure it holds
                // that attempt's message and OnError runs.
                lastError = "Error setting RedCarpet Done. Retry #" + retry + ", Error: " + wwwRequest.error;
                DebugEx.Log(lastError);
                float end = Time.realtimeSinceStartup + 2.0f;
                while (Time.realtimeSinceStartup < end)
                    yield return new WaitForEndOfFrame();
                
                wwwRequest.Dispose();
            }

            // Every pass of the loop either clears lastError or sets it, so an empty value here
            // means the last attempt got through.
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
