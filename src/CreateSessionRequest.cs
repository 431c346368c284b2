/*
 * Registers a multiplayer session with the service. The session fields are packed into an
 * "addSessionReq" with nested "mpSession" and "props" tables and posted as JSON. On a zero result
 * code, Response.SetNewSession writes the server's answer back into the same SessionInfo. A static
 * counter tracks how many of these coroutines are between start and finish. It is decremented on
 * both the stop path and the normal end. Transport failures are retried up to three times, two
 * seconds apart.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.Net.Sockets;

public class CreateSessionRequest : RequestRoutine
{
	#region Private variable

	/// <summary>
	/// Shared by all instances and read through CurrentCreatingSessionCount. For example, two
	/// creations in flight at once read 2.
	/// </summary>
	private static int currenCreatingSessionCount = 0;
	
	private SessionInfo session = null;
	
	private event Request.RequestCallback OnSuccess;
	private event Request.RequestCallback OnError;
	
	#endregion
	
	#region Public property	
	
	public static int CurrentCreatingSessionCount {
		get { return currenCreatingSessionCount; }
	}
	
	#endregion
	
	#region Constructor

	public CreateSessionRequest (SessionInfo session, Request.RequestCallback success_cb, Request.RequestCallback error_cb)
			: base (typeof(CreateSessionRequest).ToString (), true, true, Request.SecurityToken)
	{
		this.session = session;
		OnSuccess += success_cb;
		OnError += error_cb;
	}

	#endregion
	
	#region Run method
	
	public override IEnumerator Run ()
	{
		currenCreatingSessionCount++;
		
		Hashtable sendMpSession = new Hashtable();
		Hashtable sendMpProps = new Hashtable();
		
		sendBody.Add("_t", "addSessionReq");
		sendBody.Add("mpSession", sendMpSession);
			
		sendMpSession.Add("_t", "mpSession");
		sendMpSession.Add("levelId", session.levelId);
		sendMpSession.Add("ownerId", session.ownerId);
		// The address fields go through NetUtils.ConvertIpAddress2IpNumber, while the props "ip"
		// entry carries session.ipAddressLocal unchanged.
		sendMpSession.Add("ipAddress_local", NetUtils.ConvertIpAddress2IpNumber(session.ipAddressExternal));
		sendMpSession.Add("ipAddress_external", NetUtils.ConvertIpAddress2IpNumber(session.ipAddressExternal));
		sendMpSession.Add("ipAddress_nat", NetUtils.ConvertIpAddress2IpNumber(session.ipAddressNat));
		sendMpSession.Add("port", session.port);
        sendMpSession.Add("natPort", session.natPort);
		sendMpSession.Add("name", session.name);
		sendMpSession.Add("props", sendMpProps);
		sendMpSession.Add("maxUsers", session.maxUsers);
		sendMpSession.Add("status", session.state);
		
		// mode and useNat are sent as their ToString forms, not as raw values.
		sendMpProps.Add("mode", session.mode.ToString());
		sendMpProps.Add("connectedPlayers", session.connectedPlayers);
		sendMpProps.Add("ip", session.ipAddressLocal);

        sendMpProps.Add("nat", session.useNat.ToString());
		
		AddBody();
		
		if (sendParams.Count > 0 && Request.ServiceURL != string.Empty) {
			jsonParams = JSON.JsonEncode(sendParams);
			paramsForm = new WWWForm();
			paramsForm.AddField("json", jsonParams);
			
			DebugEx.Log("CREATE SESSION REQUEST: " + jsonParams);
			
			for (int i = 0; i < 3; i++) {
				Measurable m = new Measurable("addSessionReq");
				wwwRequest = Request.NewWWW(Request.ServiceURL, paramsForm);
				while (!wwwRequest.isDone && !mustStop) {
					yield return new WaitForEndOfFrame();
				}
				// The counter is decremented here as well, so a stopped request does not leave it
				// raised.
				if (mustStop) {
					currenCreatingSessionCount--;
                    Finished();
					wwwRequest.Dispose();
					yield break;
				}
				if (wwwRequest.error == null || wwwRequest.error == string.Empty) {
					m.Stop();
					
					DebugEx.Log("CREATE SESSION RESPONSE: " + wwwRequest.text);
					
					Hashtable recvResponse = (Hashtable)JSON.JsonDecode(wwwRequest.text);
					Hashtable recvBody = Response.GetBody(recvResponse);
					int retVal = Response.CheckError(recvBody);
					if (retVal == 0) {
						// An exception from SetNewSession is turned into lastError, so the error
						// callback fires instead of the coroutine ending with the exception.
						try {
							Response.SetNewSession(recvBody, session);
							lastError = string.Empty;
						} catch (System.Exception e) {
							lastError = "Create Sessions Request Failed!!  Error: " + e.Message;
						}
					}
					else {
						 lastError = "Create Sessions Request Failed!!  Error: " + Response.GetErrorText(retVal);
					}
					wwwRequest.Dispose();
					break;
				}
				else {
					DebugEx.Log("Error requesting the creation of a session. Retry #" + i + ", Error: " + wwwRequest.error);
					float end = Time.realtimeSinceStartup + 2;
					while (Time.realtimeSinceStartup < end) {
						yield return new WaitForEndOfFrame();
					}
					// Only the third failed attempt (i == 2) shows the request error and sets the
					// final lastError. Earlier attempts only log and wait.
					if (i == 2) {
						Request.ShowRequestError("Create Session", true);
						lastError = "Error: Create Session";
					}
					wwwRequest.Dispose();
				}
			}
		}
		
		currenCreatingSessionCount--;

        if (lastError == string.Empty) {
            if(OnSuccess != null) OnSuccess();
        }
        else {
            DebugEx.LogError(lastError);
            if (OnError != null) OnError();
        }

        Finished();
    }
	#endregion
}
