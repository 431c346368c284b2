using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Request class for uploading an avatar image to a user profile.
/// </summary>
public class UploadAvatarRequest : RequestRoutine
{
    /// <summary>
    /// Owner of the uploaded image; also used to look up the profile and to name the asset.
    /// </summary>
    private long playerId;
    private Texture2D image;
    private event Request.RequestCallback OnSuccess;
    private event Request.RequestCallback OnError;

    /// <summary>
    /// Null callbacks are allowed; all invocations are null-checked.
    /// </summary>
    public UploadAvatarRequest(long uid, Texture2D image, Request.RequestCallback success_cb, Request.RequestCallback error_cb) : base(typeof(UploadAvatarRequest).ToString(), true, true, Request.SecurityToken)
    {
        playerId = uid;
        this.image = image;

        OnSuccess += success_cb;
        OnError += error_cb;
    }

	/// <summary>
    /// Main logic of the request.
    /// </summary>
    public override IEnumerator Run()
    {
        // A negative avatarAssetId is treated as "not loaded yet", zero as "no avatar", positive
        // as an existing asset.
        ProfileInfo playerProfile = User.GetProfile(playerId);

        // Wait up to 15 seconds for the profile to be loaded
        float timeOut = Time.realtimeSinceStartup + 15.0f;
        // After 15 seconds the upload goes ahead anyway, treating a still-negative id as having no
        // previous image.
        while (playerProfile.avatarAssetId < 0 && Time.realtimeSinceStartup < timeOut)
            yield return new WaitForEndOfFrame();

        // -- Send an image to the server
        // Set the "body" of the request
        Hashtable sendAsset = new Hashtable();
        Hashtable sendProps = new Hashtable();
        
        // Encode the image to PNG and transform it to text
        byte[] encodedImage = image.EncodeToPNG();
        // Image bytes travel as text inside the JSON; the length sent under "size" is the PNG byte
        // count, not the text length.
        string imageData = StringUtils.ByteArrayToString(encodedImage);

		// Set the body params
        sendBody.Add("_t", "createAssetReq");
        sendBody.Add("asset", sendAsset);
        // Upper-cased before sending, so the server receives the text in that case.
        sendBody.Add("data", imageData.ToUpper());

		// Set the asset params
        sendAsset.Add("_t", "imageAsset");
        sendAsset.Add("appId", 31);
        sendAsset.Add("ownerId", playerId);
        sendAsset.Add("width", image.width);
        sendAsset.Add("height", image.height);
        sendAsset.Add("type", "PNG");
        sendAsset.Add("deleted", false);
        // Creation time is left at 0 for the server to handle.
        sendAsset.Add("created", 0);
        sendAsset.Add("size", encodedImage.Length);
        // Name and file name derive from the player id, for example player 42 gives
        // "AvatarImage_42.png".
        sendAsset.Add("name", "AvatarImage_" + playerId);
        sendAsset.Add("filename", "AvatarImage_" + playerId + ".png");
        sendAsset.Add("mimeType", "image/png");
        sendAsset.Add("props", sendProps);
        
        // Set the optional vars for a possible previous image
        bool mustUpdateOldAsset = false;
        long oldAssetId = 0;
        long newAssetId = 0;

        // Only a positive id counts as a previous avatar, so a still-unloaded negative id is never
        // sent as "replaces".
        if (playerProfile.avatarAssetId > 0)
        {
            // If the player had any previous image we will have to do 2 requests: upload the image, and then associate the old image with the new one
            oldAssetId = playerProfile.avatarAssetId;
            // The previous image is both marked in this upload and later updated by a second
            // request.
            sendAsset.Add("replaces", playerProfile.avatarAssetId);
            mustUpdateOldAsset = true;
        }

		// Add the body that has been built so far to the final request params
        AddBody();

        // Send the request if we set any param and the service is active
        if (sendParams.Count > 0 && Request.ServiceURL != string.Empty)
        {
			// Encode the params we will send in Json
            jsonParams = JSON.JsonEncode(sendParams);

			// Create the form of the request to be sent to the server
            paramsForm = new WWWForm();
            paramsForm.AddField("json", jsonParams);

            DebugEx.LogVerbose("UPLOAD AVATAR IMAGE REQUEST: " + jsonParams);

            // Three attempts in total for the upload, numbered 0 to 2 in the log.
            int retryCount = 0;
            const int MaxRetries = 3;

			// Retry a few times in case something goes really bad
            while (retryCount < MaxRetries)
            {
                Measurable m = new Measurable("createAssetReq");

				// Send the request to the server, with the params created
                wwwRequest = Request.NewWWW(Request.ServiceURL, paramsForm);

                // Polled once per frame; mustStop ends the wait early.
                while ((!wwwRequest.isDone) && (!mustStop))
                    yield return new WaitForEndOfFrame();

				// The request was stopped before it could finish
                if (mustStop)
                {
					// Close the request and dispose any resources
                    Finished();
                    // A stopped upload fires neither callback and skips the second request.
                    wwwRequest.Dispose();
                    yield break;
                }

                // Request went well!  We got a response so process it 
                if (wwwRequest.error == null || wwwRequest.error == string.Empty)
                {
                    m.Stop();
                    DebugEx.LogVerbose("UPLOAD AVATAR IMAGE RESPONSE: " + wwwRequest.text);
                    
					// Decode the JSON response
                    Hashtable recvResponse = (Hashtable)JSON.JsonDecode(wwwRequest.text);
                    Hashtable recvBody = Response.GetBody(recvResponse);

					// Check the result to see if there were any errors with the request
                    int result = Response.CheckError(recvBody);

                    // Zero from CheckError means the server created the asset.
                    if (result == 0)
                    {
                        // -- The image was saved successfully
                        try
                        {
							// Get the new asset id with the avatar image
                            Hashtable recvAsset = (Hashtable)recvBody["asset"];
                            // The JSON decoder yields numbers as double, so the id is unboxed as
                            // double before narrowing to long.
                            newAssetId = (long)(double)recvAsset["id"];

							// Update the player profile with the new id
                            playerProfile.avatarAssetId = newAssetId;
							// Finally let the server know that we have a new asset id in the player profile
                            Request.UpdatePlayerProfile(playerProfile, null, null);
                            lastError = string.Empty;
                        }
                        catch (Exception e)
                        {
							// The response couldn't be parsed
                            lastError = "Error sending the avatar image: " + e.Message;
                            // OnError fires here and again at the end because lastError stays set,
                            // so callers can be notified twice.
                            if (OnError != null)
                                OnError();
                        }
                    }
                    else
                    {
						// Found an error in the request, store it
                        lastError = "Error sending the avatar image: " + Response.GetErrorText(result);
                        DebugEx.LogWarning(lastError);
                    }

                    // The response is not disposed on this path before leaving the loop.
                    break;
                }
                else
                {
					// The request went wrong, display the error
                    lastError = "Error trying to upload the avatar image. Retry#" + retryCount + ", Error: " + wwwRequest.error;
                    DebugEx.Log(lastError);

					// Wait 2 secs to retry....
                    float endTime = Time.realtimeSinceStartup + 2.0f;
                    while (Time.realtimeSinceStartup < endTime)
                        yield return new WaitForEndOfFrame();

					// Release any resources before retrying
                    wwwRequest.Dispose();
                    // Cleared so the next attempt starts from a fresh request.
                    wwwRequest = null;

					// Continue the retry loop...
                }

                // Reached only on transport errors; handled responses break out first.
                retryCount++;
            }
        }

        // -- So far so good
        // Send another request to replace the previous image if needed
        // We only need to send a request with the new id, not the entire data of the image
        if (lastError == string.Empty && mustUpdateOldAsset)
        {
            // Just change the body of the request
            sendBody.Clear();
            // Same request object reused: the body is cleared and replaced by a small update
            // naming the old and new ids.
            sendBody.Add("_t", "updateAssetReq");
            sendBody.Add("assetId", oldAssetId);
            sendBody.Add("replacedBy", newAssetId);

            // Add the new body to the final request params
            AddBody();

            // Send the request again
            if (sendParams.Count > 0 && Request.ServiceURL != string.Empty)
            {
                // Encode the params we will send in Json
                jsonParams = JSON.JsonEncode(sendParams);

                // Create the form of the request to be sent to the server
                paramsForm = new WWWForm();
                paramsForm.AddField("json", jsonParams);

                DebugEx.Log("UPDATE ASSET REQUEST: " + jsonParams);

                // Separate three-attempt loop for the update; a stop here also skips every
                // callback.
                int retryCount = 0;
                const int MaxRetries = 3;

                while (retryCount < MaxRetries)
                {
                    Measurable m = new Measurable("updateAssetReq");

                    wwwRequest = Request.NewWWW(Request.ServiceURL, paramsForm);

                    while ((!wwwRequest.isDone) && (!mustStop))
                        yield return new WaitForEndOfFrame();

                    // The request was stopped before it could finish
                    if (mustStop)
                    {
                        // Close the request and dispose any resources
                        Finished();
                        wwwRequest.Dispose();
                        yield break;
                    }

                    // Request went well!  We got a response so process it 
                    if (wwwRequest.error == null || wwwRequest.error == string.Empty)
                    {
                        m.Stop();
                        DebugEx.Log("UPDATE ASSET RESPONSE: " + wwwRequest.text);

                        // Decode the JSON response
                        Hashtable recvResponse = (Hashtable)JSON.JsonDecode(wwwRequest.text);
                        Hashtable recvBody = Response.GetBody(recvResponse);

                        // Check the result to see if there were any errors with the request
                        int result = Response.CheckError(recvBody);

                        // A failure here sets lastError, so the whole upload reports an error
                        // although the new image was already saved.
                        if (result != 0)
                        {
							// The information of the asset couldn't be updated, so store the error
                            // This error is not crucial, we can eventually update the old asset again later
                            lastError = "Update Asset ID: " + oldAssetId + " Failed";
                            DebugEx.LogError(lastError);
                        }
                        else
                        {
                            // Clears any transport error left by an earlier failed attempt of this
                            // update.
                            lastError = string.Empty;
                        }
                        
                        wwwRequest.Dispose();
                        break;
                    }
                    else
                    {
						// The request went wrong, display the error
                        lastError = "Error trying to update the previous asset. Retry#" + retryCount + ", Error: " + wwwRequest.error;
                        DebugEx.Log(lastError);
                        // Real time is used so the 2 second pause is unaffected by Time.timeScale.
                        float endTime = Time.realtimeSinceStartup + 2.0f;
                        while (Time.realtimeSinceStartup < endTime)
                            yield return new WaitForEndOfFrame();

                        // Release any resources before retrying
                        wwwRequest.Dispose();

						// Continue the retry loop...
                    }

                    retryCount++;
                }
            }
        }

		// Let the callers know that this player has a new image
        if (string.IsNullOrEmpty(lastError))
        {
			// Remove the old avatar from cache we have on the client
            User.RemoveAvatar(playerId);

            // The cached avatar is removed before OnSuccess, so callers reloading it get the new
            // image.
            if (OnSuccess != null)
                OnSuccess();
        }
        else
        {
			// The request failed with errors
            DebugEx.LogError(lastError);
            // Also reached when no request was sent at all if lastError held an earlier message.
            if (OnError != null)
                OnError();
        }

        // Clean the resources used by this request
        Finished();
    }
}
