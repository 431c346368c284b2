/*
 * Queries game sessions that match a filter and stores the result in the shared Net.sessionData
 * before calling back. Run adds only the filter criteria that are set and posts the body up to
 * three times, waiting two seconds of real time after each transport failure. Setting mustStop
 * ends it without callbacks. A reply with a server error code, or an exception while storing the
 * list, fails the request.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using UnityEngine;

public class SessionListRequest : RequestRoutine
{
    private SessionsFilterInfo filter;
	
    private event Request.RequestCallback OnSuccess;
    private event Request.RequestCallback OnError;
	
    public SessionListRequest(SessionsFilterInfo filter, Request.RequestCallback success_cb, Request.RequestCallback error_cb)
        : base(typeof(SessionListRequest).ToString(), true, true, Request.SecurityToken)
	{
		this.filter = filter;
        OnSuccess += success_cb;
        OnError += error_cb;
	}
	
	override public IEnumerator Run()
	{
        // The fetch block is attached first and filled below. The body holds the reference, so its
        // entries are encoded along with it.
        Hashtable fetchRequest = new Hashtable();

        sendBody.Add("_t", "findSessionsReq");
        sendBody.Add("freq", fetchRequest);
		
        // Criteria are optional: ids are sent only when positive and state only when it is not
        // empty, so unset criteria are left out of the query entirely.
        if (filter.sessionId > 0)
            sendBody.Add("sessionId", filter.sessionId);

        if (filter.state != string.Empty)
            sendBody.Add("state", filter.state);

        if (filter.ownerId > 0)
            sendBody.Add("ownerId", filter.ownerId);

        if (filter.levelId > 0)
            sendBody.Add("levelId", filter.levelId);

		fetchRequest.Add("_t", "freq");
        // start is currentPage times maxResults; for example, page 3 at 10 per page starts at item
        // 30.
        fetchRequest.Add("start", filter.currentPage * filter.maxResults);
        fetchRequest.Add("blockSize", filter.maxResults);
        fetchRequest.Add("skipCount", "false");

		AddBody ();
		
		if (sendParams.Count > 0  && Request.ServiceURL != string.Empty)
		{
			jsonParams = JSON.JsonEncode(sendParams);
			paramsForm = new WWWForm();
			paramsForm.AddField("json", jsonParams);
			
			for (int i=0; i<3; i++)
			{
				// Logged on every attempt, so a retried request appears once per try.
				DebugEx.Log("SESSIONS LIST REQUEST: "+jsonParams);

				Measurable measurement = new Measurable("findSessionsReq");

				wwwRequest = Request.NewWWW(Request.ServiceURL, paramsForm);
				
				while (wwwRequest.isDone == false && mustStop == false)
					yield return new WaitForEndOfFrame();

				// On abort, Finished runs and the coroutine exits here, skipping both callbacks.
				if (mustStop)
				{
					Finished();
					wwwRequest.Dispose();
					yield break;
				}
				
				if (wwwRequest.error == null || wwwRequest.error == string.Empty)
				{
					measurement.Stop();

					DebugEx.Log("SESSIONS LIST RESPONSE: "+wwwRequest.text);
					
					Hashtable recvResponse = (Hashtable)JSON.JsonDecode(wwwRequest.text);			
					Hashtable recvBody = Response.GetBody(recvResponse);
					
					int retVal = Response.CheckError(recvBody);
					if (retVal == 0)
					{
						try
						{
							// Passed by ref, so SetSessionsList can replace the shared
							// Net.sessionData as well as fill it. Any exception is caught below
							// and becomes lastError.
							Response.SetSessionsList(recvBody, ref Net.sessionData, filter);

							lastError = string.Empty;
							
						}
						catch (Exception e)
						{
							lastError = "Sessions Request Failed!!  Error: "+e.ToString();
						}
					}
					else
					{
						// A server error code ends the attempts without a retry and leads to
						// OnError.
						lastError = "Sessions Request Failed!!  Error: "+Response.GetErrorText(retVal);
					}
					
					wwwRequest.Dispose();
					break;
				}
				else //error
				{
					// Intermediate failures only log. lastError is set, and ShowRequestError is
					// called, only after the third failed attempt.
					DebugEx.Log("Error requesting sessions list. Retry #" + i + ", Error: " + wwwRequest.error);
					
					//wait some time
					float endTime = Time.realtimeSinceStartup + 2f;
					while(Time.realtimeSinceStartup < endTime)
						yield return new WaitForEndOfFrame();

					if (i == 2)
					{
						Request.ShowRequestError("Sessions List", false);
						lastError = "Error: Sessions List Request";
					}
					
					wwwRequest.Dispose();
				}
			}
			
			// Callbacks run only when a request was posted; an empty body or a missing service URL
			// goes straight to Finished.
			if (lastError == string.Empty)
			{
                if (OnSuccess != null)
                    OnSuccess();
			}
			else
			{
				DebugEx.LogError(lastError);
                if (OnError != null)
                    OnError();
			}
		}
		
		Finished();
	}

}
