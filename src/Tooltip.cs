/*
 * Tooltip holds static tooltip text or a custom draw callback set from anywhere by DrawTooltip,
 * and a Tooltip component's OnGUI draws it near the cursor with a fading alpha. LateUpdate notices
 * when the text changes and restarts the timer, and Update raises alpha once the text has been
 * steady for 0.75 seconds.
 */
using UnityEngine;

public class Tooltip : MonoBehaviour
{
	public static string tooltipOld;
	public static float tooltipTimer = 0.0f;
	public static string currTooltip = string.Empty;
	public static string lastValidTooltip = string.Empty;
	public static float alpha = 0.0f;

	public delegate void DrawTooltipCallback();

	private static DrawTooltipCallback drawFunc = null;

	public static void ClearTooltip ()
	{
		currTooltip = string.Empty;
		// Clearing the callback returns drawing to the default text label.
		drawFunc = null;
	}

	public static void DrawTooltip()
	{
		// normal unity GUI tooltip
		currTooltip = GUI.tooltip;
	}
	
	public static void DrawTooltip(string ttp)
	{
		currTooltip = ttp;
	}

	public static void DrawTooltip(DrawTooltipCallback func)
	{
		drawFunc = func;
	}

	void OnGUI()
	{
		// Nothing is drawn during the loading screen, while the cursor is locked, before skins
		// load, or for text with a special tag.
		if(LoadingScreen.IsShown ||
		   Cursor.Lock ||
		   !Skins.AreLoaded ||
		   StringUtils.HasSpecialTag(currTooltip))
		   return;
		
		try
		{
			// Resets alpha when there is no text so the next tooltip fades in from transparent.
			if(alpha > 0.0f && lastValidTooltip == string.Empty)
			{
				alpha = 0.0f;
			}
			
			Color color = GUI.color;
			GUI.color = new Color(GUI.color.r, GUI.color.g, GUI.color.b, alpha);
			
			if(drawFunc != null)
			{
				drawFunc();
			}
			else
			{
				DrawTooltipContent();
			}
			
			GUI.color = color;
			
			// Copied only after Repaint, so the next frame's Layout and Repaint passes both draw
			// the same text.
			if(Event.current.type == EventType.Repaint)
			{
				lastValidTooltip = currTooltip;
			}
		}
		catch(System.Exception e)
		{
			DebugEx.Log("Exception drawing tooltip: " + e);
		}
	}

	void DrawTooltipContent()
	{
		Rect rect = new Rect(Cursor.Position.x + 25, Cursor.Position.y, 450f, 400f);
		// One step above Popup.Depth, so the tooltip draws above every popup.
		GUI.depth = Popup.Depth - 1;
		
		GUILayout.BeginArea(rect);
			GUILayout.BeginHorizontal();
				GUILayout.Label(lastValidTooltip, Skins.AtmoSkin.Tooltip);
		        GUILayout.FlexibleSpace();
			GUILayout.EndHorizontal();
		GUILayout.EndArea();
	}
	
	void Update()
	{
		// Example: text that changes at time 10 starts fading in at 10.75 and, at 5 per second, is
		// fully opaque by about 10.95.
		if(alpha < 1 && currTooltip != string.Empty && tooltipTimer + 0.75 < Time.realtimeSinceStartup)
		{
			alpha += TimeEx.UpdateDeltaTime * 5;
		}
	}

	/// <summary>
	/// Copies of the static state refreshed each LateUpdate, so the values can be seen on the
	/// component.
	/// </summary>
	public string EditorcurrTooltip = currTooltip;
	public string EditorlastValidTooltip = lastValidTooltip;

	void LateUpdate()
	{
		EditorcurrTooltip = currTooltip;
		EditorlastValidTooltip = lastValidTooltip;

		if(currTooltip != tooltipOld)
		{
			// A new non-empty text restarts from transparent; clearing the text only restarts the
			// timer.
			if(currTooltip != string.Empty)
			{
				alpha = 0;
			}
			
			tooltipTimer = Time.realtimeSinceStartup;
		}
		
		tooltipOld = currTooltip;
	}
}
