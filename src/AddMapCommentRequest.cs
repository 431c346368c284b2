/*
 * Posts the logged-in user's comment on a level through an addLevelCommentReq. The request is sent
 * as a JSON form to the service URL and tried up to three times, with a two-second real-time pause
 * after each transport failure. A server-side error code ends the attempts at once and shows the
 * request error dialog. The outcome, held in lastError, selects the success or error callback.
 */
using System.Collections;
using UnityEngine;

public class AddMapCommentRequest : RequestRoutine
{
    private const int MaxAttempts = 3;
    private const float RetryDelaySeconds = 2f;

    private MapInfo map;
    /// <summary>
    /// Comment text, sent unchanged in the "comment" field.
    /// </summary>
    private string postMsg;

    public AddMapCommentRequest(MapInfo map, string postMsg, Request.RequestCallback success_cb, Request.RequestCallback error_cb)
        : base(typeof(AddMapCommentRequest).ToString(), true, true, Request.SecurityToken)
    {
        this.map = map;
        this.postMsg = postMsg;
        this.OnSuccess += success_cb;
        this.OnError += error_cb;
    }

    private event Request.RequestCallback OnSuccess;
    private event Request.RequestCallback OnError;

    public override IEnumerator Run()
    {
        this.sendBody.Add("_t", "addLevelCommentReq");
        this.sendBody.Add("levelId", this.map.id);
        // The commenter is taken from Net.LoginId, not from a constructor argument.
        this.sendBody.Add("userId", Net.LoginId);
        this.sendBody.Add("comment", this.postMsg);
        this.AddBody();

        if (this.sendParams.Count > 0 && Request.ServiceURL != string.Empty)
        {
            this.jsonParams = JSON.JsonEncode(this.sendParams);
            this.paramsForm = new WWWForm();
            this.paramsForm.AddField("json", this.jsonParams);
            DebugEx.Log("POST COMMENT REQUEST: " + JSON.JsonEncode(this.sendBody));

            for (int attempt = 0; attempt < MaxAttempts; attempt++)
            {
                Measurable measure = new Measurable("addLevelCommentReq");
                this.wwwRequest = Request.NewWWW(Request.ServiceURL, this.paramsForm);

                // Checks mustStop every frame so the download can be abandoned mid-flight.
                while (!this.wwwRequest.isDone && !this.mustStop)
                    yield return new WaitForEndOfFrame();

                if (this.mustStop)
                {
                    this.Finished();
                    this.wwwRequest.Dispose();
                    yield break;
                }

                if (string.IsNullOrEmpty(this.wwwRequest.error))
                {
                    measure.Stop();
                    DebugEx.Log("POST COMMENT RESPONSE: " + this.wwwRequest.text);

                    Hashtable recvResponse = (Hashtable)JSON.JsonDecode(this.wwwRequest.text);
                    Hashtable recvBody = Response.GetBody(recvResponse);
                    int result = Response.CheckError(recvBody);

                    // A server rejection shows the error dialog right away and is not retried.
                    if (result != 0)
                    {
                        DebugEx.LogWarning("Error posting a new comment: " + Response.GetErrorText(result));
                        Request.ShowRequestError("Post Level Comment", false);
                    }
                    else
                    {
                        this.lastError = string.Empty;
                    }

                    break;
                }

                DebugEx.Log("Error requesting the post of a new comment for the level. Retry #" + attempt + ", Error: " + this.wwwRequest.error);

                // Real-time wait, unaffected by Time.timeScale.
                float retryAt = Time.realtimeSinceStartup + RetryDelaySeconds;
                while (Time.realtimeSinceStartup < retryAt)
                    yield return new WaitForEndOfFrame();

                // After the third failed try, lastError gets the transport error text so the error
                // callback runs below.
                if (attempt == MaxAttempts - 1)
                {
                    Request.ShowRequestError("Post Level Comment", false);
                    this.lastError = "Error posting a new comment: " + this.wwwRequest.error;
                }

                this.wwwRequest.Dispose();
            }

            if (this.wwwRequest != null)
                this.wwwRequest.Dispose();

            // The callbacks are invoked only inside the service-URL check; with no URL the routine
            // just finishes.
            if (this.lastError == string.Empty)
            {
                if (this.OnSuccess != null)
                    this.OnSuccess();
            }
            else
            {
                DebugEx.Log(this.lastError);

                if (this.OnError != null)
                    this.OnError();
            }
        }

        this.Finished();
    }
}
