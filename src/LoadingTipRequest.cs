/*
 * Fetches a loading tip with a getLoadingTipReq and has Response.SetLoadingTip write it into a
 * TipInfo supplied by the caller. Transport errors are retried up to three times, two seconds
 * apart. A reply that arrives ends the loop whether or not it reports a server error. The callback
 * dispatch sits outside the send block, so a callback runs even when nothing was sent; lastError
 * alone decides which one.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class LoadingTipRequest : RequestRoutine
{
    /// <summary>
    /// Caller-owned object that Response.SetLoadingTip fills from the reply.
    /// </summary>
    private TipInfo                 tipInfo;

    private event Request.RequestCallback    OnSuccess;
    private event Request.RequestCallback    OnError;

    public LoadingTipRequest(TipInfo tipInfo, Request.RequestCallback success_cb, Request.RequestCallback error_cb)
        : base(typeof(LoadingTipRequest).ToString(), false, false, Request.SecurityToken)
    {
        this.tipInfo = tipInfo;

        OnSuccess += success_cb;
        OnError += error_cb;
    }

    public override IEnumerator Run()
    {
        sendBody.Add("_t", "getLoadingTipReq");

        AddBody();

        if (sendParams.Count > 0 && Request.ServiceURL != string.Empty)
        {
            jsonParams = JSON.JsonEncode(sendParams);
            paramsForm = new WWWForm();
            paramsForm.AddField("json", jsonParams);
            
            for (int retryCount = 0; retryCount < 3; ++retryCount)
            {
                Measurable m = new Measurable("getLoadingTipReq");
                wwwRequest = Request.NewWWW(Request.ServiceURL, paramsForm);
                // No mustStop check here, so once sent the request always runs until the WWW
                // reports done.
                while (!wwwRequest.isDone)
                {
                    yield return new WaitForEndOfFrame();
                }

                if (wwwRequest.error == null || wwwRequest.error == string.Empty)
                {
                    m.Stop();

                    Hashtable recvResponse = (Hashtable)JSON.JsonDecode(wwwRequest.text);
                    Hashtable recvBody = Response.GetBody(recvResponse);

                    ErrorType retVal = Response.CheckError(recvBody);

                    if (retVal == ErrorType.NoError)
                    {
                        try
                        {
                            Response.SetLoadingTip(recvBody, tipInfo);

                            // Cleared only once SetLoadingTip returned without throwing. This is
                            // what selects OnSuccess below.
                            lastError = string.Empty;
                        }
                        catch (System.Exception e)
                        {
                            lastError = "Loading Tip Request Failed!!  Error: " + e.Message;
                        }
                    }
                    else
                    {
                        lastError = "Loading Tip Request Failed!!  Error: " + Response.GetErrorText(retVal);
                    }

                    wwwRequest.Dispose();

                    break;
                }
                else
                {
                    // Each failed attempt overwrites lastError. After three failures it holds the
                    // last transport error and OnError runs.
                    lastError = "Error requesting the loading tip. Retry #" + retryCount + ", Error: " + wwwRequest.error;
                    DebugEx.Log(lastError);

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
        }

        // This runs even when the send block above was skipped. In that case the choice rests on
        // whatever lastError held beforehand.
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

        Finished();
    }
}
