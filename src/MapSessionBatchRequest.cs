/*
 * Requests session results for several levels in one call and writes them into a caller-supplied
 * list of MapSessionInfo. Run collects the level ids, sends a getLevelSessionBatchReq, and makes
 * up to three attempts, pausing two real seconds after each transport error. Both callbacks
 * receive the same sessions list wrapped in an object array, so on failure they get the list in
 * whatever state it was left. A set mustStop ends the routine mid-download without calling either
 * callback.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;

public class MapSessionBatchRequest : RequestRoutine
{
	private List<MapInfo> maps;
	private List<MapSessionInfo> sessions;
	
	private event Request.RequestParamCallback OnSuccess;
	private event Request.RequestParamCallback OnError;

	public MapSessionBatchRequest(List<MapInfo> maps, List<MapSessionInfo> sessions, Request.RequestParamCallback success_cb, Request.RequestParamCallback error_cb): base(typeof(MapSessionBatchRequest).ToString(), true, true, Request.SecurityToken)
	{
		this.maps = maps;
		this.sessions = sessions;
		OnSuccess += success_cb;
		OnError += error_cb;
	}

	public override IEnumerator Run()
	{
		ArrayList levels = new ArrayList();
		// Ids are sent in the order of maps; an empty list still sends the request, with an empty
		// levels array.
		foreach (MapInfo map in maps) levels.Add(map.id);

		sendBody.Add("_t", "getLevelSessionBatchReq");
		sendBody.Add("levels", levels);
		AddBody();
		if(sendParams.Count > 0 && Request.ServiceURL != String.Empty)
		{
			jsonParams = JSON.JsonEncode(sendParams);
			paramsForm = new WWWForm();
			paramsForm.AddField("json", jsonParams);
			DebugEx.LogVerbose("MAP SESSIONS BATCH REQUEST: " + jsonParams);
			for (int i=0 ; i < 3 ; ++i)
			{
				Measurable m = new Measurable("getLevelSessionBatchReq");
				wwwRequest = Request.NewWWW(Request.ServiceURL, paramsForm);
				while (!wwwRequest.isDone && !mustStop)
				{
					yield return new WaitForEndOfFrame();
				}
				if (mustStop)
				{
					Finished();
					wwwRequest.Dispose();
					yield break;
				}
				if (wwwRequest.error == null || wwwRequest.error == string.Empty)
				{
					m.Stop();
                    DebugEx.LogVerbose("MAP SESSIONS BATCH RESPONSE: " + wwwRequest.text);
					Hashtable recvResponse = (Hashtable) JSON.JsonDecode(wwwRequest.text);
					Hashtable recvBody = Response.GetBody(recvResponse);
					int result = Response.CheckError(recvBody);
					if (result == 0)
					{
						try
						{
							Response.SetMapSessionResults(recvBody, sessions);
							lastError = string.Empty;
						}
						catch (Exception e)
						{
							// The full exception text, stack trace included, goes into lastError,
							// unlike the server-error branch, which uses GetErrorText.
							lastError = "Error retrieving the map sessions\n" + e.ToString();
						}
					}
					else
					{
						lastError = "Error retrieving the map sessions: " + Response.GetErrorText(result);
					}
					wwwRequest.Dispose();
					break;
				}
				// Every failed attempt is logged at error level, including attempts that a later
				// retry recovers from.
				DebugEx.LogError("Error requesting the map sessions. Retry #" + i + ", Error: " + wwwRequest.error);
                float end = Time.realtimeSinceStartup + 2f;
                while (Time.realtimeSinceStartup < end)
                    yield return new WaitForEndOfFrame();
				if (i == 3 - 1)
				{
					Request.ShowRequestError("Get Map Sessions Batch");
					lastError = "Error: Get Map Sessions Batch";
				}
				wwwRequest.Dispose();
			}
			if (lastError == string.Empty)
			{
				if (OnSuccess != null) OnSuccess(new object[] { sessions });
			}
			else
			{
				if (OnError != null) OnError(new object[] { sessions });
			}
		}

		Finished();
		yield break;
	}
}
