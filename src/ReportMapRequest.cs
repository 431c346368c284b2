/*
 * Reports a map on behalf of a player and, on failure, passes the server's result code to the
 * error callback. The post is retried up to three times on transport errors with a two-second
 * real-time wait. Setting mustStop ends the wait, disposes the request and exits without calling
 * either callback.
 */
using System.Collections;
using System.Collections.Generic;

using UnityEngine;

public class ReportMapRequest : RequestRoutine
{
	private MapInfo map;
	private PlayerInfo player;

    private event Request.RequestCallback OnSuccess;
    private event Request.RequestParamCallback OnError;

	public ReportMapRequest(MapInfo map, PlayerInfo player, Request.RequestCallback success_cb, Request.RequestParamCallback error_cb)
	: base(typeof(ReportMapRequest).ToString(), true, true, Request.SecurityToken)
	{
		this.map = map;
		this.player = player;

		OnSuccess += success_cb;
		OnError += error_cb;
	}
	
	override public IEnumerator Run()
	{
		// Holds the server's code for OnError. If every attempt fails in transport, it stays 0, so
		// OnError(0) means no server reply arrived.
		int result = 0;

		sendBody.Add("_t", "addLevelReportReq");
		sendBody.Add("levelId", map.id);
		sendBody.Add("userId", player.id);
		
		AddBody ();
		
		if (sendParams.Count > 0  && Request.ServiceURL != string.Empty)
		{	
			jsonParams = JSON.JsonEncode(sendParams);
			paramsForm = new WWWForm();
			paramsForm.AddField("json", jsonParams);
			
			DebugEx.Log("REPORT MAP REQUEST: "+jsonParams);
			
			for (int i=0; i<3; i++)
			{
				Measurable measurement = new Measurable("addLevelReportReq");

				wwwRequest = Request.NewWWW(Request.ServiceURL, paramsForm);
				
				while (wwwRequest.isDone == false && mustStop == false)
					yield return new WaitForEndOfFrame();

				// On abort, Finished runs here and the coroutine ends, so the callbacks below are
				// skipped.
				if (mustStop)
				{
					Finished();
					wwwRequest.Dispose();
					yield break;
				}
				
				if (wwwRequest.error == null || wwwRequest.error == string.Empty)
				{
					measurement.Stop();

					DebugEx.Log("REPORT MAP RESPONSE: "+wwwRequest.text);
					
					Hashtable recvResponse = (Hashtable)JSON.JsonDecode(wwwRequest.text);			
					Hashtable recvBody = Response.GetBody(recvResponse);
					
					result = Response.CheckError(recvBody);
					// A zero code clears lastError, so a success on a later attempt still counts
					// as success.
					if (result != 0)
					{
						lastError = "Error requesting the map report: "+Response.GetErrorText(result);
					}
					else
						lastError = string.Empty;
					
					
					wwwRequest.Dispose();
					break;
				}
				else //error
				{
					// Earlier failed attempts only log. lastError is set, and ShowRequestError is
					// called, only after the third failure.
					DebugEx.LogWarning("Error requesting the map report. Retry #" + i + ", Error: " + wwwRequest.error);
					
					//wait some time
					float endTime = Time.realtimeSinceStartup + 2f;
					while(Time.realtimeSinceStartup < endTime)
						yield return new WaitForEndOfFrame();

					if (i == 2)
					{
						Request.ShowRequestError("Report Map", false);
						lastError = "Error: Report Map";
					}
					
					wwwRequest.Dispose();
				}
			}

			//callbacks
			if (lastError == string.Empty)
			{
				// Callbacks run only when a request was actually posted.
				if (OnSuccess != null)
					OnSuccess();
			}
			else
			{
				DebugEx.LogError(lastError);

				if (OnError != null)
                    OnError(result);
			}
		}
		
		// Also reached when the body is empty or no service URL is set; in that case no callback
		// fires.
		Finished();
	}
}
