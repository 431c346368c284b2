/*
 * Fetches a player's profile from the service and, when the reply handler returns 0 for the
 * logged-in player's own id, creates that profile before reporting back. Run builds the body,
 * posts it up to three times on transport errors with a two-second real-time pause, and then calls
 * the success or error callback depending on lastError. The two create flags are shared between
 * Run and the two create callbacks, and Run polls them each frame.
 */
using System.Collections;
using System.Collections.Generic;

using UnityEngine;

public class ProfileRequest : RequestRoutine
{
    private ProfileInfo profileInfo;
	/// <summary>
	/// Set by OnCreateProfileSucceed or OnCreateProfileFailed while Run is waiting; the wait ends
	/// as soon as either one is true.
	/// </summary>
	bool createProfileEnded;
	bool createProfileFailed;

    private event Request.RequestCallback OnSuccess;
    private event Request.RequestCallback OnError;

	public ProfileRequest (ProfileInfo profileInfo, Request.RequestCallback success_cb, Request.RequestCallback error_cb)
		: base(typeof(ProfileRequest).ToString(), false, false, Request.SecurityToken)
	{
		this.profileInfo = profileInfo;
		OnSuccess += success_cb;
		OnError += error_cb;
	}
	
	override public IEnumerator Run()
	{
		sendBody.Add("_t", "getProfilesReq");

		sendBody.Add("uid", profileInfo.playerInfo.id);

		AddBody ();

		if (sendParams.Count > 0  && Request.ServiceURL != string.Empty)
		{
			jsonParams = JSON.JsonEncode(sendParams);
			paramsForm = new WWWForm();
			paramsForm.AddField("json", jsonParams);
			
			// At most three attempts. Only a transport error (a non-empty wwwRequest.error) leads
			// to a retry; any server reply ends the loop, whether or not it carries an error code.
			for (int i=0; i<3; i++)
			{
				DebugEx.LogVerbose("GET PROFILE REQUEST: "+jsonParams);

				Measurable measurement = new Measurable("getProfilesReq");

				wwwRequest = Request.NewWWW(Request.ServiceURL, paramsForm);
				
				while (wwwRequest.isDone == false)
					yield return new WaitForEndOfFrame();
				
				// A null or empty error string counts as a received reply.
				if (wwwRequest.error == null || wwwRequest.error == string.Empty)
				{
					measurement.Stop();

					DebugEx.LogVerbose("GET PROFILE RESPONSE: "+wwwRequest.text);
					
					Hashtable recvResponse = (Hashtable)JSON.JsonDecode(wwwRequest.text);			
					Hashtable recvBody = Response.GetBody(recvResponse);
					
					int retVal = Response.CheckError(recvBody);
					if (retVal == 0)
					{
						int ret = Response.GetPlayersProfileResponse(recvBody, profileInfo);

						// Creation runs only when the handler returns 0 and the profile is the
						// logged-in player's. It starts as its own coroutine, and this one polls
						// every frame until one of its callbacks fires.
						if (ret == 0 && profileInfo.playerInfo.id == Net.LoginId)
						{
							DebugEx.LogWarning ("Creating profile...");

							Coroutiner.Start(new CreateProfileRequest(profileInfo, OnCreateProfileSucceed, OnCreateProfileFailed));
							while (!createProfileEnded && !createProfileFailed)
								yield return new WaitForEndOfFrame();
							
							// On failure the break skips clearing lastError, so the message set by
							// OnCreateProfileFailed is what reaches OnError.
							if (createProfileFailed)
								break;
						}

						lastError = string.Empty;
					}
					else
					{
						lastError = "Get Profile failed!!  Error: "+Response.GetErrorText(retVal);
						DebugEx.LogError(lastError);
					}
					
					wwwRequest.Dispose();
					break;
				}
				else //error
				{
					lastError = "Error getting profile. Retry #" + i + ", Error: " + wwwRequest.error;
					DebugEx.LogError(lastError);

					//wait some time
					float endTime = Time.realtimeSinceStartup + 2f;
					// Time.realtimeSinceStartup is unaffected by Time.timeScale, so the two-second
					// pause still passes when the time scale is zero.
					while(Time.realtimeSinceStartup < endTime)
						yield return new WaitForEndOfFrame();
					
					// After the third failed attempt the retry message is replaced by a general
					// one, which is logged before OnError.
					if (i == 2)
						lastError = "Couldn't retrieve the player's profile";
					
					wwwRequest.Dispose();
				}
			}
			
			//callbacks
			if (lastError == string.Empty)
			{
				if (OnSuccess != null)
					OnSuccess();
			}
			else
			{
				DebugEx.LogError(lastError);

				if (OnError != null)
					OnError();
			}
		}
		
		// Reached whether or not anything was posted; when the body is empty or no service URL is
		// set, neither callback runs.
		Finished();
	}

	void OnCreateProfileSucceed()
	{
		createProfileEnded = true;
	}

	void OnCreateProfileFailed()
	{
		createProfileFailed = true;
		lastError = "ProfileRequest: Couldn't create profile";
	}
}
