/*
 * Sends the changes to a player's item instance set: the ids added and removed, the set id and the
 * owner id. Run copies both change lists into the body and posts it up to three times, with a
 * two-second real-time pause after each transport error. It sets lastError from the reply's check
 * result and calls OnSuccess or OnError. A stop through mustStop ends it without callbacks.
 */
using System.Collections;
using UnityEngine;

//-----------------------------------------------------------------------------
public class UpdatePlayerItemsRequest : RequestRoutine
{
    private PlayerInfo player;

    private event Request.RequestCallback OnSuccess;
    private event Request.RequestCallback OnError;

    //-------------------------------------------------------------------------
    public UpdatePlayerItemsRequest(PlayerInfo player,
        Request.RequestCallback success_cb, Request.RequestCallback error_cb) : 
        base(typeof(UpdatePlayerItemsRequest).ToString(), true, true, Request.SecurityToken)
    {
        this.player = player;
        OnSuccess += success_cb;
        OnError += error_cb;
    }

    //-------------------------------------------------------------------------
    public override IEnumerator Run()
    {
        // These lists are put into sendBody before they are filled. Because the body holds the
        // same list objects, the items added below are still sent.
        ArrayList sendAdditions = new ArrayList();
        ArrayList sendRemovals = new ArrayList();

        sendBody.Add("_t", "updateItemiSetReq");
        sendBody.Add("iisid", player.itemInstanceSetId);
        sendBody.Add("additions", sendAdditions);
        sendBody.Add("removals", sendRemovals);

        // Each entry is copied as a long; the source collections are read but not cleared here.
        foreach (long itemInstance in RENSADEXItems.AddedItems)
        {
            sendAdditions.Add(itemInstance);
        }
        foreach (long itemInstance in RENSADEXItems.RemovedItems)
        {
            sendRemovals.Add(itemInstance);
        }

        sendBody.Add("ownerId", player.id);

        AddBody();

        if ((sendParams.Count > 0) && (Request.ServiceURL != string.Empty))
        {
            // paramsForm is created once, outside the retry loop, and each pass appends another
            // json field to it, so a retried post carries one such field per attempt made so far.
            jsonParams = string.Empty;
            paramsForm = new WWWForm();
            for (int retry = 0; retry < 3; ++retry)
            {
                jsonParams = JSON.JsonEncode(sendParams);
                paramsForm.AddField("json", jsonParams);

                DebugEx.Log("UPDATE PLAYER ITEMS SET REQUEST: " + jsonParams);
                Measurable m = new Measurable("updateItemiSetReq");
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
                    DebugEx.Log("UPDATE PLAYER ITEMS SET RESPONSE: " + wwwRequest.text);
                    Hashtable recvResponse = (Hashtable)JSON.JsonDecode(wwwRequest.text);
                    Hashtable recvBody = Response.GetBody(recvResponse);
                    int retVal = Response.CheckError(recvBody);
                    // A non-zero result is not retried; it becomes lastError and is logged as a
                    // warning.
                    if (retVal == 0)
                    {
                        lastError = string.Empty;
                    }
                    else
                    {
                        lastError = "Player's Items Set Update Failed!!  Error: " + Response.GetErrorText(retVal);
                        DebugEx.LogWarning(lastError);
                    }
                    wwwRequest.Dispose();
                    break;
                }

                // Every failed attempt overwrites lastError, so after three failures it holds the
                // last message and OnError runs.
                lastError = "Error updating the player's items set. Retry #" + retry + ", Error: " + wwwRequest.error;
                DebugEx.Log(lastError);

                float end = Time.realtimeSinceStartup + 2.0f;
                while (Time.realtimeSinceStartup < end)
                    yield return new WaitForEndOfFrame();

                wwwRequest.Dispose();
            }
        }

        // The callbacks sit outside the send branch, so they run even when nothing was sent,
        // chosen by whatever lastError already holds.
        if (lastError == string.Empty)
        {
            if (OnSuccess != null)
                OnSuccess();
        }
        else
        {
            if (OnError != null)
                OnError();
        }

        Finished();
    }
}
