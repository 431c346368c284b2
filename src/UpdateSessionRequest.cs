using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Request class for sending updated session info to the server. 
/// </summary>
public class UpdateSessionRequest : RequestRoutine
{
    /// <summary>
    /// Session whose level, id, size, state and network settings are sent as given.
    /// </summary>
    private SessionInfo session;
    private event Request.RequestCallback OnSuccess;
    private event Request.RequestCallback OnError;

    /// <summary>
    /// Null callbacks are allowed; both are null-checked before being invoked.
    /// </summary>
    public UpdateSessionRequest(SessionInfo session, Request.RequestCallback success_cb, Request.RequestCallback error_cb) : base(typeof(UpdateSessionRequest).ToString(), true, true, Request.SecurityToken)
    {
        this.session = session;
        OnSuccess += success_cb;
        OnError += error_cb;
    }

	/// <summary>
    /// Main logic of the request.
    /// </summary>
    public override IEnumerator Run()
    {
        // -- Set params of the request from the session given
        // Set the "body" of the request
        Hashtable sendMpProps = new Hashtable();
        // Level, session id, user limit and state go in the body itself; mode, player count and
        // network data go under "props".
        sendBody.Add("_t", "updateSessionReq");
        sendBody.Add("levelId", session.levelId);
        sendBody.Add("sessionId", session.sessionId);
        sendBody.Add("props", sendMpProps);
        sendBody.Add("maxUsers", session.maxUsers);
        sendBody.Add("state", session.state);

        // Set some props
        sendMpProps.Add("mode", session.mode.ToString());
        sendMpProps.Add("connectedPlayers", session.connectedPlayers);
        sendMpProps.Add("ip", session.ipAddressLocal);
        // Sent as the text "True" or "False" rather than a JSON boolean.
        sendMpProps.Add("nat", session.useNat.ToString());
        
		// Add the body that has been built so far to the final request params
        AddBody();

        // Send the request if we set any param and the service is active
        if (sendParams.Count > 0 && Request.ServiceURL != string.Empty)
        {
			// Encode the params we will send in Json
            jsonParams = JSON.JsonEncode(sendParams);

			// Create the form of the request to be sent to the server
            paramsForm = new WWWForm();
            paramsForm.AddField("json", jsonParams);

            // Verbose logging, unlike the profile request, since session updates may be sent
            // often.
            DebugEx.LogVerbose("UPDATE SESSION REQUEST: " + jsonParams);

            // Three attempts in total; callbacks fire only when a response arrives, so exhausting
            // every retry or having no service URL fires neither.
            int retryCount = 0;
            const int MaxRetries = 3;

			// Retry a few times in case something goes really bad
            while (retryCount < MaxRetries)
            {
                Measurable m = new Measurable("updateSessionReq");

				// Send the request to the server, with the params created
                wwwRequest = Request.NewWWW(Request.ServiceURL, paramsForm);

                // Polled once per frame; mustStop ends the wait early.
                while ((!wwwRequest.isDone) && (!mustStop))
                    yield return new WaitForEndOfFrame();

				// The request was stopped before it could finish
                if (mustStop)
                {
					// Close the request and dispose any resources
                    Finished();
                    // A stopped request fires neither callback.
                    wwwRequest.Dispose();
                    yield break;
                }

                // Request went well!  We got a response so process it 
                if (wwwRequest.error == null || wwwRequest.error == string.Empty)
                {
                    m.Stop();
                    DebugEx.LogVerbose("UPDATE SESSION RESPONSE: " + wwwRequest.text);

					// Decode the JSON response
                    Hashtable recvResponse = (Hashtable)JSON.JsonDecode(wwwRequest.text);
                    Hashtable recvBody = Response.GetBody(recvResponse);

					// Check the result to see if there were any errors with the request
                    int retVal = Response.CheckError(recvBody);

                    // Success and error callbacks are invoked here inside the loop, unlike the
                    // profile request which decides after it.
                    if (retVal == 0)
                    {
						// No errors found
                        if (OnSuccess != null)
                            OnSuccess();
                    }
                    else
                    {
                        DebugEx.LogError("Update Session Request Failed!!  Error: " + Response.GetErrorText(retVal));
                        if (OnError != null)
                            OnError();
                    }

					// Release any resources
                    wwwRequest.Dispose();

                    // Request was handled, so break out of the retry loop
                    break;
                }
                else
                {
					// The request went wrong, display the error
                    DebugEx.Log("Error requesting the update of a session. Retry #" + retryCount + ", Error: " + wwwRequest.error);

					// Wait 2 secs to retry....
                    float endTime = Time.realtimeSinceStartup + 2.0f;
                    // Real time is used so the 2 second pause is unaffected by Time.timeScale.
                    while (Time.realtimeSinceStartup < endTime)
                        yield return new WaitForEndOfFrame();

                    // Show Request error. Retry limit exceeded
                    if (retryCount == (MaxRetries - 1))
                       Request.ShowRequestError("Update Session", true);

					// Release any resources before retrying
                    wwwRequest.Dispose();

					// Continue the retry loop...
                }

                // Reached only on transport errors; handled responses break out first.
                retryCount++;
            }
        }

        // Clean the resources used by this request
        Finished();
    }
}
