/*
 * Requests one page of the leaderboard identified by cid. Paging comes from a caller-owned
 * LeaderboardFilterInfo, and the results are written back into caller-owned objects. Run builds a
 * getLeaderboardReq that wraps a nested fetch request, then sends it with up to three transport
 * attempts two seconds apart. SetMapLeaderboard parses a good reply: it updates
 * filter.numberOfPages and refills the records list in place. Cancelling through mustStop ends
 * without callbacks; otherwise lastError picks OnSuccess or OnError.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class LeaderboardRequest : RequestRoutine
{
    private long                        cid;
    /// <summary>
    /// filter supplies currentPage and maxResults for the fetch and receives numberOfPages from the
    /// reply.
    /// </summary>
    private LeaderboardFilterInfo       filter;
    /// <summary>
    /// The caller's list. It is cleared and refilled in place, so the caller sees the new rows
    /// through its own reference.
    /// </summary>
    private List<RecordInfo>            records;

    private event Request.RequestCallback       OnSuccess;
    private event Request.RequestCallback       OnError;

    public LeaderboardRequest(long cid,
                              LeaderboardFilterInfo filter, 
                              List<RecordInfo> records, 
                              Request.RequestCallback success_cb,
                              Request.RequestCallback error_cb)
        : base(typeof(LeaderboardRequest).ToString(), true, true, Request.SecurityToken)
    {
        this.cid = cid;
        this.filter = filter;
        this.records = records;

        this.OnSuccess += success_cb;
        this.OnError += error_cb;
    }

    public override IEnumerator Run()
    {
        Hashtable fetchRequest = new Hashtable();

        sendBody.Add("_t", "getLeaderboardReq");
        sendBody.Add("cid", cid);
        sendBody.Add("jf", false);
        // fetchRequest is added before it is filled. The body holds the same Hashtable reference,
        // so the entries added below are still encoded.
        sendBody.Add("freq", fetchRequest);

        fetchRequest.Add("_t", "freq");
        // Pages are zero-based. For example, currentPage 2 with maxResults 10 starts at row 20,
        // and page 0 starts at row 0.
        fetchRequest.Add("start", filter.currentPage * filter.maxResults);
        fetchRequest.Add("blockSize", filter.maxResults);
        fetchRequest.Add("skipCount", false);

        AddBody();

        if (sendParams.Count > 0 && Request.ServiceURL != string.Empty)
        {
            jsonParams = JSON.JsonEncode(sendParams);
            paramsForm = new WWWForm();
            paramsForm.AddField("json", jsonParams);

            DebugEx.Log("LEADERBOARD REQUEST: " + jsonParams);

            for (int retryCount = 0; retryCount < 3; ++retryCount)
            {
                Measurable m = new Measurable("getLeaderboardReq");
                wwwRequest = Request.NewWWW(Request.ServiceURL, paramsForm);
                while (!wwwRequest.isDone && !mustStop)
                {
                    yield return new WaitForEndOfFrame();
                }

                // Cancel path: Finished runs, the request is disposed, and yield break skips the
                // callback dispatch.
                if (mustStop)
                {
                    Finished();
                    wwwRequest.Dispose();
                    yield break;
                }

                if (wwwRequest.error == null || wwwRequest.error == string.Empty)
                {
                    m.Stop();

                    DebugEx.Log("LEADERBOARD RESPONSE: " + wwwRequest.text);

                    Hashtable recvResponse = (Hashtable)JSON.JsonDecode(wwwRequest.text);
                    Hashtable recvBody = Response.GetBody(recvResponse);

                    ErrorType retVal = Response.CheckError(recvBody);

                    if (retVal == ErrorType.NoError)
                    {
                        try
                        {
                            SetMapLeaderboard(recvBody);

                            lastError = string.Empty;
                        }
                        catch (System.Exception e)
                        {
                            lastError = "Error retrieving the leaderboard: " + e.Message;
                        }
                    }
                    else if(retVal > ErrorType.NoError)
                    {
                        lastError = "Error retrieving the leaderboard: " + Response.GetErrorText(retVal);
                    }

                    // This break leaves the WWW undisposed inside the loop. The check after the
                    // loop disposes it.
                    break;
                }
                else
                {
                    DebugEx.Log("Error requesting rating. Retry #" + retryCount + ", error: " + wwwRequest.error);

                    float startTimeout = Time.realtimeSinceStartup;
                    float timeout = startTimeout + 2f;

                    // Wait for 2 seconds to retry
                    while (Time.realtimeSinceStartup < timeout)
                    {
                        yield return new WaitForEndOfFrame();
                    }

                    // On the third failure, break skips the in-loop Dispose, leaving the last WWW
                    // to the disposal after the loop.
                    if (retryCount == 2)
                    {
                        Request.ShowRequestError("LeaderBoard", false);
                        lastError = "Error: Leaderboard Request";

                        break;
                    }

                    wwwRequest.Dispose();
                }
            }

            // Disposes whichever WWW the loop ended on, whether the final attempt succeeded or
            // failed.
            if (wwwRequest != null)
            {
                wwwRequest.Dispose();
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
                DebugEx.LogError(lastError);

                if (OnError != null)
                {
                    OnError();
                }
            }
        }

        Finished();
    }

    public void SetMapLeaderboard(Hashtable recvBody)
    {
        Hashtable fres = (Hashtable)recvBody["fres"];
        ArrayList list = (ArrayList)fres["results"];

        // Page count from the total. For example, total 25 with maxResults 10 gives 2.5, which
        // rounds up to 3. A total of 0 is raised to 1, so at least one page is always reported.
        filter.numberOfPages = Mathf.CeilToInt(Mathf.Max((float)((double)fres["total"]) / filter.maxResults, 1));

        records.Clear();

        foreach (Hashtable rec in list)
        {
            RecordInfo aRecord = new RecordInfo();

            // uid and s1 arrive as double and are narrowed to int.
            aRecord.userId = (int)((double)rec["uid"]);
            aRecord.score = (int)((double)rec["s1"]);

            records.Add(aRecord);
        }
    }

}
