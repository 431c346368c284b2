/*
 * Fetches summary statistics for one player with "getQuickStatsReq" and writes them straight into
 * the PlayerInfo given to the constructor. Run posts the request and retries transport errors
 * three times, two seconds apart. On a zero result code, GetPlayerQuickStatsResponse parses each
 * field. Any parse exception is caught and reported as lastError, so fields assigned before the
 * failing one keep their new values.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System.Net.Sockets;
using System;

public class GetPlayerQuickStatsRequest : RequestRoutine
{
	#region Private variable
	
	private PlayerInfo playerInfo;
	
	private event Request.RequestCallback OnSuccess;
	private event Request.RequestCallback OnError;
	
	#endregion
	
	#region Constructor
	
	public GetPlayerQuickStatsRequest (PlayerInfo playerInfo, Request.RequestCallback success_cb, Request.RequestCallback error_cb)
			: base (typeof(GetPlayerQuickStatsRequest).ToString (), true, true, Request.SecurityToken)
	{
		this.playerInfo = playerInfo;
		
		OnSuccess += success_cb;
		OnError += error_cb;	
	}
	
	#endregion
	
	#region Run method
	
	public override IEnumerator Run ()
	{		
		sendBody.Add("_t", "getQuickStatsReq");	
		sendBody.Add("userId", playerInfo.id);

		AddBody();
		
		if (sendParams.Count > 0 && Request.ServiceURL != string.Empty) {
			jsonParams = JSON.JsonEncode(sendParams);
			paramsForm = new WWWForm();
			paramsForm.AddField("json", jsonParams);
			
			DebugEx.Log("QUICK STATS REQUEST: " + jsonParams);
			
			for (int i = 0; i < 3; i++) {
				Measurable m = new Measurable("getQuickStatsReq");
				wwwRequest = Request.NewWWW(Request.ServiceURL, paramsForm);

				while (!wwwRequest.isDone && !mustStop) {
					yield return new WaitForEndOfFrame();
				}
				if (mustStop) {
                    Finished();
					wwwRequest.Dispose();
					yield break;
				}

				if (string.IsNullOrEmpty(wwwRequest.error)) {
					m.Stop();
					
					DebugEx.Log("QUICK STATS RESPONSE: " + wwwRequest.text + " SIZE: " + wwwRequest.size);
					
					Hashtable recvResponse = (Hashtable)JSON.JsonDecode(wwwRequest.text);
					
					Hashtable recvBody = Response.GetBody(recvResponse);
					int retVal = Response.CheckError(recvBody);
					if (retVal == 0) {
						try {
							GetPlayerQuickStatsResponse(recvBody);
							lastError = string.Empty;
						}
						catch (Exception ex) {
							lastError = "Player Quick Stats Request Failed!!  Error: " + ex.Message;
						}
					}
					else {
						lastError = "Player Quick Stats Request Failed!!  Error: " + Response.GetErrorText(retVal);
					}
					
					wwwRequest.Dispose();
					break;
				}
				else {
					DebugEx.Log("Error requesting Player Quick Stats. Retry #" + i + ", Error: " + wwwRequest.error);
					float end = Time.realtimeSinceStartup + 2;
					while (Time.realtimeSinceStartup < end) {
						yield return new WaitForEndOfFrame();
					}
					// Only the third failed attempt sets lastError and shows the request error;
					// earlier attempts only log and wait.
					if (i == 2) {
						lastError = "Error: Get Player Quick Stats";
						Request.ShowRequestError("Get Player Quick Stats",false);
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
	/// Each value is read with ToString and then parsed, so a missing key or non-numeric text
	/// throws, and Run's catch turns that into lastError. The timestamps and design time are
	/// divided by 1000 with integer division before use, so 1234567 becomes 1234.
	/// </summary>
	private void GetPlayerQuickStatsResponse (Hashtable recvBody)
	{
		// The three counts use int.Parse, so a value beyond int range throws OverflowException.
		// The later fields use long.
		this.playerInfo.won = int.Parse(recvBody["wins"].ToString());
		this.playerInfo.lost = int.Parse(recvBody["losses"].ToString());
		this.playerInfo.abandoned = int.Parse(recvBody["abandons"].ToString());
		this.playerInfo.created = DateUtils.TimeStamp2Date(long.Parse(recvBody["memberSince"].ToString()) / 1000); 
		// This is the only optional field. When "clubMemberSince" is absent, memberSince keeps its
		// previous value.
		if (recvBody["clubMemberSince"] != null)
			this.playerInfo.memberSince = DateUtils.TimeStamp2Date(long.Parse(recvBody["clubMemberSince"].ToString()) / 1000); 			
		
		this.playerInfo.totalLevelsOwned = long.Parse(recvBody["levelDesigned"].ToString());
		this.playerInfo.forumPosts = long.Parse(recvBody["forumPost"].ToString());
		this.playerInfo.levelComments = long.Parse(recvBody["levelComments"].ToString());
        this.playerInfo.designTime = long.Parse(recvBody["designModeTime"].ToString()) / 1000;
	}
	
	#endregion 
}
