/*
 * Fetches the game context with a getGameContextReq: the endpoints, server address and level and
 * user ids that other classes read. Each value is stored in static fields on Request, Net,
 * MainMenu, LevelBrowser and AtmoResources. Unlike the other requests here, it passes an empty
 * security token. Run retries transport failures up to three times, two seconds apart, and honours
 * mustStop while waiting. SetGameContext then marks the context as requested and calls
 * Request.GetProfanityList, after all URLs are set.
 */
using System;
using System.Collections;
using UnityEngine;

public class ContextRequest : RequestRoutine
{
    private const int MaxAttempts = 3;
    private const float RetryDelaySeconds = 2f;

    public ContextRequest(Request.RequestCallback success_cb, Request.RequestCallback error_cb)
        : base(typeof(ContextRequest).ToString(), true, true, string.Empty)
    {
        this.OnSuccess += success_cb;
        this.OnError += error_cb;
    }

    private event Request.RequestCallback OnSuccess;
    private event Request.RequestCallback OnError;

    public override IEnumerator Run()
    {
        this.sendBody.Add("_t", "getGameContextReq");
        this.AddBody();

        if (this.sendParams.Count > 0 && Request.ServiceURL != string.Empty)
        {
            this.jsonParams = JSON.JsonEncode(this.sendParams);
            this.paramsForm = new WWWForm();
            this.paramsForm.AddField("json", this.jsonParams);
            // Logs the full params JSON and the URL, not just the body.
            DebugEx.Log("GAME CONTEXT REQUEST: " + this.jsonParams + " URL: " + Request.ServiceURL);

            for (int attempt = 0; attempt < MaxAttempts; attempt++)
            {
                Measurable measure = new Measurable("getGameContextReq");
                this.wwwRequest = Request.NewWWW(Request.ServiceURL, this.paramsForm);

                while (!this.wwwRequest.isDone && !this.mustStop)
                    yield return new WaitForEndOfFrame();

                if (this.mustStop)
                {
                    this.Finished();
                    this.wwwRequest.Dispose();
                    yield break;
                }

                if (string.IsNullOrEmpty(this.wwwRequest.error))
                {
                    measure.Stop();
                    // size is the downloaded byte count, logged alongside the text.
                    DebugEx.Log("GAME CONTEXT RESPONSE: " + this.wwwRequest.text + " SIZE: " + this.wwwRequest.size);

                    Hashtable recvResponse = (Hashtable)JSON.JsonDecode(this.wwwRequest.text);
                    Hashtable recvBody = Response.GetBody(recvResponse);
                    int retVal = Response.CheckError(recvBody);

                    if (retVal == 0)
                    {
                        try
                        {
                            this.SetGameContext(recvBody);
                            this.lastError = string.Empty;
                        }
                        catch (Exception e)
                        {
                            // Any parse failure in SetGameContext, such as a missing numeric
                            // field, lands here.
                            this.lastError = "Login Failed!!  Error: " + e.Message;
                        }
                    }
                    else
                    {
                        this.lastError = "Get Game Context Failed!!  Error: " + Response.GetErrorText(retVal);
                    }

                    this.wwwRequest.Dispose();
                    break;
                }

                DebugEx.Log("Error requesting the Game Context. Retry #" + attempt + ", Error: " + this.wwwRequest.error);

                float retryAt = Time.realtimeSinceStartup + RetryDelaySeconds;
                while (Time.realtimeSinceStartup < retryAt)
                    yield return new WaitForEndOfFrame();

                if (attempt == MaxAttempts - 1)
                {
                    // Shown only after the third failed try, which also sets lastError for the
                    // error callback.
                    Request.ShowRequestError("Get GameContext", false);
                    this.lastError = "Error: Get GameContext";
                }

                this.wwwRequest.Dispose();
            }

            if (this.lastError == string.Empty)
            {
                if (this.OnSuccess != null)
                    this.OnSuccess();
            }
            else
            {
                DebugEx.LogError(this.lastError);

                if (this.OnError != null)
                    this.OnError();
            }
        }

        this.Finished();
    }

    private void SetGameContext(Hashtable recvBody)
    {
        // A missing string field yields null here without throwing.
        Request.AssetsURL = (string)recvBody["assetEndpoint"];
        Request.MailboxURL = (string)recvBody["mailboxEndpoint"];
        Request.FriendsURL = (string)recvBody["friendsUrl"];

        Net.MasterServerIp = (string)recvBody["masterServerHost"];
        // Each number must arrive boxed as double, since it is unboxed to double before narrowing;
        // a missing or differently typed value throws. For example, 7777.0 becomes the port 7777.
        Net.MasterServerPort = (int)(double)recvBody["masterServerPort"];
        Net.NatFacilitatorPort = (int)(double)recvBody["natFacilitatorPort"];

        MainMenu.redCarpetMap.id = (long)(double)recvBody["redCarpetTutorialLevelId"];
        MainMenu.ccMap.id = (long)(double)recvBody["charCustLevelId"];
        MainMenu.levelBrowserMap.id = (long)(double)recvBody["levelBrowserLevelId"];
        LevelBrowser.tutorialUserId = (long)(double)recvBody["tutorialUserId"];

        AtmoResources.OnlineAssetBundlesURL = (string)recvBody["unityBundleUrl"];

        // The three static asset URLs are optional and fall back to an empty string when absent.
        Request.ImageAssetsURL = recvBody["staticImagesUrl"] != null ? (string)recvBody["staticImagesUrl"] : string.Empty;
        Request.MapAssetsURL = recvBody["staticMapUrl"] != null ? (string)recvBody["staticMapUrl"] : string.Empty;
        Request.AvatarAssetsURL = recvBody["staticAvatarUrl"] != null ? (string)recvBody["staticAvatarUrl"] : string.Empty;
        // Marks that the context fields above have been filled in.
        Request.gameContextRequested = true;

        if (!string.IsNullOrEmpty(Request.ImageAssetsURL) && string.IsNullOrEmpty(Request.MapAssetsURL))
        {
            DebugEx.LogWarning("ImageAssetsURL received, but not the MapAssetsURL. Building the missing URL.");
            // Builds the map URL from the image URL by replacing every "/image" with "/map":
            // ".../static/image" becomes ".../static/map".
            Request.MapAssetsURL = Request.ImageAssetsURL.Replace("/image", "/map");
        }

        // Called last, after every endpoint above has been stored.
        Request.GetProfanityList();
    }
}
