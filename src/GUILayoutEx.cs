/*
 * Static helpers over Unity's immediate-mode GUI that draw outlined labels, buttons with hover and
 * click sounds, dialog frames, separators, combo boxes, user and web links, password fields and
 * text with inline colour codes. Many overload families pass their defaults down to one full
 * overload, which saves GUI.contentColor or GUI.backgroundColor, sets it, draws, and then restores
 * it. Button and ToggleButton share static hover fields, so a hover sound plays once per newly
 * hovered rect, decided once per frame. ButtonWithLabel keeps its own pressed and hovered rects to
 * pair a MouseDown with the MouseUp that follows. The dialog, button-area and centering helpers
 * open and close GUILayout groups, so each Begin call must be matched by its End call in the same
 * OnGUI pass.
 */
using UnityEngine;
using System.Collections;
using System.Text.RegularExpressions;
using System.Collections.Generic;


public class GUILayoutEx 
{
	#region Members
	/// <summary>
	/// Rect of the last button whose hover forced a sound; a different rect under the cursor means
	/// the pointer moved onto another button.
	/// </summary>
	private static Rect lastButtonHoverRect = Rect.zero;
	/// <summary>
	/// Starts at the frame count when the class is initialised; the per-frame hover check runs only
	/// on the first Button or ToggleButton call of each new frame, even though they are called many
	/// times per frame.
	/// </summary>
	private static int buttonLastFrame = Time.frameCount;
	/// <summary>
	/// Whether any button was hovered during the previous frame's window; together with
	/// requestHoverSound it detects the frame on which the cursor enters a button.
	/// </summary>
	private static bool lastFrameRequestHoverSound = false;
	/// <summary>
	/// Set by every call that finds the cursor inside its rect during the current frame, and
	/// cleared once the per-frame check has read it.
	/// </summary>
	private static bool requestHoverSound = false;
	/// <summary>
	/// Forces the next per-frame check to play the select sound even if a button was already
	/// hovered last frame, for example when the cursor slides straight from one button to another.
	/// </summary>
	private static bool forceHoverSound = false;
	
	/// <summary>
	/// The four rects below belong to ButtonWithLabel: a MouseUp is a click only when it lands on
	/// the pair whose rects were saved at MouseDown, and a hover sound plays only when the hovered
	/// pair changes.
	/// </summary>
	static private Rect lastButtonPressedRect;
	static private Rect lastLabelPressedRect;
	static private Rect lastButtonHoveredRect;
	static private Rect lastLabelHoveredRect;    
	/// <summary>
	/// Set to the next frame whenever a ButtonWithLabel is hovered; the saved rects are cleared
	/// only once the frame count passes it. Example: hovered on frame 10 gives 11, so unhovered
	/// controls may reset only from frame 12 on.
	/// </summary>
	static private int lastHoverFrame = 0;
	/// <summary>
	/// Real-time deadline after which UserLink fetches the hovered user's micro profile.
	/// </summary>
	public static float playerProfileTimer  = 0f; 
	/// <summary>
	/// Id whose micro profile is waiting on playerProfileTimer; hovering a different id restarts
	/// the delay.
	/// </summary>
	public static int playerProfileIdToLoad = 0;
	
	public static int buttonBarHeight = 40;
	
	/// <summary>
	/// Dialog margins: T is the top space in BeginDialog, L the left space and the trailing space
	/// of the button row, R is subtracted from the area width, and B is the bottom space.
	/// </summary>
	public static int dialogTSpace = 5;
	public static int dialogLSpace = 15;
	public static int dialogRSpace = 30;
	public static int dialogBSpace = 35;
	
	/// <summary>
	/// Matches a caret followed by one character from the set; DrawColoredText treats each match as
	/// a two-character colour code and the text up to the next match as one segment.
	/// </summary>
	public static Regex colorHeader = new Regex(@"\^[\^12345WwYyFfRrSsGgVvPpMmCcLlTtNnBbQqKk]");
	
	/// <summary>
	/// Per-URL flag set on MouseDown over a link and cleared on MouseDrag, so a MouseUp counts as a
	/// click only when the press began on that link and did not drag. Entries are never removed.
	/// </summary>
	private static Dictionary<string, bool> linksStates = new Dictionary<string, bool>();

	/// <summary>
	/// Colour used by the WebLink overloads that take none.
	/// </summary>
	static private Color linkColor = new Color(0.0f, 160.0f, 198.0f);		
	
	#endregion
	#region check skin	
	/// <summary>
	/// Logs and returns false while Skins.AtmoSkin is null; callers that take styles from that skin
	/// return early with a neutral result (false, or the toggle unchanged).
	/// </summary>
	static public bool CheckAtmoSkin()
	{
		if(Skins.AtmoSkin == null)
		{
			DebugEx.LogError("AtmoSking not loaded yet!");
			return false;
		}
		return true;
	}
	#endregion
	
	#region label styles
	public static GUIStyle LabelStyle(int fontSize, FontStyle fontStyle)
	{
		// Defaults are the skin's "LabelMediumDynamic" style, upper-left alignment and no word
		// wrap.
		return LabelStyle(fontSize, fontStyle, TextAnchor.UpperLeft, false, Interface.Skin.GetStyle("LabelMediumDynamic"));	
	}
	public static GUIStyle LabelStyle(int fontSize, FontStyle fontStyle, TextAnchor textAnchor)
	{
		return LabelStyle(fontSize, fontStyle, textAnchor, false, Interface.Skin.GetStyle("LabelMediumDynamic"));
	}
	public static GUIStyle LabelStyle(int fontSize, FontStyle fontStyle, GUIStyle style)
	{
		return LabelStyle(fontSize, fontStyle, TextAnchor.UpperLeft, false, style);
	}
	/// <summary>
	/// Copies the given style before overriding it, so the base style is left unchanged; each call
	/// allocates a new GUIStyle.
	/// </summary>
	public static GUIStyle LabelStyle(int fontSize, FontStyle fontStyle, TextAnchor textAnchor, bool wordWrap, GUIStyle style)
	{
		return new GUIStyle(style) {
			fontSize = fontSize,
			fontStyle = fontStyle,
			alignment = textAnchor,
			wordWrap = wordWrap
		};	
	}
	#endregion
	#region Label
	public static void Label(Texture image, Color color, params GUILayoutOption[] options)
	{
		// The string "Label" converts to the style of that name in the current GUI skin;
		// Color.clear as the shadow means no outline is drawn.
		Label(new GUIContent(image), "Label", color, Color.clear, options);	
	}
	
	public static void Label(string text, Color color, params GUILayoutOption[] options)
	{
		Label(new GUIContent(text), "Label", color, Color.clear, options);
	}
	
	public static void Label(GUIContent content, Color color, params GUILayoutOption[] options)
	{
		Label(content, "Label", color, Color.clear, options);
	}

	public static void Label(Texture image, GUIStyle style, Color color, params GUILayoutOption[] options)
	{
		Label(new GUIContent(image), style, color, Color.clear, options);	
	}
	
	public static void Label(string text, GUIStyle style, Color color, params GUILayoutOption[] options)
	{
		Label(new GUIContent(text), style, color, Color.clear, options);
	}
	
	public static void Label(GUIContent content, GUIStyle style, Color color, params GUILayoutOption[] options)
	{
		Label(content, style, color, Color.clear, options);
	}
	

	public static void Label(Texture image, Color color, Color shadowColor, params GUILayoutOption[] options)
	{
		Label(new GUIContent(image), "Label", color, shadowColor, options);	
	}
	public static void Label(string text, Color color, Color shadowColor, params GUILayoutOption[] options)
	{
		Label(new GUIContent(text), "Label", color, shadowColor, options);
	}
	public static void Label(GUIContent content, Color color, Color shadowColor, params GUILayoutOption[] options)
	{
		Label(content, "Label", color, shadowColor, options);
	}
	
	public static void Label(Texture image, GUIStyle style, Color color, Color shadowColor, params GUILayoutOption[] options)
	{
		Label(new GUIContent(image), style, color, shadowColor, options);
	}
	public static void Label(string text, GUIStyle style, Color color, Color shadowColor, params GUILayoutOption[] options)
	{
		Label(new GUIContent(text), style, color, shadowColor, options);
	}
	public static void Label(string text, GUIStyle style, Color color, Color shadowColor, float alpha, params GUILayoutOption[] options)
	{
		// The alpha overload keeps the outline offset at 1 pixel.
		Label(new GUIContent(text), style, color, shadowColor, 1, alpha, options);
	}
	public static void Label(Rect pos, string text, GUIStyle style, Color color)
	{
		Label(pos, text, style, color, Color.clear);
	}
	
	public static void Label(Rect pos, string text, GUIStyle style, Color color, Color shadowColor)
	{
		Label(pos, text, style, color, shadowColor, 1);
	}
	
	public static void Label(Rect pos, string text, GUIStyle style, Color color, Color shadowColor, int displacement)
	{
		// Passes an empty options array, because the rect-based overload ignores layout options.
		Label(pos, new GUIContent(text), style, color, shadowColor, displacement, 1, new GUILayoutOption[] {});
	}
	
	public static void Label(GUIContent content, GUIStyle style, Color color, Color shadowColor, params GUILayoutOption[] options)
	{
		Label(content, style, color, shadowColor, 1, 1f, options);
	}
	
	public static void Label(GUIContent content, GUIStyle style, Color color, Color shadowColor, int displacement, float alpha, params GUILayoutOption[] options)
	{
		Color guiColor = GUI.contentColor;
		
		// GetRect is called on every event, so Layout and Repaint both see the same sequence of
		// controls and the rect lines up between passes.
		Rect r = GUILayoutUtility.GetRect(content, style, options);
		
		Label(r, content, style, color, shadowColor, displacement, alpha, options);

		GUI.contentColor = guiColor;			
	}
	
	public static void Label(Rect pos, GUIContent content, GUIStyle style, Color color, Color shadowColor, int displacement, float alpha, params GUILayoutOption[] options)
	{
		Color guiColor = GUI.contentColor;

		// Works on a copy of pos shifted 1 right and 1 up; the shadow passes and the main text use
		// that shifted rect, while without a shadow r is reset to pos.
		Rect r = pos;
		
		r.x += 1;
		r.y -= 1;

		// The outline is painted only on Repaint and only when shadowColor is not clear: the
		// content is drawn four times, offset by displacement down, left, right and up. Example:
		// pos (100,50) with displacement 2 gives r (101,49), shadows at (101,51), (99,49),
		// (103,49), (101,47), and the main text at (101,49).
		if( Event.current.type  == EventType.Repaint &&  !ColorEx.Equals(shadowColor, Color.clear))
		{
			GUI.contentColor = shadowColor;
			
			// Color times float scales all four channels, so alpha 0.4 darkens and fades the
			// shadow by a factor of 0.2.
			if( alpha != 1)
			    GUI.contentColor *= alpha * 0.5f;
			
			style.Draw(new Rect(r.x,			 r.y + displacement, r.width, r.height), content, false, false, false, false);
			style.Draw(new Rect(r.x - displacement, r.y			 , r.width, r.height), content, false, false, false, false);
			style.Draw(new Rect(r.x + displacement, r.y			 , r.width, r.height), content, false, false, false, false);
			style.Draw(new Rect(r.x			 , r.y - displacement, r.width, r.height), content, false, false, false, false);
		}
		else
		{
			r = pos;
		}

		// Only the main colour's alpha channel is scaled, unlike the shadow, whose RGB channels
		// are scaled too.
		color.a *= alpha;

		GUI.contentColor = color;

		GUI.Label(r, content, style);

		GUI.contentColor = guiColor;			
	}
	#endregion
	#region Button
	public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options)
	{
		// These defaults give no sound, an active button and no toggled overlay.
		return Button(new GUIContent(text), style, ButtonSound.none, true, false, options);
	}
	
	public static bool Button(string text, GUIStyle style, ButtonSound sound, params GUILayoutOption[] options)
	{
		return Button(new GUIContent(text), style, sound, true, false, options);
	}
	
	public static bool Button(string text, GUIStyle style, ButtonSound sound, bool isActive, params GUILayoutOption[] options)
	{
		return Button(new GUIContent(text), style, sound, isActive, false, options);
	}
	
	public static bool Button(string text, GUIStyle style, ButtonSound sound, bool isActive, bool toggled, params GUILayoutOption[] options)
	{
		return Button(new GUIContent(text), style, sound, isActive, toggled, options);	
	}	
	
	public static bool Button(GUIContent content, GUIStyle style, ButtonSound sound, bool isActive, bool toggled, params GUILayoutOption[] options)
	{
		// A null style falls back to Interface.Skin.button when the skin's bool conversion is
		// true; if there is still no style, no rect is reserved and false is returned.
		if (style == null)
		{
			style = (bool)(Interface.Skin) ? Interface.Skin.button : null;

			if (style == null) 
			{
				DebugEx.LogWarning("Skipping button because there is no default style to use.");
				return false;
			}
		}

		// The rect is reserved before the isActive branch, so the layout is the same whether the
		// button is enabled or disabled.
		Rect rect = GUILayoutUtility.GetRect(content , style, options);
		
		// A disabled button is drawn as a label in 75% grey with its hover background swapped for
		// the active one, so it does not light up. It never reports a press and plays no sounds.
		if (!isActive)
		{
			GUIStyle deactivatedStyle 		= new GUIStyle(style);
			deactivatedStyle.hover.background 	= deactivatedStyle.active.background;
			Color guiColor = GUI.color;
			
			GUI.color = new Color(0.75f, 0.75f, 0.75f, 0.75f);
			GUI.Label(rect, content, deactivatedStyle);
			GUI.color = guiColor;				
			
			return false;
		}

		bool buttonPressed = GUI.Button(rect , content , style);
		
		// A toggled button gets its style drawn a second time over it on Repaint, with every state
		// flag off.
		if(toggled && Event.current.type == EventType.Repaint)
		{
			style.Draw(rect, content, false, false, false, false);					
		}
		
	    // During Layout, GetRect hands back a small placeholder rect, so this size test keeps the
	    // hover and sound bookkeeping to events that have a real rect.
	    if(rect.width > 1 && rect.height > 1) 
		{
			ButtonsSounds bs = Sounds.Buttons;		
			
	        if (rect.Contains (Cursor.Position))
			{
				// Example: the cursor enters button A from empty space. A's call sees a new rect
				// and no request yet, so it sets the force flag, and the first call of the next
				// frame plays select. Staying on A afterwards neither forces a sound nor counts as
				// a new entry.
				if(lastButtonHoverRect != rect && !requestHoverSound)
				{
					forceHoverSound = true;
					lastButtonHoverRect = rect;
				}
				
				requestHoverSound = true;
			}			
			
			// Whichever call first notices a new frame decides the hover sound from everything
			// requested since the previous check, then rolls the request into
			// lastFrameRequestHoverSound.
			if(buttonLastFrame < Time.frameCount)
			{
				buttonLastFrame = Time.frameCount;
				
				if((requestHoverSound && !lastFrameRequestHoverSound) || forceHoverSound) 
				{
					forceHoverSound = false;
					if(bs && CanPlayHoverSound())
						Sounds.Play(bs.select);
				}

				lastFrameRequestHoverSound = requestHoverSound;
				requestHoverSound = false;
			}

            // The click sound is started as a coroutine on Game.Instance, so it plays after the
            // end of the current frame.
            if (buttonPressed && bs)
            {
                Game.Instance.StartCoroutine(PlayButtonSound(sound));
            }
		}
		
        return buttonPressed;	
	}

	/// <summary>
	/// Waits for the end of the frame, then reads Sounds.Buttons again. Both yes and no play the
	/// click clip; any other value, such as none, plays nothing.
	/// </summary>
	private static IEnumerator PlayButtonSound(ButtonSound bs)
	{
		yield return new WaitForEndOfFrame();
		
		ButtonsSounds sounds = Sounds.Buttons;

		switch (bs)
		{
			case ButtonSound.yes:
				Sounds.Play(sounds.click);
				break;
			
			case ButtonSound.no:
				Sounds.Play(sounds.click);
				break;
		}
	}

    public static bool Button(string text, ButtonSound sound = ButtonSound.yes, params GUILayoutOption[] options)
    {
        // When the skin is missing this passes a null style, and the full Button overload then
        // logs a warning and returns false.
        return Button(text, (bool)(Interface.Skin) ? Interface.Skin.button : null, sound, options);
    }

	public static bool Button(string text, GUIStyle style, Color color, params GUILayoutOption[] options)
	{
		// A plain GUILayout.Button tinted through contentColor, with no hover or click sounds.
		Color lastColor = GUI.contentColor;
		GUI.contentColor = color;
		
		bool clicked = GUILayout.Button(text, style, options);		
		
		GUI.contentColor = lastColor;
		
		return clicked;			
	}
	
	/// <summary>
	/// Works like Button, with the same shared hover state, so moving between Button and
	/// ToggleButton controls counts as one hover stream. The toggled overlay is drawn with the
	/// hover flag on, using a copy that keeps only the text and image.
	/// </summary>
	public static bool ToggleButton(GUIContent content, GUIStyle style, ButtonSound sound, bool isActive, bool toggled, params GUILayoutOption[] options)
	{
		if (style == null)
		{
			style = (bool)(Interface.Skin) ? Interface.Skin.button : null;

			if (style == null) 
			{
				DebugEx.LogWarning("Skipping button because there is no default style to use.");
				return false;
			}
		}

		Rect rect = GUILayoutUtility.GetRect(content , style, options);

		bool buttonPressed = GUI.Button(rect , content , style);
		
		if(toggled && Event.current.type == EventType.Repaint)
			style.Draw(rect, new GUIContent(content.text, content.image), true, false, false, false);					
		
	    if(rect.width > 1 && rect.height > 1) 
		{
			ButtonsSounds bs = Sounds.Buttons;		
			
	        if (rect.Contains (Cursor.Position))
			{
				if(lastButtonHoverRect != rect && !requestHoverSound)
				{
					forceHoverSound = true;
					lastButtonHoverRect = rect;
				}
				
				requestHoverSound = true;
			}			
			
			if(buttonLastFrame < Time.frameCount)
			{
				buttonLastFrame = Time.frameCount;
				
				if((requestHoverSound && !lastFrameRequestHoverSound) || forceHoverSound) 
				{
					forceHoverSound = false;
					if(bs && CanPlayHoverSound())
						Sounds.Play(bs.select);
				}

				lastFrameRequestHoverSound = requestHoverSound;
				requestHoverSound = false;
			}

            if (buttonPressed && bs)
            {
                Game.Instance.StartCoroutine(PlayButtonSound(sound));
            }
		}
		
        return buttonPressed;	
	}

	
	#endregion
	#region ButtonWithLabel
	public static bool ButtonWithLabel(GUIContent buttonContent, GUIContent labelContent, GUIStyle buttonStyle, GUIStyle labelStyle, ButtonSound sound, bool horizontal)
	{	
		// The two short overloads put the button first and use white for the label unless a colour
		// is given.
		return ButtonWithLabel(buttonContent, labelContent, buttonStyle, labelStyle, sound, horizontal, false, Color.white);
	}
	
	public static bool ButtonWithLabel(GUIContent buttonContent, GUIContent labelContent, GUIStyle buttonStyle, GUIStyle labelStyle, ButtonSound sound, bool horizontal, Color labelColor)
	{
		return ButtonWithLabel(buttonContent, labelContent, buttonStyle, labelStyle, sound, horizontal, false, labelColor);
	}
	
	//Returns true if the button or the label portion is pressed
	public static bool ButtonWithLabel(GUIContent buttonContent, GUIContent labelContent, GUIStyle buttonStyle, GUIStyle labelStyle, ButtonSound sound, bool horizontal, bool labelFirst, Color labelColor)
	{
		// Both rects are reserved inside one horizontal or vertical group, so they sit side by
		// side or stacked, in the order labelFirst chooses.
		Rect rectButton = RectEx.Zero;
		Rect rectLabel	= RectEx.Zero;
		
		// Start a horizontal span
		if (horizontal)
			GUILayout.BeginHorizontal();
		else
			GUILayout.BeginVertical();
		
		if(labelFirst)
		{
			rectLabel	= GUILayoutUtility.GetRect(labelContent,  labelStyle);
			rectButton	= GUILayoutUtility.GetRect(buttonContent, buttonStyle);		
		}
		else
		{
			rectButton	= GUILayoutUtility.GetRect(buttonContent, buttonStyle);		
			rectLabel	= GUILayoutUtility.GetRect(labelContent,  labelStyle);
		}
		
		if (horizontal)
			GUILayout.EndHorizontal();
		else
			GUILayout.EndVertical();
		
		// Hover is tested against Event.current.mousePosition in GUI space, and either part counts
		// as hovering the whole control.
		bool hovered = rectLabel.Contains(Event.current.mousePosition) || rectButton.Contains(Event.current.mousePosition);		
		
		// No GUI.Button is used, so both parts are painted by hand; the button is drawn in its
		// hover state whenever the label or the button is under the mouse.
		if(Event.current.type == EventType.Repaint)
		{
			buttonStyle.Draw(rectButton, buttonContent, hovered, false, false, false);
			Color guiColor = GUI.contentColor;	
			GUI.contentColor = labelColor;
			labelStyle.Draw(rectLabel,  labelContent,  false, false, false, false);
			GUI.contentColor = guiColor;			
		}
		
		//Only draw the mouse events for the active field
		if(hovered )
		{
			//So that the UI can properly react
			lastHoverFrame = Time.frameCount + 1; 
			
			// MouseDown is consumed and both rects are remembered; the following MouseUp returns
			// true only if one of its rects equals the remembered ones, so a press started
			// elsewhere does not click. Rects are compared by value.
			if(Event.current.type == EventType.MouseDown)
			{
				Event.current.Use();
				lastButtonPressedRect = rectButton;
				lastLabelPressedRect  = rectLabel;
			}
			else if(Event.current.type == EventType.MouseUp)
			{
				if(lastButtonPressedRect == rectButton || lastLabelPressedRect == rectLabel)
				{
					Event.current.Use();
					
					if(Sounds.Buttons)
					{
                        Game.Instance.StartCoroutine(PlayButtonSound(sound));
					}
					
					return true;
				}
			}
			else if(Event.current.type == EventType.Repaint)
			{
				// On Repaint the select sound plays only when the hovered pair differs from the
				// last one, so it plays once on entry rather than every frame.
				if(lastButtonHoveredRect != rectButton || lastLabelHoveredRect != rectLabel)
				{
					lastButtonHoveredRect = rectButton;
					lastLabelHoveredRect = rectLabel; 
					
					if(Sounds.Buttons && CanPlayHoverSound())
						Sounds.Play(Sounds.Buttons.select);
				}
			}
		}
		else
		{
			//So that the UI can be reset properly
			if(Time.frameCount > lastHoverFrame)
			{
				// A MouseDown outside every hovered control forgets the pending press, and a
				// Repaint clears the hovered pair, so re-entering the same control plays the sound
				// again.
				if(Event.current.type == EventType.MouseDown)
				{
					lastButtonPressedRect = lastLabelPressedRect = RectEx.Zero;
				}
				else if(Event.current.type == EventType.Repaint)
				{
					lastButtonHoveredRect = lastLabelHoveredRect = RectEx.Zero;
				}
			}
		}
		
		return false;
	}

	#endregion
	#region Fullscreen

	/// <summary>
	/// Draws WINDOWED while in fullscreen, or FULLSCREEN when fullscreen is supported, and returns
	/// the rect that button took; otherwise nothing is drawn and an empty rect is returned.
	/// </summary>
	public static Rect FullscreenButton(GUIStyle fullscreen, GUIStyle windowed)
	{
		if(Game.IsInFullscreen)
		{
			if(GUILayoutEx.Button("WINDOWED", windowed, ButtonSound.yes))
			{
				Options.Fullscreen = false;
				Options.AutoSwitchFullscreen = false;
				Options.Save();				
			}
			return GUILayoutUtility.GetLastRect();
		}
		else if(Game.SupportsFullscreen)
		{
			if(GUILayoutEx.Button("FULLSCREEN", fullscreen, ButtonSound.yes))
			{
				// A browser client with no saved resolution takes the last entry of
				// SupportedFSResolutions before switching to fullscreen.
				if(Game.IsBrowserClient && !Options.hasSavedResolution && Options.SupportedFSResolutions != null && Options.SupportedFSResolutions.Length > 0)
					Options.CurrentFSResolution = Options.SupportedFSResolutions[Options.SupportedFSResolutions.Length -1];

				Options.Fullscreen = true;
				// Options are saved at once only when no fullscreen dialog is set to be shown.
				if(!Options.showFullscreenDialog)
					Options.Save();
			}
			return GUILayoutUtility.GetLastRect();
		}
		return new Rect();
	}

	#endregion 	
	static bool CanPlayHoverSound()
	{
		// Hover sounds stay silent until MainMenu.animateButtonsDone is set.
		return MainMenu.animateButtonsDone;
	}
	static public string TextField(string text, int maxLength, GUIStyle style, Color contColor, Color bgColor, params GUILayoutOption[] options)
	{        
		Color temp = GUI.contentColor;
		Color temp2 = GUI.backgroundColor;
		
		GUI.contentColor = contColor;
		GUI.backgroundColor = bgColor;
		
		// The rect is sized from the current text, so the field follows the text width unless
		// options fix it; the edited string is returned.
		Rect r = GUILayoutUtility.GetRect(new GUIContent (text), style, options);
			
		text = GUI.TextField(r, text, maxLength, style);
		
		GUI.contentColor = temp;
		GUI.backgroundColor = temp2;	
		
		return text;		
	}
	
	#region Box
	public static void Box(Rect area, string content, Color contColor, Color bgColor)
	{
		Box(area, new GUIContent(content), contColor, bgColor);	
	}	
	
	public static void Box(Rect area, GUIContent content, Color contColor, Color bgColor)
	{
		// The rect overloads use GUI.Box and default to the skin style named "Box"; the layout
		// overloads use GUILayout.Box with the style named "box".
		Box(area, content, "Box", contColor, bgColor);	
	}	
	
	public static void Box(Rect area, string content, GUIStyle style, Color contColor, Color bgColor)
	{
		Box(area, new GUIContent(content), style, contColor, bgColor);	
	}	
	
	public static void Box(Rect area, GUIContent content, GUIStyle style, Color contColor, Color bgColor)
	{
		Color temp = GUI.backgroundColor;
		Color temp2 = GUI.contentColor;
		
		GUI.contentColor = contColor;
		GUI.backgroundColor = bgColor;
		
		GUI.Box(area, content, style);
		
		GUI.contentColor = temp2;
		GUI.backgroundColor = temp;
	}		
	public static void Box(string content, Color contColor, Color bgColor, params GUILayoutOption[] options)
	{
		Box( new GUIContent(content), contColor, bgColor, options);	
	}
	public static void Box(GUIContent content, Color contColor, Color bgColor, params GUILayoutOption[] options)
	{
		Box(content, "box", contColor, bgColor, options);
	}	
	public static void Box(string content, GUIStyle style, Color contColor, Color bgColor, params GUILayoutOption[] options)
	{
		Box( new GUIContent(content), style, contColor, bgColor, options);	
	}
	public static void Box(GUIContent content, GUIStyle style, Color contColor, Color bgColor, params GUILayoutOption[] options)
	{
		Color temp = GUI.backgroundColor;
		Color temp2 = GUI.contentColor;
		
		GUI.contentColor = contColor;
		GUI.backgroundColor = bgColor;
		
		GUILayout.Box(content, style, options);
		
		GUI.contentColor = temp2;
		GUI.backgroundColor = temp;
	}	
	#endregion 
	#region UserLink
	public static void UserLink(string username, long userid, params GUILayoutOption[] options)
	{
		if(!CheckAtmoSkin())
			return;
		// The user id is packed into the tooltip after a colon; UserLink later splits on ':' and
		// parses the part at index 1.
		UserLink(new GUIContent(username, "<hidden>uid:" + userid), Skins.AtmoSkin.UserLink, new Color(0.0f, 0.63f, 0.81f, 1f), options);
	}
	
	public static void UserLink(string username, long userid, Color color, params GUILayoutOption[] options)
	{
		if(!CheckAtmoSkin())
			return;
		UserLink(new GUIContent(username, "<hidden>uid:" + userid), Skins.AtmoSkin.UserLink, color, options);
	}

	public static void UserLink(string username, long userid, GUIStyle style, params GUILayoutOption[] options)
	{
		// This overload takes a caller style, so it does not need AtmoSkin and skips the check.
		UserLink(new GUIContent(username, "<hidden>uid:" + userid), style, new Color(0.0f, 0.63f, 0.81f, 1f), options);
	}
	
	public static void UserLink(GUIContent content, GUIStyle style, params GUILayoutOption[] options)
	{
		UserLink(content, style, new Color(0.0f, 0.63f, 0.81f, 1f), options);
	}
	
	/// <summary>
	/// The content's tooltip must contain a colon followed by the numeric id, because both the
	/// click path and the hover path read element 1 of the split.
	/// </summary>
	public static void UserLink(GUIContent content, GUIStyle style, Color color, params GUILayoutOption[] options)
	{
		Color guiColor = GUI.contentColor;
		
		GUI.contentColor = color;		
		
		// A click opens the full profile only while the cursor is not locked.
		if(GUILayout.Button(content, style, options) && !Cursor.Lock)
		{
			long userId = -1;
			if(long.TryParse(content.tooltip.Split(':')[1], out userId))//Showing the portrait
				PlayerProfile.Show(userId);	
		}		
		
		GUI.contentColor = guiColor;		
		
		//Load on hover		
		if(!Cursor.Lock && GUI.tooltip == content.tooltip && !PlayerProfile.IsVisible)
		{
			int userId = -1;
			
			if(int.TryParse(content.tooltip.Split(':')[1], out userId)) 
			{			
				if(playerProfileIdToLoad != userId)
				{								
	                playerProfileIdToLoad = userId;
	                playerProfileTimer = Time.realtimeSinceStartup + 0.6f;
				}
				
	            //reset timer
	            if(Input.GetAxis("Mouse X") != 0 || Input.GetAxis("Mouse Y") != 0) 
					playerProfileTimer = Time.realtimeSinceStartup + 0.6f;
				
	            //detect the MouseOver
	            if(playerProfileIdToLoad == userId && playerProfileTimer < Time.realtimeSinceStartup && !LoadingScreen.IsShown)
	            {					
	                // get screen coords
	                Vector2 coords = GUIUtility.GUIToScreenPoint(Event.current.mousePosition);     
		             
	                // make sure we stay on screen
	                Rect r = new Rect(Mathf.Min(coords.x + 30f, Screen.width - 180 - 5), Mathf.Min(coords.y - 40f, Screen.height - 81 - 5), 180, 81);	                
	                Microprofile.Fetch(userId, r);
	            }
			}
		}
	}

	public static void UserAvatar(long userid, params GUILayoutOption[] options)
	{
		Texture2D avatar = User.GetAvatar(userid).image;
		// Shows User.DownloadingAvatar until the avatar image is loaded; a click opens the
		// profile.
		if (GUILayout.Button(avatar != null ? avatar : User.DownloadingAvatar, Interface.Skin.GetStyle("Empty"), options))
			PlayerProfile.Show(userid);
	}
	#endregion
	
	#region ComboBox
	
	public static bool ComboBox(string selected, int length, Popup.Draw windowfunc, MonoBehaviour mb, params GUILayoutOption[] options)
	{		
		return ComboBox(new GUIContent(selected), length, windowfunc, mb, options);
	}
	public static bool ComboBox(string selected, int length, Popup.Draw windowfunc, MonoBehaviour mb, GUIStyle fieldStyle, GUIStyle dropdownBtnStyle, params GUILayoutOption[] options)
	{		
		return ComboBox(new GUIContent(selected), length, windowfunc, mb, fieldStyle, dropdownBtnStyle, options);
	}

	public static bool ComboBox(GUIContent selected, int length, Popup.Draw windowfunc, MonoBehaviour mb, params GUILayoutOption[] options)
	{
		if(!CheckAtmoSkin())
			return false;
		// Defaults to AtmoSkin's OPComboBox field style and ComboDropDown button style.
		return ComboBox(selected, length, windowfunc, mb, Skins.AtmoSkin.OPComboBox, Skins.AtmoSkin.ComboDropDown, options);
	}
	
	public static bool ComboBox(GUIContent selected, int length, Popup.Draw windowfunc, MonoBehaviour mb, GUIStyle fieldStyle, GUIStyle dropdownBtnStyle, params GUILayoutOption[] options)
	{
		Rect rect = GUILayoutUtility.GetRect(selected, fieldStyle, options);
			
		//button for button field
        Vector2 buttonSize = dropdownBtnStyle.CalcSize(new GUIContent(""));

        // The field part shows the selection and the arrow sits at the right edge. Because of ||,
        // when the field reports a press the arrow button is not processed for that event.
        // Example: rect (10,20,200,24) with a 24-wide arrow gives a field 176 wide and the arrow
        // at x 186.
        bool buttonPressed = (GUI.Button(new Rect(rect.x, rect.y, rect.width - buttonSize.x, rect.height), selected, fieldStyle)) || (GUI.Button(new Rect(rect.x + (rect.width - buttonSize.x), rect.y, buttonSize.x, rect.height), "", dropdownBtnStyle));
		
		if(buttonPressed)	
		{
			Vector2 screenPoint = GUIUtility.GUIToScreenPoint(new Vector2(rect.x, rect.y));

        	// The popup opens just below the field in screen coordinates, as wide as the field
        	// part and fixedHeight times length tall; for example 24 times 5 gives 120. A style
        	// with fixedHeight 0 gives a zero-height popup.
        	Popup.Create(mb, windowfunc, new Rect(screenPoint.x, screenPoint.y + rect.height + 1, rect.width - buttonSize.x, fieldStyle.fixedHeight * length), DialogBehaviour.ClosesOnLostFocus | DialogBehaviour.CloseOnLostFocusDontUseEvent | DialogBehaviour.CloseOnKeyOutOfFocus, EventType.ScrollWheel);
		}
		
		return buttonPressed;
	}
	#endregion
	#region SimpleComboBox
	
	public static bool SimpleComboBox(ref Rect p_area, GUIStyle[] styles, int index, Popup.Draw windowfunc, MonoBehaviour mb, Popup.CloseCallback onClose, bool hideButton, params GUILayoutOption[] options)
	{
		bool buttonPressed = false;
		
		// Reserves exactly p_area's size; the ref rect is updated only on events that carry real
		// layout positions, so Layout passes keep the caller's previous rect.
		Rect rec = GUILayoutUtility.GetRect(p_area.width, p_area.width, p_area.height, p_area.height, options);
		if(Event.current.type != EventType.Layout && Event.current.type != EventType.Used)
			p_area = rec;
		else
		{
			DebugEx.LogWarning("This method is outdated due to the popup refactor. If you are going to use it, update it.");
		}
		
		GUILayout.BeginArea(p_area);
		GUILayout.BeginHorizontal (GUILayout.Width (p_area.width));		
		
		//button for button field
		buttonPressed = hideButton ? true : UnityEngine.GUILayout.Button(styles[index].hover.background, "empty", GUILayout.Width(46), GUILayout.Height(46));
				
		if(buttonPressed)
		{
			//the nasty code below lets you change the position of the combobox thing relative to the position of the control  		
			Vector2 screenPos 	= GUIUtility.GUIToScreenPoint(new Vector2(p_area.x, p_area.y));
			float 	yAddition	= p_area.height + 2f;
			// The popup is (height + 2) times the number of styles tall; for example, height 46
			// with 4 styles gives 192.
			Popup.Create(mb, windowfunc, new Rect(screenPos.x - p_area.x, screenPos.y - p_area.y +  p_area.height, p_area.width, yAddition * styles.Length), DialogBehaviour.ClosesOnLostFocus | DialogBehaviour.CloseOnLostFocusDontUseEvent, onClose);
		}
		
		GUILayout.EndHorizontal();
		GUILayout.EndArea();
		
		return buttonPressed;
	}
	#endregion
	#region LabelSliderValue
	public static void LabelSliderValue(string label, ref float sliderValue, float min, float max, params GUILayoutOption[] options)
	{
		GUILayout.BeginHorizontal ();
		GUILayout.Label (label);
		GUILayout.FlexibleSpace ();
		// Shows the value as at least three zero-padded digits, rounded, so 7.6 shows as "008";
		// the options apply only to the slider.
		GUILayout.Label (string.Format ("{0:000}", sliderValue), GUILayout.Width (40));
		GUILayout.FlexibleSpace ();
		sliderValue = GUILayout.HorizontalSlider (sliderValue, min, max, options);
		GUILayout.FlexibleSpace ();
		GUILayout.EndHorizontal ();			
	}	
	#endregion
	#region Dialog
	#region Title
	//Everything will be drawn on the same position and you should never have mor the one element drawn
	public static Rect BeginTitle(Rect area, int titleBarHeight)
	{
		//Has no margin from the right
		Rect titleRect = GUILayoutUtility.GetRect(new GUIContent(string.Empty), Interface.Skin.GetStyle("DialogTitle"), GUILayout.Width(area.width), GUILayout.Height(titleBarHeight));
		
		// The bar spans the full area width at titleBarHeight with empty content; callers draw the
		// text over the returned rect.
		GUI.Box(titleRect, new GUIContent(string.Empty), Interface.Skin.GetStyle("DialogTitle"));
		
		return titleRect;		
	}
	
	public static Rect BeginTitle(Rect area)
	{
		return BeginTitle(area, 40);
	}

	
	public static void DrawTitle(Rect area, string title, int titleBarHeight, GUIStyle style)
	{
		Tooltip.ClearTooltip();
		
		// Clears any tooltip, then draws the bar and places the title 20 pixels in from its left
		// edge.
		Rect titleRect = BeginTitle(area, titleBarHeight);		
		
		//Magnitude the centered position by two in the y axis
        Vector2 storageSize = style.CalcSize(new GUIContent(title));		
	
		titleRect.x += 20;
		// y is assigned rather than offset, so the title is placed from the group's top. Example:
		// a 40-pixel bar with 24-pixel text gives y = 4.
		titleRect.y = (titleRect.height - storageSize.y) / 4;
		
		// Drawn in the style's normal text colour with no shadow.
		Label(titleRect, title, style, style.normal.textColor);
	}

	public static void DrawTitle(Rect area, string title, int titleBarHeigth)
	{
		// Defaults to the skin style named "label20" and a 40-pixel bar.
		DrawTitle(area, title, titleBarHeigth, "label20");
	}	
	public static void DrawTitle(Rect area, string title)
	{
		DrawTitle(area, title, 40);
	}
	public static void DrawTitle(Rect area) 
	{
		DrawTitle(area, string.Empty);
	}
	#endregion
	#region Begin/End   
	//If there is no button area on the end of the Dialog, you should pass false to hasButtonArea, in order to keep the correct bottom margins
	public static void BeginDialog(Rect area, int titleBarHeight)
	{
		// pretty title bar area.	
		GUI.Box(new Rect(0, titleBarHeight, area.width, area.height - titleBarHeight), new GUIContent(string.Empty), Interface.Skin.GetStyle("DialogMain"));
		
		// The body box fills the area below the title bar. The row is area.width minus
		// dialogRSpace wide (400 gives 370), starts after the 15-pixel left space, and holds a
		// vertical group with a 5-pixel top gap; EndDialog closes both groups.
		GUILayout.BeginHorizontal(GUILayout.Width(area.width - dialogRSpace));
		//Space after menu area
		GUILayout.Space (dialogLSpace);
		
		GUILayout.BeginVertical();
		//Space on title
		GUILayout.Space (dialogTSpace);
	}
	
	public static void BeginDialog(Rect drawArea)
	{
		BeginDialog(drawArea, 40);
	}
	
	public static void EndDialog()
	{ 
		EndDialog(true);	
	}
	public static void EndDialog(bool hasButtonArea)
	{
		// Closes the groups in reverse order of BeginDialog. The bottom margin is added only when
		// there is no button area, because EndDialogButtonArea already adds dialogBSpace.
		GUILayout.EndVertical();
		GUILayout.EndHorizontal();
			
		if(!hasButtonArea)
			GUILayout.Space(dialogBSpace);
	}
	#endregion
	#region Button Area
	//If the area is no rightAligned, you should call with the flex space already applied
	public static void BeginDialogButtonArea(Rect area)
	{
		BeginDialogButtonArea(area, true);
	}
	
	public static void BeginDialogButtonArea(Rect area, bool rightAligned)
	{
		BeginDialogButtonArea(area, rightAligned, true);
	}
	
	public static void BeginDialogButtonArea(Rect area, bool rightAligned, bool useFlexibleSpace)
	{
		// The flexible space pushes the button row to the bottom of the enclosing vertical group.
		// Example: area width 400 gives a 360-wide separator and a 370-wide row with 10 pixels of
		// left space.
		if(useFlexibleSpace)
			GUILayout.FlexibleSpace ();
		
		DrawHorizontalSeparator(GUILayout.Width(area.width - dialogRSpace - 10));
			
		GUILayout.BeginHorizontal(GUILayout.Width(area.width - dialogRSpace));
		GUILayout.Space(10);
		
		// A flexible space before the buttons pushes them to the right; EndDialogButtonArea must
		// close the row.
		if(rightAligned)
			GUILayout.FlexibleSpace();
	}
	public static void EndDialogButtonArea()
	{
		// Adds the right margin, closes the row opened by BeginDialogButtonArea, then adds the
		// bottom margin.
		GUILayout.Space (dialogLSpace);
		GUILayout.EndHorizontal();		
		GUILayout.Space (dialogBSpace);
	}
	#endregion
	#endregion
	#region Separators
	public static void DrawHorizontalSeparator(params GUILayoutOption[] options)
	{
		// Separators are empty labels whose style background is tinted through backgroundColor;
		// the defaults are the "HSeparator" or "VSeparator" style and Interface.XA9A9A9.
		DrawHorizontalSeparator(Interface.Skin.GetStyle("HSeparator"), Interface.XA9A9A9, options);
	}
		
	public static void DrawHorizontalSeparator(GUIStyle style, params GUILayoutOption[] options)
	{
		DrawHorizontalSeparator(style, Interface.XA9A9A9, options);
	}
	
	public static void DrawHorizontalSeparator(Color tintColor, params GUILayoutOption[] options)
	{
		DrawHorizontalSeparator(Interface.Skin.GetStyle("HSeparator"), tintColor, options);
	}
		
	public static void DrawHorizontalSeparator(GUIStyle style, Color tintColor, params GUILayoutOption[] options)
	{
		Color prevColor = GUI.backgroundColor;
		GUI.backgroundColor = tintColor;
		GUILayout.Label(string.Empty, style, options);
		GUI.backgroundColor = prevColor;
	}
	
	//VERTICAL
	public static void DrawVerticalSeparator(params GUILayoutOption[] options)
	{
		DrawVerticalSeparator(Interface.Skin.GetStyle("VSeparator"), Interface.XA9A9A9, options);
	}
	
	public static void DrawVerticalSeparator(GUIStyle style, params GUILayoutOption[] options)
	{
		DrawVerticalSeparator(style, Interface.XA9A9A9, options);
	}
	
	public static void DrawVerticalSeparator(Color tintColor, params GUILayoutOption[] options)
	{
		DrawVerticalSeparator(Interface.Skin.GetStyle("VSeparator"), tintColor, options);
	}
		
	public static void DrawVerticalSeparator(GUIStyle style, Color tintColor, params GUILayoutOption[] options)
	{
		Color prevColor = GUI.backgroundColor;
		GUI.backgroundColor = tintColor;
		GUILayout.Label(string.Empty, style, options);
		GUI.backgroundColor = prevColor;
	}
	#endregion
	#region Toggle
	public static bool ToggleOnOff(bool toggle, params GUILayoutOption[] options)
	{
		// Shows On and Off as two toggles that act like radio buttons.
		return Toggle(toggle, "On", "Off", options);
	}
	
	//Just an atmo toggle, if you want it with an off option
	//use "" as off
	public static bool Toggle(bool toggle, string on, string off, params GUILayoutOption[] options)
	{
		if(!CheckAtmoSkin())
			return toggle;

		// The backups hold the values before drawing, so only a toggle that was just switched on
		// changes the result. Example: with toggle true, clicking Off makes toggleOff true against
		// a backup of false, so false is returned. Clicking the checked toggle only unchecks it,
		// which leaves the value as it was.
		bool toggleOn  = toggle;
		bool toggleOff = !toggle;
		
		bool backupToggleOn  = toggleOn;
		bool backupToggleOff = toggleOff;
		
		GUILayout.BeginHorizontal();
			toggleOn = GUILayout.Toggle(toggle, string.Empty, options);
			// The layout options apply to both toggles and both labels.
			GUILayout.Label(on, Skins.AtmoSkin.OPMiniOption, options);
		
			GUILayout.Space(25);
		
			toggleOff = GUILayout.Toggle(!toggle, string.Empty, options);
			GUILayout.Label(off, Skins.AtmoSkin.OPMiniOption, options);
		GUILayout.EndHorizontal();
		
		if(toggleOn && toggleOn != backupToggleOn)
			return true;
		if(toggleOff && toggleOff != backupToggleOff)
			return false;
		
		return toggle;
	}	
	
	public static bool Toggle(bool var, GUIContent content, GUIStyle style, params GUILayoutOption[] options)
	{
		GUIStyle s = style;
		// While var is true, a copy of the style shows its active background in the normal and
		// hover states, so the button looks held down; a click flips the value.
		if(var)
		{
			s = new GUIStyle(style);
			s.normal.background = s.active.background;
			s.hover.background 	= s.active.background;			
		}		
		
		if(GUILayout.Button(content, s, options))
			var = !var;		
		
		return var;
	}
	
	//Disposable button, great for tabs
	public static void LabelToggle(bool var, GUIContent content, GUIStyle style, params GUILayoutOption[] options)
	{
		// Same pressed look as the Toggle button but drawn as a label, so it never handles clicks
		// and only shows the state.
		GUIStyle s = style;
		if(var)
		{
			s = new GUIStyle(style);
			s.normal.background = s.active.background;
			s.hover.background = s.active.background;			
		}		
		
		GUILayout.Label(content, s, options);
	}
	
	#endregion 
	#region Fills
	public static void FillScreen(Color color)
	{
		Color prevColor = GUI.backgroundColor;
		
		GUI.backgroundColor = color;
	
		// Covers the whole screen with the current skin's default box style, tinted by color.
		GUI.Box(new Rect(0, 0, Screen.width, Screen.height), string.Empty);
		
		GUI.backgroundColor = prevColor;
	}

	public static void FillRect(Rect rect, Color color, int passCount)
	{
		Color prevColor = GUI.backgroundColor;
		
		GUI.backgroundColor = color;
		
		//Stack box on box to force opacity to occur
		for(int i = 0; i < passCount; i++)
			GUI.Box(rect, string.Empty, Interface.Instance.customSkin.box);
		
		GUI.backgroundColor = prevColor;
	}
	#endregion
	#region Colored Text
 	public static void DrawColoredText(Rect area, string text, float alphaValue, Color shadowColor, GUIStyle style)
	{
		// The regex's set includes '^', so the "^^" prefix matches at index 0 and gives text
		// before the first code a code of its own.
		text = string.Format("{0}{1}", "^^", text);
		
		// Placeholders are replaced with live values and with the names of the bound keys.
		text = text.Replace("%name", Game.GuestMode ? "Guest User" : Net.LoginName);
		text = text.Replace("%score", (NetPlayer.Me ? NetPlayer.Me.Score : 0).ToString());
		text = text.Replace("%time", Rulebook.Timer);
		text = text.Replace("%seconds", Rulebook.RemainingTime.ToString());
		
		text = text.Replace("%jump", InputEx.jump.Key.ToString());
		text = text.Replace("%equip", InputEx.equip.Key.ToString());
		text = text.Replace("%reload", InputEx.reload.Key.ToString());
		text = text.Replace("%use", InputEx.use.Key.ToString());
		text = text.Replace("%forward", InputEx.forward.Key.ToString());
		text = text.Replace("%backwards", InputEx.backward.Key.ToString());
		text = text.Replace("%left", InputEx.strafeLeft.Key.ToString());
		text = text.Replace("%right", InputEx.strafeRight.Key.ToString());
		
		Match m = colorHeader.Match(text);
		
		// Pieces are laid out from (0,0) in the current GUI group; area supplies only the wrap
		// width.
		Rect rect = new Rect(0, 0, 0, 0);
		// The size of "l" gives the starting line height and the width added for each trailing
		// space.
		Vector2 biggerSize = style.CalcSize(new GUIContent("l"));
		float lineHeight = biggerSize.y;
		
		while(m.Success)
		{
			Color textColor = StringUtils.ColorFromText(m.Value);
			// alphaValue replaces the alpha that comes from the colour code; a non-clear shadow
			// gets the same alpha.
			textColor.a = alphaValue;
			
			if(!ColorEx.Equals(shadowColor, Color.clear))
				shadowColor.a = alphaValue;
			
			// The segment starts after the two-character code and runs to the next match or the
			// end. Example: "Hi ^RBob" becomes "^^Hi ^RBob", which gives segments "Hi " and "Bob".
			int subStart = m.Index + 2;
			
			m = m.NextMatch();
			
			int subLength = (m.Success ? m.Index : text.Length) - subStart;
				
			string subString = text.Substring(subStart, subLength);
			
			// A code directly followed by another code gives an empty segment, which is skipped; m
			// has already moved to the next match.
			if(subString.Length == 0)
				continue;
			
			int substrPos = 0;
			int length = 0;
			int failCheck = 0;
			//Go through the string just if it belongs. 
			//This is necessary to treat the email, and the real new lines differently 
			//and also show our warning message.
			do
			{
				bool newLine = false;
				
				// Each piece runs to the next newline in the segment, or to the segment's end.
				int substrEndLine = subString.IndexOf('\n', substrPos);
				
				length = (substrEndLine > 0 ? substrEndLine : subString.Length ) - substrPos;
				
				string realSub = subString.Substring(substrPos, length);
				
				Vector2 calcSize = style.CalcSize(new GUIContent(realSub));
				
				//A very ugly way to count good the spaces in the end and beggining of a string
				//A bad parse from unity causes them not to be counted properly
				calcSize.x += biggerSize.x * (realSub.Length - realSub.TrimEnd(' ').Length);
				
				//If you are into infinite loops, to test this try forcing the text_area to be smaller
				if(failCheck++ > 100)
				{
					DebugEx.LogError("Failsafing colored label\n" + subString + " length: " + subString.Length + "\n" +
					                 realSub + " length: " + realSub.Length + "\n" + rect.x + " + " + calcSize.x + " > " + area.width);
					break;
				}
				
				// When the piece would overflow the line, the code looks for the longest prefix
				// that ends just before a '.', ',' or space and still fits.
				if(rect.x + calcSize.x > area.width)
				{
					bool subOneWorked = false;
					int substrLimitPos = subString.IndexOfAny(new char[] {'.', ',', ' '}, substrPos);
					//This time before we just break the text, we try to split it. Looking up to which is the larger string that coulnd possibly fit
					do
					{
						// IndexOfAny returns -1 when no break character is left, which makes the
						// difference negative; the limit is then set to the segment end and the
						// search stops.
						if(substrLimitPos - substrPos < 0)
						{
							substrLimitPos = subString.Length;
							break;
						}
						
						string littleWord = subString.Substring(substrPos, substrLimitPos - substrPos);
						
						calcSize = style.CalcSize(new GUIContent(littleWord));
						
						calcSize.x += biggerSize.x * (littleWord.Length - littleWord.TrimEnd(' ').Length);
						
						// Each prefix that fits updates length and moves on to the next break
						// character; the loop stops at the first prefix that does not fit.
						if(rect.x + calcSize.x < area.width)
						{
							subOneWorked = true;
							length = substrLimitPos - substrPos;
							
							//Locate the next limit			
							substrLimitPos = subString.IndexOfAny(new char[] {'.', ',', ' '}, substrLimitPos + 1);						
						}
					}
					while(rect.x + calcSize.x < area.width);
					
					{
						//Sometimes we have a very large sentence, and no place to break it just after the coma
						//We consider then that the position when we should break the lines is: the end portion of
						//the longest string that can fit into the painel.
						//We now that this string is longer than the one which couldn't fit because it's previous
						//location would be where the ',', '.' or ' ' are.
						if(!subOneWorked)
						{
							// When no break point fits, the code shrinks one character at a time
							// from the limit until a prefix fits; if none fits, length stays at
							// the whole piece.
							for(int i = substrLimitPos - substrPos; i > 0; i--)
							{
								string test = subString.Substring(substrPos, i);
								calcSize = style.CalcSize(new GUIContent(test));
								
								calcSize.x += biggerSize.x * (test.Length - test.TrimEnd(' ').Length);								
								
								if(rect.x + calcSize.x < area.width)
								{
									length = i;
									break;
								}
							}
						}
					}
					// Forces a line break after this piece is drawn.
					newLine = true;
				}
				
				string newSubstr = subString.Substring(substrPos, length);
				// Moves past the piece, plus the newline itself when the piece ended exactly on
				// it.
				substrPos += length + (substrEndLine > 0 && substrPos + length == substrEndLine ? 1 : 0);
				
				rect.width = calcSize.x;
				rect.height = calcSize.y;
				
				// Each piece is drawn with the rect Label overload, so the outline shadow applies
				// per piece.
				Label(rect, newSubstr, style, textColor, shadowColor);
				
				rect.x += calcSize.x;
				
				// A wrap or a real newline returns x to 0 and moves y down by the piece height,
				// which also adds to lineHeight for the final layout reservation.
				if(newLine || substrEndLine > 0)
				{
					rect.x = 0;
					rect.y += calcSize.y;
					lineHeight += calcSize.y;
				}
				
			}while(substrPos != subString.Length);
		}
		
		//This gets rid of GUILayout complaining about the area regarding a few warnings			
		GUILayoutUtility.GetRect(area.x, lineHeight);
	}
	#endregion
	#region WebLinks
	public static bool WebLink(string url, int length, params GUILayoutOption[] options)
	{
		if(!CheckAtmoSkin())
			return false;
		
		// These overloads default to linkColor, AtmoSkin's OPTitle style and a selectable field,
		// and return false while that skin is missing.
		return WebLink(url, length, linkColor, Skins.AtmoSkin.OPTitle, true, options);	
	}
	public static bool WebLink(string url, int length, Color color, params GUILayoutOption[] options)
	{	
		if(!CheckAtmoSkin())
			return false;

		return WebLink(url, length, color, Skins.AtmoSkin.OPTitle, true, options);	
	}
	public static bool WebLink(string url, int length, Color color, GUIStyle style, params GUILayoutOption[] options)
	{	
		if(!CheckAtmoSkin())
			return false;

		return WebLink(url, length, color, style, true, options);
	}	
	public static bool WebLink(string url, int length, Color color, bool isSelectable, params GUILayoutOption[] options)
	{
		if(!CheckAtmoSkin())
			return false;

		return WebLink(url, length, color, Skins.AtmoSkin.OPTitle, isSelectable, options);	
	}	
	public static bool WebLink(string url, int length, Color color, GUIStyle style, bool isSelectable, params GUILayoutOption[] options)
	{
        Color temp = GUI.contentColor;
        GUI.contentColor = color;
		
        Rect urlPos = GUILayoutUtility.GetRect(new GUIContent(url), style, options);        
        // The event type is read before drawing, because the text field or label may use the event
        // and turn its type into Used.
        EventType curEvent = Event.current.type;
        
		// Naming the control after the URL lets it take focus. A selectable link is a TextField
		// whose result is discarded, so its text can be selected but edits are not kept.
		GUI.SetNextControlName(url);
				
		if(isSelectable)
			GUI.TextField(urlPos, url, style);
		else
			GUI.Label(urlPos, url, style);
		
        GUI.contentColor = temp;
				      
        if(urlPos.Contains(Cursor.Position))
        {
            // The cursor shows the web-link shape while over the link and the normal shape
            // otherwise.
            Cursor.Show(CursorType.weblink);
			// A MouseUp returns true only after a MouseDown on this link with no drag in between.
			if(curEvent == EventType.MouseDown)
				linksStates[url] = true;
			else if(curEvent == EventType.MouseDrag)
				linksStates[url] = false;
            else if((curEvent == EventType.MouseUp) && linksStates.ContainsKey(url) && linksStates[url])
				return true;
        }
        else
        {
            Cursor.Show(CursorType.normal);
        }		
		return false;
	}
	#endregion
	#region Password Fields
	static public string PasswordField(string password, char maskChar, int maxChars, GUIStyle style, params GUILayoutOption[] options)
	{
	    string bogusPassword = string.Empty;
	
	    // The masked string is shown only on Repaint and MouseDown, so the field draws asterisks
	    // and places the caret from their widths, while keyboard events edit the real password.
	    // Example: "abc" with '*' shows "***".
	    if (Event.current.type == EventType.Repaint || Event.current.type == EventType.MouseDown)
	    {
	        for (int i = 0; i < password.Length; i++)
	        {
	            bogusPassword += maskChar;
	        }
	    }
	    else
	    {
	        bogusPassword = password;
	    }
	
	    // GUI.changed is reset so that only an edit in this field replaces the password.
	    GUI.changed = false;
	
	    bogusPassword = GUI.TextField(GUILayoutUtility.GetRect(new GUIContent(bogusPassword), style, options), bogusPassword, maxChars, style);
	
	    if (GUI.changed) 
	        password = bogusPassword;
	
	    return password;
	}		
	#endregion
	#region BeginCentered
	public static void BeginCentered()
	{
		// The flexible spaces around a horizontal group inside a vertical group centre the content
		// on both axes; EndCentered must close both groups.
		GUILayout.BeginVertical(); //V1
		GUILayout.FlexibleSpace(); //V1	
		
		GUILayout.BeginHorizontal();//H1
		GUILayout.FlexibleSpace();	//H1
	}
	
	public static void EndCentered()
	{
		GUILayout.FlexibleSpace();		
		GUILayout.EndHorizontal(); 	//H1
		
		GUILayout.FlexibleSpace();		
		GUILayout.EndVertical();	//V1
	}
	#endregion
	
	#region Miscellaneous controls

    // Draws a spinning box on the GUI
    public static int DrawSpinBox(int value, int minValue, int maxValue)
    {
        // The up and down arrows change the value by 1 and clamp it to the range; a value passed
        // in outside the range stays as it is until an arrow is pressed. Example: 5 with a maximum
        // of 5 stays 5 when up is pressed.
        GUILayout.BeginVertical();
        if (GUILayout.Button("", Skins.AtmoSkin.ArrowSliderUp))
        {
            value++;
            value = Mathf.Clamp(value, minValue, maxValue);
        }
        // The text field's return is discarded, so it only displays the value in a 20-pixel-wide
        // box.
        GUILayout.TextField(value.ToString(), Skins.AtmoSkin.TextFieldCenteredDark, GUILayout.Width(20));
	    if (GUILayout.Button("", Skins.AtmoSkin.ArrowSliderDown))
	    {
	        value--;
	        value = Mathf.Clamp(value, minValue, maxValue);
	    }
        GUILayout.EndVertical();
        return value;
    }

	#endregion
}
