/*
 * Fetches a player's map sessions, optionally filtered by outcome, and fills the caller's list.
 * The request is "findLevelSessionReq" with the user id. A "levelSessionState" field is added only
 * for the statuses WON, LOST or ABANDONED. Response.SetMapSessionResults then writes into the
 * sessions list passed to the constructor, so the caller reads the results from its own list after
 * OnSuccess.
 */
using System.Collections;
using System.Collections.Generic;
using System;
using UnityEngine;
using System.Net.Sockets;

public class FindMapSessionRequest : RequestRoutine
{
	#region Private variable

	private PlayerInfo player;
	private string status;
	/// <summary>
	/// The list belongs to the caller; this class only passes it to the response parser.
	/// </summary>
	private List<MapSessionInfo> sessions;
	
	private event Request.RequestCallback OnSuccess;
	private event Request.RequestCallback OnError;

	#endregion

	#region Constructor

	public FindMapSessionRequest (PlayerInfo player, string status, List <MapSessionInfo> sessions, Request.RequestCallback success_cb, Request.RequestCallback error_cb)
			: base (typeof(FindMapSessionRequest).ToString (), true, true, Request.SecurityToken)
	{
		this.player = player;
		this.status = status;
		this.sessions = sessions;
		OnSuccess += success_cb;
		OnError += error_cb;
	}

	#endregion

	#region Run method
	
	public override IEnumerator Run ()
	{
		sendBody.Add("_t", "findLevelSessionReq");
		sendBody.Add("userId", player.id);
		// Matching is exact and case-sensitive. "won", or any other string, adds no filter, so the
		// request goes out without a levelSessionState.
		switch (status) {
			case "WON":
				sendBody.Add("levelSessionState", status);
				break;
			case "LOST":
				sendBody.Add("levelSessionState", status);
                break;
            case "ABANDONED":
                sendBody.Add("levelSessionState", status);
				break;
		}

		AddBody();
        
        if (sendParams.Count > 0 && Request.ServiceURL != string.Empty) {
            jsonParams = JSON.JsonEncode(sendParams);
			paramsForm = new WWWForm();
			paramsForm.AddField("json", jsonParams);
			
			DebugEx.Log("FIND MAP SESSIONS REQUEST: " + jsonParams);
			
			for (int i = 0; i < 3; i++) {
				Measurable m = new Measurable("findLevelSessionReq");
				wwwRequest = Request.NewWWW(Request.ServiceURL, paramsForm);
				while (!wwwRequest.isDone && !mustStop) {
					yield return new WaitForEndOfFrame();
				}
				if (mustStop) {
                    Finished();
					wwwRequest.Dispose();
					yield break;
				}
				if (wwwRequest.error == null || wwwRequest.error == string.Empty) {
					m.Stop();
					
					DebugEx.Log("FIND MAP SESSIONS RESPONSE: " + wwwRequest.text);
					
					Hashtable recvResponse = (Hashtable)JSON.JsonDecode(wwwRequest.text);
					Hashtable recvBody = Response.GetBody(recvResponse);
					int result = Response.CheckError(recvBody);
					if (result == 0) {
						// A parse exception becomes lastError rather than escaping the coroutine.
						// What is left in sessions at that point depends on the parser.
						try {
							Response.SetMapSessionResults(recvBody, sessions);
                            lastError = string.Empty;
						}
						catch(System.Exception ex) {
							lastError = "Error finding the map sessions: " + ex.Message;
						}
					}
					else {
						lastError = "Error finding the map sessions: " + Response.GetErrorText(result);
					}

					wwwRequest.Dispose();
					break;
				}
				else {
					// Each failed attempt is logged as an error. The third also shows the request
					// error and sets lastError, so OnError fires.
					DebugEx.LogError("Error requesting the map sessions. Retry #" + i + ", Error: "+wwwRequest.error);
					float end = Time.realtimeSinceStartup + 2;
					while (Time.realtimeSinceStartup < end) {
						yield return new WaitForEndOfFrame();
					}
					if (i == 2) {
						Request.ShowRequestError("Find Map Session",false);
						lastError = "Error: Find Map Session";
					}
					wwwRequest.Dispose();
				}
			}
			
			if (lastError == string.Empty) {
                if (OnSuccess != null) OnSuccess();
			}
			else {
                 if (OnError != null) OnError();
			}
		}
		
		Finished();
	}

	#endregion
}
