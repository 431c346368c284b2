/*
 * Asks the service to remove one map's leaderboard by sending "removeLeaderboardReq" with the map
 * id. Transport failures are retried up to three times with a two-second pause, and the result is
 * reported through the success or error callback. A local lastError holds the outcome. It starts
 * empty, so a request that is never sent counts as success.
 */
using System.Collections;
using UnityEngine;
using System.Collections.Generic;

public class DeleteLeaderboardRequest : RequestRoutine
{
	#region Private variable
	
    private MapInfo map;

    private event Request.RequestCallback OnSuccess;
    private event Request.RequestCallback OnError;

    #endregion

    #region Constructor

	public DeleteLeaderboardRequest (MapInfo map, Request.RequestCallback success_cb, Request.RequestCallback error_cb)
			: base (typeof(DeleteLeaderboardRequest).ToString (), true, true, Request.SecurityToken)
	{
		this.map = map;
		OnSuccess += success_cb;
		OnError += error_cb;
	}

	#endregion

	#region Run method
	
	public override IEnumerator Run ()
	{
		// This variable is local to Run and starts empty. The outcome decided below is not written
		// to the inherited lastError field.
		string lastError = string.Empty;

		sendBody.Add("_t", "removeLeaderboardReq");
		sendBody.Add("levelId", map.id);

		AddBody();
		
		// If there is nothing to send, lastError stays empty and OnSuccess fires without
		// contacting the service.
		if (sendParams.Count > 0 && Request.ServiceURL != string.Empty) {
			jsonParams = JSON.JsonEncode(sendParams);
			paramsForm = new WWWForm();
			paramsForm.AddField("json", jsonParams);
			
			DebugEx.Log("DELETE LEADERBOARD REQUEST: " + jsonParams);
			
			for (int i = 0; i < 3; i++) {
				Measurable m = new Measurable("removeLeaderboardReq");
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
					
					DebugEx.Log("DELETE LEADERBOARD RESPONSE: " + wwwRequest.text);
					
					Hashtable recvResponse = (Hashtable)JSON.JsonDecode(wwwRequest.text);
					Hashtable recvBody = Response.GetBody(recvResponse);
					int result = Response.CheckError(recvBody);
                    // Only a positive code counts as a failure here. Zero or negative codes take
                    // the success path.
                    if (result > 0) {
                        lastError = "Error deleting the leaderboard: " + Response.GetErrorText(result);
                    }
                    else {
                        lastError = string.Empty;
                    }

               		break;
				}
				else {
					DebugEx.Log("Error deleting the leaderboard. Retry #" + i + ", error: " + wwwRequest.error);
					float end = Time.realtimeSinceStartup + 2;
					while (Time.realtimeSinceStartup < end) {
						yield return new WaitForEndOfFrame();
					}
					// The third failure (i == 2) shows the request error and logs it. The same
					// message is logged again below before OnError fires.
					if (i == 2) {
						Request.ShowRequestError("Delete LeaderBoard", false);
						lastError = "Error deleting the leaderboard";
						DebugEx.LogError(lastError);
					}
					wwwRequest.Dispose();
				}
			}
		}
		
		if (lastError == string.Empty) {
            if (OnSuccess != null) OnSuccess();
		}
		else {
			DebugEx.LogError(lastError);
			if (OnError != null) OnError();
		}
		
		Finished();
	}

	#endregion
}
