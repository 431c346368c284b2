/*
 * Downloads a player's avatar image and stores it through ImageCache.SaveAvatar. The first try
 * uses the avatar endpoint with the player id and a 200 by 200 size when that URL is set. Later
 * tries use the plain assets URL with only the asset id. Up to three tries are made, two seconds
 * apart, with no callbacks and no error dialog.
 */
using System.Collections;
using UnityEngine;

public class AvatarRequest : RequestRoutine
{
    private const int MaxAttempts = 3;
    private const float RetryDelaySeconds = 2f;

    private long playerId;
    private AvatarInfo avatar;

    public AvatarRequest(long uid, AvatarInfo avatar)
        : base(typeof(AvatarRequest).ToString(), false, false, Request.SecurityToken)
    {
        this.playerId = uid;
        this.avatar = avatar;
    }

    public override IEnumerator Run()
    {
        if (Request.ServiceURL != string.Empty)
        {
            for (int retry = 0; retry < MaxAttempts; retry++)
            {
                // Retries fall back to the plain asset endpoint
                if (string.IsNullOrEmpty(Request.AvatarAssetsURL) || retry > 0)
                {
                    this.wwwRequest = Request.NewWWW(Request.AssetsURL + "?id=" + this.avatar.assetId);
                }
                else
                {
                    string url = Request.AvatarAssetsURL + "?id=" + this.avatar.assetId + "&uid=" + this.playerId + "&width=200&height=200";
                    this.wwwRequest = Request.NewWWW(url);
                    DebugEx.LogVerbose("Get Avatar Screenshot From " + url);
                }

                while (!this.wwwRequest.isDone)
                    yield return new WaitForEndOfFrame();

                if (string.IsNullOrEmpty(this.wwwRequest.error))
                {
                    // The texture is written onto the shared AvatarInfo before caching, so
                    // anything holding that object sees it.
                    this.avatar.image = this.wwwRequest.texture;
                    ImageCache.SaveAvatar(this.avatar);
                    this.wwwRequest.Dispose();
                    break;
                }

                DebugEx.Log("Error requesting avatar image. Retry #" + retry + ", Error: " + this.wwwRequest.error);

                float retryAt = Time.realtimeSinceStartup + RetryDelaySeconds;
                while (Time.realtimeSinceStartup < retryAt)
                    yield return new WaitForEndOfFrame();

                // After the third failure the loop ends and avatar.image is left unchanged.
                this.wwwRequest.Dispose();
            }
        }

        this.Finished();
    }
}
