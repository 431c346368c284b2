/*
 * Fetches red-carpet data for one player as a coroutine. Run posts a getRedCarpetReq carrying
 * profileInfo.playerInfo.id and waits frame by frame for the reply. A good reply body goes to
 * Response.GetRedCarpetResponse together with the same profileInfo. Transport errors are retried
 * up to three times with a two-second pause between tries. A reply that arrives but reports a
 * server error ends the loop at once. lastError then decides which callback runs, and Finished is
 * called last.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class GetRedCarpetRequest : RequestRoutine
{
    /// <summary>
    /// Used twice: as the source of the user id that is sent, and as the object the response is
    /// written into.
    /// </summary>
    private ProfileInfo         profileInfo;

    private event Request.RequestCallback       OnSuccess;
    private event Request.RequestCallback       OnError;

    public GetRedCarpetRequest(ProfileInfo profileInfo, Request.RequestCallback success_cb, Request.RequestCallback error_cb)
        : base(typeof(GetRedCarpetRequest).ToString(), false, false, Request.SecurityToken)
    {
        this.profileInfo = profileInfo;
        this.OnSuccess += success_cb;
        this.OnError += error_cb;
    }

    public override IEnumerator Run()
    {
        sendBody.Add("_t", "getRedCarpetReq");
        sendBody.Add("userId", profileInfo.playerInfo.id);

        AddBody();
        
        // Nothing is sent unless AddBody left sendParams non-empty and a service URL is set. If
        // either fails, neither callback runs and only Finished is called.
        if (sendParams.Count > 0 && Request.ServiceURL != string.Empty)
        {
            jsonParams = JSON.JsonEncode(sendParams);
            paramsForm = new WWWForm();
            paramsForm.AddField("json", jsonParams);

            DebugEx.Log("GET REDCARPET REQUEST: " + jsonParams);

            // Three attempts in total (retryCount 0, 1, 2). Only a transport error moves on to the
            // next attempt.
            for (int retryCount = 0; retryCount < 3; ++retryCount)
            {
                Measurable m = new Measurable("getRedCarpetReq");
                wwwRequest = Request.NewWWW(Request.ServiceURL, paramsForm);
                // This wait does not check mustStop, so once the request is sent it runs until the
                // WWW reports done.
                while (!wwwRequest.isDone)
                {
                    yield return new WaitForEndOfFrame();
                }

                // A null or empty error string counts as a transport success, even if the body
                // then reports a server error.
                if (wwwRequest.error == null || wwwRequest.error == string.Empty)
                {
                    m.Stop();

                    DebugEx.Log("GET REDCARPET RESPONSE: " + wwwRequest.text);

                    Hashtable recvResponse = (Hashtable)JSON.JsonDecode(wwwRequest.text);
                    Hashtable recvBody = Response.GetBody(recvResponse);

                    ErrorType retVal = Response.CheckError(recvBody);

                    if (retVal == ErrorType.NoError)
                    {
                        try
                        {
                            Response.GetRedCarpetResponse(recvBody, profileInfo);

                            // Cleared only after the response was applied without throwing. This
                            // empty value is what selects OnSuccess below.
                            lastError = string.Empty;
                        }
                        catch (System.Exception e)
                        {
                            lastError = "GetRedCarpet Request Failed!!  Error: " + e.ToString();

                            DebugEx.LogWarning(lastError);
                        }
                    }
                    else
                    {
                        lastError = "GetRedCarpet Request Failed!!  Error: " + Response.GetErrorText(retVal);
                        DebugEx.LogWarning(lastError);
                    }

                    wwwRequest.Dispose();

                    break;
                }
                else
                {
                    // Each failed attempt overwrites lastError. After three failures it holds the
                    // last transport error, which routes to OnError.
                    lastError = "Error Getting RedCarpet. Retry #" + retryCount + ", Error: " + wwwRequest.error;
                    DebugEx.Log(lastError);

                    // Time.realtimeSinceStartup ignores Time.timeScale, so the two-second pause
                    // still passes while the game is paused.
                    float startTimeout = Time.realtimeSinceStartup;
                    float timeout = startTimeout + 2f;

                    // Wait for 2 seconds to retry
                    while (Time.realtimeSinceStartup < timeout)
                    {
                        yield return new WaitForEndOfFrame();
                    }

                    wwwRequest.Dispose();
                }
            }

            if (lastError == string.Empty)
            {
                if (OnSuccess != null)
                {
                    OnSuccess();
                }
            }
            else
            {
                if (OnError != null)
                {
                    OnError();
                }
            }
        }

        Finished();
    }

}
