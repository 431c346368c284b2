/*
 * Requests one page of a player's friends with "getFriendsByIdReq". A nested "freq" block gives
 * the start offset and block size taken from the filter. The response goes to
 * Response.SetPlayerFriends together with the caller's friends list and filter. The base is given
 * false for both boolean flags. Up to three attempts are made, two seconds apart on transport
 * errors.
 */
using System.Collections;
using UnityEngine;
using System.Collections.Generic;
using System;

public class FriendsRequest : RequestRoutine
{
	#region Private variables

	private long playerId;

	private List<long> friends;

	private FriendsFilterInfo filter;
	
	private event Request.RequestCallback OnSuccess;
	private event Request.RequestCallback OnError;

	#endregion

	#region Constructor

	public FriendsRequest (long playerId, List<long> friends, FriendsFilterInfo filter, Request.RequestCallback success_cb, Request.RequestCallback error_cb)
			: base (typeof(FriendsRequest).ToString (), false, false, Request.SecurityToken)
	{
		this.playerId = playerId;
		this.friends = friends;
        this.filter = filter;
		OnSuccess += success_cb;
		OnError += error_cb;
	}

	#endregion

	#region Run method
	
	public override IEnumerator Run ()
	{
        Hashtable fetchRequest = new Hashtable();

        sendBody.Add("freq", fetchRequest);

		sendBody.Add("_t", "getFriendsByIdReq");
		sendBody.Add("userId", playerId);

        fetchRequest.Add("_t", "freq");
        // The offset is page times page size. Page 2 with maxResults 20 gives start 40, and page 0
        // gives 0.
        fetchRequest.Add("start", filter.currentPage * filter.maxResults);
        fetchRequest.Add("blockSize", filter.maxResults);
        // Sent as the string "false", not a JSON boolean.
        fetchRequest.Add("skipCount", "false");

        AddBody();
		
		if (sendParams.Count > 0 && Request.ServiceURL != string.Empty) {
            for (int i = 0; i < 3; i++) {
				// The JSON and the form are rebuilt on every attempt from the same sendParams.
				jsonParams = JSON.JsonEncode(sendParams);
				paramsForm = new WWWForm();
				paramsForm.AddField("json", jsonParams);
				
                DebugEx.Log("PLAYER FRIENDS REQUEST: " + jsonParams);

                Measurable m = new Measurable("getFriendsByIdReq");
				wwwRequest = Request.NewWWW(Request.ServiceURL, paramsForm);
				
				// This wait checks only isDone and does not consult mustStop, so once started the
				// request runs until the download completes.
				while (!wwwRequest.isDone) {
					yield return new WaitForEndOfFrame();
				}
				
                if (wwwRequest.error == null || wwwRequest.error == string.Empty) {
                    m.Stop();

                    DebugEx.Log("PLAYER FRIENDS RESPONSE: " + wwwRequest.text);
						
                    Hashtable recvResponse = (Hashtable)JSON.JsonDecode(wwwRequest.text);
					
					Hashtable recvBody = Response.GetBody(recvResponse);
					int retVal = Response.CheckError(recvBody);
					if (retVal == 0) {
						// A parse exception from SetPlayerFriends is caught and reported through
						// lastError and OnError.
						try {
							Response.SetPlayerFriends(recvBody, friends, filter);
							lastError = string.Empty;
						}
						catch (Exception ex) {
                            lastError = "Player friends request Failed!! Error: " + ex.Message;
						}
					}
					else {
						lastError = "Player friends request Failed!!  Error: " + Response.GetErrorText(retVal);
					}
					
					wwwRequest.Dispose();
					break;
				}
				else {
					// playerId is included so that failed attempts can be traced to a user.
					DebugEx.Log("Error requesting player's friends, uid #"+playerId
								+ ", Retry #" + i + ", Error: " + wwwRequest.error);
					
					float end = Time.realtimeSinceStartup + 2;
					while (Time.realtimeSinceStartup < end) {
						yield return new WaitForEndOfFrame();
					}
					if (i == 2) {
                        Request.ShowRequestError("Player Friends", false);
						lastError = "Error: Request Player Friends";
					}
					wwwRequest.Dispose();
				}
			}
			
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
