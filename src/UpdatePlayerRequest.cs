/*
 * Sends an update for a player record by id, with an empty property table. Run posts it up to
 * three times, with a two-second real-time pause after each transport error. It sets lastError
 * from the reply's check result and then calls OnSuccess or OnError. A stop through mustStop ends
 * it without callbacks.
 */
using System.Collections;
using UnityEngine;

//-----------------------------------------------------------------------------
public class UpdatePlayerRequest : RequestRoutine
{
    private PlayerInfo player;

    private event Request.RequestCallback OnSuccess;
    private event Request.RequestCallback OnError;

    //-------------------------------------------------------------------------
    public UpdatePlayerRequest(PlayerInfo player, Request.RequestCallback success_cb, Request.RequestCallback error_cb) : 
        base(typeof(UpdatePlayerRequest).ToString(), true, true, Request.SecurityToken)
    {
        this.player = player;
        OnSuccess += success_cb;
        OnError += error_cb;
    }

    //-------------------------------------------------------------------------
    public override IEnumerator Run()
    {
        // Nothing is added to sendProps, so props goes out as an empty table.
        Hashtable sendProps = new Hashtable();

        sendBody.Add("_t", "updateUserByIdReq");
        sendBody.Add("userId", player.id);
        sendBody.Add("props", sendProps);

        AddBody();

        if ((sendParams.Count > 0) && (Request.ServiceURL != string.Empty))
        {
            for (int retry = 0; retry < 3; ++retry)
            {
                // The JSON and the form are rebuilt on each pass, so every attempt posts a single
                // json field.
                jsonParams = JSON.JsonEncode(sendParams);
                paramsForm = new WWWForm();
                paramsForm.AddField("json", jsonParams);

                Measurable m = new Measurable("updateUserByIdReq");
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

                if ((wwwRequest.error == null) ||
                    (wwwRequest.error == string.Empty))
                {
                    m.Stop();
                    // The reply is not logged; only its check result is used.
                    Hashtable recvResponse = (Hashtable)JSON.JsonDecode(wwwRequest.text);
                    Hashtable recvBody = Response.GetBody(recvResponse);
                    int retVal = Response.CheckError(recvBody);
                    // A non-zero result is final and is not retried.
                    if (retVal == 0)
                    {
                        lastError = string.Empty;
                    }
                    else
                    {
                        lastError = "Update Player Info Failed!!  Error: " + Response.GetErrorText(retVal);                        
                    }
                    wwwRequest.Dispose();
                    break;
                }

                DebugEx.LogWarning("Error requesting the update of the player info id #" + player.id + ", Retry #" + retry + ", Error: " + wwwRequest.error);

                float end = Time.realtimeSinceStartup + 2.0f;
                while (Time.realtimeSinceStartup < end)
                    yield return new WaitForEndOfFrame();

                // Only the third failure sets lastError and shows the request error; the first two
                // leave lastError as it was.
                if (retry == 2)
                {
                    Request.ShowRequestError("Update Player Info", false);
                    lastError = "Error: Update Player Info Request";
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
