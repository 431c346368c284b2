/*
 * Builds an "addProfileReq" message for the player in profileInfo, posts it as a JSON form field
 * to the service URL, and applies the server's answer to profileInfo before firing the success or
 * error callback. Run is a coroutine. It fills sendBody and calls AddBody to fold it into
 * sendParams. It then makes up to three attempts, yielding each frame until the download completes
 * or mustStop is set.
 */
using System.Collections;
using UnityEngine;
using System.Collections.Generic;

public class CreateProfileRequest : RequestRoutine
{
	#region Private variable

	private ProfileInfo profileInfo;

	private event Request.RequestCallback OnSuccess;
	private event Request.RequestCallback OnError;

	#endregion

	#region Constructor

	/// <summary>
	/// The base receives the type name and the shared security token. The callbacks are kept as
	/// events, so a null callback is skipped when results are reported.
	/// </summary>
	public CreateProfileRequest (ProfileInfo profileInfo, Request.RequestCallback success_cb, Request.RequestCallback error_cb)
			: base (typeof(CreateProfileRequest).ToString (), true, true, Request.SecurityToken)
	{
		this.profileInfo = profileInfo;
		OnSuccess += success_cb;
		OnError += error_cb;
	}

	#endregion

	#region Run method

	public override IEnumerator Run ()
	{
		Hashtable sendProfile = new Hashtable ();
		Hashtable sendProps = new Hashtable ();
		
		sendBody.Add ("_t", "addProfileReq");
		sendBody.Add ("profile", sendProfile);
		
		sendProfile.Add ("_t", "profile");
		sendProfile.Add ("uid", profileInfo.playerInfo.id);
		sendProfile.Add ("aid", 31);
		sendProfile.Add ("props", sendProps);
		
		AddBody ();
		
		// Nothing is sent when sendParams is empty after AddBody or no service URL is set. The
		// outcome then rests on lastError as it stood before Run.
		if (sendParams.Count > 0 && Request.ServiceURL != string.Empty) {
			paramsForm = new WWWForm ();
			jsonParams = JSON.JsonEncode (sendParams);
			paramsForm.AddField ("json", jsonParams);
			for (int i = 0; i < 3; i++) {
				Measurable m = new Measurable ("addProfileReq");
				wwwRequest = Request.NewWWW (Request.ServiceURL, paramsForm);
				while (!wwwRequest.isDone && !mustStop) {
					yield return new WaitForEndOfFrame ();
				}
				// A stop request ends the coroutine at once, after disposing the pending download,
				// and neither callback fires.
				if (mustStop) {
					Finished ();
					wwwRequest.Dispose ();
					yield break;
				}
				if (wwwRequest.error == null || wwwRequest.error == string.Empty) {
					m.Stop ();
					// Process response
					Hashtable recvResponse = (Hashtable)JSON.JsonDecode (wwwRequest.text);
					
					Hashtable recvBody = Response.GetBody (recvResponse);
					int retVal = Response.CheckError (recvBody);
					// A zero result code is success. Any other code becomes lastError with the
					// server's error text and leads to OnError.
					if (retVal == 0) {
						// Set player's profile
						Response.SetPlayerProfile (recvBody, profileInfo);
						lastError = string.Empty;
					}
					else {
						lastError = "Add Profile failed!!  Error: " + Response.GetErrorText (retVal);
						DebugEx.LogWarning (lastError);
					}
					
					wwwRequest.Dispose ();
					break;
				}
				else {
					lastError = "Error adding profile. Retry #" + i + ", Error: " + wwwRequest.error;
					DebugEx.Log (lastError);
					// The realtime clock is used, so the two-second pause between attempts ignores
					// the time scale. After the third failure lastError still holds the last retry
					// message, so the error callback fires.
					float end = Time.realtimeSinceStartup + 2;
					while (Time.realtimeSinceStartup < end) {
						yield return new WaitForEndOfFrame ();
					}
					wwwRequest.Dispose ();
				}
			}
		}
		
		if (lastError == string.Empty) {
            if(OnSuccess != null) 
                OnSuccess();
		}
		else {
			DebugEx.LogError (lastError);
            if (OnError != null) 
                OnError();
		}
		
		Finished ();
	}

	#endregion
}
