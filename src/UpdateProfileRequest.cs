using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Request class for requesting profile updates from the server.
/// </summary>
public class UpdateProfileRequest : RequestRoutine
{
    /// <summary>
    /// Profile whose id and session token are sent; on success the server's reply is written back
    /// into this same object.
    /// </summary>
    private ProfileInfo profileInfo;
    private event Request.RequestCallback OnSuccess;
    private event Request.RequestCallback OnError;

	/// <summary>
    /// Construct a request to send the updated profile information of a player to the server. 
    /// </summary>
    /// <param name="profileInfo">Profile to be updated.</param>
    /// <param name="success_cb">Callback to be called when the request finishes successfully.</param>
    /// <param name="error_cb">Callback to be called when the request finishes with an error.</param>
    public UpdateProfileRequest(ProfileInfo profileInfo, Request.RequestCallback success_cb, Request.RequestCallback error_cb) : base(typeof(UpdateProfileRequest).ToString(), true, true, Request.SecurityToken)
    {
        this.profileInfo = profileInfo;
        // Null callbacks are allowed; both are null-checked before being invoked.
        OnSuccess += success_cb;
        OnError += error_cb;
    }

	/// <summary>
    /// Main logic of the request.
    /// </summary>
    public override IEnumerator Run()
    {
		// -- Set the params of the request
		// Set the "body" of the request
		Hashtable sendProps = new Hashtable();
        sendBody.Add("_t", "updateProfReq");
        sendBody.Add("profId", profileInfo.id);
        sendBody.Add("props", sendProps);

        // Set the props to be sent
        sendProps.Add("sessionToken", profileInfo.sessionToken);
        // Reported as installed when either the profile flag or the running build says so, sent as
        // the text "True" or "False".
        sendProps.Add("saInstalled", (profileInfo.saInstalled || Game.IsStandAlone).ToString());

        // Optionally send the cheat string if any
        if (!string.IsNullOrEmpty(profileInfo.cheatString))
            sendProps.Add("sapo", profileInfo.cheatString);
        
        // Optionally send the avatar asset id if any
        if (profileInfo.avatarAssetId > 0)
            sendProps.Add("avaid", profileInfo.avatarAssetId.ToString());

        // Optionally send the activable item shortcuts if any
        if (!string.IsNullOrEmpty(profileInfo.activableItems))
            sendProps.Add("activableItemShorcuts", profileInfo.activableItems);

		// Add the body that has been built so far to the final request params
        AddBody();

        // With no service URL nothing is sent, so lastError keeps whatever it held before and
        // decides which callback fires.
        if (sendParams.Count > 0 && Request.ServiceURL != string.Empty)
        {
            // Encode the params we will send in Json
            jsonParams = JSON.JsonEncode(sendParams);

            // Create the form of the request to be sent to the server
            paramsForm = new WWWForm();
            paramsForm.AddField("json", jsonParams);

            DebugEx.Log("UPDATE PROFILE REQUEST: " + jsonParams);

            // Three attempts in total, numbered 0, 1 and 2 in the log text.
            int retryCount = 0;
            const int MaxRetries = 3;

			// Retry a few times in case something goes really bad
            while (retryCount < MaxRetries)
            {
				// Measure how long the request takes
                Measurable m = new Measurable("updateProfReq");

				// Send the request to the server, with the params created
                wwwRequest = Request.NewWWW(Request.ServiceURL, paramsForm);

                // Polled once per frame; setting mustStop ends the wait early without waiting for
                // the download to complete.
                while ((!wwwRequest.isDone) && (!mustStop))
                    yield return new WaitForEndOfFrame();

				// The request was stopped before it could finish
                if (mustStop)
                {
					// Close the request and dispose any resources
                    Finished();
                    // Finished runs before Dispose, and neither callback fires when the request is
                    // stopped.
                    wwwRequest.Dispose();
                    yield break;
                }

                // Request went well!  We got a response so process it 
                if (wwwRequest.error == null || wwwRequest.error == string.Empty)
                {
                    // Only successful transport responses are timed; failed attempts leave their
                    // Measurable unstopped.
                    m.Stop();
                    DebugEx.Log("UPDATE PROFILE RESPONSE: " + wwwRequest.text);

					// Decode the JSON response
                    Hashtable recvResponse = (Hashtable)JSON.JsonDecode(wwwRequest.text);
                    Hashtable recvBody = Response.GetBody(recvResponse);

					// Check the result to see if there were any errors with the request
                    int retVal = Response.CheckError(recvBody);

                    // Zero from CheckError means the server accepted the update.
                    if (retVal == 0)
                    {
						// No errors found, parse the response contents
                        try
                        {
                            // Clearing lastError only after parsing means a parse failure still
                            // reports an error even though the server returned success.
                            Response.SetPlayerProfile(recvBody, profileInfo);
                            lastError = string.Empty;   // Clear lastError from previous unsuccessful request (retry)
                        }
                        catch (System.Exception e)
                        {
							// The response couldn't be properly parsed
                            lastError = "Update Profile Request Failed!!  Error: " + e.Message;
                        }
                    }
                    else
                    {
						// Found an error in the request, store it
                        lastError = "Update Profile failed!!  Error: " + Response.GetErrorText(retVal);
                    }

					// Release any resources
                    wwwRequest.Dispose();

                    // Request was handled, so break out of the retry loop
                    break;
                }
                else
                {
					// The request went wrong, display the error
                    lastError = "Error updating profile. Retry #" + retryCount + ", Error: " + wwwRequest.error;
                    // After a failed attempt lastError keeps this message, so running out of
                    // retries ends in the error callback.
                    DebugEx.Log(lastError);

					// Wait 2 secs to retry....
                    float endTime = Time.realtimeSinceStartup + 2.0f;
                    // Uses real time so the 2 second pause is unaffected by Time.timeScale; the
                    // wait runs even after the last attempt.
                    while (Time.realtimeSinceStartup < endTime)
                        yield return new WaitForEndOfFrame();

					// Release any resources before retrying
                    wwwRequest.Dispose();

					// Continue the retry loop...
                }

                // Reached only on transport errors, since every handled response breaks out of the
                // loop first.
                retryCount++;
            }
        }

        // Exact comparison with the empty string; a null lastError takes the error branch.
        if (lastError == string.Empty)
        {
			// Request finished without any errors
            if (OnSuccess != null)
                OnSuccess();
        }
        else
        {
			// Request finished with errors
            DebugEx.LogError(lastError);
            // Callbacks take no arguments, so the error text only reaches the log.
            if (OnError != null)
                OnError();
        }

        // Clean the resources used by this request
        Finished();
    }
}
