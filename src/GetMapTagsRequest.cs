/*
 * Loads the tag list of one map. "getLevelTagsReq" carries the map id. On a zero result code,
 * GetTagsResponse replaces the contents of the caller-supplied tags list with the comma-separated
 * tags from the reply. Transport failures are retried up to three times, two seconds apart. A stop
 * request ends the coroutine without callbacks.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System.Net.Sockets;
using System;

public class GetMapTagsRequest : RequestRoutine
{
	#region Private variable
	
	private MapInfo map;
	
	/// <summary>
	/// The caller's list, refilled in place on success.
	/// </summary>
	private List<string> tags;
	
	private event Request.RequestCallback OnSuccess;
	private event Request.RequestCallback OnError;

	#endregion

	#region Constructor

	public GetMapTagsRequest (MapInfo map, List<string> tags, Request.RequestCallback success_cb, Request.RequestCallback error_cb)
			: base (typeof(GetMapTagsRequest).ToString (), true, true, Request.SecurityToken)
	{
		this.map = map;
		this.tags = tags;

		OnSuccess += success_cb;
		OnError += error_cb;	
	}

	#endregion

	#region Run method

	public override IEnumerator Run ()
	{		
		sendBody.Add("_t", "getLevelTagsReq");
		sendBody.Add("levelId", map.id);

		AddBody();
		
		if (sendParams.Count > 0 && Request.ServiceURL != string.Empty) {
			jsonParams = JSON.JsonEncode(sendParams);
			paramsForm = new WWWForm();
			paramsForm.AddField("json", jsonParams);
			
			DebugEx.Log("TAGS REQUEST: " + jsonParams);
			
			for (int i = 0; i < 3; i++) {
				Measurable m = new Measurable("getLevelTagsReq");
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
					
					DebugEx.Log("TAGS RESPONSE: " + wwwRequest.text + " SIZE: " + wwwRequest.size);
					
					Hashtable recvResponse = (Hashtable)JSON.JsonDecode(wwwRequest.text);
					
					Hashtable recvBody = Response.GetBody(recvResponse);
					int retVal = Response.CheckError(recvBody);
					if (retVal == 0) {
						try {
							GetTagsResponse(recvBody);
							lastError = string.Empty;
						}
						catch (Exception ex) {
							lastError = "Tags Request Failed!!  Error: " + ex.Message;
						}
					}
					else {
						lastError = "Tags Request Failed!!  Error: " + Response.GetErrorText(retVal);
					}
					
					wwwRequest.Dispose();
					break;
				}
				else {
					DebugEx.Log("Error requesting tags. Retry #" + i + ", Error: " + wwwRequest.error);
					float end = Time.realtimeSinceStartup + 2;
					while (Time.realtimeSinceStartup < end) {
						yield return new WaitForEndOfFrame();
					}
					// Only the third failed attempt sets lastError and shows the request error.
					if (i == 2) {
						lastError = "Error: Get Map Tags";
						Request.ShowRequestError("Get Map Tags",false);
					}
					wwwRequest.Dispose();
				}
			}
			
			if (lastError == string.Empty) {
	            if(OnSuccess != null) OnSuccess();
			}
			else {
				DebugEx.LogError(lastError);
				if(OnError != null) OnError();
			}
		}
		
		Finished();	
	}

    #endregion
	
	#region Private method 
	
	/// <summary>
	/// Clears the list first, so on success it holds only this reply's tags. Because Clear runs
	/// before the read, a missing "tags" key throws on ToString after the list is already empty,
	/// and Run's catch turns that into lastError. Split drops empty pieces but does not trim them.
	/// "a,,b" gives a and b, "a, b" gives a and " b", and "" gives an empty list.
	/// </summary>
	private void GetTagsResponse (Hashtable recvBody)
	{
		tags.Clear();
		string recvTags = recvBody["tags"].ToString();
		tags.AddRange(recvTags.Split(new char[]{','}, StringSplitOptions.RemoveEmptyEntries));
	}

    #endregion 
}
