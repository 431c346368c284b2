/*
 * Requests a list of maps using the service method and parameters that a level filter supplies,
 * and fills a map list that belongs to the caller. Run copies filter.RensadexMethod into the
 * body's _t entry and each entry of filter.RensadexParams beside it. It posts the encoded body as
 * a JSON form field and retries transport failures up to three times with a two-second pause. A
 * zero error code passes the body, list and filter to Response.SetMapList, and lastError then
 * picks the callback before Finished.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class MapListRequest : RequestRoutine
{
    public MapListRequest(List<MapInfo> maps, BaseLevelFilter filter, Request.RequestCallback success_cb, Request.RequestCallback error_cb)
        : base(typeof(MapListRequest).ToString(), true, true, Request.SecurityToken)
    {
        this.maps = maps;
        this.filter = filter;

        OnSuccess += success_cb;
        OnError += error_cb;
    }
    
    private List<MapInfo> maps;
    /// <summary>
    /// Supplies the request's method and parameters, and is passed on with the reply to
    /// Response.SetMapList.
    /// </summary>
    private BaseLevelFilter filter;

    private event Request.RequestCallback OnSuccess;
    private event Request.RequestCallback OnError;

    public override IEnumerator Run()
    {
        sendBody.Add("_t", filter.RensadexMethod);
        
        // Each filter parameter becomes a top-level body entry next to _t.
        foreach(DictionaryEntry dataParam in filter.RensadexParams)
        {
            sendBody.Add(dataParam.Key, dataParam.Value);
        }

        AddBody();

        // send request
        if ((sendParams.Count > 0) && (Request.ServiceURL != string.Empty))
        {
            jsonParams = JSON.JsonEncode(sendParams);
            paramsForm = new WWWForm();
            paramsForm.AddField("json", jsonParams);
            DebugEx.Log("MAP LIST REQUEST: " + jsonParams);

            for (int retry = 0; retry < 3; retry++)
            {
                // Labelled with the filter's method name rather than a fixed string.
                Measurable measurePreGAEMapList = new Measurable(filter.RensadexMethod);

                wwwRequest = Request.NewWWW(Request.ServiceURL, paramsForm);

                while (!wwwRequest.isDone && !mustStop)
                {
                    yield return new WaitForEndOfFrame();
                }

                // A cancelled request returns here without calling either callback.
                if (mustStop)
                {
                    Finished();
                    wwwRequest.Dispose();
                    yield break;
                }

                if ((wwwRequest.error == null) || (wwwRequest.error == string.Empty))
                {
                    measurePreGAEMapList.Stop();
                    DebugEx.Log("MAP LIST RESPONSE: " + wwwRequest.text);

                    Hashtable recvResponse = (Hashtable)JSON.JsonDecode(wwwRequest.text);
                    Hashtable recvBody = (Hashtable)Response.GetBody(recvResponse);
                    int result = Response.CheckError(recvBody);

                    if (result == 0)
                    {
                        try
                        {
                            // An exception while the reply is applied is caught into lastError, so
                            // the error callback runs instead of the coroutine failing.
                            Response.SetMapList(recvBody, maps, filter);
                            lastError = string.Empty;
                        }
                        catch (Exception e)
                        {
                            lastError = "Error retrieving the map list: " + e.Message;
                        }
                    }
                    else
                    {
                        lastError = "Error retrieving the map list: " + Response.CheckError(recvResponse);
                    }

                    // Any decoded reply ends the retries, whether or not its error code was zero.
                    break;
                }
                else
                {
                    DebugEx.Log("Error requesting map list retry #" + retry + " error: " + wwwRequest.error);

                    float end = Time.realtimeSinceStartup + 2.0f;
                    while (Time.realtimeSinceStartup < end)
                    {
                        yield return new WaitForEndOfFrame();
                    }

                    if (retry == 2)
                    {
                        // After the third failure the error is reported through
                        // Request.ShowRequestError and lastError is set. This request passes true,
                        // where the other requests pass false.
                        Request.ShowRequestError("Map List", true);
                        lastError = "Error: Map List";
                    }

                    wwwRequest.Dispose();
                }
            }

            if (lastError == string.Empty)
            {
                if (OnSuccess != null)
                {
                    OnSuccess();
                }
            }
            else
            {
                DebugEx.LogError(lastError);
                if (OnError != null)
                {
                    OnError();
                }
            }
        }

        Finished();
    }
}
