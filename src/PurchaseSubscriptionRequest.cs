/*
 * Posts a subscription purchase for the given amount and reports the result through the success or
 * error callback. The request is sent only while lastError is empty, the body is non-empty and a
 * service URL is set. Up to three attempts are made, and only transport errors are retried, each
 * after a two-second real-time wait.
 */
using System.Collections;
using System.Collections.Generic;

using UnityEngine;

public class PurchaseSubscriptionRequest : RequestRoutine
{
	private int amount;
	
	private event Request.RequestCallback OnSuccess;
	private event Request.RequestCallback OnError;
	
	public PurchaseSubscriptionRequest(int amount, Request.RequestCallback success_cb, Request.RequestCallback error_cb)
		: base(typeof(PurchaseSubscriptionRequest).ToString(), false, true, Request.SecurityToken)
	{
		this.amount = amount;

		OnSuccess += success_cb;
		OnError += error_cb;
	}
	
	override public IEnumerator Run()
	{
		sendBody.Add("_t", "purchaseAtmosSubscriptionReq");
		sendBody.Add("amount", amount);

		AddBody ();
		
		// Nothing in Run sets lastError before this check, so it uses whatever value the instance
		// already holds.
		if (lastError == string.Empty && sendParams.Count > 0  && Request.ServiceURL != string.Empty)
		{
			jsonParams = JSON.JsonEncode(sendParams);
			paramsForm = new WWWForm();
			paramsForm.AddField("json", jsonParams);
			
			DebugEx.Log("PURCHASE SUBSCRIPTION REQUEST: "+jsonParams);
			
			for (int i=0; i<3; i++)
			{
				Measurable measurement = new Measurable("purchaseAtmosSubscriptionReq");

				wwwRequest = Request.NewWWW(Request.ServiceURL, paramsForm);
				
				while (wwwRequest.isDone == false)
					yield return new WaitForEndOfFrame();
				
				if (wwwRequest.error == null || wwwRequest.error == string.Empty)
				{
					measurement.Stop();

					DebugEx.Log("PURCHASE SUBSCRIPTION RESPONSE: "+wwwRequest.text);
					
					Hashtable recvResponse = (Hashtable)JSON.JsonDecode(wwwRequest.text);			
					Hashtable recvBody = Response.GetBody(recvResponse);
					
					// A non-zero code from CheckError counts as failure; GetErrorText turns it
					// into readable text, and no retry follows.
					int retVal = Response.CheckError(recvBody);
					if (retVal == 0)
					{
						lastError = string.Empty;
					}
					else
					{
						lastError = "Purchase Subscription Failed!!  Error: "+Response.GetErrorText(retVal);
						DebugEx.LogWarning(lastError);
					}
					
					wwwRequest.Dispose();
					break;
				}
				else //error
				{
					// This is overwritten on every failed attempt; after the third one, this
					// message remains and triggers OnError.
					lastError = "Error purchasing the Subscription. Retry #" + i + ", Error: " + wwwRequest.error;
					DebugEx.Log(lastError);

					//wait some time
					float endTime = Time.realtimeSinceStartup + 2f;
					while(Time.realtimeSinceStartup < endTime)
						yield return new WaitForEndOfFrame();
					
					wwwRequest.Dispose();
				}
			}
		}
		
		// callbacks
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
		
		// Called after the callbacks on every path, including when nothing was posted.
		Finished();
	}
}
