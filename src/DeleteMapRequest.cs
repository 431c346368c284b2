/*
 * Removes a map by sending an "updateLevelReq" that sets "deleted" to true for the map id. Up to
 * three attempts are made. A successful transport sets lastError from the result code, and a third
 * transport failure sets a fixed message. The matching callback then fires.
 */
using System.Collections;
using UnityEngine;

public class DeleteMapRequest : RequestRoutine
{
	#region Private variable

	private MapInfo map;
	
	private event Request.RequestCallback OnSuccess;
	private event Request.RequestCallback OnError;

	#endregion

	#region Constructor

	public DeleteMapRequest (MapInfo map, Request.RequestCallback success_cb, Request.RequestCallback error_cb)
			: base (typeof(DeleteMapRequest).ToString (), true, true, Request.SecurityToken)
	{
		this.map = map;
		OnSuccess += success_cb;
		OnError += error_cb;
	}

	#endregion

	#region Run method
	
	public override IEnumerator Run ()
	{
		sendBody.Add("_t", "updateLevelReq");
		sendBody.Add("levelId", map.id);
		// The request marks the map through this flag in an update message.
		sendBody.Add("deleted", true);
		AddBody();
		
		if (sendParams.Count > 0 && Request.ServiceURL != string.Empty) {
			jsonParams = JSON.JsonEncode(sendParams);
			paramsForm = new WWWForm();
			paramsForm.AddField("json", jsonParams);
			
			DebugEx.Log("DELETE MAP REQUEST: " + jsonParams);
			
			for (int retry = 0; retry < 3; retry++) {
				Measurable m = new Measurable("updateLevelReq");
				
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

					DebugEx.Log("DELETE MAP RESPONSE: " + wwwRequest.text);

					Hashtable recvResponse = (Hashtable)JSON.JsonDecode(wwwRequest.text);
					Hashtable recvBody = Response.GetBody(recvResponse);
					int result = Response.CheckError(recvBody);
                    // Any non-zero code is an error. Zero clears lastError explicitly, so an
                    // earlier message does not carry over.
                    if (result != 0) {
						lastError = "Error deleting the map: " + Response.GetErrorText(result);
					}
                    else {
                        lastError = string.Empty;
                    }
					wwwRequest.Dispose();
					break;
				}
				else {
					DebugEx.Log("Error trying to delete the map. Retry#"+retry+", Error: "+wwwRequest.error);
					float end = Time.realtimeSinceStartup + 2;
	 				while (Time.realtimeSinceStartup < end) {
	 					yield return new WaitForEndOfFrame();
	 				}
                    wwwRequest.Dispose();
					// At retry == 2 the loop exits with a fixed message. On earlier retries the
					// download is disposed again before the next attempt.
					if (retry == 2) {
						lastError = "Error: Delete Map Request";
						break;
					}
                    else {
                        if (wwwRequest != null) wwwRequest.Dispose();
                    }
				}
			}
			
			// Callback dispatch sits inside the send block, so with no params or no URL neither
			// callback runs.
			if (lastError == string.Empty) {
                if (OnSuccess != null) OnSuccess();
			}
			else {
				DebugEx.LogError(lastError);
				if (OnError != null) OnError();
			}
		}
		
		Finished();	
	}

	#endregion
}
