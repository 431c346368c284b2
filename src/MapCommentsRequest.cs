/*
 * Fetches one page of comments for a map and rebuilds a comment list that belongs to the caller.
 * Run posts a paged getLevelCommentsReq body as a JSON form field and retries transport failures
 * up to three times with a two-second pause. On a zero error code it hands the body to
 * SetComments, which writes filter.numberOfPages and replaces the list contents. The shared list
 * and filter therefore carry the result, and lastError picks which callback fires before Finished.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class MapCommentsRequest : RequestRoutine
{
    public MapCommentsRequest(MapInfo map, List<MessageInfo> comments, MessageFilterInfo filter, Request.RequestCallback success_cb, Request.RequestCallback error_cb)
        : base(typeof(MapCommentsRequest).ToString(), true, true, Request.SecurityToken)
    {
        this.map = map;
        this.comments = comments;
        this.filter = filter;

        OnSuccess += success_cb;
        OnError += error_cb;
    }
    private MapInfo map;
    /// <summary>
    /// Shared with the caller. Both this list and filter are written by SetComments, while map
    /// supplies only its id to the request.
    /// </summary>
    private List<MessageInfo> comments;
    private MessageFilterInfo filter;
    private event Request.RequestCallback OnSuccess;
    private event Request.RequestCallback OnError;

    public override IEnumerator Run()
    {
        Hashtable fetchRequest = new Hashtable();
        
        sendBody.Add("_t", "getLevelCommentsReq");
        sendBody.Add("levelId", map.id);
        sendBody.Add("freq", fetchRequest);
        
        fetchRequest.Add("_t", "freq");
        // Turns a page into an offset: currentPage 0 with maxResults 20 gives start 0, and page 3
        // gives 60.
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

            DebugEx.Log("COMMENTS REQUEST: " + jsonParams);

            // Only a transport error retries. Any decoded reply, even one with a nonzero error
            // code, ends the loop.
            for (int retry = 0; retry < 3; retry++)
            {
                Measurable measurePreGAEMessage = new Measurable("getLevelCommentsReq");

                wwwRequest = Request.NewWWW(Request.ServiceURL, paramsForm);

                while (!wwwRequest.isDone && !mustStop)
                {
                    yield return new WaitForEndOfFrame();
                }

                // A cancelled request ends without calling either callback.
                if (mustStop)
                {                  
                    Finished();
                    wwwRequest.Dispose();
                    yield break;
                }

                if ((wwwRequest.error == null) || (wwwRequest.error == string.Empty))
                {
                    measurePreGAEMessage.Stop();

                    DebugEx.Log("COMMENTS RESPONSE: " + wwwRequest.text + " SIZE: " + wwwRequest.size);

                    Hashtable recvResponse = (Hashtable)JSON.JsonDecode(wwwRequest.text);
                    Hashtable recvBody = (Hashtable)Response.GetBody(recvResponse);
                    int retVal = Response.CheckError(recvBody);

                    if (retVal == 0)
                    {
                        try
                        {
                            // SetComments throws on a body with a missing fres or results entry,
                            // or a value of the wrong type. The catch turns that into lastError so
                            // the error callback runs.
                            SetComments(recvBody);
                            lastError = string.Empty;
                        }
                        catch (Exception e)
                        {
                            lastError = "Comments Request Failed!!  Error: " + e.Message;
                        }
                    }
                    else
                    {
                        lastError = "Comments Request Failed!!  Error: " + Response.GetErrorText(retVal);
                    }

                    wwwRequest.Dispose();

                    break;
                }
                else
                {
                    DebugEx.Log("Error requesting comments. Retry #" + retry + ", Error: " + wwwRequest.error);

                    // sleep for a while
                    float end = Time.realtimeSinceStartup + 2.0f;
                    while (Time.realtimeSinceStartup < end)
                    {
                        yield return new WaitForEndOfFrame();
                    }

                    // Set only after the third failed transfer; earlier failures leave lastError
                    // as it was.
                    if (retry == 2)
                    {
                        lastError = "Error: Get Map Comments";
                        Request.ShowRequestError("Get Map Comments", false);
                    }

                    wwwRequest.Dispose();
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
                DebugEx.LogError(lastError);
                if (OnError != null)
                {
                    OnError();
                }
            }
        }

        Finished();
    }

    #region Set & Get Methods

    /// <summary>
    /// Reads fres.results into the comments list and derives the page count from fres.total. It
    /// does no error-code check of its own, so Run calls it only after Response.CheckError returned
    /// zero.
    /// </summary>
    public void SetComments(Hashtable recvBody)
    {
        Hashtable freq = (Hashtable)recvBody["fres"];
        ArrayList arrList = (ArrayList)freq["results"];
        // Pages = ceil(max(total / maxResults, 1)). Total 25 with maxResults 10 gives 2.5 and then
        // 3 pages, and total 0 gives 1, so there is always at least one page. total must be a
        // boxed double and is unboxed as such before narrowing to float.
        filter.numberOfPages = Mathf.CeilToInt(Mathf.Max((float)((double)freq["total"]) / filter.maxResults, 1));

        // The list is cleared only after the header values parse, so a body without fres or
        // results leaves the old comments in place. An entry that fails inside the loop leaves a
        // partly filled list.
        comments.Clear();
        foreach (Hashtable hash in arrList)
        {
            MessageInfo mi = new MessageInfo();
           
            // An unboxing cast must name the exact boxed type, so id and uid are unboxed as double
            // first. The int conversion then drops any fraction.
            mi.id = (int)((double) hash["id"]);
            mi.userId = (int) ((double) hash["uid"]);
            mi.message = StringUtils.UnScapeHTMLChars((string)hash["body"]);

            DebugEx.Log("recived Message: " + mi.message);

            // The order of the two replacements matters. Replacing "&quot;" first turns
            // "&quot;hi&quot;" into "'hi'". Replacing the bare "&quot" first would leave a stray
            // ';' after each quote.
            if (mi.message.Contains("&quot"))
            {
                mi.message = mi.message.Replace("&quot;", "'");
                mi.message = mi.message.Replace("&quot", "'");

                 DebugEx.Log("recived Message contains quot");
            }

            comments.Add(mi);
        }
    }
    #endregion
}
