/*
 * Sends a purchase request for a list of marketplace offer ids and reports the outcome through the
 * success or error callback. An empty id array sets lastError up front, which skips the network
 * entirely and goes straight to OnError. Otherwise the ids are copied into the request and posted
 * up to three times, retrying only on transport errors after a two-second real-time wait.
 */
using System.Collections;
using System.Collections.Generic;

using UnityEngine;

public class PurchaseRequest : RequestRoutine
{
	/// <summary>
	/// Requests the offers to be purchased.
	/// </summary>
	private long[] itemOffersId;
	
	private event Request.RequestCallback OnSuccess;
	private event Request.RequestCallback OnError;
	
	public PurchaseRequest(long[] itemOffersId, Request.RequestCallback success_cb, Request.RequestCallback error_cb)
		: base(typeof(ValueRequest).ToString(), false, true, Request.SecurityToken)
	{
		this.itemOffersId = itemOffersId;
		OnSuccess += success_cb;
		OnError += error_cb;
	}
	
	override public IEnumerator Run()
	{
		// sendOffers goes into the body before it is filled. The body holds the same ArrayList
		// reference, so the ids added below still appear when the body is encoded.
		ArrayList sendOffers = new ArrayList();
		
		sendBody.Add("_t", "purchaseReq");
		sendBody.Add("aid", 31);
		sendBody.Add("oids", sendOffers);
		
		if (itemOffersId.Length > 0)
		{
			for (int i=0; i<itemOffersId.Length; i++)
			{
				sendOffers.Add(itemOffersId[i]);
			}
		}
		else
		{
			lastError = "Purchase error: the offers list is empty!";
		}
		
		AddBody ();
		
		// The lastError guard lets the empty-offers case fall through to the callbacks without
		// posting anything.
		if (lastError == string.Empty && sendParams.Count > 0  && Request.ServiceURL != string.Empty)
		{
			jsonParams = JSON.JsonEncode(sendParams);
			paramsForm = new WWWForm();
			paramsForm.AddField("json", jsonParams);
			
			DebugEx.Log("PURCHASE OFFERS REQUEST: "+jsonParams);
			
			for (int i=0; i<3; i++)
			{
				Measurable measurement = new Measurable("purchaseReq");

				wwwRequest = Request.NewWWW(Request.ServiceURL, paramsForm);
				
				while (wwwRequest.isDone == false)
					yield return new WaitForEndOfFrame();
				
				if (wwwRequest.error == null || wwwRequest.error == string.Empty)
				{
					measurement.Stop();

					DebugEx.Log("PURCHASE OFFERS RESPONSE: "+wwwRequest.text);
					
					Hashtable recvResponse = (Hashtable)JSON.JsonDecode(wwwRequest.text);			
					Hashtable recvBody = Response.GetBody(recvResponse);
					
					int retVal = Response.CheckError(recvBody);
					// A server error code ends the attempts at once; only transport failures are
					// retried.
					if (retVal == 0)
					{
						lastError = string.Empty;
					}
					else
					{
						lastError = "Purchase Offers Failed!!  Error: "+Response.GetErrorText(retVal);
						DebugEx.LogWarning(lastError);
					}
					
					wwwRequest.Dispose();
					break;
				}
				else //error
				{
					// This is overwritten on each failed attempt, so if all three fail, the last
					// retry message is what triggers OnError.
					lastError = "Error purchasing the marketplace's offers. Retry #" + i + ", Error: " + wwwRequest.error;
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
			// Callbacks run here even when nothing was posted, so an empty offer list still
			// reports through OnError.
			if (OnSuccess != null)
				OnSuccess();
		}
		else
		{
			DebugEx.LogError(lastError);

			if (OnError != null)
				OnError();
		}
		
		Finished();
	}
}
