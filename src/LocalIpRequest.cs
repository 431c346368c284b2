/*
 * Asks the service for the user's IP address with a getUserIpAddressReq and passes the reply body
 * to Response.SetPlayerIp. Up to three transport attempts are made, two seconds apart, and a reply
 * that arrives ends the loop at once. The request carries no data of its own beyond the type tag.
 * Success or failure is reported only through the two callbacks, chosen by lastError.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class LocalIpRequest : RequestRoutine
{
    private event Request.RequestCallback    OnSuccess;
    private event Request.RequestCallback    OnError;

    public LocalIpRequest(Request.RequestCallback success_cb, Request.RequestCallback error_cb)
        : base(typeof(LocalIpRequest).ToString(), false, false, Request.SecurityToken)
    {
        this.OnSuccess += success_cb;
        this.OnError += error_cb;
    }

    public override IEnumerator Run()
    {
        sendBody.Add("_t", "getUserIpAddressReq");

        AddBody();

        if (sendParams.Count > 0 && Request.ServiceURL != string.Empty)
        {
            jsonParams = JSON.JsonEncode(sendParams);
            paramsForm = new WWWForm();
            paramsForm.AddField("json", jsonParams);

            for (int retryCount = 0; retryCount < 3; ++retryCount)
            {
                Measurable m = new Measurable("getUserIpAddressReq");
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
                            Response.SetPlayerIp(recvBody);

                            // Cleared only after SetPlayerIp returned without throwing. This empty
                            // value is what selects OnSuccess.
                            lastError = string.Empty;
                        }
                        catch (System.Exception e)
                        {
                            lastError = "Player Ip Request Failed!!  Error: " + e.Message;

                            DebugEx.LogWarning(lastError);
                        }
                    }
                    else
                    {
                        lastError = "Player Ip Request Failed!!  Error: " + Response.GetErrorText(retVal);
                        DebugEx.LogWarning(lastError);
                    }

                    wwwRequest.Dispose();

                    break;
                }
                else
                {
                    // Each failed attempt overwrites lastError, so after three failures it holds
                    // the last transport error.
                    lastError = "Error requesting the player ip. Retry #" + retryCount + ", Error: " + wwwRequest.error;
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

            if (lastError == string.Empty)
            {
                if (OnSuccess != null)
                {
                    OnSuccess();
                }
            }
            else
            {
                // Error capturing the ip
                if (OnError != null)
                {
                    // The error is logged only when an OnError handler is attached.
                    DebugEx.LogError(lastError);

                    OnError();
                }
            }
        }

        Finished();
    }
}
