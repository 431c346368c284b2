/*
 * Fetches one page of a player's mailbox from the service as a coroutine and hands the reply to
 * Response.SetPlayerMailbox together with a message list and filter that belong to the caller. Run
 * builds a getMailboxReq body with a nested paging block, encodes it as JSON in a form field, and
 * posts it. A failed transfer is retried up to three times with a two-second pause between
 * attempts. After that, lastError decides whether the success or the error callback fires, and
 * Finished runs last.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class MailboxRequest : RequestRoutine
{
    private long playerId;
    /// <summary>
    /// Passed to Response.SetPlayerMailbox together with the filter, and the caller keeps the same
    /// reference.
    /// </summary>
    private List<MessageInfo> mails;
    private MessageFilterInfo filter;
  
    private event Request.RequestCallback OnSuccess;
    private event Request.RequestCallback OnError;

    public override IEnumerator Run()
    {
        // The paging block is attached to sendBody before its own entries are added. This works
        // because sendBody stores a reference to this same Hashtable.
        Hashtable fetchRequest = new Hashtable();

        sendBody.Add("_t", "getMailboxReq");
        sendBody.Add("userId", playerId);
        sendBody.Add("freq", fetchRequest);

        fetchRequest.Add("_t", "freq");
        // Turns a zero-based page into an item offset: currentPage 2 with maxResults 10 gives
        // start 20.
        fetchRequest.Add("start", filter.currentPage * filter.maxResults);
        fetchRequest.Add("blockSize", filter.maxResults);
        fetchRequest.Add("skipCount", "false");

        AddBody();

        // send request
        if ((sendParams.Count > 0) && (Request.ServiceURL != string.Empty))
        {
            jsonParams = JSON.JsonEncode(sendParams);
            paramsForm = new WWWForm();
            paramsForm.AddField("json", jsonParams);

            // Three attempts in all. Only a transport error (wwwRequest.error set) loops again,
            // while any decoded reply, good or bad, ends the loop with break.
            for (int retry = 0; retry < 3; retry++)
            {
                Measurable measurePreGAEMailbox = new Measurable("getMailboxReq");

                wwwRequest = Request.NewWWW(Request.ServiceURL, paramsForm);
                // Polls once per frame, and mustStop lets outside code abandon the wait.
                while (!wwwRequest.isDone && !mustStop)
                {
                    yield return new WaitForEndOfFrame();
                }

                // A cancelled request ends here, so neither callback fires.
                if (mustStop)
                {
                    Finished();
                    wwwRequest.Dispose();
                    yield break;
                }

                if ((wwwRequest.error == null) || (wwwRequest.error == string.Empty))
                {
                    measurePreGAEMailbox.Stop();
                    Hashtable recvResponse = (Hashtable)JSON.JsonDecode(wwwRequest.text);
                    Hashtable recvBody = (Hashtable)Response.GetBody(recvResponse);
                    // A zero code is the only case treated as success.
                    int retVal = Response.CheckError(recvBody);

                    if (retVal == 0)
                    {
                        try
                        {
                            // An exception thrown while the body is applied becomes lastError
                            // instead of ending the coroutine, so the error callback still runs.
                            Response.SetPlayerMailbox(recvBody, mails, filter);
                            lastError = string.Empty;
                        }
                        catch (Exception e)
                        {
                            lastError = "Mailbox Request Failed!! Error: " + e.Message;
                        }
                    }
                    else
                    {
                        lastError = "Mailbox Request Failed!!  Error: " + Response.GetErrorText(retVal);
                    }

                    wwwRequest.Dispose();
                    wwwRequest = null;

                    break;
                }
                else
                {
                    DebugEx.Log("Error requesting the player's Mailbox. Retry #" + retry + ", Error: " + wwwRequest.error);

                    // sleep for a while
                    float end = Time.realtimeSinceStartup + 2.0f;
                    while (Time.realtimeSinceStartup < end)
                    {
                        yield return new WaitForEndOfFrame();
                    }

                    // Only the third failed transfer reports through Request.ShowRequestError and
                    // sets lastError, which sends control to the error callback below.
                    if (retry == 2)
                    {
                        Request.ShowRequestError("Get Player Mailbox", false);
                        lastError = "Error: Get Player Mailbox";
                    }

                    wwwRequest.Dispose();
                    wwwRequest = null;
                }
            }

            // These has to be after the www object disposal otherwise they won't be able to start up a new one.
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

    public MailboxRequest(
        long uid,
        List<MessageInfo> mails,
        MessageFilterInfo filter,
        Request.RequestCallback success_cb,
        Request.RequestCallback error_cb)
        : base(typeof(MailboxRequest).ToString(), true, true, Request.SecurityToken)
    {
        playerId = uid;
        this.mails = mails;
        this.filter = filter;

        OnSuccess += success_cb;
        OnError += error_cb;
    }
}
