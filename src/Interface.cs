/*
 * Holds inspector-assigned textures, colors, skins and label widths on one scene object and
 * exposes them through static getters that read the static instance set in Awake. The dialog
 * helpers store their title, text and button state in static fields, then hand a static draw
 * method to Popup.Create, and that draw method reads those fields whenever it is drawn. These
 * static fields hold the content of one message dialog at a time, so every open message dialog
 * draws the values set by the latest Create call. The leave and link dialogs follow the same
 * pattern with their own fields.
 */
using UnityEngine;

public class Interface : MonoBehaviour {

	public Texture2D EditorDownloading_big_blue;
	public Texture2D EditorDownloading_small_gray;
	public Texture2D EditorDownloading_big_gray;

	/// <summary>
	/// Set in Awake. Most static getters dereference it directly, so reading them before Awake
	/// throws; Skin, CCExtendedSkin and the two screenshot getters return null instead.
	/// </summary>
	private static Interface instance = null;
	public static Texture2D LevelBrowserNextArrow { get { return instance.levelBrowserNextArrow; } }
	public static Texture2D LevelBrowserPrevArrow { get { return instance.levelBrowserPrevArrow; } }

	public Texture2D screenshot_not_found_small;
	public Texture2D screenshot_not_found_big;

	public Texture2D levelBrowserNextArrow;
	public Texture2D levelBrowserPrevArrow;

	public Texture2D pingVL;
	public Texture2D pingL;
	public Texture2D pingM;
	public Texture2D pingH;

	public Texture2D[] sights;

	public GUISkin customSkin;
	public GUISkin ccExtendedSkin;

	#region Ping Icons
	public static Texture2D PingVeryLow { get { return instance.pingVL; } }
	public static Texture2D PingLow { get { return instance.pingL; } }
	public static Texture2D PingMedium { get { return instance.pingM; } }
	public static Texture2D PingHigh { get { return instance.pingH; } }
	#endregion
	
	#region Sights
	/// <summary>
	/// Falls back to the first sight when Options.SelectedSight is past the end of the array: with
	/// 3 sights and a selection of 5, sights[0] is returned.
	/// </summary>
	public static Texture2D SelectedSight {
		get {
			if(instance && Options.SelectedSight < instance.sights.Length) {
				return instance.sights[Options.SelectedSight];
			} else {
				return instance.sights[0];
			}
		} 
	}
	#endregion

	#region Screenshot not found images
	public static Texture2D ScreenshotNotFoundSmall {
		get {
			if(instance == null) {
				DebugEx.LogError("Tying to get ScreenshotNotFoundSmall, but LevelBrowser was not awakened yet");
				return null;
			}
			return instance.screenshot_not_found_small;
		}
	}
	public static Texture2D ScreenshotNotFoundBig {
		get {
			if(instance == null) {
				DebugEx.LogError("Tying to get ScreenshotNotFoundBig, but Interface was not awakened yet");
				return null;
			}
			return instance.screenshot_not_found_big;
		}
	}
	#endregion
	
	/// <summary>
	/// Goes through GUILayoutEx.LabelStyle on every read, with size 15, normal font style,
	/// middle-right anchoring and the semibold dynamic label as its base.
	/// </summary>
	public static GUIStyle Label15SemiBoldMiddleRight { get { return GUILayoutEx.LabelStyle(15, FontStyle.Normal, TextAnchor.MiddleRight, false, Skins.AtmoSkin.LabelSemiboldDynamic); } }

	#region Color Styles
	public Color x0C81BC = Color.white;
	public Color xB2B2B2 = Color.white;
	public Color x4C4C4C = Color.white;
	public Color xA9A9A9 = Color.white;
	public Color xFFFFFF28 = Color.white;
	public Color xFFFFFF7F = Color.white;
	public Color x303030 = Color.white;
	public Color x000000E6 = Color.white;
	public Color x3F3F3F = Color.white;
	public Color xFF9400 = Color.white;
	public Color xF56A17 = Color.white;
	public Color x666666 = Color.white;
	public Color headerTextColor = Color.white;
	public Color ratingBackground = Color.white;

	public static Color X0C81BC { get { return instance.x0C81BC; } }
	public static Color XB2B2B2 { get { return instance.xB2B2B2; } }
	public static Color X4C4C4C { get { return instance.x4C4C4C; } }
	public static Color XA9A9A9 { get { return instance.xA9A9A9; } }
	public static Color XFFFFFF28 { get { return instance.xFFFFFF28; } }
	public static Color XFFFFFF7F { get { return instance.xFFFFFF7F; } }
	public static Color X303030 { get { return instance.x303030; } }
	public static Color X000000E6 { get { return instance.x000000E6; } }
	public static Color X3F3F3F { get { return instance.x3F3F3F; } }
	public static Color XFF9400 { get { return instance.xFF9400; } }
	public static Color XF56A17 { get { return instance.xF56A17; } }
	public static Color X666666 { get { return instance.x666666; } }
	public static Color HeaderTextColor { get { return instance.headerTextColor; } }
	public static Color RatingBackground { get { return instance.ratingBackground; } }
	#endregion

	#region GUISkin dynamic label sizes
	public float publicLabelWidth = 50;
	public float joinLabelWidth = 45;
	public float pingLabelWidth = 10;
	public float friendLabelWidth = 90;
	public float hostLabelWidth = 90;
	public float playersLabelWidth = 30;
	public float modeLabelWidth = 30;
	public float sessionNameLabelWidth = 0;

	public static float PublicLabelWidth { get { return instance.publicLabelWidth; } }
	public static float JoinLabelWidth { get { return instance.joinLabelWidth; } }
	public static float PingLabelWidth { get { return instance.pingLabelWidth; } }
	public static float FriendLabelWidth { get { return instance.friendLabelWidth; } }
	public static float HostLabelWidth { get { return instance.hostLabelWidth; } }
	public static float PlayersLabelWidth { get { return instance.playersLabelWidth; } }
	public static float ModeLabelWidth { get { return instance.modeLabelWidth; } }
	public static float SessionNameLabelWidth { get { return instance.sessionNameLabelWidth; } }
	#endregion

    /// <summary>
    /// Gets the instance.
    /// </summary>
    /// <value>
    /// The instance.
    /// </value>
	public static Interface Instance {
		get { return instance; }
	}

	/// <summary>
	/// Gets the skin.
	/// </summary>
	/// <value>
	/// The skin.
	/// </value>
	public static GUISkin Skin {
		get {
			return instance ? instance.customSkin : null;
		}
	}
	
	

	public static GUISkin CCExtendedSkin {
		get {
			return instance ? instance.ccExtendedSkin : null;
		}
	}
	
	/// <summary>
	/// A second instance is logged but still replaces the first, so the latest object to awaken
	/// serves every static getter.
	/// </summary>
	private void Awake() {
		if(instance != null) {
			DebugEx.LogError("There can be only one Interface instance!", this);
		}
		instance = this;
	}

	public delegate void MessageCallback();

	private static string currentLeaveTitle = string.Empty;
	private static string currentLeaveMsg = string.Empty;
	private static string currentLeaveURL = string.Empty;
	/// <summary>
	/// In standalone builds the URL opens at once with no dialog. Otherwise the strings are stored
	/// for DrawLeaveDialog and a modal 250x200 popup is centred: on a 1024x768 screen it sits at x
	/// 387, y 284.
	/// </summary>
	public static void ShowLeaveDialog(string title, string msg, string url) {
		if(Game.IsStandAlone) {
			Game.OpenURL(url);
		} else {
			currentLeaveTitle = title;
			currentLeaveMsg = msg;
			currentLeaveURL = url;
			Popup.Create(instance, new Popup.Draw(DrawLeaveDialog),
			             new Rect(Screen.width / 2 - 125, Screen.height / 2 - 100, 250, 200),
			             DialogBehaviour.IsModal);
		}
	}

	/// <summary>
	/// Returning DialogAction.Close asks Popup to close the dialog; None keeps it open. Of the two
	/// buttons, only CANCEL clears Cursor.Lock.
	/// </summary>
	private static DialogAction DrawLeaveDialog(Popup popup) {
		DialogAction action = DialogAction.None;
		GUILayoutEx.DrawTitle(popup.area, currentLeaveTitle);
		GUILayoutEx.BeginDialog(popup.area);
		GUILayout.Label(currentLeaveMsg, Skins.AtmoSkin.Label12);
		GUILayoutEx.EndDialog();
		GUILayoutEx.BeginDialogButtonArea(popup.area);
		if(GUILayoutEx.Button("OK", ButtonSound.yes)) {
			Game.OpenURL(currentLeaveURL);
			action = DialogAction.Close;
		}
		if(GUILayoutEx.Button("CANCEL", ButtonSound.no )) {
			Cursor.Lock = false;
			action = DialogAction.Close;
		}
		GUILayoutEx.EndDialogButtonArea();
		return action;
	}
	
	private static string currentDebugTitle = string.Empty;
	private static string currentDebugMsg = string.Empty;
	private static string currentButtonTitle = string.Empty;
	private static MessageCallback currentCallback = null;
	/// <summary>
	/// Set by a custom dialog. The plain CreateMessageDialog resets it to true.
	/// </summary>
	private static bool mustClose = true;

	/// <summary>
	/// When false, MsgDialog draws no button at all, so the dialog offers no button of its own to
	/// close it.
	/// </summary>
	private static bool hasDebugOkButton = false;
	
	private static bool quitsApp = false;
	
	/// <summary>
	/// Clears the button title and callback and sets mustClose back to true, so values left by an
	/// earlier custom dialog don't leak into this one. Unlike the custom variant, it returns the
	/// created Popup.
	/// </summary>
	public static Popup CreateMessageDialog(MonoBehaviour mb, Rect area, string title, string msg, bool hasOkButton) {
		Cursor.Lock = false;
		hasDebugOkButton = hasOkButton;
		currentDebugTitle = title;
		currentDebugMsg = msg;
		currentButtonTitle = string.Empty;
		currentCallback = null;
		mustClose = true;
		return Popup.Create(mb, new Popup.Draw(MsgDialog),
			area,
			DialogBehaviour.IsModal | DialogBehaviour.FadesBackground | DialogBehaviour.CanBeDragged);
	}
	
	public static void CreateMessageDialog(MonoBehaviour mb, Rect area, string title, string msg) {
		CreateMessageDialog(mb, area, title, msg, true);
	}
	
	public static void CreateCustomMessageDialog(MonoBehaviour mb, Rect area, string title, string msg, string buttonTitle, MessageCallback action_cb) {
		CreateCustomMessageDialog(mb, area, title, msg, buttonTitle, action_cb, true);
	}
	
	/// <summary>
	/// The mustClose parameter shadows the static field of the same name, which is why the
	/// assignment below qualifies the field with the class name. The OK button is always shown
	/// here.
	/// </summary>
	public static void CreateCustomMessageDialog(MonoBehaviour mb, Rect area, string title, string msg, string buttonTitle, MessageCallback action_cb, bool mustClose) {
        Cursor.Lock = false;
		hasDebugOkButton = true;
		currentDebugTitle = title;
		currentDebugMsg = msg;
		currentButtonTitle = buttonTitle;
		currentCallback = action_cb;
		Interface.mustClose = mustClose;
		Popup.Create(mb, new Popup.Draw(MsgDialog),
			area,
			DialogBehaviour.IsModal | DialogBehaviour.FadesBackground | DialogBehaviour.CanBeDragged);
	}
	
	/// <summary>
	/// Cursor.Lock is cleared on every Layout event, so the cursor stays unlocked for as long as
	/// the dialog is drawn. The button reads "CLOSE" unless a custom title was set. The callback
	/// runs before the close decision, and when mustClose is false the dialog stays open after the
	/// callback.
	/// </summary>
	private static DialogAction MsgDialog(Popup popup) {
		
		if(Event.current.type == EventType.Layout) {
			Cursor.Lock = false;
		}
		DialogAction action = DialogAction.None;
		GUILayoutEx.DrawTitle(popup.area, currentDebugTitle);
		GUILayoutEx.BeginDialog(popup.area);
		// Skin is null when no Interface instance exists, so this line needs Awake to have run.
		GUIStyle labelStyle = GUILayoutEx.LabelStyle(12, FontStyle.Normal, TextAnchor.UpperLeft, true, Skin.GetStyle("LabelMediumDynamic"));
		GUILayout.Label(currentDebugMsg, labelStyle);
		GUILayoutEx.EndDialog();
		GUILayoutEx.BeginDialogButtonArea(popup.area);
		if(hasDebugOkButton) {
			if(GUILayoutEx.Button(currentButtonTitle != string.Empty ? currentButtonTitle : "CLOSE", ButtonSound.yes)) {
				if(currentCallback!= null) {
					currentCallback();
				}
				if(mustClose) {
					action = DialogAction.Close;
					if(quitsApp && Game.IsStandAlone) {
						Application.Quit();
					}
				}
			}
		}
		GUILayoutEx.EndDialogButtonArea();
		return action;
	}
	
	public static Popup ShowMessage(string title, string text, bool hasOkButton, float width, float height) {
		// Only one message at a time: if the instance already carries a Popup component, nothing
		// is shown and null is returned, so callers must handle null. With the default 350x250
		// size on a 1280x720 screen, the rect starts at x 465, y 235.
		if(instance.GetComponent<Popup>() == null) {
            Cursor.Lock = false;
            return CreateMessageDialog(instance, new Rect(Screen.width / 2 - width / 2, Screen.height / 2 - height / 2, width, height),
			                           title, text, hasOkButton);
		} else {
			return null;
		}
	}
	
	public static Popup ShowMessage(string title, string text, bool hasOkButton) {
		return ShowMessage(title, text, hasOkButton, 350, 250);
	}

	public static Popup ShowMessage(string title, string text) {
		return ShowMessage(title, text, true);
	}
	
	public static Popup ShowError(string text) {
		return ShowMessage("Oops!", text, true);
	}
	
	/// <summary>
	/// Does not check for an existing Popup, unlike ShowMessage. The button reads QUIT and runs
	/// QuitAction, and the dialog then closes because mustClose is passed as true.
	/// </summary>
	public static void ShowQuitError(string text, float width, float height) {
		CreateCustomMessageDialog(instance, new Rect(Screen.width / 2 - width / 2, Screen.height / 2 - height / 2, width, height),
		                           "Oops!", text, "QUIT", QuitAction, true);
	}

	/// <summary>
	/// In dev mode the application is not quit, but the dialog still closes.
	/// </summary>
	static void QuitAction() {
		if(!Game.DevMode) {
			Application.Quit();
		}
	}
	
	/// <summary>
	/// Wraps the text in a fixed sentence: "save" becomes "There was a problem with: save. Please
	/// try again later."
	/// </summary>
	public static void ShowErrorLite(string innerText, bool hasOkButton) {
		ShowMessage("Oops!", "There was a problem with: " + innerText + ". Please try again later.", hasOkButton);
	}
	
	public static void ShowErrorLite(string innerText) {
		ShowErrorLite(innerText, true);
	}

	#region VERIFICATION
	/// <summary>
	/// Opens the dialog first and then re-requests the local player info. The draw method checks
	/// IsVerified each time it draws, so the text switches to the verified message once that info
	/// changes.
	/// </summary>
	public static void ShowVerifiedRestriction() {
		Popup.Create(instance, new Popup.Draw(DrawVerifiedRestriction), new Rect((Screen.width - 450) / 2, (Screen.height - 240) / 2, 450, 240));
		Game.ReRequestLocalPlayerInfo();
	}

	private static DialogAction DrawVerifiedRestriction(Popup popup) {
		DialogAction action = DialogAction.None;
		string msgTitle = "Account Verification";
		GUILayoutEx.DrawTitle(popup.area, msgTitle);
		GUILayoutEx.BeginDialog(popup.area);
		if (User.LocalPlayerInfo.IsVerified) {
			GUILayout.Label("Your account has been verified!", Skins.AtmoSkin.Label14);
		} else {
			GUILayout.Label("In order to upload levels, save drafts, post comments or rate levels, you need to verify your account first. Please, verify your e-mail.", Skins.AtmoSkin.Label14);
			GUILayout.Space(15);
			if (!Game.IsSocial) {
				GUILayout.Label("You can access your account page here:", Skins.AtmoSkin.Label14);
				// Falls back to a placeholder name in the link when there is no local player.
				string playerName = User.localPlayer != null ? User.localPlayer.name : "[USERNAME]";
				string link = "http://www.gamesite.example/profile/" + playerName + "?section=ACCOUNT";
				if (GUILayoutEx.WebLink(link, 100)) {
					// With Design active, the link goes through the confirmation dialog, and this
					// dialog closes only if that confirmation actually opened. Otherwise the leave
					// dialog is shown and this one stays open.
					if (Design.IsActive) {
						if (ShowOpenLinkVerification(link)) {
							action = DialogAction.Close;
						}
					} else {
						string title = Game.IsStandAlone ? "Message" : "Leaving Game";
						string msg = Game.IsStandAlone ?
							"Atmosphir window will be minimized and your default web browser will load the account page."
								: "You are about to leave the game and load the account page.";
						ShowLeaveDialog(title, msg, link);
					}
				}
			}
		}
		GUILayout.Space(-30);
		GUILayoutEx.EndDialog(true);
		
		GUILayoutEx.BeginDialogButtonArea(popup.area);
		GUILayout.FlexibleSpace();
		if (GUILayoutEx.Button("OKAY", ButtonSound.yes)) {
			action = DialogAction.Close;
		}
		GUILayoutEx.EndDialogButtonArea();
		return action;
	}
	
	/// <summary>
	/// Non-empty while a link confirmation is open. It blocks a second confirmation and is cleared
	/// by either button in DrawOpenLinkVerification.
	/// </summary>
	static string openLink = string.Empty;
	public static bool ShowOpenLinkVerification(string link) {
		if (openLink != string.Empty) {
			DebugEx.LogError("Cannot show an open link verification dialog for: " + link + " because there is already showing one for: " + openLink);
			return false;
		}
		openLink = link;
		Popup.Create(instance, new Popup.Draw(DrawOpenLinkVerification), new Rect((Screen.width - 400) / 2, (Screen.height - 240) / 2, 400, 220));
		return true;
	}
	
	private static DialogAction DrawOpenLinkVerification(Popup popup) {
		DialogAction action = DialogAction.None;
		string msgTitle = Game.IsStandAlone ? "Message" : "You are leaving the game";
		GUILayoutEx.DrawTitle(popup.area, msgTitle);
		GUILayoutEx.BeginDialog(popup.area);
		string msg =
			Game.IsStandAlone ? "Atmosphir window will be minimized and your default web browser will open the account " +
				"page." : "All unsaved progress will be lost. Are you sure you want to leave the game?";
		GUILayout.Label(msg, Skins.AtmoSkin.Label14);
		GUILayoutEx.EndDialog(true);
		
		GUILayoutEx.BeginDialogButtonArea(popup.area);
		GUILayout.FlexibleSpace();
		// Both buttons close the dialog and clear openLink; only YES opens the stored URL before
		// clearing it.
		if (GUILayoutEx.Button("YES", ButtonSound.yes)) {
			Game.OpenURL(openLink);
			action = DialogAction.Close;
			openLink = string.Empty;
		}
		if (GUILayoutEx.Button("CANCEL", ButtonSound.yes)) {
			action = DialogAction.Close;
			openLink = string.Empty;
		}

		GUILayoutEx.EndDialogButtonArea();
		return action;
	}
	#endregion
}
