/*
 * Adds or removes a friend link between two user ids and reports success or failure through
 * callbacks. The action picks the request type, addFriendByIdReq or removeFriendByIdReq, and the
 * same name labels the timing measurement. Run makes up to three attempts, pausing two real
 * seconds after each transport error; any non-zero server result counts as failure and is not
 * retried. Neither the request body nor the reply text is logged.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class ModifyFriendRequest : RequestRoutine
{
    /// <summary>
    /// The names feed action.ToString() in the error texts; for example, three failed attempts to
    /// add give "Error: addFriendRequest".
    /// </summary>
    public enum ModifyFriendAction
    {
        addFriend, removeFriend
    }

	private ModifyFriendAction action;
	private long playerId;
    private long friendId;

	private event Request.RequestCallback OnSuccess;
	private event Request.RequestCallback OnError;

    public ModifyFriendRequest(ModifyFriendAction action, long playerId, long friendId, Request.RequestCallback success_cb, Request.RequestCallback error_cb) : base(typeof(ModifyFriendRequest).ToString(), false, false, Request.SecurityToken)
    {
		this.action = action;
		this.playerId = playerId;
        this.friendId = friendId;
		OnSuccess += success_cb;
		OnError += error_cb;
	}

	public override IEnumerator Run()
	{
		// Any action other than addFriend sends the remove request.
		sendBody.Add("_t", (action == ModifyFriendAction.addFriend)? "addFriendByIdReq": "removeFriendByIdReq");
		sendBody.Add("source_uid", playerId);
		sendBody.Add("target_uid", friendId);

        AddBody();
        if(sendParams.Count > 0 && Request.ServiceURL != string.Empty)
        {
            jsonParams = JSON.JsonEncode(sendParams);
            paramsForm = new WWWForm();
            paramsForm.AddField("json", jsonParams);
            for (int i=0 ; i < 3 ; ++i)
            {
                Measurable m = new Measurable((action == ModifyFriendAction.addFriend)? "addFriendByIdReq": "removeFriendByIdReq");
                wwwRequest = Request.NewWWW(Request.ServiceURL, paramsForm);
                while (!wwwRequest.isDone)
                {
                    yield return new WaitForEndOfFrame();
                }
                if (wwwRequest.error == null || wwwRequest.error == string.Empty)
                {
                    m.Stop();
                    Hashtable recvResponse = (Hashtable) JSON.JsonDecode(wwwRequest.text);
                    Hashtable recvBody = Response.GetBody(recvResponse);
                    int retVal = Response.CheckError(recvBody);
                    if (retVal == 0)
					{
                        lastError = string.Empty;
                    }
                    else
					{
                        lastError = action.ToString() + "request failed!!  Error: " + Response.GetErrorText(retVal);
                    }
                    wwwRequest.Dispose();
                    break;
                }
                // Later overwritten, either by the reply handling when a retry succeeds or by the
                // fixed message after the third failure.
                lastError = "Error modifying the friend uid #" + playerId + ", Retry #" + i + ", Error: " + wwwRequest.error;
                float end = Time.realtimeSinceStartup + 2f;
                while (Time.realtimeSinceStartup < end)
                    yield return new WaitForEndOfFrame();

                if (i == 3 - 1)
                {
                    // ShowRequestError receives the bare action name, addFriend or removeFriend,
                    // as its label.
                    Request.ShowRequestError(action.ToString());
                    lastError = "Error: " + action.ToString() + "Request";
                }
                wwwRequest.Dispose();
            }
            
			if (lastError == string.Empty)
			{
				if (OnSuccess != null) OnSuccess();
			}
			else
			{
				DebugEx.LogError(lastError);
				if (OnError != null) OnError();
			}
        }
		Finished();
		yield break;
	}
}
