/*
 * Deletes one map comment by posting "deleteLevelCommentReq" with the message id and its author's
 * user id. The map is used only in the retry log text. Run retries transport errors three times,
 * two seconds apart. A non-zero result code or a third transport failure is turned into lastError.
 */
using System.Collections;
using UnityEngine;
using System.Collections.Generic;

public class DeleteMapCommentRequest : RequestRoutine
{
	#region Private variable
	
	private MapInfo map;
	private MessageInfo msg;
	
	private event Request.RequestCallback OnSuccess;
	private event Request.RequestCallback OnError;

    #endregion
    
	#region Constructor
	
	public DeleteMapCommentRequest (MapInfo map, MessageInfo msg, Request.RequestCallback success_cb, Request.RequestCallback error_cb)
			: base (typeof(DeleteMapCommentRequest).ToString (), true, true, Request.SecurityToken)
	{
		this.map = map;
		this.msg = msg;
		
		OnSuccess += success_cb;
		OnError += error_cb;	
	}
	
	#endregion
	
	#region Public method

	public override IEnumerator Run ()
	{
		sendBody.Add("_t", "deleteLevelCommentReq");
		sendBody.Add("messageId", msg.id);
		sendBody.Add("userId", msg.userId);
		
		AddBody();
		
		// The callbacks are raised inside this block. When nothing is sent, neither fires and the
		// coroutine just finishes.
		if (sendParams.Count > 0 && Request.ServiceURL != string.Empty) {
			jsonParams = JSON.JsonEncode(sendParams);
			paramsForm = new WWWForm();
			paramsForm.AddField("json", jsonParams);
			
			DebugEx.Log("DEL COMMENT REQUEST: " + jsonParams);
			
			for (int i = 0; i < 3; i++) {
				
				Measurable m = new Measurable("deleteLevelCommentReq");
				wwwRequest = Request.NewWWW(Request.ServiceURL, paramsForm);
				
				while (!wwwRequest.isDone && !mustStop) {
					yield return new WaitForEndOfFrame();
				}
				// A stop request exits without callbacks, after disposing the pending download.
				if (mustStop) {
                    Finished();
					wwwRequest.Dispose();
					yield break;
				}
				
				if (wwwRequest.error == null || wwwRequest.error == string.Empty) {
					m.Stop();

					DebugEx.Log("DEL COMMENT RESPONSE: " + wwwRequest.text);

					Hashtable recvResponse = (Hashtable)JSON.JsonDecode(wwwRequest.text);
					Hashtable recvBody = Response.GetBody(recvResponse);
					int retVal = Response.CheckError(recvBody);
					// On a zero code lastError is not assigned here, so the success branch depends
					// on it being empty before Run.
					if (retVal != 0) {
						lastError = "Delete comment request Failed!!  Error: " + Response.GetErrorText(retVal);
					}
					
					wwwRequest.Dispose();
					break;
				}
				else {
					DebugEx.Log("Error requesting the deletion of the map comment for level " + map.id + ". Retry #" + i + ", Error: " + wwwRequest.error);
					float end = Time.realtimeSinceStartup + 2;
					while (Time.realtimeSinceStartup < end) {
						yield return new WaitForEndOfFrame();
					}
					// After the third failed attempt lastError is set, so OnError fires. This path
					// does not call LogError.
					if (i == 2) {
						Request.ShowRequestError("Delete Map Comment", false);
						lastError = "Error: Delete Map Comment.";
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
