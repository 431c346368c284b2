/*
 * Posts a player's score to a level's leaderboard. When the map has no game config (configId 0),
 * it first asks the server to create one. Run is a coroutine that sends up to two JSON requests in
 * sequence, each posted as a form field named "json" and tried up to three times with a two-second
 * real-time pause after each network failure. The config step writes the new config onto the
 * shared MapInfo through Response.SetMapGameConfig, and the score step then reads map.configId, so
 * the two must run in this order. lastError decides which callback fires at the end.
 */
using System;
using System.Collections;
using UnityEngine;

public class AddLeaderboardRequest : RequestRoutine
{
    /// <summary>
    /// Total tries per request, not extra retries; the last try (attempt 2) also shows the
    /// user-facing error dialog.
    /// </summary>
    private const int MaxAttempts = 3;
    private const float RetryDelaySeconds = 2f;

    /// <summary>
    /// Record whose userId and score fill the posted gameScore.
    /// </summary>
    private RecordInfo newScore;
    /// <summary>
    /// Level being scored; the config-creation step may update its configId in place before the
    /// score is posted.
    /// </summary>
    private MapInfo map;

    public AddLeaderboardRequest(RecordInfo record, MapInfo map, Request.RequestCallback success_cb, Request.RequestCallback error_cb)
        : base(typeof(AddLeaderboardRequest).ToString(), true, true, Request.SecurityToken)
    {
        this.newScore = record;
        this.map = map;
        // Either callback may be null; Run checks before invoking.
        this.OnSuccess += success_cb;
        this.OnError += error_cb;
    }

    private event Request.RequestCallback OnSuccess;
    private event Request.RequestCallback OnError;

    public override IEnumerator Run()
    {
        // A level without a game config needs one before scores can be posted
        if (this.map.configId == 0L)
        {
            this.sendBody.Add("_t", "createGameConfigForLevelReq");
            this.sendBody.Add("levelId", this.map.id);
            this.AddBody();

            // The config request is skipped entirely when no service URL is configured.
            if (this.sendParams.Count > 0 && Request.ServiceURL != string.Empty)
            {
                this.jsonParams = JSON.JsonEncode(this.sendParams);
                this.paramsForm = new WWWForm();
                this.paramsForm.AddField("json", this.jsonParams);
                DebugEx.Log("CREATE GAME CONFIG REQUEST: " + JSON.JsonEncode(this.sendBody));

                for (int attempt = 0; attempt < MaxAttempts; attempt++)
                {
                    Measurable measure = new Measurable("createGameConfigForLevelReq");
                    this.wwwRequest = Request.NewWWW(Request.ServiceURL, this.paramsForm);

                    // Polls once per frame so that setting mustStop can abandon the download
                    // without waiting for it to finish.
                    while (!this.wwwRequest.isDone && !this.mustStop)
                        yield return new WaitForEndOfFrame();

                    if (this.mustStop)
                    {
                        this.Finished();
                        this.wwwRequest.Dispose();
                        yield break;
                    }

                    // A transport error falls through to the retry code below. A server-reported
                    // error inside a successful response is final and is not retried.
                    if (string.IsNullOrEmpty(this.wwwRequest.error))
                    {
                        measure.Stop();
                        DebugEx.Log("CREATE GAME CONFIG RESPONSE: " + this.wwwRequest.text);

                        Hashtable recvResponse = (Hashtable)JSON.JsonDecode(this.wwwRequest.text);
                        Hashtable recvBody = Response.GetBody(recvResponse);
                        int result = Response.CheckError(recvBody);

                        if (result != 0)
                        {
                            this.lastError = "Error creating the new Game Config: " + Response.GetErrorText(result);
                            DebugEx.LogWarning(this.lastError);
                        }
                        else
                        {
                            try
                            {
                                // Fills in the map's config from the response, so the score body
                                // built below carries the new configId.
                                Response.SetMapGameConfig(recvBody, this.map);
                                this.lastError = string.Empty;
                            }
                            catch (Exception e)
                            {
                                this.lastError = "Error creating the new Game Config: " + e.Message;
                                DebugEx.LogWarning(this.lastError);
                            }
                        }

                        this.wwwRequest.Dispose();
                        break;
                    }

                    this.lastError = "Error requesting the creation of a new Game Config. Retry #" + attempt + ", Error: " + this.wwwRequest.error;
                    DebugEx.LogError(this.lastError);

                    // Uses real time so the two-second wait is not stretched or frozen by
                    // Time.timeScale.
                    float retryAt = Time.realtimeSinceStartup + RetryDelaySeconds;
                    while (Time.realtimeSinceStartup < retryAt)
                        yield return new WaitForEndOfFrame();

                    // With MaxAttempts 3, this fires after the wait on attempt 2, the last one.
                    if (attempt == MaxAttempts - 1)
                        Request.ShowRequestError("Create GameConfig", false);

                    this.wwwRequest.Dispose();
                }
            }
        }

        // The score is posted only when lastError is empty; any failure in the config step sets it
        // and so skips straight to the error callback.
        if (this.lastError == string.Empty)
        {
            Hashtable sendGameScore = new Hashtable();

            // sendParams and sendBody may still hold the config request, so both are cleared. The
            // envelope header is then rebuilt with the security token before the score body is
            // added.
            this.sendParams.Clear();
            this.sendBody.Clear();

            this.sendParams.Add("_t", "mfmessage");
            this.sendParams.Add("header", this.CreateRequestHeader(this.securityToken));

            this.sendBody.Add("_t", "setGameScoreReq");
            this.sendBody.Add("gameScore", sendGameScore);

            sendGameScore.Add("_t", "gameScore");
            // timestamp, s2 and s3 are sent as 0; only s1 carries the score.
            sendGameScore.Add("timestamp", 0);
            sendGameScore.Add("uid", this.newScore.userId);
            sendGameScore.Add("s1", this.newScore.score);
            sendGameScore.Add("s2", 0);
            sendGameScore.Add("s3", 0);
            // Read here rather than earlier because the config step may have just changed it.
            sendGameScore.Add("configId", this.map.configId);

            this.AddBody();

            if (this.sendParams.Count > 0 && Request.ServiceURL != string.Empty)
            {
                this.jsonParams = JSON.JsonEncode(this.sendParams);
                this.paramsForm = new WWWForm();
                this.paramsForm.AddField("json", this.jsonParams);
                DebugEx.Log("POST LEADERBOARD REQUEST: " + JSON.JsonEncode(this.sendBody));

                for (int attempt = 0; attempt < MaxAttempts; attempt++)
                {
                    Measurable measure = new Measurable("setGameScoreReq");
                    this.wwwRequest = Request.NewWWW(Request.ServiceURL, this.paramsForm);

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
                        DebugEx.Log("POST LEADERBOARD RESPONSE: " + this.wwwRequest.text);

                        Hashtable recvResponse = (Hashtable)JSON.JsonDecode(this.wwwRequest.text);
                        Hashtable recvBody = Response.GetBody(recvResponse);
                        int result = Response.CheckError(recvBody);

                        if (result != 0)
                        {
                            this.lastError = "Error requesting the post of a new score into the leaderboard: " + Response.GetErrorText(result);
                            DebugEx.LogWarning(this.lastError);
                        }
                        else
                        {
                            this.lastError = string.Empty;
                        }

                        // This success path does not dispose the request itself; the check after
                        // the loop does.
                        break;
                    }

                    this.lastError = "Error requesting the post of a new score into the leaderboard. Retry #" + attempt + ", Error: " + this.wwwRequest.error;
                    DebugEx.Log(this.lastError);

                    float retryAt = Time.realtimeSinceStartup + RetryDelaySeconds;
                    while (Time.realtimeSinceStartup < retryAt)
                        yield return new WaitForEndOfFrame();

                    if (attempt == MaxAttempts - 1)
                        Request.ShowRequestError("Post to leaderboard", false);

                    this.wwwRequest.Dispose();
                }

                if (this.wwwRequest != null)
                    this.wwwRequest.Dispose();
            }
        }

        // lastError is empty only if every request that ran succeeded, so just one callback, if
        // registered, runs.
        if (this.lastError == string.Empty)
        {
            if (this.OnSuccess != null)
                this.OnSuccess();
        }
        else if (this.OnError != null)
        {
            this.OnError();
        }

        this.Finished();
    }
}
