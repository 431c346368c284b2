/*
 * Texture helpers built around a registry of frame stamps, plus routines that resize, center-crop,
 * capture the screen and destroy textures. Watch stamps a texture with the current frame, and
 * StaticUpdate sweeps out entries that have gone more than ten frames without a stamp, so a caller
 * has to keep calling both. ResizeFixedAspectRatio passes CropCenter's output into Resize and then
 * destroys that intermediate texture. Every texture created here is RGB24 without mipmaps, so
 * alpha is dropped.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;


public class Texture2DEx
{
	/// <summary>
	/// Maps each registered texture to the last frame in which it was passed to Watch.
	/// </summary>
	static Dictionary<Texture2D, int> registeredTextures = new Dictionary<Texture2D, int>();
	
	/// <summary>
	/// An unregistered texture is only added when registerIfNew is true; otherwise the call leaves
	/// it alone.
	/// </summary>
	public static void Watch(Texture2D texture, bool registerIfNew)
	{
		if (texture == null)
		{
			return;
		}
		
		if (registeredTextures.ContainsKey(texture))
		{
			registeredTextures[texture] = Time.frameCount;
		}
		else if (registerIfNew)
		{
			registeredTextures.Add(texture, Time.frameCount);
		}
	}

	public static void StaticUpdate()
	{
		DestroyUnused();
	}
	
	static void DestroyUnused()
	{
		// Keys are collected first because the dictionary cannot change while it is being
		// enumerated.
		List<Texture2D> removeList = new List<Texture2D>();
		
		foreach (KeyValuePair<Texture2D, int> kv in registeredTextures)
		{
			// An entry stamped at frame 100 is first removed at frame 111, since 100 < 111 - 10.
			// An entry is also removed once Unity reports its texture destroyed.
			if (kv.Value < Time.frameCount - 10 || !kv.Key)
			{
				removeList.Add(kv.Key);
			}
		}
		
		int destroyed = 0;
		foreach (Texture2D tex in removeList)
		{
			// Textures that are already destroyed are only dropped from the map and are not
			// counted.
			if (tex)
			{
				UnityEngine.Object.DestroyImmediate(tex);
				destroyed++;
			}
			registeredTextures.Remove(tex);
		}

		if (destroyed > 0)
		{
			DebugEx.LogError("Unused textures destroyed: " + destroyed);
		}
	}
	
	public static Texture2D Resize(Texture2D tex, int newWidth, int newHeight)
	{
		Texture2D result = new Texture2D(newWidth, newHeight, TextureFormat.RGB24, false);
		Color[] oldColors = tex.GetPixels();
		Color[] newColors = result.GetPixels();

		int w = tex.width;
		// The scale maps destination column j to source x = j*(w-1)/newWidth. For example, w = 101
		// and newWidth = 50 give a scale of 2, so j = 10 samples source columns 20 and 21.
		float widthScale = 1.0f / ((float)newWidth / (w - 1));
		float heightScale = 1.0f / ((float)newHeight / (tex.height - 1));
		
		for (int i = 0; i < newHeight; ++i)
		{
		    for (int j = 0; j < newWidth; ++j)
		    {
		        float sourceX = Mathf.Floor(j * widthScale);
		        float sourceY = Mathf.Floor(i * heightScale);
				
		        Color c1 = oldColors[(int)(sourceY * w + sourceX)];
		        Color c2 = oldColors[(int)(sourceY * w + sourceX + 1)];
		        Color c3 = oldColors[(int)((sourceY + 1) * w + sourceX)];
		        Color c4 = oldColors[(int)((sourceY + 1) * w + sourceX + 1)];

				// j1 and j2 are the fractional offsets inside the source cell. Lerping along both
				// rows and then between them gives bilinear filtering.
				float j1 = j * widthScale - sourceX;
				float j2 = i * heightScale - sourceY;
		        newColors[(i * newWidth) + j] = Color.Lerp(Color.Lerp(c1, c2, j1), Color.Lerp(c3, c4, j1), j2);
		    }
		}
		
		result.SetPixels(newColors);
		result.Apply();
		
		return result;
	}
	
	//Center Crop a texture
	public static Texture2D ResizeFixedAspectRatio(Texture2D tex, int newWidth, int newHeight)
	{
		// The target size itself serves as the aspect ratio.
		return ResizeFixedAspectRatio(tex, newWidth, newHeight, newWidth, newHeight);
	}
	
	//Center Crop a texture
	public static Texture2D ResizeFixedAspectRatio(Texture2D tex, int newWidth, int newHeight, float fixedRatioX, float fixedRatioY)
	{
		float fixedAspectRatio = fixedRatioX / fixedRatioY;
		DebugEx.Log("ratio: " + fixedAspectRatio + "************************************"); 
		DebugEx.Log("RESIZE_FIXED_AR ** Width: " + newWidth + ", Height: " + newHeight + ", Image: " + tex); 
		
		int destHeight = tex.height;
		// The crop keeps the full height, and its width is height times the ratio, capped at the
		// source width. A 1024x768 source cropped at 4:3 stays 1024x768, while at 1:1 it becomes
		// 768x768.
		Texture2D tex2 = CropCenter(tex, Mathf.Min((int)Mathf.Round((float)destHeight * fixedAspectRatio), tex.width), destHeight);
		Texture2D tex3 = Resize(tex2, newWidth, newHeight);

		// Only the resized copy is returned, so the cropped intermediate is destroyed at once.
		DestroySafely(tex2);
		tex2 = null;

		return tex3;
	}

	//Center Crop a texture
	public static Texture2D CropCenter(Texture2D tex, int newWidth, int newHeight)
	{
		Texture2D texOut = new Texture2D(newWidth, newHeight, TextureFormat.RGB24, false);
		DebugEx.Log("created new texture");
		Color[] oldColors = tex.GetPixels();
		DebugEx.Log("oldColors = tex.GetPixels");
		Color[] newColors = texOut.GetPixels();
		DebugEx.Log("newColors = newTexture.GetPixels");
		
		int oldWidth = tex.width;
		// The offsets center the window. The difference is halved with integer division before
		// rounding, so (768 - 511) / 2 gives 128.
		int yOffset = (int)Mathf.Round((tex.height - newHeight) / 2);
		int xOffset = (int)Mathf.Round((tex.width - newWidth) / 2);

		DebugEx.Log("CropCenter ** Width: " + newWidth + ", Height: " + newHeight + ", Image: " + tex);
		
		// Single Threaded
		for (int i = 0; i < newHeight; ++i)
		{
		    for (int j = 0; j < newWidth; ++j)
		    {
		        // GetPixels arrays are row-major starting at the bottom row, which is why the
		        // index is row * width + column.
		        newColors[(i * newWidth) + j] = oldColors[((i + yOffset) * oldWidth) + (j + xOffset)];
		    }
		}
		
		texOut.SetPixels(newColors);
		texOut.Apply();
		
		return texOut;
	}
	
    public static Texture2D CreateLevelThumb(Texture2D tex, MapInfo mapInfo)
    {
        // The output is always 125x88.
        return Resize(tex, 125, 88);
    }
	
	public static Texture2D TakePicture(Rect captureRect)
	{
		// The rect is first clamped to the screen. ReadPixels uses a bottom-left origin, so y is
		// flipped: with a screen height of 600, a rect at y 100 and height 200 is read from y 300.
		captureRect = MathfEx.EnsureRectInBounds(captureRect, new Rect(0, 0, Screen.width, Screen.height), true);
		Texture2D tex = new Texture2D((int)captureRect.width, (int)captureRect.height, TextureFormat.RGB24, false);
        Rect readPixelsRect = new Rect(captureRect.x, Screen.height - captureRect.y - captureRect.height, captureRect.width, captureRect.height);
		tex.ReadPixels(readPixelsRect, 0, 0);
		tex.Apply();
		return tex;
	}

	public static void DestroySafely(Texture2D tex)
	{
		UnityEngine.Object.DestroyImmediate(tex);
	}

	public static IEnumerator DelayedDestroyImmediate(Texture2D tex)
	{
		// Waits a random 2 to 4 seconds of real time, checking at each frame end, and then
		// destroys the texture. The caller must start it as a coroutine.
		float end = Time.realtimeSinceStartup + (Random.Range(2.0f, 4.0f));
		while (Time.realtimeSinceStartup < end)
		{
			yield return new WaitForEndOfFrame();
		}

		UnityEngine.Object.DestroyImmediate(tex);
	}
}
