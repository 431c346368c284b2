/*
 * Loads one level's data by id into a caller-supplied MapInfo and reports the outcome through one
 * of two callbacks. Run sends a getLevelByIdReq and makes up to three attempts, pausing two real
 * seconds after each transport error. lastError picks the callback: empty means SetMap succeeded,
 * and anything else is logged and raises OnError. Setting mustStop abandons the request
 * mid-download without calling either callback.
 */
using System;
using System.Collections;
using UnityEngine;

public class MapRequest : RequestRoutine
{
	private long id;
	private MapInfo map;
	private event Request.RequestCallback OnSuccess;
	private event Request.RequestCallback OnError;

	public MapRequest(long id, MapInfo map, Request.RequestCallback success_cb, Request.RequestCallback error_cb): base(typeof(MapRequest).ToString(), false, false, Request.SecurityToken)
	{
		this.id = id;
		this.map = map;
		OnSuccess += success_cb;
		OnError += error_cb;
	}
	public override IEnumerator Run()
	{
		sendBody.Add("_t", "getLevelByIdReq");
		sendBody.Add("levelId", id);
		AddBody();
		if(sendParams.Count > 0 && Request.ServiceURL != String.Empty)
        {
			jsonParams = JSON.JsonEncode(sendParams);
			paramsForm = new WWWForm();
			paramsForm.AddField("json", jsonParams);
			DebugEx.LogVerbose("GET MAP REQUEST: " + jsonParams);
			for (int i=0 ; i < 3 ; ++i)
            {
				Measurable m = new Measurable("getLevelByIdReq");
				wwwRequest = Request.NewWWW(Request.ServiceURL, paramsForm);
				// mustStop is checked every frame, so a stop takes effect within one frame instead
				// of waiting for the download.
				while (!wwwRequest.isDone && !mustStop)
                {
					yield return new WaitForEndOfFrame();
				}
				if (mustStop)
				{
					Finished();
					wwwRequest.Dispose();
					yield break;
				}
				if (wwwRequest.error == null || wwwRequest.error == string.Empty)
                {
					m.Stop();
                    DebugEx.LogVerbose("GET MAP RESPONSE: " + wwwRequest.text);
					Hashtable recvResponse = (Hashtable) JSON.JsonDecode(wwwRequest.text);
					Hashtable recvBody = Response.GetBody(recvResponse);
					int result = Response.CheckError(recvBody);
					if (result == 0)
                    {
                        try
                        {
                            Response.SetMap(recvBody, map);
                            // Cleared only after SetMap returns, so if SetMap throws partway
                            // through, an error message remains and the request routes to OnError.
                            lastError = string.Empty;
                        }
                        catch (Exception e)
                        {
                            lastError = "Error retrieving the map: " + e.Message;
                        }
					}
                    else
                    {
                        lastError = "Error retrieving the map: " + Response.CheckError(recvResponse);
					}
					break;
				}
				DebugEx.Log("Error requesting map retry #"+i+", Error: "+wwwRequest.error);
                float end = Time.realtimeSinceStartup + 2f;
                while (Time.realtimeSinceStartup < end)
                    yield return new WaitForEndOfFrame();
                // The third transport failure shows the error and stores a fixed message, which
                // later routes to OnError.
                if (i == 3 - 1)
                {
                    Request.ShowRequestError("Map", true);
                    lastError = "Error: Get Map Request";
                }
                
				wwwRequest.Dispose();
			}
			// The success path breaks out of the loop without disposing, so this call releases
			// that last request.
			if (wwwRequest != null) wwwRequest.Dispose();
			if (lastError == string.Empty)
			{
				if(OnSuccess != null) OnSuccess();
			}
			else
			{
				DebugEx.LogError(lastError);
				if(OnError != null) OnError();
			}
		}
		Finished();
		yield break;
	} 
}
