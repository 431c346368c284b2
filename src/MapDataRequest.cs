/*
 * Downloads a map's binary data as a coroutine and hands it to the caller as a MemoryStream. Run
 * makes up to three attempts. The first two use Request.MapAssetsURL with both the data id and the
 * map id when that URL is set, and the last falls back to Request.AssetsURL with the data id
 * alone. A reply counts only if its first length-prefixed string is an accepted header or the map
 * is flagged old. Other replies and transport errors wait two seconds and try again, and the
 * outcome calls OnCancel, OnSuccess with the stream and map, or OnError.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class MapDataRequest : RequestRoutine
{
    /// <summary>
    /// Static, so it switches the asset source for every MapDataRequest at once. Setting it to
    /// false sends all attempts to Request.AssetsURL.
    /// </summary>
    private static bool USE_ALTERNATE_URL = true;
    private MapInfo map;

    public MapDataRequest(MapInfo map, Request.RequestParamCallback success_cb, Request.RequestCallback error_cb, Request.RequestCallback cancel_cb)
        : base(typeof(MapDataRequest).ToString(), true, true, string.Empty)
    {
        this.map = map;

        OnSuccess += success_cb;
        OnError += error_cb;
        OnCancel += cancel_cb;
    }
    private event Request.RequestParamCallback OnSuccess;
    private event Request.RequestCallback OnError;
    private event Request.RequestCallback OnCancel;

    public override IEnumerator Run()
    {
        System.IO.MemoryStream memStream = null;

        long mapId = map.id;
        long mapDataId = map.dataId;

        for (int retry = 0; retry < 3; retry++)
        {
            string requestURL = string.Empty;

            // Example with MapAssetsURL set: retries 0 and 1 use it, and retry 2 falls back to
            // AssetsURL.
            if (!string.IsNullOrEmpty(Request.MapAssetsURL) && USE_ALTERNATE_URL && retry < 2)
            {
                
                DebugEx.Log("Using New Stream Asset Service, LevelId: " + mapId + ", Data Id: " + mapDataId);
                requestURL = Request.MapAssetsURL + "?id=" + mapDataId + "&lid=" + mapId;
            }
            else
            {
                DebugEx.Log("Using Old Stream Asset Service, LevelId: " + mapId + ", Data Id: " + mapDataId);
                requestURL = Request.AssetsURL + "?id=" + mapDataId;
            }

            wwwRequest = Request.NewWWW(requestURL);
            while (!wwwRequest.isDone && !mustStop)
            {
                yield return new WaitForEndOfFrame();
            }

            // Breaking out instead of returning lets the branch after the loop call OnCancel.
            if (mustStop)
            {
                Finished();
                wwwRequest.Dispose();
                break;
            }

            if ((wwwRequest.error == null) || (wwwRequest.error == string.Empty))
            {
                byte[] map_bytes = wwwRequest.bytes;

                DebugEx.Log("request_map_data: data received: " + map_bytes.Length + " bytes");

                bool isAtmoMap = false;
                // Data shorter than the header string's length is rejected without being read.
                if (map_bytes.Length >= MapSerializer.header.Length)
                {                  
                    try
                    {
                        System.IO.MemoryStream memTmpStream = new System.IO.MemoryStream(map_bytes);
                        System.IO.BinaryReader rTmpStream = new System.IO.BinaryReader(memTmpStream);

                        // BinaryReader.ReadString reads a length-prefixed string; data that does
                        // not start with the header string leaves isAtmoMap false and triggers a
                        // retry. An old level's data (its header string counted by a UInt32) never
                        // gives it, so it is accepted as is: MapConverter checks its own header.
                        string firstString = rTmpStream.ReadString();
                        if (firstString == "0.0.01" || firstString == MapSerializer.header || map.isOld)
                        {
                            isAtmoMap = true;                            
                        }
                    }
                    catch (Exception e)
                    {
                        // A read failure is only logged. isAtmoMap stays false, so the data is
                        // rejected and the next attempt runs.
                        DebugEx.LogWarning("request_map_data: Exception while trying to read map header: " + e);
                    }                    
                }

                if (isAtmoMap)
                {
                    // The stream keeps its own reference to map_bytes, so it stays readable after
                    // wwwRequest is disposed.
                    memStream = new System.IO.MemoryStream(map_bytes);
                    lastError = string.Empty;
                    // Leaves the loop without disposing wwwRequest, and the check after the loop
                    // disposes it.
                    break;
                }
                else
                {
                    lastError = "request_map_data: the received data is not an AtmoMap!";
                    DebugEx.LogWarning(lastError);
                }
            }

            // Sleep for a while, after this retry the level data request
            DebugEx.LogWarning("ERROR trying to download map. Retry#" + retry + ", Error: " + wwwRequest.error);
            // Reached both after a transport error and after data that failed the header check. In
            // the second case wwwRequest.error is empty in the log line above.
            float end = Time.realtimeSinceStartup + 2.0f;
            while (Time.realtimeSinceStartup < end)
            {
                yield return new WaitForEndOfFrame();
            }

            wwwRequest.Dispose();
            wwwRequest = null;

            // Could not load anything after 3 retries
            if (retry == 2)
            {
                // Set on the final attempt, so a run that never produced map data ends in OnError.
                lastError = "Error: Couldnt connect to host to download the Map Data";
            }
        }


        if (wwwRequest != null)
        {
            wwwRequest.Dispose();
        }
        
        // Cancellation is checked first and takes priority over both success and error.
        if (mustStop)
        {
            if (this.OnCancel != null)
            {
                OnCancel();
            }
        }
        else if ((lastError == string.Empty) && (memStream != null))
        {
            if (OnSuccess != null)
            {
                OnSuccess(memStream, map);
            }
        }
        else
        {
            DebugEx.LogError("request_map_data: NO DATA");
            if (OnError != null)
            {
                OnError();
            }
        }

        Finished();
    }
}
