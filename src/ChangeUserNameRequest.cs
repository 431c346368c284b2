/*
 * Asks the server to rename a player with a changeUsernameReq. On success it updates the local
 * player's name, the login name and, if present, the security token from the response. Run sends
 * the JSON form up to three times on transport errors, waiting two seconds of real time between
 * tries, and stops early when mustStop is set. A server error code is passed to
 * Response.ChangeUsernameError as a RENSADEXErrorCode. The LogWarning lines numbered 1 to 14 trace
 * the path taken through Run.
 */
using System;
using System.Collections;
using UnityEngine;

public class ChangeUserNameRequest : RequestRoutine
{
    private const int MaxAttempts = 3;
    private const float RetryDelaySeconds = 2f;

    private PlayerInfo player;
    private string username;

    public ChangeUserNameRequest(PlayerInfo player, string username, Request.RequestCallback success_cb, Request.RequestCallback error_cb)
        : base(typeof(ChangeUserNameRequest).ToString(), true, true, Request.SecurityToken)
    {
        this.player = player;
        this.username = username;
        this.OnSuccess += success_cb;
        this.OnError += error_cb;
    }

    private event Request.RequestCallback OnSuccess;
    private event Request.RequestCallback OnError;

    public override IEnumerator Run()
    {
        // A null player or username ends the routine before anything is sent, and neither callback
        // runs.
        if (this.player == null)
        {
            DebugEx.LogError("player is null on ChangeUserNameRequest");
            yield break;
        }

        if (this.username == null)
        {
            DebugEx.LogError("username is null on ChangeUserNameRequest");
            yield break;
        }

        DebugEx.LogWarning("ChangeUserNameRequest 1");
        this.sendBody.Add("_t", "changeUsernameReq");
        this.sendBody.Add("userId", this.player.id);
        this.sendBody.Add("newUsername", this.username);
        DebugEx.LogWarning("ChangeUserNameRequest 2");
        this.AddBody();
        DebugEx.LogWarning("ChangeUserNameRequest 3");

        if (this.sendParams.Count > 0 && Request.ServiceURL != string.Empty)
        {
            // The form is rebuilt on every try from the same sendParams, so each try sends
            // identical JSON.
            for (int attempt = 0; attempt < MaxAttempts; attempt++)
            {
                DebugEx.LogWarning("ChangeUserNameRequest 4");
                this.jsonParams = JSON.JsonEncode(this.sendParams);
                this.paramsForm = new WWWForm();
                this.paramsForm.AddField("json", this.jsonParams);
                DebugEx.LogVerbose("CHANGE USERNAME REQUEST: " + JSON.JsonEncode(this.sendBody));

                Measurable measure = new Measurable("changeUsernameReq");
                this.wwwRequest = Request.NewWWW(Request.ServiceURL, this.paramsForm);
                DebugEx.LogWarning("ChangeUserNameRequest 5");

                // Waits frame by frame but leaves as soon as mustStop is set.
                while (!this.wwwRequest.isDone && !this.mustStop)
                    yield return new WaitForEndOfFrame();

                if (this.mustStop)
                {
                    DebugEx.LogWarning("ChangeUserNameRequest 6");
                    this.Finished();
                    this.wwwRequest.Dispose();
                    yield break;
                }

                if (string.IsNullOrEmpty(this.wwwRequest.error))
                {
                    DebugEx.LogWarning("ChangeUserNameRequest 7");
                    measure.Stop();
                    DebugEx.LogVerbose("CHANGE USERNAME RESPONSE received");

                    Hashtable recvResponse = (Hashtable)JSON.JsonDecode(this.wwwRequest.text);
                    Hashtable recvBody = Response.GetBody(recvResponse);
                    // retVal 0 means success; any other value is a server error code.
                    int retVal = Response.CheckError(recvBody);

                    if (retVal == 0)
                    {
                        DebugEx.LogWarning("ChangeUserNameRequest 8");

                        try
                        {
                            // An exception from a missing or mistyped response field is caught
                            // here and turned into lastError.
                            this.SetUsername(recvBody);
                            this.lastError = string.Empty;
                        }
                        catch (Exception e)
                        {
                            this.lastError = "Changing Username Request Failed!!  Error: " + e.ToString();
                            DebugEx.LogWarning(this.lastError);
                        }
                    }
                    else
                    {
                        DebugEx.LogWarning("ChangeUserNameRequest 9");
                        this.lastError = "Changing the Username Request Failed!!  Error: " + Response.GetErrorText(retVal);
                        // The numeric result is cast to RENSADEXErrorCode so the error can be handled
                        // by code before being logged.
                        Response.ChangeUsernameError((RENSADEXErrorCode)retVal);
                        DebugEx.LogError(this.lastError);
                    }

                    this.wwwRequest.Dispose();
                    break;
                }

                // No dialog is shown after the last failed try, but lastError keeps that try's
                // message, so OnError runs below.
                DebugEx.LogWarning("ChangeUserNameRequest 10");
                this.lastError = "Error changing the Username. Retry #" + attempt + ", Error: " + this.wwwRequest.error;
                DebugEx.LogWarning(this.lastError);

                float retryAt = Time.realtimeSinceStartup + RetryDelaySeconds;
                while (Time.realtimeSinceStartup < retryAt)
                    yield return new WaitForEndOfFrame();

                this.wwwRequest.Dispose();
            }
        }

        DebugEx.LogWarning("ChangeUserNameRequest 11");

        if (this.lastError == string.Empty)
        {
            DebugEx.LogWarning("ChangeUserNameRequest 12");

            if (this.OnSuccess != null)
                this.OnSuccess();
        }
        else if (this.OnError != null)
        {
            DebugEx.LogWarning("ChangeUserNameRequest 13");
            this.OnError();
        }

        this.Finished();
        DebugEx.LogWarning("ChangeUserNameRequest 14");
    }

    /// <summary>
    /// Applies the rename to User.LocalPlayerInfo rather than to the player given to the
    /// constructor. Each field is applied only when present in the response.
    /// </summary>
    private void SetUsername(Hashtable recvBody)
    {
        if (recvBody["newUsername"] != null)
        {
            User.LocalPlayerInfo.name = (string)recvBody["newUsername"];
            // Keeps the login name in step with the local player's new name.
            Net.LoginName = User.LocalPlayerInfo.name;
        }

        // The server issues a new token for the renamed account
        if (recvBody["token"] != null)
            Request.SecurityToken = (string)recvBody["token"];
    }
}
