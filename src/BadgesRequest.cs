/*
 * Fetches a player's badge statistics with an a_getUserBadgesReq and stores them on the given
 * PlayerInfo through Response.SetPlayerBadgeStats. Each try yields the WWW object itself, which
 * Unity resumes once the download completes. Transport errors get up to three tries, two seconds
 * apart, and the last failure shows a dialog. lastError then picks the callback.
 */
using System;
using System.Collections;
using UnityEngine;

public class BadgesRequest : RequestRoutine
{
    private const int MaxAttempts = 3;
    private const float RetryDelaySeconds = 2f;

    private PlayerInfo player;

    public BadgesRequest(PlayerInfo player, Request.RequestCallback success_cb, Request.RequestCallback error_cb)
        : base(typeof(BadgesRequest).ToString(), false, false, Request.SecurityToken)
    {
        this.player = player;
        this.OnSuccess += success_cb;
        this.OnError += error_cb;
    }

    private event Request.RequestCallback OnSuccess;
    private event Request.RequestCallback OnError;

    public override IEnumerator Run()
    {
        this.sendBody.Add("_t", "a_getUserBadgesReq");
        this.sendBody.Add("uid", this.player.id);
        this.AddBody();

        if (this.sendParams.Count > 0 && Request.ServiceURL != string.Empty)
        {
            this.jsonParams = JSON.JsonEncode(this.sendParams);
            this.paramsForm = new WWWForm();
            this.paramsForm.AddField("json", this.jsonParams);

            for (int attempt = 0; attempt < MaxAttempts; attempt++)
            {
                Measurable measure = new Measurable("a_getUserBadgesReq");
                this.wwwRequest = Request.NewWWW(Request.ServiceURL, this.paramsForm);
                // Yielding the WWW suspends the coroutine until the download is done; mustStop is
                // not checked, so it cannot be cut short.
                yield return this.wwwRequest;

                if (string.IsNullOrEmpty(this.wwwRequest.error))
                {
                    measure.Stop();

                    Hashtable recvResponse = (Hashtable)JSON.JsonDecode(this.wwwRequest.text);
                    Hashtable recvBody = Response.GetBody(recvResponse);
                    int retVal = Response.CheckError(recvBody);

                    if (retVal == 0)
                    {
                        // If a malformed body makes SetPlayerBadgeStats throw, the failure is
                        // recorded in lastError instead of escaping the coroutine.
                        try
                        {
                            Response.SetPlayerBadgeStats(recvBody, this.player);
                            this.lastError = string.Empty;
                        }
                        catch (Exception e)
                        {
                            this.lastError = "Request Player Badges Failed!! Error: " + e.Message;
                        }
                    }
                    else
                    {
                        // A nonzero retVal is a server error code, turned into text and not
                        // retried.
                        this.lastError = "Request Player Badges Failed!!  Error: " + Response.GetErrorText(retVal);
                    }

                    this.wwwRequest.Dispose();
                    break;
                }

                DebugEx.Log("Error requesting the player's Badges info id #" + this.player.id + ", Retry #" + attempt + ", Error: " + this.wwwRequest.error);

                float retryAt = Time.realtimeSinceStartup + RetryDelaySeconds;
                while (Time.realtimeSinceStartup < retryAt)
                    yield return new WaitForEndOfFrame();

                // With MaxAttempts 3, attempt 2 is the final try.
                if (attempt == MaxAttempts - 1)
                {
                    Request.ShowRequestError("Player's Badges", false);
                    this.lastError = "Error: Player's Badges";
                }

                this.wwwRequest.Dispose();
            }

            // Callbacks run only when a request was actually sent.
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
