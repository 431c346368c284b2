/*
 * Checks whether a player is a club member with a getClubMemberReq and sets
 * PlayerInfo.IsClubMember from the response's "status" field. Each try yields the WWW object until
 * it finishes. Transport errors get up to three tries, spaced two seconds apart, with a dialog
 * after the last one. lastError, empty only after a parsed success, chooses the success or error
 * callback.
 */
using System;
using System.Collections;
using UnityEngine;

public class ClubMemberRequest : RequestRoutine
{
    private const int MaxAttempts = 3;
    private const float RetryDelaySeconds = 2f;

    private PlayerInfo player;

    public ClubMemberRequest(PlayerInfo player, Request.RequestCallback success_cb, Request.RequestCallback error_cb)
        : base(typeof(ClubMemberRequest).ToString(), false, false, Request.SecurityToken)
    {
        this.player = player;
        this.OnSuccess += success_cb;
        this.OnError += error_cb;
    }

    private event Request.RequestCallback OnSuccess;
    private event Request.RequestCallback OnError;

    public override IEnumerator Run()
    {
        this.sendBody.Add("_t", "getClubMemberReq");
        this.sendBody.Add("uid", this.player.id);
        this.AddBody();

        if (this.sendParams.Count > 0 && Request.ServiceURL != string.Empty)
        {
            for (int attempt = 0; attempt < MaxAttempts; attempt++)
            {
                // The JSON form is rebuilt for each try from unchanged sendParams.
                this.jsonParams = JSON.JsonEncode(this.sendParams);
                this.paramsForm = new WWWForm();
                this.paramsForm.AddField("json", this.jsonParams);
                DebugEx.LogVerbose("CLUB STATUS REQUEST: " + JSON.JsonEncode(this.sendBody));

                Measurable measure = new Measurable("getClubMemberReq");
                this.wwwRequest = Request.NewWWW(Request.ServiceURL, this.paramsForm);
                // Yielding the WWW waits for completion without any mustStop check.
                yield return this.wwwRequest;

                if (string.IsNullOrEmpty(this.wwwRequest.error))
                {
                    measure.Stop();
                    DebugEx.LogVerbose("CLUB STATUS RESPONSE: " + this.wwwRequest.text);

                    Hashtable recvResponse = (Hashtable)JSON.JsonDecode(this.wwwRequest.text);
                    Hashtable recvBody = Response.GetBody(recvResponse);
                    int retVal = Response.CheckError(recvBody);

                    if (retVal == 0)
                    {
                        try
                        {
                            // Cleared before parsing; if SetPlayerClubStatus throws, the catch
                            // overwrites it so the error path still runs.
                            this.lastError = string.Empty;
                            this.SetPlayerClubStatus(recvBody, this.player);
                        }
                        catch (Exception e)
                        {
                            this.lastError = "Request Player's Club Status Failed!!  Error: " + e.Message;
                        }
                    }
                    else
                    {
                        this.lastError = "Request Player's Club Status Failed!!  Error: " + Response.GetErrorText(retVal);
                    }

                    this.wwwRequest.Dispose();
                    break;
                }

                DebugEx.Log("Error requesting the Player's Club Status info id #" + this.player.id + ", Retry #" + attempt + ", Error: " + this.wwwRequest.error);

                float retryAt = Time.realtimeSinceStartup + RetryDelaySeconds;
                while (Time.realtimeSinceStartup < retryAt)
                    yield return new WaitForEndOfFrame();

                // Only the final transport failure sets lastError and shows the dialog.
                if (attempt == MaxAttempts - 1)
                {
                    Request.ShowRequestError("Player's Club Status", false);
                    this.lastError = "Error requesting the Player's Club Status: " + this.wwwRequest.error;
                }

                this.wwwRequest.Dispose();
            }

            if (this.lastError == string.Empty)
            {
                if (this.OnSuccess != null)
                    this.OnSuccess();
            }
            else
            {
                DebugEx.LogError(this.lastError);

                if (this.OnError != null)
                    this.OnError();
            }
        }

        this.Finished();
    }

    /// <summary>
    /// Changes only IsClubMember on the given player.
    /// </summary>
    public void SetPlayerClubStatus(Hashtable recvBody, PlayerInfo player)
    {
        bool isMember = false;
        // A boolean status prints as "True" or "False", which TryParse reads case-insensitively.
        // Any text it rejects leaves isMember false. A missing "status" throws
        // NullReferenceException on ToString, which Run catches.
        bool.TryParse(recvBody["status"].ToString(), out isMember);
        player.IsClubMember = isMember;
    }
}
