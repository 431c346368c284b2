/*
 * Registers a new account with a username, password and email, and on success runs the post-login
 * loading before calling the success callback. The body is posted up to three times, retrying only
 * on transport errors after a two-second real-time pause. A server error code is logged and handed
 * to Response.RegisterUserError. An exception from the registration handler is caught and turned
 * into lastError, so OnError still fires.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using UnityEngine;

public class RegisterUserRequest : RequestRoutine
{
	private string username;
	private string password;
	private string email;

    private event Request.RequestCallback OnSuccess;
    private event Request.RequestCallback OnError;

	public RegisterUserRequest (string username, string password, string email, Request.RequestCallback success_cb, Request.RequestCallback error_cb)
		: base(typeof(RegisterUserRequest).ToString(), false, false, Request.SecurityToken)
	{
		this.username = username;
		this.password = password;
		this.email = email;
		OnSuccess += success_cb;
		OnError += error_cb;
	}
	
	override public IEnumerator Run()
	{
		sendBody.Add("_t", "registerUserReq");
		sendBody.Add("betaKey", Request.BetaKey);
		sendBody.Add("username", username);
		sendBody.Add("password", password);
		sendBody.Add("email", email);
		
		AddBody ();
		
		if (sendParams.Count > 0  && Request.ServiceURL != string.Empty)
		{
			for (int i=0; i<3; i++)
			{
				// The JSON is rebuilt on every attempt from the same sendParams, so each retry
				// posts identical content.
				jsonParams = JSON.JsonEncode(sendParams);
				paramsForm = new WWWForm();
				paramsForm.AddField("json", jsonParams);
				
				// Only the username is logged, not the encoded body that contains the password.
				DebugEx.LogVerbose("REGISTERING USER REQUEST: "+username);

				Measurable measurement = new Measurable("registerUserReq");

				wwwRequest = Request.NewWWW(Request.ServiceURL, paramsForm);
				
				while (wwwRequest.isDone == false)
					yield return new WaitForEndOfFrame();

				if (wwwRequest.error == null || wwwRequest.error == string.Empty)
				{
					measurement.Stop();

					DebugEx.LogVerbose("REGISTERING USER RESPONSE: "+wwwRequest.text);
					
					Hashtable recvResponse = (Hashtable)JSON.JsonDecode(wwwRequest.text);			
					Hashtable recvBody = Response.GetBody(recvResponse);
					
					int retVal = Response.CheckError(recvBody);
					if (retVal == 0)
					{
						try
						{
							// Clearing lastError before RegisterUser means any exception it throws
							// replaces the empty value and sends the flow to OnError.
							lastError = String.Empty;
							
							//register user
							Response.RegisterUser(recvBody, username);
						}
						catch (Exception e)
						{
							lastError = "Registering User Request Failed!!  Error: "+e.ToString();
							DebugEx.LogWarning(lastError);
						}
					}
					else
					{
						lastError = "Registering User Request Failed!!  Error: "+Response.GetErrorText(retVal);
						// The server code is passed on as an RENSADEXErrorCode so the registration
						// error can be handled by code.
						Response.RegisterUserError((RENSADEXErrorCode)retVal);
						DebugEx.LogError(lastError);
					}
					
					wwwRequest.Dispose();
					break;
				}
				else //error
				{
					// This is overwritten on each failed attempt; after the third, it is the
					// message that reaches OnError.
					lastError = "Error Registering User. Retry #" + i + ", Error: " + wwwRequest.error;
					DebugEx.LogWarning(lastError);

					//wait some time
					float endTime = Time.realtimeSinceStartup + 2f;
					while(Time.realtimeSinceStartup < endTime)
						yield return new WaitForEndOfFrame();
					
					wwwRequest.Dispose();
				}
			}
		}
		
		if (lastError == string.Empty)
		{
			// The first-login event and the loading step run only when a success callback is
			// registered; with none, a successful registration does nothing further here.
			if (OnSuccess != null)
			{
				Request.PostEventFirstLogin();

				// DebugNewLoading picks the loading path. In one, LoaderPlayerInfo.Update is
				// polled every frame until it returns false. In the other, the login routine runs
				// as a coroutine on Request.Instance and this one waits for it to finish.
				if (DebugEx.DebugNewLoading)
				{
					DebugEx.Log("Waiting for LoaderPlayerInfo");
					Loader loader = new LoaderPlayerInfo();
					while (loader.Update())
						yield return new WaitForEndOfFrame();
					DebugEx.Log("LoaderPlayerInfo done");
				}
				else
				yield return Request.Instance.StartCoroutine(Login.LoginSuccesfulRoutine());

				// OnSuccess fires only after the chosen loading step has completed.
				OnSuccess();
			}
		}
		else
		{
			DebugEx.LogError(lastError);

			if (OnError != null)
				OnError();
		}
		
		Finished();
	}
}
