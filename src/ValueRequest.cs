/*
 * Fetches one value of an offer from the service with a findValueByIdReq request, tried up to
 * three times, and writes the response into the OfferInfo through Response.SetValue before raising
 * the success or error callback.
 */
using UnityEngine;
using System.Collections;

public class ValueRequest : RequestRoutine {

	/// <summary>
	/// Optional; its valuesCount is incremented once when Run starts and again on success, so a
	/// successful value adds two.
	/// </summary>
	private OffersRequest offerRequest;

	private OfferInfo offer;
	private ItemValueType valueType;
	
	public ValueRequest(OffersRequest offerRequest, OfferInfo offer, ItemValueType valueType, 
	                    Request.RequestCallback success_cb, Request.RequestCallback error_cb)
		: base(typeof(ValueRequest).ToString(), false, false, string.Empty) {
		
		this.offerRequest = offerRequest;
		this.offer = offer;
		this.valueType = valueType;
		
		OnSuccess += success_cb;
		OnError += error_cb;
	}

	#region Callback Events
	private event Request.RequestCallback OnSuccess;
	private event Request.RequestCallback OnError;
	#endregion

	public override IEnumerator Run()
	{
		if (offerRequest != null) {
			offerRequest.valuesCount++;
		}

		sendBody.Add("_t", "findValueByIdReq");
		// A sell value is read from the offer's sell value id, and a buy value from its buy value
		// id.
		sendBody.Add("vid", (valueType == ItemValueType.SellValue ? offer.sellValueId : offer.buyValueId));

		AddBody();

		if (sendParams.Count > 0 && Request.ServiceURL != string.Empty) {
			
			jsonParams = JSON.JsonEncode(sendParams);
			paramsForm = new WWWForm();
			paramsForm.AddField("json", jsonParams);
			
			DebugEx.LogVerbose("GET VALUE REQUEST: " + jsonParams);
			
			// Begin connection
			for (int i = 0; i < 3; i++) {
				
				Measurable m = new Measurable("findValueByIdReq");
				
				wwwRequest = Request.NewWWW(Request.ServiceURL, paramsForm);
				// Wait for finish
				while (!wwwRequest.isDone) {
					// Unlike the upload requests, this wait has no stop flag and runs until the
					// request is done.
					yield return new WaitForEndOfFrame();
				}
				
				if (wwwRequest.error == null || wwwRequest.error == string.Empty) {

					m.Stop();
					DebugEx.LogVerbose("GET VALUE RESPONSE: " + wwwRequest.text);
					
					Hashtable recvResponse = (Hashtable) JSON.JsonDecode(wwwRequest.text);
					Hashtable recvBody = Response.GetBody(recvResponse);
					
					wwwRequest.Dispose();
					
					int retVal = Response.CheckError(recvBody);
					// A zero result is success; if SetValue throws, the error is shown and the
					// loop still breaks, so a bad response body is not retried.
					if (retVal == 0) {

						try {
							lastError = string.Empty;
							
							Response.SetValue(offer, valueType, recvBody);
							
						}
						catch (System.Exception e) {
							lastError = "Get Value Failed! " + e.ToString();
							DebugEx.LogError(lastError);
							Request.ShowRequestError("Offer Item Value", true);
						}
						
						break;
					}
					else {
						// A non-zero result does not break: execution falls through to the retry
						// wait below, whose message overwrites this one.
						lastError = "Get Value Failed! " + Response.GetErrorText(retVal);
						DebugEx.LogWarning(lastError);
					}
				}
				else {
					wwwRequest.Dispose();
				}

				lastError = "Error requesting the value. Retry #" + i + ", Error: " + wwwRequest.error;
				DebugEx.Log(lastError);
				
				float end = Time.realtimeSinceStartup + 2;
				while (Time.realtimeSinceStartup < end) {
					yield return new WaitForEndOfFrame();
				}

				// After the third attempt fails a request error is shown, and lastError keeps the
				// retry message so OnError fires.
				if (i == 2) {
					Request.ShowRequestError("Get Item Value", false);
				}
			}
		}

		if (lastError == string.Empty) {
			if (offerRequest != null) {
				offerRequest.valuesCount++;
			}

			if (OnSuccess != null) {
				OnSuccess();
			}
		} else if (OnError != null) {
			OnError();
		}
		
		Finished();
	}

}
