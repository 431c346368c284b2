/*
 * Downloads a level's screenshot, stores it in the MapInfo as a full image plus a generated
 * thumbnail, and saves it to the image cache. The first attempt uses the sized image service when
 * ImageAssetsURL is set; retries, or every attempt when it is unset, use the plain asset URL. Up
 * to three attempts are made: a transport error pauses two real seconds, while an image of 8
 * pixels or less on a side is discarded and, on the first attempt, retried at once.
 */
using System;
using System.Collections;
using UnityEngine;

public class MapScreenshotRequest: RequestRoutine
{
	private MapInfo map;

	public MapScreenshotRequest(MapInfo map) : base(typeof(MapScreenshotRequest).ToString(), false, false, Request.SecurityToken)
	{
		this.map = map;
	}

	public override IEnumerator Run()
	{
        // Captured before any download so that a MapInfo reassigned to another level mid-request
        // is detected and the stale image is dropped.
        long originalMapId = map.id;

		for (int i = 0 ; i < 3 ; ++i)
        {
            if (string.IsNullOrEmpty(Request.ImageAssetsURL) || i > 0)
            {
                wwwRequest = Request.NewWWW(Request.AssetsURL + "?id=" + map.screenshotId);
            }
            else
            {
                string url = Request.ImageAssetsURL + "?id=" + map.screenshotId + "&lid=" + map.id + "&width=" + 276 + "&height=" + 194;
                wwwRequest = Request.NewWWW(url);
                DebugEx.LogVerbose("Get Map Screenshot From " + url);
            }

            while (!wwwRequest.isDone) yield return new WaitForEndOfFrame();
			if (wwwRequest.error == null || wwwRequest.error == String.Empty)
            {
                // A non-positive id or a changed id ends the loop without touching the map.
                if (map.id > 0 && originalMapId == map.id)
                {
                    Texture2D image = wwwRequest.texture;
                    if (image.width > 8 && image.height > 8)
                    {
                        Texture2DEx.Watch(image, true);
                        map.ImageOverview = image;
                        Texture2D small = Texture2DEx.CreateLevelThumb(map.ImageOverview, map);
                        Texture2DEx.Watch(small, true);
                        map.ImageSmall = small;
                        ImageCache.SaveLevelScreenshot(map);
                        break;
                    }
                    else
                    {
                        if (image)
                        {
                            UnityEngine.Object.DestroyImmediate(image);
                            image = null;
                        }
                        // Only applies after the first attempt: a tiny image from the sized
                        // service gets one retry on the plain URL before the placeholder images
                        // are used.
                        if (i > 0)
                        {
                            map.ImageOverview = Interface.ScreenshotNotFoundBig;
                            map.ImageSmall = Interface.ScreenshotNotFoundSmall;
                            break;
                        }
                    }
                }
                else
                {
                    break;
                }
            }
            else
            {
				DebugEx.Log("Error requesting Map#" + map.id + " screenshot. Retry #" + i + ", Error: " + wwwRequest.error);
                float end = Time.realtimeSinceStartup + 2f;
                while (Time.realtimeSinceStartup < end)
                    yield return new WaitForEndOfFrame();
			}
            wwwRequest.Dispose();
            wwwRequest = null;
        }

        // Breaking out of the loop skips the disposal at the end of the loop body, so the last
        // request is released here.
        if (wwwRequest != null) { wwwRequest.Dispose(); wwwRequest = null; };
        Finished();
        yield break;
	}
}
