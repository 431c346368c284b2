/*
 * Fetches one player's session for one level into a caller-supplied MapSessionInfo, optionally
 * filtered by game mode. Run sends a getLevelSessionReq, polls once per frame, and makes up to
 * three attempts, pausing two real seconds after each transport error. SetMapSession fills the
 * session from the reply, and through lastError its success or failure, or the final transport
 * error, decides whether OnSuccess or OnError fires. Either callback receives the session in a
 * one-element object array.
 */
using System;
using System.Collections;
using UnityEngine;

public class MapSessionRequest : RequestRoutine
{
	private PlayerInfo player;
	private MapInfo map;
	private MapSessionInfo session;

	private event Request.RequestParamCallback OnSuccess;
	private event Request.RequestParamCallback OnError;

	public MapSessionRequest(PlayerInfo player, MapInfo map, MapSessionInfo session, Request.RequestParamCallback success_cb, Request.RequestParamCallback error_cb): base(typeof(MapSessionRequest).ToString(), false, false, Request.SecurityToken)
	{
		this.player = player;
		this.map = map;
		this.session = session;
		OnSuccess += success_cb;
		OnError += error_cb;
	}

	public override IEnumerator Run()
	{
		sendBody.Add("_t", "getLevelSessionReq");
		sendBody.Add("userId", player.id);
		sendBody.Add("levelId", map.id);
		// Unset omits levelSessionMode; Solo maps to SOLO, Coop to COOP, and any other mode to
		// COMP.
		if (session.mode != GameMode.Unset) {
            string mode = session.mode == GameMode.Solo ? "SOLO" : (session.mode == GameMode.Coop ? "COOP" : "COMP");
            sendBody.Add("levelSessionMode", mode); 
        }
		AddBody();
		if(sendParams.Count > 0 && Request.ServiceURL != String.Empty)
		{
			jsonParams = JSON.JsonEncode(sendParams);
			paramsForm = new WWWForm();
			paramsForm.AddField("json", jsonParams);
			DebugEx.LogVerbose("MAP SESSION REQUEST: " + jsonParams);
			for (int i=0 ; i < 3 ; ++i)
			{
				Measurable m = new Measurable("getLevelSessionReq");
				wwwRequest = Request.NewWWW(Request.ServiceURL, paramsForm);
				// This loop has no mustStop check, so the routine keeps running until the download
				// ends and its retries finish.
				while (!wwwRequest.isDone)
				{
					yield return new WaitForEndOfFrame();
				}
				if (wwwRequest.error == null || wwwRequest.error == string.Empty)
				{
					m.Stop();
                    DebugEx.LogVerbose("MAP SESSION RESPONSE: " + wwwRequest.text);
					Hashtable recvResponse = (Hashtable) JSON.JsonDecode(wwwRequest.text);
					Hashtable recvBody = Response.GetBody(recvResponse);
					int result = Response.CheckError(recvBody);
					if (result == 0)
					{
						try
						{
							Response.SetMapSession(recvBody, session, map);
							lastError = string.Empty;
						}
						catch (Exception e)
						{
							// Keeps the full exception text, stack trace included, so the log at
							// the end shows where parsing failed.
							lastError = "Error retrieving the map session\n" + e.ToString();
						}
					}
					else
					{
						lastError = "Error retrieving the map session: " + Response.GetErrorText(result);
					}
					wwwRequest.Dispose();
					break;
				}
				DebugEx.LogError("Error requesting the map session. Retry #" + i + ", Error: " + wwwRequest.error);
                float end = Time.realtimeSinceStartup + 2f;
                while (Time.realtimeSinceStartup < end)
                    yield return new WaitForEndOfFrame();
				// Three transport failures show the error and set lastError.
				if (i == 3 - 1)
				{
					Request.ShowRequestError("Get Map Session");
					// Carries the last attempt's transport error text, which the final LogError
					// then prints.
					lastError = "Error retrieving the map session: " + wwwRequest.error;
				}
				wwwRequest.Dispose();
			}
			if (lastError == string.Empty)
			{
				if (OnSuccess != null) OnSuccess(new object[] { session });
			}
			else
			{
				DebugEx.LogError(lastError);
				if (OnError != null) OnError(new object[] { session });
			}
		}

		Finished();
		yield break;
	}
}
