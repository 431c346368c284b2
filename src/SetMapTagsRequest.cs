/*
 * Sends a map's new tag string to the server and refreshes the caller's tag list from the reply.
 * The constructor stores the map, the tag string, the list to refill and the two callbacks. Run
 * builds the body and posts it up to three times, with a two-second real-time pause after each
 * transport error. On a clean reply, SetTagsResponse replaces the list's contents. Run then calls
 * OnSuccess or OnError according to lastError, unless mustStop cancels it first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

//-----------------------------------------------------------------------------
public class SetMapTagsRequest : RequestRoutine
{
    private MapInfo map;
    
    /// <summary>
    /// Caller-owned list; SetTagsResponse clears and refills this same instance, so the caller sees
    /// the server's tags once the request succeeds.
    /// </summary>
    List<string> tags;
    string newTags;

    private event Request.RequestCallback OnSuccess;
    private event Request.RequestCallback OnError;

    //-------------------------------------------------------------------------
    public SetMapTagsRequest(MapInfo map, string newTags, List<string> tags, Request.RequestCallback success_cb, Request.RequestCallback error_cb) :
        base(typeof(SetMapTagsRequest).ToString(), true, true, Request.SecurityToken)
    {
        this.map = map;
        this.newTags = newTags;
        this.tags = tags;
        OnSuccess += success_cb;
        OnError += error_cb;
    }

    //-------------------------------------------------------------------------
    public override IEnumerator Run()
    {
        sendBody.Add("_t", "setLevelTagsReq");
        sendBody.Add("levelId", map.id);
        sendBody.Add("userId", Net.LoginId);
        // newTags goes out as one string, while the reply's tags are parsed back as a
        // comma-separated list.
        sendBody.Add("tags", newTags);
        
        AddBody();

        if ((sendParams.Count > 0) && 
            (Request.ServiceURL != string.Empty))
        {
            jsonParams = JSON.JsonEncode(sendParams);
            paramsForm = new WWWForm();
            paramsForm.AddField("json", jsonParams);

            DebugEx.Log("SET TAGS REQUEST: " + jsonParams);
            for (int retry = 0; retry < 3; ++retry)
            {
                Measurable m = new Measurable("setLevelTagsReq");
                wwwRequest = Request.NewWWW(Request.ServiceURL, paramsForm);
                while (!wwwRequest.isDone && !mustStop)
                {
                    yield return new WaitForEndOfFrame();
                }

                #region check must stop
                // A stop disposes the pending transfer and ends the routine without calling either
                // callback.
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
                    DebugEx.Log("SET TAGS RESPONSE: " + wwwRequest.text + " SIZE: " + wwwRequest.size);
                    Hashtable recvResponse = (Hashtable)JSON.JsonDecode(wwwRequest.text);
                    Hashtable recvBody = Response.GetBody(recvResponse);
                    int retVal = Response.CheckError(recvBody);
                    // Only a zero check result reads the tags. A failure inside SetTagsResponse,
                    // such as a reply with no tags entry (the Hashtable lookup returns null and
                    // ToString throws), becomes lastError instead of ending the coroutine.
                    if (retVal == 0)
                    {
                        try
                        {
                            SetTagsResponse(recvBody);
                            lastError = string.Empty;
                        }
                        catch (Exception e)
                        {
                            lastError = "Set Tags Request Failed!!  Error: " + e.Message;
                        }
                    }
                    else
                    {
                        lastError = "Set Tags Request Failed!!  Error: " + Response.GetErrorText(retVal);
                    }

                    wwwRequest.Dispose();
                    break;
                }

                DebugEx.Log("Error setting tags. Retry #" + retry + ", Error: " + wwwRequest.error);
                float end = Time.realtimeSinceStartup + 2.0f;
                while (Time.realtimeSinceStartup < end)
                    yield return new WaitForEndOfFrame();
                // Earlier failed attempts leave lastError untouched; only the third failure sets
                // it and shows the request error, which then selects OnError.
                if (retry == 2)
                {
                    lastError = "Error: Set Map Tags";
                    Request.ShowRequestError("Set Map Tags", false);
                }
                wwwRequest.Dispose();
            }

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

    private void SetTagsResponse(Hashtable recvBody)
    {
        // The list is cleared before parsing, so a reply with an empty tags string leaves it
        // empty.
        tags.Clear();

        string retTagsOwned = recvBody["tags"].ToString();
        // Empty entries are dropped: a reply of "a,,b," yields the two tags "a" and "b".
        tags.AddRange(retTagsOwned.Split(new char[] { ',' },StringSplitOptions.RemoveEmptyEntries));
    }

}
