/*
 * Logs a user in with a loginReq carrying the user name, password and rememberMe flag. On a good
 * reply it stores the returned token in Request.SecurityToken and copies the user id and
 * credentials into Net. It then calls OnSuccess and starts an IP lookup if Net.publicIp is empty.
 * Transport failures are retried three times, two seconds apart, and the third shows a user-facing
 * error. OnSuccess is called from inside the response handling, while OnError is dispatched after
 * the loop from lastError.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class LoginRequest : RequestRoutine
{
    /// <summary>
    /// The credentials are sent in the body and, after a successful login, copied into
    /// Net.LoginName and Net.LoginPassword.
    /// </summary>
    private string              userName;
    private string              password;
    private bool                rememberMe;

    private event Request.RequestCallback       OnSuccess;
    private event Request.RequestCallback       OnError;

    /// <summary>
    /// Built with no security token, because this request is the one that sets
    /// Request.SecurityToken.
    /// </summary>
    public LoginRequest(string userName, string password, bool rememberMe, Request.RequestCallback success_cb, Request.RequestCallback error_cb)
        : base(typeof(LoginRequest).ToString(), true, true, string.Empty)
    {
        this.userName = userName;
        this.password = password;
        this.rememberMe = rememberMe;

        this.OnSuccess += success_cb;
        this.OnError += error_cb;
    }

    public override IEnumerator Run()
    {
        sendBody.Add("_t", "loginReq");
        sendBody.Add("rememberMe", rememberMe);
        sendBody.Add("username", userName);
        sendBody.Add("password", password);

        AddBody();

        if (sendParams.Count > 0 && Request.ServiceURL != string.Empty)
        {
            jsonParams = JSON.JsonEncode(sendParams);
            paramsForm = new WWWForm();
            paramsForm.AddField("json", jsonParams);

            // Only the URL is logged. jsonParams, which holds the password, is not.
            DebugEx.Log("LOGIN REQUEST URL: " + Request.ServiceURL);

            for (int retryCount = 0; retryCount < 3; ++retryCount)
            {
                Measurable m = new Measurable("loginReq");                
                wwwRequest = Request.NewWWW(Request.ServiceURL, paramsForm);

                while (!wwwRequest.isDone && !mustStop)
                {
                    yield return new WaitForEndOfFrame();
                }

                // Cancel path: Finished runs, the request is disposed, and yield break skips the
                // error dispatch.
                if (mustStop)
                {
                    Finished();
                    wwwRequest.Dispose();
                    yield break;
                }

                if (wwwRequest.error == null || wwwRequest.error == string.Empty)
                {
                    m.Stop();

                    DebugEx.Log("LOGIN RESPONSE SIZE: " + wwwRequest.size );

                    Hashtable recvResponse = (Hashtable)JSON.JsonDecode(wwwRequest.text);
                    Hashtable recvBody = Response.GetBody(recvResponse);

                    ErrorType retVal = Response.CheckError(recvBody);

                    if (retVal == ErrorType.NoError)
                    {
                        try
                        {
                            // Other request constructors read Request.SecurityToken when they are
                            // built. A request created before this line runs carries the previous
                            // token.
                            Request.SecurityToken = (string)recvBody["token"];
                            // The user id arrives as double and is narrowed to long.
                            Net.LoginId = (long)((double)recvBody["userId"]);
                            Net.LoginName = userName;
                            Net.LoginPassword = password;

                            // Called after Net.LoginName is assigned, so it sees the new name.
                            Net.ApplyLoginName();

                            // PostEventFirstLogin runs only when an OnSuccess handler is attached.
                            // Because OnSuccess runs inside the try, an exception from it is
                            // caught below and leads to OnError after the loop.
                            if (OnSuccess != null)
                            {
                                Request.PostEventFirstLogin();
                                OnSuccess();
                            }

                            // The IP lookup starts only when no public IP is known yet.
                            if (Net.publicIp == string.Empty)
                            {
                                Request.GetPlayerIp();
                            }

                            // Cleared after the callbacks, so the empty value means every step in
                            // this block completed.
                            lastError = string.Empty;
                        }
                        catch (System.Exception e)
                        {
                            lastError = "Login Failed!!  Error: " + e.ToString();
                        }
                    }
                    else
                    {
                        lastError = "Login Failed!!  Error: " + Response.GetErrorText(retVal);
                    }

                    wwwRequest.Dispose();

                    break;
                }
                else
                {
                    DebugEx.Log("Error requesting login. Retry #" + retryCount + ", error: " + wwwRequest.error);

                    float startTimeout = Time.realtimeSinceStartup;
                    float timeout = startTimeout + 2f;

                    // Wait for 2 seconds to retry
                    while (Time.realtimeSinceStartup < timeout)
                    {
                        yield return new WaitForEndOfFrame();
                    }

                    // Only the third failed attempt (retryCount 2) shows the user-facing error and
                    // sets lastError. The earlier failures only log and wait.
                    if (retryCount == 2)
                    {
                        Request.ShowRequestError("Get Login", false);
                        lastError = "Error: GEt Login Request";
                    }

                    wwwRequest.Dispose();                    
                }
            }

            // Not logged in...try to feedback
            if (!string.IsNullOrEmpty(lastError))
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
}
