/*
 * Uploads a level to the service as a chain of JSON POST requests run inside one coroutine: create
 * the level record (new levels only), upload the map data asset, mark the replaced data asset,
 * upload the PNG screenshot, mark the replaced screenshot, then update the level record with the
 * new asset ids. The shared lastError field gates the chain: each stage runs only while it is
 * empty, so an unrecovered failure skips every later stage and ends in OnError. Ids returned by
 * earlier stages are written into the MapInfo and read by later ones. Setting mustStop ends the
 * routine during a request wait without calling either callback.
 */
using System.IO;
using UnityEngine;
using System.Collections;

public class UploadMapRequest : RequestRoutine {

	/// <summary>
	/// Level being uploaded; its id, dataId and screenshotId are overwritten with the ids the
	/// server returns, so they stay changed even if a later stage fails.
	/// </summary>
	private MapInfo map;
	/// <summary>
	/// Serialized map bytes; Run casts this to MemoryStream, so any other Stream type makes that
	/// cast throw.
	/// </summary>
	private Stream mapStream;

    /// <summary>
    /// Only stores its inputs and subscribes the two callbacks; nothing is sent until Run is
    /// iterated.
    /// </summary>
    public UploadMapRequest(MapInfo map, Stream mapStream, Request.RequestCallback success_cb, Request.RequestCallback error_cb)
        : base(typeof(UploadMapRequest).ToString(), true, true, Request.SecurityToken)
    {
		this.map = map;
		this.mapStream = mapStream;
		OnSuccess += success_cb;
		OnError += error_cb;
	}

	#region Callback Events
	/// <summary>
	/// Raised at most once, after the last stage: OnSuccess when lastError ended empty, OnError
	/// otherwise.
	/// </summary>
	private event Request.RequestCallback OnSuccess;
	private event Request.RequestCallback OnError;
    #endregion

	public override IEnumerator Run()
    {
        // An upload counts as an update only for a level the server already knows (positive id)
        // while the designer is editing or overwriting. Example: id 42 with Design.IsEditing gives
        // true and skips addLevelReq; id 0, or id 42 outside both modes, creates a new level
        // record.
        bool isUpdating = map.id > 0 && (Design.IsEditing || Design.IsOverwriting);

        // Tables for the nested objects; each later stage clears and refills them together with
        // the inherited sendBody. They are nested by reference, so entries added after nesting
        // still reach the request, as with editMode added to sendProps after it is placed in the
        // final body.
        Hashtable sendAsset = new Hashtable();
        Hashtable sendProps = new Hashtable();
        Hashtable sendLevel = new Hashtable();
        // A new published level must have a screenshot; drafts skip the image upload, so they may
        // have none, and an update without one (a converted old level) keeps its screenshot.
        if (!map.isDraft && !isUpdating && map.ImageOverview == null) {
            // Setting lastError here means no stage below sends anything and the routine ends in
            // OnError.
            lastError = "Level Screenshot is invalid";
        }

        // UPDATE MATE DATA
        if (lastError == string.Empty && !isUpdating) 
        {
            #region [POST] Add Map Info

            // Creates the level record so it gets an id, which the later stages need to name the
            // data and image assets.
            sendBody.Add("_t", "addLevelReq");
            sendBody.Add("level", sendLevel);

            sendLevel.Add("_t", "level");
            sendLevel.Add("ownerId", map.designerId);
            sendLevel.Add("name", map.name);
            sendLevel.Add("description", map.description);
            sendLevel.Add("downloads", 0);      // Do not set. It's read only.
            sendLevel.Add("packId", 0);         // Do not set. It's read only.
            sendLevel.Add("editable", map.editMode != MapEditMode.JustMe);
            // The record is created as deleted and not a draft; deleted is cleared only by the
            // final updateLevelReq, after the asset ids are linked, and a new draft gets draft
            // true there.
            sendLevel.Add("deleted", true);
            sendLevel.Add("draft", false);
            sendLevel.Add("nextLevelId ", 0);   // Do not set. It's read only.
            sendLevel.Add("version", Map.currentVersion);
            sendLevel.Add("clientVersion", 1);
            sendLevel.Add("props", sendProps);

            AddBody();

            // With no params or no service URL the stage is skipped without setting lastError, so
            // the chain carries on.
            if (sendParams.Count > 0 && Request.ServiceURL != string.Empty) {

                jsonParams = JSON.JsonEncode(sendParams);
                paramsForm = new WWWForm();
                paramsForm.AddField("json", jsonParams);
                
                DebugEx.Log("UPLOAD MAP INFO REQUEST: " + jsonParams);
                
                // Begin connection
                for (int retry = 0; retry < 3; retry++) {
                    
                    // Each of up to three attempts; only transport errors retry. Any response that
                    // arrives ends the loop, so a service rejection is never retried. After three
                    // transport failures lastError still holds the last retry message, which stops
                    // the later stages.
                    Measurable m = new Measurable("addLevelReq");

                    wwwRequest = Request.NewWWW(Request.ServiceURL, paramsForm);
                    // Wait for finish
                    while (!wwwRequest.isDone && !mustStop) {
                        // Polls once per frame; mustStop is checked here too, so a cancelled
                        // upload does not wait for the response.
                        yield return new WaitForEndOfFrame();
                    }
                    
                    if (mustStop) {
                        // Cancellation ends the coroutine at once: Finished runs, but neither
                        // callback fires and no later stage starts, while ids already written into
                        // map stay.
                        Finished();
                        wwwRequest.Dispose();
                        yield break;
                    }
                    
                    // A null or empty error means the transport succeeded; the body may still
                    // carry a service error code.
                    if (wwwRequest.error == null || wwwRequest.error == string.Empty) {
                        
                        m.Stop();
                        DebugEx.Log("UPLOAD MAP INFO RESPONSE: " + wwwRequest.text);
                        
                        Hashtable recvResponse = (Hashtable) JSON.JsonDecode(wwwRequest.text);
                        Hashtable recvBody = Response.GetBody(recvResponse);
                        // Only RESULT_OK reads the new id; any other code becomes lastError
                        // without a retry.
                        int result = Response.CheckError(recvBody);

                        if (result == Response.RESULT_OK) {
                            try {
                                // The cast expects levelId boxed as a double, which can only be
                                // unboxed as double before converting to long; a missing or
                                // differently typed value throws and is reported through
                                // lastError.
                                map.id = (long)((double)recvBody["levelId"]);
                                // Clears any retry message left by an earlier failed attempt.
                                lastError = string.Empty;
                            }
                            catch (System.Exception e) {
                                lastError = "Error sending the map metadata: " + e.Message;
                                DebugEx.LogWarning(lastError);
                            }
                        }
                        else {
                            lastError = "Error sending the map metadata: " + Response.GetErrorText(result);
                            DebugEx.LogWarning(lastError);
                        }

                        wwwRequest.Dispose();
                        wwwRequest = null;
                        break;
                    }

                    lastError = "Error trying to upload the map meta data. Retry#" + retry + ", Error: " + wwwRequest.error;
                    DebugEx.Log(lastError);

                    // Waits two seconds of real time, unaffected by Time.timeScale, before
                    // retrying; this wait does not check mustStop.
                    float end = Time.realtimeSinceStartup + 2;
                    while (Time.realtimeSinceStartup < end) {
                        yield return new WaitForEndOfFrame();
                    }
                    
                    wwwRequest.Dispose();
                    wwwRequest = null;
                }
            }
            #endregion
        }

        // Stays 0 unless an update replaces an existing data asset; the marking stage below runs
        // only when it is positive.
        long oldDataId = 0;
        if (lastError == string.Empty) {
            #region [POST] Upload Map Asset

            // ToArray copies the whole buffer regardless of the stream position.
            byte[] encodedMap = ((MemoryStream)mapStream).ToArray();

            string mapData = string.Empty;
            try {
                // If the conversion throws, the body is still built but lastError blocks the send
                // below and leads to OnError; the text is upper-cased before sending.
                mapData = StringUtils.ByteArrayToString(encodedMap);
            }
            catch (System.Exception e) {
                lastError = e.Message;
                DebugEx.LogWarning(lastError);
            }

            // The tables are shared, so the addLevelReq entries must go; sendLevel itself is not
            // cleared, but clearing sendBody drops it from the request.
            sendBody.Clear();
            sendAsset.Clear();
            sendProps.Clear();

            sendBody.Add("_t", "createAssetReq");
            sendBody.Add("asset", sendAsset);
            sendBody.Add("data", mapData.ToUpper());

            sendAsset.Add("_t", "asset");
            sendAsset.Add("appId", (int)Request.AppId.ThePlatform);
            sendAsset.Add("ownerId", map.designerId);
            sendAsset.Add("deleted", false);
            // size is the raw byte count, not the length of the text sent in data.
            sendAsset.Add("size", encodedMap.Length);
            // Names embed the level id, which for a new level is the one just returned by
            // addLevelReq: for level 42 this gives MapData_42 and MapData_42.atmo.
            sendAsset.Add("name", "MapData_" + map.id);
            sendAsset.Add("filename", "MapData_" + map.id + ".atmo");
            sendAsset.Add("mimeType", "text/plain");
            sendAsset.Add("props", sendProps);

            // When updating a level that already has a data asset, the new asset declares it
            // replaces that one and the old id is kept for the marking stage; otherwise a
            // standalone asset is created.
            if (isUpdating && map.dataId > 0) {
                oldDataId = map.dataId;
                sendAsset.Add("replaces", map.dataId);
            }

            string jsonParams = string.Empty;

            AddBody();
            // Encoding is wrapped so a failure sets lastError instead of ending the coroutine.
            try {
                jsonParams = JSON.JsonEncode(sendParams);
            }
            catch(System.Exception e) {
                lastError = e.Message;
                DebugEx.LogWarning(lastError);
            }

            // Skipped when conversion or encoding failed, leaving lastError set for the final
            // OnError.
            if (lastError == string.Empty && sendParams.Count > 0 && Request.ServiceURL != string.Empty) {

                paramsForm = new WWWForm();
                paramsForm.AddField("json", jsonParams);

                DebugEx.Log("UPLOAD MAP DATA REQUEST: " + jsonParams);

                // Begin connection
                for (int retry = 0; retry < 3; retry++) {

                    Measurable m = new Measurable("createAssetReq");
                                          
                    wwwRequest = Request.NewWWW(Request.ServiceURL, paramsForm);
                    // Wait for finish
                    while (!wwwRequest.isDone && !mustStop) {
                        yield return new WaitForEndOfFrame();
                    }
                    
                    if (mustStop) {
                        Finished();
                        wwwRequest.Dispose();
                        yield break;
                    }

                    if (wwwRequest.error == null || wwwRequest.error == string.Empty) {

                        m.Stop();
                        DebugEx.Log("UPLOAD MAP DATA RESPONSE: " + wwwRequest.text);
                        
                        Hashtable recvResponse = (Hashtable) JSON.JsonDecode(wwwRequest.text);
                        Hashtable recvBody = Response.GetBody(recvResponse);
                        int result = Response.CheckError(recvBody);

                        if (result == Response.RESULT_OK) {
                            try {
                                Hashtable recvAsset = (Hashtable) recvBody["asset"];
                                // Reads the new id from the nested asset object, unboxed as double
                                // like levelId; the final updateLevelReq links it to the level.
                                map.dataId = (long) ((double) recvAsset["id"]);
                                lastError = string.Empty;
                            }
                            catch (System.Exception e) {
                                lastError = "Error sending the map data: " + e.Message;
                                DebugEx.LogWarning(lastError);
                            }
                        }
                        else {
                            lastError = "Error sending the map data: " + Response.GetErrorText(result);
                            DebugEx.LogWarning(lastError);
                        }

                        wwwRequest.Dispose();
                        wwwRequest = null;
                        break;
                    }

                    lastError = "Error trying to upload the avatar image. Retry#" + retry + ", Error: " + wwwRequest.error;
                    DebugEx.LogWarning(lastError);

                    float end = Time.realtimeSinceStartup + 2;
                    while (Time.realtimeSinceStartup < end) {
                        yield return new WaitForEndOfFrame();
                    }

                    wwwRequest.Dispose();
                    wwwRequest = null;
                }
            }
            #endregion
        }

        // Runs only for updates whose old data asset was replaced, marking it replacedBy the
        // map.dataId set by the upload stage.
        if (lastError == string.Empty && isUpdating && oldDataId > 0) {
            #region [POST] Update Previous Map Data Meta Asset
            // Only sendBody is cleared because this request nests no asset or props table.
            sendBody.Clear();

            sendBody.Add("_t", "updateAssetReq");
            sendBody.Add("assetId", oldDataId);
            sendBody.Add("replacedBy", map.dataId);

            AddBody();

            if (sendParams.Count > 0 && Request.ServiceURL != string.Empty) {
                
                jsonParams = JSON.JsonEncode(sendParams);
                paramsForm = new WWWForm();
                paramsForm.AddField("json", jsonParams);
                
                DebugEx.Log("UPDATE MAP ASSET REQUEST: " + jsonParams);
                
                // Begin connection
                for (int retry = 0; retry < 3; retry++) {
                    
                    Measurable m = new Measurable("updateAssetReq"); 
                    
                    wwwRequest = Request.NewWWW(Request.ServiceURL, paramsForm);
                    // Wait for finish
                    while (!wwwRequest.isDone && !mustStop) {
                        yield return new WaitForEndOfFrame();
                    }
                    
                    if (mustStop) {
                        Finished();
                        wwwRequest.Dispose();
                        yield break;
                    }

                    if (wwwRequest.error == null || wwwRequest.error == string.Empty) {

                        m.Stop();
                        DebugEx.Log("UPDATE MAP ASSET RESPONSE: " + wwwRequest.text);
                        
                        Hashtable recvResponse = (Hashtable) JSON.JsonDecode(wwwRequest.text);
                        Hashtable recvBody = Response.GetBody(recvResponse);
                        int result = Response.CheckError(recvBody);

                        // A service rejection is only logged and lastError is cleared, so a failed
                        // mark on the old asset does not fail the upload; three transport failures
                        // still do.
                        if (result != Response.RESULT_OK) {
                            DebugEx.LogError("Update Asset ID: " + oldDataId + " Failed");
                        }
                        lastError = string.Empty;

                        wwwRequest.Dispose();
                        break;
                    }

                    lastError = "Error trying to update the previous asset. Retry#" + retry + ", Error: " + wwwRequest.error;
                    DebugEx.Log(lastError);

                    float end = Time.realtimeSinceStartup + 2;
                    while (Time.realtimeSinceStartup < end) {
                        yield return new WaitForEndOfFrame();
                    }
                    
                    wwwRequest.Dispose();
                }
            }
            #endregion
        }
                   
        // Stays 0 unless the image upload replaces an existing screenshot.
        long oldScreenshotId = 0;
        // Drafts never upload a screenshot, and an update without ImageOverview keeps its current
        // screenshotId; a new non-draft without one already failed validation.
        if (!map.isDraft && map.ImageOverview != null && lastError == string.Empty) {
            #region [POST] Upload Map Image Asset
            byte[] encodedImage = map.ImageOverview.EncodeToPNG();
            string imageData = StringUtils.ByteArrayToString(encodedImage);
            
            sendBody.Clear();
            sendAsset.Clear();
            sendProps.Clear();

            sendBody.Add("_t", "createAssetReq");
            sendBody.Add("data", imageData.ToUpper());
            sendBody.Add("asset", sendAsset);

            sendAsset.Add("_t", "imageAsset");
            sendAsset.Add("appId", (int)Request.AppId.ThePlatform);
            sendAsset.Add("ownerId", map.designerId);
            sendAsset.Add("width", map.ImageOverview.width);
            sendAsset.Add("height", map.ImageOverview.height);
            sendAsset.Add("type", "PNG");
            sendAsset.Add("deleted", false);
            // size is the PNG byte count, sent with the texture's width and height.
            sendAsset.Add("size", encodedImage.Length);
            // For level 42 this gives MapImage_42 and MapImage_42.png.
            sendAsset.Add("name", "MapImage_" + map.id);
            sendAsset.Add("filename", "MapImage_" + map.id + ".png");
            sendAsset.Add("mimeType", "image/png");
            sendAsset.Add("props", sendProps);

            // As with the data asset, an existing screenshot is declared replaced and its id kept
            // for marking.
            if (isUpdating && map.screenshotId > 0) {
                oldScreenshotId = map.screenshotId;
                sendAsset.Add("replaces", oldScreenshotId);
            }
            
            AddBody();
            
            if (sendParams.Count > 0 && Request.ServiceURL != string.Empty) {

                jsonParams = JSON.JsonEncode(sendParams);
                paramsForm = new WWWForm();
                paramsForm.AddField("json", jsonParams);

                DebugEx.Log("UPLOAD MAP IMAGE REQUEST: " + jsonParams);

                // Begin connection
                for (int retry = 0; retry < 3; retry++) {
                    
                    Measurable m = new Measurable("createAssetReq");

                    wwwRequest = Request.NewWWW(Request.ServiceURL, paramsForm);
                    // Wait for finish
                    while (!wwwRequest.isDone && !mustStop) {
                        yield return new WaitForEndOfFrame();
                    }
                    
                    if (mustStop) {
                        Finished();
                        wwwRequest.Dispose();
                        yield break;
                    }
                    
                    if (wwwRequest.error == null || wwwRequest.error == string.Empty) {

                        m.Stop();
                        DebugEx.Log("UPLOAD MAP IMAGE RESPONSE: " + wwwRequest.text);
                        
                        Hashtable recvResponse = (Hashtable) JSON.JsonDecode(wwwRequest.text);
                        Hashtable recvBody = Response.GetBody(recvResponse);
                        int result = Response.CheckError(recvBody);
                       
                        if (result == Response.RESULT_OK) {
                            try {
                                Hashtable recvAsset = (Hashtable) recvBody["asset"];
                                // Stored so the final updateLevelReq links the new screenshot to
                                // the level.
                                map.screenshotId = (long)((double)recvAsset["id"]);
                                lastError = string.Empty;
                            }
                            catch (System.Exception e) {
                                lastError = "Error sending the map image: " + e.Message;
                                DebugEx.LogWarning(lastError);
                            }
                        }
                        else {
                            lastError = "Error sending the map image: " + Response.GetErrorText(result);
                            DebugEx.LogWarning(lastError);
                        }

                        wwwRequest.Dispose();
                        wwwRequest = null;
                        break;
                    }
                    
                    lastError = "Error trying to upload the map image. Retry#" + retry + ", Error: " + wwwRequest.error;
                    DebugEx.Log(lastError);

                    float end = Time.realtimeSinceStartup + 2;
                    while (Time.realtimeSinceStartup < end) {
                        yield return new WaitForEndOfFrame();
                    }
                    
                    wwwRequest.Dispose();
                    wwwRequest = null;
                }
            }
            #endregion
        }

        // Marks the old screenshot replacedBy the new one; as with the data asset, a service
        // rejection is only logged.
        if (lastError == string.Empty && isUpdating && oldScreenshotId > 0) {
            #region [POST] Update Previous Screenshot Asset
            sendBody.Clear();
            
            sendBody.Add("_t", "updateAssetReq");
            sendBody.Add("assetId", oldScreenshotId);
            sendBody.Add("replacedBy", map.screenshotId);
            
            AddBody();

            if (sendParams.Count > 0 && Request.ServiceURL != string.Empty) {
            
                jsonParams = JSON.JsonEncode(sendParams);
                paramsForm = new WWWForm();
                paramsForm.AddField("json", jsonParams);
                
                DebugEx.Log("UPDATE MAP SCREENSHOT ASSET REQUEST: " + jsonParams);
                
                // Begin connection
                for (int retry = 0; retry < 3; retry++) {
                    
                    Measurable m = new Measurable("updateAssetReq");
                    
                    wwwRequest = Request.NewWWW(Request.ServiceURL, paramsForm);
                    // Wait for finish
                    while (!wwwRequest.isDone && !mustStop) {
                        yield return new WaitForEndOfFrame();
                    }
                    
                    if (mustStop) {
                        Finished();
                        wwwRequest.Dispose();
                        yield break;
                    }
                    
                    if (wwwRequest.error == null || wwwRequest.error == string.Empty) {
                        
                        m.Stop();
                        DebugEx.Log("UPDATE MAP SCREENSHOT ASSET RESPONSE: " + wwwRequest.text);
                        
                        Hashtable recvResponse = (Hashtable) JSON.JsonDecode(wwwRequest.text);
                        Hashtable recvBody = Response.GetBody(recvResponse);
                        int result = Response.CheckError(recvBody);
                        
                        if (result != Response.RESULT_OK) {
                            DebugEx.LogError("Update Asset ID: " + oldScreenshotId + " Failed");
                        }
                        lastError = string.Empty;
                        
                        wwwRequest.Dispose();
                        break;
                    }
                    
                    lastError = "Error trying to update the previous asset. Retry#" + retry + ", Error: " + wwwRequest.error;
                    DebugEx.LogError(lastError);
                    
                    float end = Time.realtimeSinceStartup + 2;
                    while (Time.realtimeSinceStartup < end) {
                        yield return new WaitForEndOfFrame();
                    }
                    
                    wwwRequest.Dispose();
                }
            }
            #endregion
        }

        // Links the level to the asset ids as held in map, which are the new ids where those
        // stages ran and the earlier values otherwise, and clears deleted.
        if (lastError == string.Empty) {
            #region [POST] Update Map Info

            sendBody.Clear();
            // sendProps is refilled with only editMode; sendAsset still holds the image stage
            // entries but is not placed in this body.
            sendProps.Clear();

            sendBody.Add("_t", "updateLevelReq");
            sendBody.Add("levelId", map.id);
            sendBody.Add("screenshotId", map.screenshotId);
            sendBody.Add("dataId", map.dataId);
            sendBody.Add("clientVersion", 1);
            sendBody.Add("deleted", false);
            // editable is true for every edit mode except JustMe, the same rule used at creation.
            sendBody.Add("editable", map.editMode != MapEditMode.JustMe);
            sendBody.Add("props", sendProps);
            sendProps.Add("editMode", map.editMode.ToString());

            // Updates resend name, description and version because they skipped addLevelReq; a new
            // level sent these at creation and only adds draft true when it is a draft. An empty
            // name, or any name on a draft, is not sent.
            if (isUpdating) {

                if (!string.IsNullOrEmpty(map.name) && !map.isDraft) {
                    sendBody.Add("name", map.name);                    
                }
                sendBody.Add("description", map.description);
                sendBody.Add("version", Map.currentVersion);

            } else if (map.isDraft) {
                sendBody.Add("draft", true);
            }

            AddBody();

            if (sendParams.Count > 0 && Request.ServiceURL != string.Empty) {

                jsonParams = JSON.JsonEncode(sendParams);
                paramsForm = new WWWForm();
                paramsForm.AddField("json", jsonParams);

                DebugEx.Log("UPDATE MAP INFO REQUEST: " + jsonParams);

                // Begin connection
                for (int retry = 0; retry < 3; retry++) {

                    Measurable m = new Measurable("updateLevelReq");

                    wwwRequest = Request.NewWWW(Request.ServiceURL, paramsForm);
                    // Wait for finish
                    while (!wwwRequest.isDone && !mustStop) {
                        yield return new WaitForEndOfFrame();
                    }

                    if (mustStop) {
                        Finished();
                        wwwRequest.Dispose();
                        yield break;
                    }

                    if (wwwRequest.error == null || wwwRequest.error == string.Empty) {

                        m.Stop();
                        DebugEx.Log("UPDATE MAP INFO RESPONSE: " + wwwRequest.text);
                        
                        Hashtable recvResponse = (Hashtable) JSON.JsonDecode(wwwRequest.text);
                        Hashtable recvBody = Response.GetBody(recvResponse);
                        int result = Response.CheckError(recvBody);
                        
                        // Leaving lastError empty here is what lets OnSuccess fire below.
                        if (result == Response.RESULT_OK) {
                            lastError = string.Empty;
                        }
                        else {
                            lastError = "Error sending the map info: " + Response.GetErrorText(result);
                            DebugEx.LogWarning(lastError);
                        }

                        wwwRequest.Dispose();
                        wwwRequest = null;
                        break;
                    }

                    lastError = "Error trying to update the map info. Retry#" + retry + ", Error: " + wwwRequest.error;
                    DebugEx.Log(lastError);

                    float end = Time.realtimeSinceStartup + 2;
                    while (Time.realtimeSinceStartup < end) {
                        yield return new WaitForEndOfFrame();
                    }

                    wwwRequest.Dispose();
                    wwwRequest = null;
                }
            }

            #endregion
        }

        // Both outcomes call Finished; the mustStop exits above call it themselves and return
        // before reaching here.
        if (lastError == string.Empty) {
            if (OnSuccess != null) {
                OnSuccess();
            }
        } else {
            DebugEx.LogError("Couldn't upload Level. Error: " + lastError);

            if (OnError != null) {
                OnError();
            }
        }
        Finished();
    }
}
