/*
 * Runs the main menu bar as a persistent popup that slides up from the bottom edge, plus the
 * quick-play, session-list, welcome, message and network-warning dialogs it opens. Button clicks
 * pick a button page (main, game type, cooperative or competitive matchmaking), and a new page is
 * swapped in by sliding the buttons off to the right and back. Matchmaking asks for the active
 * session list. A coroutine then drops sessions the player is already in, pings each session's
 * local addresses, sorts the result and writes it back to Net.SessionList. Quick play then tries
 * hosts in that order, while the list dialog lets the player pick one. State is shared between the
 * immediate-mode GUI callbacks and the coroutines only through static fields, mainly
 * sessionListState, cancelQuickPlay, filteringFriends and the slide fields.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

public class MainMenu {
	
	/// <summary>
	/// The button page GuiDrawButtons draws. Clicks change it through ToSetButtonState so the swap
	/// happens while the buttons are off-screen; CreateDialog sets it directly.
	/// </summary>
	public enum MainMenuButtonState {
		Main,
		ChooseGameType,
		CooperativeMatchMaking,
		CompetitiveMatchMaking
	}
	
	public const long RED_CARPET_MAP_ID = 21689;
	public const long RED_CARPET_MAP_ASSET_ID = 66048;
	public static MapInfo redCarpetMap = new MapInfo(RED_CARPET_MAP_ID, RED_CARPET_MAP_ASSET_ID);

	public const long CC_MAP_ID = 21689;
	public const long CC_MAP_ASSET_ID = 66048;
	public static MapInfo ccMap = new MapInfo(CC_MAP_ID, CC_MAP_ASSET_ID);
	
	public const long LEVEL_BROWSER_MAP_ID = 21689;
	public const long LEVEL_BROWSER_MAP_ASSET_ID = 66048;
	/// <summary>
	/// The map LoadHomeRoutine loads, either by download or from the local "home" data.
	/// </summary>
	public static MapInfo levelBrowserMap = new MapInfo(LEVEL_BROWSER_MAP_ID, LEVEL_BROWSER_MAP_ASSET_ID);

	public Texture2D pingVL;
	public Texture2D pingL;
	public Texture2D pingM;
	public Texture2D pingH;

    /// <summary>
    /// Rect01 areas initialised to the whole unit square (x 0, y 0, width 1, height 1).
    /// </summary>
    public Rect01 buttonAreaRect = new Rect01( 0, 0, 1, 1 );
    public Rect01 loginAreaRect = new Rect01( 0, 0, 1, 1 );
    private static string customMessage = string.Empty;

    /// <summary>
    /// Pixels of horizontal space inserted before the button column: 0 means the buttons rest in
    /// place, a value near Screen.width pushes them off the right edge.
    /// </summary>
    public static float buttonsDisplacement = 0f;
    /// <summary>
    /// animateButtons is true during the slide-out half; animateButtonsDone is false from the start
    /// of a slide until the buttons are back at 0.
    /// </summary>
    public static bool animateButtons = false;
    public static bool animateButtonsDone = true;
    public static int animateButtonsSpeed = 15;
	public static MainMenuButtonState currentButtonState = MainMenuButtonState.Main;
	/// <summary>
	/// The page to show next. ButtonsAnimation copies it into currentButtonState once the slide-out
	/// reaches the screen width.
	/// </summary>
	private static MainMenuButtonState toSetButtonState = MainMenuButtonState.Main;
	public static Popup mainMenuDialog; 
	/// <summary>
	/// While true the bar slides to, and stays at, its visible height. Setting it false makes the
	/// bar slide below the screen and close, so most menu actions clear it to dismiss the bar.
	/// </summary>
	private static bool openingMainMenuDialog = false;
	
	/// <summary>
	/// Drives what QuickPlay and FilteredSessions show: downloading until a reply, arrived or error
	/// after it, connecting after a Join click, connected once this instance is a client.
	/// </summary>
	enum SessionListState
	{
		downloading,
		arrived,
		error,
		connected,
 		connecting
	}
	
	private static SessionListState sessionListState = SessionListState.downloading;
	/// <summary>
	/// Set by the quick-play CANCEL button. The arrival routine and the connect loop each check it
	/// and reset it to false when they act on it.
	/// </summary>
	private static bool cancelQuickPlay = false;
	/// <summary>
	/// Chooses friends-only filtering after the list arrives, the friend column in the list, and
	/// the dialog title.
	/// </summary>
	private static bool filteringFriends = false;
	private static Vector2 sessionListScrollPosition = Vector2.zero;
	
	/// <summary>
	/// Static code has no MonoBehaviour of its own, so the routine runs on Game.Instance.
	/// </summary>
	public static void LoadHome(bool fromWeb)
	{
		Game.Instance.StartCoroutine(LoadHomeRoutine(fromWeb));
	}
	
	private static IEnumerator LoadHomeRoutine(bool fromWeb)
	{
		// The new load starts only after any earlier map operation ends, and Restore runs only
		// after this load ends.
		while (Map.IsBusy)
			yield return new WaitForEndOfFrame();
		
		if (fromWeb)
		{
			// Both branches first clear the local map and networked instances, so the home map
			// starts on an empty scene.
			Map.EraseAllLocal();
			NetInstance.RemoveAll();
			Map.Load(levelBrowserMap, true); //downloads home
		}
		else
		{
			Map.EraseAllLocal();
			NetInstance.RemoveAll();
			// The local branch assigns currentMap and its id itself before loading the local
			// "home" data.
			Map.currentMap = levelBrowserMap;
			Map.currentMap.id = LEVEL_BROWSER_MAP_ID;
			Map.LoadLocal("home", true, false, true); //load local home
		}
		
		while (Map.IsBusy)
			yield return new WaitForEndOfFrame();
		
		Map.Restore();
	}
	
	/// <summary>
	/// Runs once per repaint while a slide is active, in two phases. Outward, it lerps toward
	/// Screen.width + 25; aiming past the edge lets the value reach the width in finite steps.
	/// Example: width 1000, delta 0.016, speed 15 gives t = 0.24, so 0 goes to 246, then to about
	/// 433. Once the ceiling reaches 1000 it stops and swaps the page. Then it lerps back toward 0,
	/// and when nothing is left to move it marks the slide done.
	/// </summary>
	static void ButtonsAnimation(){
		if(buttonsDisplacement < Screen.width && animateButtons){
			buttonsDisplacement = Mathf.Lerp( buttonsDisplacement, (float)(Screen.width + 25), TimeEx.UpdateDeltaTime * animateButtonsSpeed );
			if (Mathf.Ceil(buttonsDisplacement) >= Screen.width)
			{
				animateButtons = false;
				currentButtonState = ToSetButtonState;
			}
		}else if(buttonsDisplacement > 0 && !animateButtons){
			// Flooring each step lets the return reach exactly 0; a plain lerp toward 0 would only
			// approach it. Example: lerp(1, 0, 0.24) is 0.76, which floors to 0.
			buttonsDisplacement = Mathf.Floor( Mathf.Lerp( buttonsDisplacement, 0, TimeEx.UpdateDeltaTime * animateButtonsSpeed ) );
		}else{
			// Reached only when the displacement is back at 0 with no slide-out pending. This
			// re-arms the start check in DrawMainMenuDialog.
			animateButtonsDone = true;
		}
	}
	
	void WarningTitle()
	{
		// Collects the resource and sound warnings plus any download error text, and draws a red
		// centred label over the middle half of the screen only when the result is non-empty.
		string warningString = string.Empty;

        if ( AtmoResources.HasIncludedPrefabs ) {
			warningString = "Prefabs Included in Scene\n";
		}

        if ( AudioEx.Instance.useSoundsFromResources ) {
			warningString += "Using sounds from resources\n";
		}

        warningString += AtmoResources.DownloadError;

        if ( warningString != string.Empty ) {
            Rect warningArea = new Rect( Screen.width * 0.25f, 0, Screen.width * 0.5f, Screen.height );
            GUI.depth = 0;
            GUILayout.BeginArea( warningArea );
            GUILayout.BeginVertical();
            GUILayout.Space(5);
            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            GUILayoutEx.Label( warningString, Color.red * 2, Color.black );
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            GUILayout.FlexibleSpace();
            GUILayout.EndVertical();
            GUILayout.EndArea();
        }

	}
	
	/// <summary>
	/// Shows whatever text SetCustomMessage stored last, in a centred 400x300 modal dialog.
	/// </summary>
	public static void CustomMessage()
	{
		Popup.Create(
			Game.Instance,
			CustomMessageDialog,
			new Rect(Screen.width/2 - 200, Screen.height/2 - 150, 400, 300),
			behaviour: DialogBehaviour.FadesBackground | DialogBehaviour.KillsLoadingScreen | DialogBehaviour.ESCClosesDialog | DialogBehaviour.IsModal
		);
	}
	
	private static DialogAction CustomMessageDialog(Popup popup)
	{
		DialogAction action = DialogAction.None;
		
		GUILayoutEx.DrawTitle (popup.area, "Message");
		
		GUILayoutEx.BeginDialog(popup.area);
		
		GUILayout.BeginVertical();
		GUILayout.BeginHorizontal();
		GUILayout.FlexibleSpace();
		GUILayout.Label (customMessage, "label20");
		GUILayout.FlexibleSpace();
		GUILayout.EndHorizontal();
		GUILayout.FlexibleSpace();
		GUILayout.EndVertical();

        GUILayoutEx.EndDialog();
		
		GUILayoutEx.BeginDialogButtonArea(popup.area);
		
		if (GUILayoutEx.Button("OK", ButtonSound.yes)) {
			action = DialogAction.Close;
			// The text is cleared on OK, so the next CustomMessage needs a fresh SetCustomMessage.
			customMessage = string.Empty;
		}		
		
		GUILayoutEx.EndDialogButtonArea();
		
		return action;
	}
	
	public static void SetCustomMessage(string message)
	{
		customMessage = message;
	}
	
	
	/// <summary>
	/// Assigning a page does not show it at once. It sets animateButtons, and the swap happens
	/// midway through the slide in ButtonsAnimation.
	/// </summary>
	static MainMenuButtonState ToSetButtonState{
		get{
			return toSetButtonState;
		}
		set{
			toSetButtonState = value;
			animateButtons = true;
		}
	}
	
	
	
	/// <summary>
	/// Opens the bar once. The static reference makes a second call return early with a warning
	/// while a bar is held.
	/// </summary>
	public static void CreateDialog(MonoBehaviour mb)
	{
	    if (mainMenuDialog != null)
	    {
	        DebugEx.LogWarning("Can not open main menu dialog cause it's already open!");
	        return;
	    }
	    
		openingMainMenuDialog = true;
		// Any previous page is dropped without animation, so the bar always opens on the main
		// buttons.
		currentButtonState = MainMenu.MainMenuButtonState.Main;

        // The rect starts at y = Screen.height, fully below the screen, with a height of 127.
        // DrawMainMenuDialog lerps y up to show it.
        mainMenuDialog = Popup.Create(
			mb,
			DrawMainMenuDialog,
            new Rect(0f,Screen.height,Screen.width,127),
			behaviour: DialogBehaviour.KillsLoadingScreen | DialogBehaviour.Persistent
		);
		
		// The welcome dialog appears on the first standalone run only: the flag is cleared in
		// memory and stored as 0 in PlayerPrefs before the dialog opens.
		if (Game.isStandAloneFirstRun) {
			Game.isStandAloneFirstRun = false;
			PlayerPrefs.SetInt("isStandAloneFirstRun", 0);
			
			Popup.Create(
				mb,
				WelcomeToAtmosphirDialog,
				new Rect((Screen.width - 400) * 0.5f, (Screen.height - 250) * 0.5f, 400, 250),
				behaviour: DialogBehaviour.KillsLoadingScreen | DialogBehaviour.ESCClosesDialog | DialogBehaviour.IsModal
			);
		}
	}
	
	/// <summary>
	/// Shows a logged-in or a guest text. Logged-in users get a single OKAY; guests can close, open
	/// the login dialog, or go to registration, and each choice closes this dialog.
	/// </summary>
	private static DialogAction WelcomeToAtmosphirDialog(Popup popup)
	{
		DialogAction action = DialogAction.None;
				
		GUILayoutEx.DrawTitle(popup.area, "Welcome to Atmosphir");
		
		GUILayoutEx.BeginDialog(popup.area);
		
		if (Net.LoggedIn) {
			GUILayout.Label("This is the standalone version of Atmosphir. You are already logged in but if this is not your account you can logout by pressing the logout button in the Main Menu bar and play as a guest, login with your own account or create a new one. Thanks for playing!");
		}else{
			GUILayout.Label("You are playing as a Guest. If you already have an account you can login by clicking the login button placed on the top-right corner. If you don't you can register a new account following a short registration process.");
		}

        GUILayoutEx.EndDialog(true);

        GUILayoutEx.BeginDialogButtonArea(popup.area,false);
		
		if (Net.LoggedIn) {
			
			GUILayout.FlexibleSpace();
			
			if (GUILayout.Button("OKAY", Interface.Skin.button)) {
				action = DialogAction.Close;
			}
			
		}else{
			GUILayout.Space(10f);
			
			if (GUILayout.Button("PLAY AS A GUEST", Interface.Skin.button)) {
				action = DialogAction.Close;
			}
			
			if (GUILayout.Button("LOG IN", Interface.Skin.button)) {
				action = DialogAction.Close;
				Login.CreateDialog(true);
			}
			
			GUILayout.FlexibleSpace();
			
			if (GUILayout.Button("REGISTER", Interface.Skin.button)) {
				action = DialogAction.Close;
				Login.GoToRedCarpet();
			}
		}
		
		GUILayoutEx.EndDialogButtonArea();
		
		return action;
	}
	
	/* --------------------- Draw Main Menu Dialog ------------ */
	
	private static DialogAction DrawMainMenuDialog(Popup popup)
	{
		// Nothing is drawn while the loading screen shows, so the slide and the auto-close also
		// pause.
		if ( LoadingScreen.IsShown )
		    return DialogAction.None;
			
		DialogAction action = DialogAction.None;

        GUILayout.BeginHorizontal( Skins.LevelBrowserSkin.MainMenuBarBg ,GUILayout.Width( popup.area.width ), GUILayout.Height( popup.area.height ));
			GUILayout.Space(10f);
				GUILayout.BeginVertical();
					GUILayout.FlexibleSpace();
						GUILayout.Label(string.Empty, Skins.LevelBrowserSkin.MainMenuLogo, GUILayout.Width(Game.LOGO_WIDTH), GUILayout.Height(Game.LOGO_HEIGHT));
					GUILayout.FlexibleSpace();
						Game.DrawVersion();
						GUILayout.Space(10f);
				GUILayout.EndVertical();
                // The button column is pushed right by the current slide offset, rounded to whole
                // pixels.
                GUILayout.Space(Mathf.Round(buttonsDisplacement));
				GUILayout.BeginVertical();
					GUILayout.Space(20f);
                    GUILayout.BeginHorizontal();
                        GuiDrawButtons(popup.ownerMB);
                        // On pages other than Main, flexible space here and after the connection
                        // block keeps the buttons and the offline box apart.
                        if (currentButtonState != MainMenuButtonState.Main)
							GUILayout.FlexibleSpace();
						
						// CONNECTION
						if (Game.OfflineMode) {
						    popup.behaviour |= DialogBehaviour.FadesBackground;
						    popup.area.y = Screen.height - popup.area.height;
							GUILayout.BeginVertical(Skins.PlayHUDSkin.TabOverlay, GUILayout.Width(192), GUILayout.Height(90));
								GUILayoutEx.Label("Running in offline mode. Please check your internet connection and try again.", GUILayoutEx.LabelStyle(14,FontStyle.Normal,TextAnchor.UpperCenter,true,Skins.AtmoSkin.LabelMediumDynamic),Color.white);
								GUILayout.FlexibleSpace();
								GUILayout.BeginHorizontal();
									GUILayout.FlexibleSpace();
										// CONNECT either queues a standalone start loader or runs
										// a ping test, depending on the debug loading flag.
										if (GUILayoutEx.Button("CONNECT", Skins.LevelBrowserSkin.Button, ButtonSound.yes)) {
											if(DebugEx.DebugNewLoading){
												Loaders.Add(new LoaderStartStandAlone());
											}
											else{
												Login.TestPing();
											}
										}
									GUILayout.FlexibleSpace();
								GUILayout.EndHorizontal();
							GUILayout.EndVertical();
							GUILayout.Space(10f);
						} else if (currentButtonState != MainMenuButtonState.Main) {
							GUILayout.FlexibleSpace();
						}
						
                    GUILayout.EndHorizontal();
                    GUILayout.FlexibleSpace();
				GUILayout.EndVertical();
				GUILayout.Space(10f);
            GUILayout.EndHorizontal();
			
			if( !Game.OfflineMode ){
				// The cursor lock flag is cleared on every online pass.
				popup.behaviour &= ~DialogBehaviour.KeepsCursorLocked;
			    
			    // The bar's position is advanced only on repaint events, which occur once per
			    // frame. Layout and input events would otherwise step the lerp several times in
			    // one frame.
			    if (Event.current.type == EventType.repaint)
			    {
					// The first repaint after a page request only starts the slide by clearing
					// animateButtonsDone; the following repaints step it until it is done.
					if (animateButtons && animateButtonsDone ) {
						animateButtonsDone = false;
					}else if(!animateButtonsDone){
						ButtonsAnimation();
					}
					
					// Example: screen height 800 and bar height 127 give a target y of 673 while
					// opening, or 800 while closing; with delta 0.016 each repaint moves 16% of
					// the remaining gap.
					popup.area.y = Mathf.Lerp(popup.area.y, openingMainMenuDialog ? Screen.height - popup.area.height : Screen.height, TimeEx.UpdateDeltaTime * 10);
				}
			    
			    // A left mouse press the popup cannot use (a click outside the bar) starts the
			    // closing slide.
			    if (Event.current.rawType == EventType.mouseDown && Event.current.button == 0 && !popup.CanUseEvent)
			        openingMainMenuDialog = false;
				
				// Once the closing bar is within half a pixel of the bottom edge the popup closes.
				if ( !openingMainMenuDialog && Mathf.Abs(Screen.height - popup.area.y) < 0.5f)
					action = DialogAction.Close;
			}
			
			return action;
	}
	
	public static void GuiDrawButtons(MonoBehaviour mb)
	{
		// Without the big button skins nothing is drawn, since every button uses them.
		if ( Skins.BigButtonsSkins == null )
		    return;
		    
		switch (currentButtonState)
		{			
			case MainMenuButtonState.Main:
			
				// Dev builds with bundled maps get a QUICK PLAY button that lists those maps in a
				// centred picker.
				if (Game.DevMode) {
					TextAsset[] maps = AtmoResources.HardcodedMaps;
					if (maps != null && maps.Length > 0) {
						if (GUILayoutEx.Button("QUICK PLAY", Skins.BigButtonsSkins.QuickPlay, ButtonSound.yes)) {
							
							float width = 200;
							// The picker grows 60 px per map on top of 50 px; for example, 3 maps
							// give a height of 230.
							float height = 50 + maps.Length * 60;
							
							Rect area = new Rect((Screen.width - width) * 0.5f, (Screen.height - height) * 0.5f, width, height);
							
							Popup.Create(
								mb,
								HardcodedQuickPlayPopup,
								area,
								behaviour: DialogBehaviour.CenteredOnScreen | DialogBehaviour.ESCClosesDialog | DialogBehaviour.IsModal,
								close_cb: null, popUpName: "Select a level"
							);							
							
						}
					}
				}
				
				// PLAY needs a live, online login; it slides to the game-type page.
				if (!Game.OfflineMode && Game.LiveLogin && GUILayoutEx.Button("PLAY", Skins.BigButtonsSkins.Play, ButtonSound.yes)) {
					ToSetButtonState = MainMenuButtonState.ChooseGameType;
				}
				if ( GUILayoutEx.Button("DESIGN", Skins.BigButtonsSkins.Design, ButtonSound.yes) ) {
					openingMainMenuDialog = false;
					Request.PostEventGuestDesign();
					SwitchToDesign();
				}
							
				if (!Game.OfflineMode && Game.LiveLogin && GUILayoutEx.Button("CHARACTER STORE", Skins.BigButtonsSkins.Store, ButtonSound.yes)) {
					openingMainMenuDialog = false;
					// The store opens only when CheckGuestMode returns false; it clears the
					// current map before loading the character customization map.
					if (!Game.CheckGuestMode()) {
						Map.currentMap = null;
						CharacterCustomization(false,false);				
					}
				}				
				
				if ( GUILayoutEx.Button ("OPTIONS", Skins.BigButtonsSkins.Options, ButtonSound.yes) ) {
					openingMainMenuDialog = false;
					Options.Load();
					Popup.Create(
						mb,
						DrawOptionsDialog,
						Options.OptionsDialogRect,
						behaviour: DialogBehaviour.KillsLoadingScreen | DialogBehaviour.ESCClosesDialog | DialogBehaviour.IsModal,
						close_cb: null, popUpName: "Options"
					);
				}
				
				// HOME and DOWNLOAD CLIENT leave through Interface.ShowLeaveDialog; QUIT appears
				// only in the standalone build.
				if (!Game.IsSocial && !Game.OfflineMode && GUILayoutEx.Button("HOME", Skins.BigButtonsSkins.Leave, ButtonSound.no)) {
					openingMainMenuDialog = false;
					Interface.ShowLeaveDialog("Leaving Game", "You are about to leave the game and load the home page.", "http://www.gamesite.example");
				}

				if (!Game.IsSocial && Game.IsBrowserClient && GUILayoutEx.Button("DOWNLOAD CLIENT", Skins.BigButtonsSkins.Download, ButtonSound.yes)) {
					openingMainMenuDialog = false;
					Interface.ShowLeaveDialog("Leaving Game", "You are about to leave the game and load the download page.", "http://www.gamesite.example/download");
				}
				
				if (Game.IsStandAlone && GUILayoutEx.Button("QUIT", Skins.BigButtonsSkins.Exit, ButtonSound.yes)) {
					openingMainMenuDialog = false;
					Application.Quit();
				}
				
																
				// Dev-only Photon test dialogs, shown when online and the network type is Photon.
				if (!Game.OfflineMode &&  Game.DevMode && NetworkEx.Type == NetType.Photon )
				{	
					if (GUILayoutEx.Button("PHOTON TEST", Skins.BigButtonsSkins.Play, ButtonSound.yes))
						PhotonTest.CreateDialog();					
					if (GUILayoutEx.Button("PHOTON MP", Skins.BigButtonsSkins.Play, ButtonSound.yes))
						PhotonTest.CreateConnectionDialog();
				}
				
				if (!Game.OfflineMode &&  Game.DevMode )
				{	
					if (GUILayoutEx.Button("WebCC", Skins.BigButtonsSkins.Play, ButtonSound.yes))
						Game.SwitchToWebCC();
				}
												
				GUILayout.FlexibleSpace();							
				
				break;
				
			case MainMenuButtonState.ChooseGameType:		
				GUILayout.BeginVertical(GUILayout.Height(Skins.BigButtonsSkins.PlaySolo.fixedHeight));
					GUILayout.FlexibleSpace();
					
					// Back slides to Main. The same slide is used in every direction.
					if (GUILayoutEx.Button ("Back", Skins.AtmoSkin.MMButtonBack, ButtonSound.no)) {
						ToSetButtonState = MainMenuButtonState.Main;
					}					
					
					GUILayout.FlexibleSpace();
				GUILayout.EndVertical();

				if (GUILayoutEx.Button("PLAY SOLO", Skins.BigButtonsSkins.PlaySolo, ButtonSound.yes)) {
					openingMainMenuDialog = false;
					Game.SwitchToLevelBrowser(LevelBrowserMode.Solo);
				}
				// Because && short-circuits, CheckGuestMode runs only on the frame the button is
				// clicked, and a true result keeps the page unchanged.
				if (GUILayoutEx.Button("PLAY COOP", Skins.BigButtonsSkins.PlayCoop, ButtonSound.yes) && !Game.CheckGuestMode()) {
					ToSetButtonState = MainMenuButtonState.CooperativeMatchMaking;
				}
				if (GUILayoutEx.Button("PLAY COMP", Skins.BigButtonsSkins.PlayComp, ButtonSound.yes) && !Game.CheckGuestMode()) {
					ToSetButtonState = MainMenuButtonState.CompetitiveMatchMaking;
				}
				if (GUILayoutEx.Button("TUTORIAL", Skins.BigButtonsSkins.Tutorial, ButtonSound.yes)) {
					openingMainMenuDialog = false;
					Game.SwitchToLevelBrowser(LevelBrowserMode.Solo);
					LevelBrowser.SearchTutorialLevels();
				}
				break;
			case MainMenuButtonState.CooperativeMatchMaking:
			case MainMenuButtonState.CompetitiveMatchMaking:
				GUILayout.BeginVertical(GUILayout.Height(Skins.BigButtonsSkins.PlaySolo.fixedHeight));
					GUILayout.FlexibleSpace();
					
					if (GUILayoutEx.Button ("Back", Skins.AtmoSkin.MMButtonBack, ButtonSound.yes)) {
						ToSetButtonState = MainMenuButtonState.ChooseGameType;
					}					
					
					GUILayout.FlexibleSpace();
				GUILayout.EndVertical();

				// The list request is sent before the dialog opens, and the dialog shows
				// "downloading" until OnSessionListArrivedQuick continues. cancelQuickPlay is
				// reset so an earlier cancel does not stop this run.
				if (GUILayoutEx.Button("QUICK PLAY", Skins.BigButtonsSkins.QuickPlay, ButtonSound.yes)) {		
					cancelQuickPlay = false;
					RefreshSessionList(OnSessionListArrivedQuick);
					Popup.Create(
						mb,
						QuickPlay,
						new Rect((Screen.width-500)/2,(Screen.height-300)/2,500,300),
						behaviour: DialogBehaviour.FadesBackground | DialogBehaviour.KillsLoadingScreen | DialogBehaviour.ESCClosesDialog | DialogBehaviour.IsModal
					);
				}
				// FRIEND PLAY and ALL SESSIONS share one dialog; filteringFriends, set before the
				// refresh, selects which filtering runs when the list arrives.
				if (GUILayoutEx.Button("FRIEND PLAY", Skins.BigButtonsSkins.FriendPlay, ButtonSound.yes)) {
					filteringFriends = true;
					RefreshSessionList();
					Popup.Create(
						mb,
						FilteredSessions,
						new Rect((Screen.width-600)/2,(Screen.height-550)/2,600,550),
						behaviour: DialogBehaviour.FadesBackground | DialogBehaviour.KillsLoadingScreen | DialogBehaviour.ESCClosesDialog | DialogBehaviour.IsModal
					);
				}
				if (GUILayoutEx.Button("ALL SESSIONS", Skins.BigButtonsSkins.AllSessions, ButtonSound.yes)) {					
					DebugEx.Log("Current MasterServer: " + MasterServer.ipAddress);
					filteringFriends = false;	
					RefreshSessionList();
					Popup.Create(
						mb,
						FilteredSessions,
						new Rect((Screen.width-600)/2,(Screen.height-550)/2,600,550),
						behaviour: DialogBehaviour.FadesBackground | DialogBehaviour.KillsLoadingScreen | DialogBehaviour.ESCClosesDialog | DialogBehaviour.IsModal
					);
				}
				if (GUILayoutEx.Button("CREATE", Skins.BigButtonsSkins.CreateSession, ButtonSound.yes)) {					
					// Hosting goes to the level browser only when Net.CanHost is true; otherwise
					// the network warning explains and offers a retest.
					if (Net.CanHost) {
						openingMainMenuDialog = false;
						GoToLevelBrowserCreateSession();
					} else {
						Popup.Create(
							mb,
							NetworkStatusWarning,
							new Rect((Screen.width-400)/2,(Screen.height-250)/2,400,250),
							behaviour: DialogBehaviour.FadesBackground | DialogBehaviour.KillsLoadingScreen | DialogBehaviour.ESCClosesDialog | DialogBehaviour.IsModal
						);
					}
				}
				break;
		}
	}
	
	
	/// <summary>
	/// Clears the map, restores it, removes networked instances, resets the rulebook and local
	/// particles, and then switches to design. Test mode and the null current map are set after the
	/// switch.
	/// </summary>
	public static void SwitchToDesign()
	{
		openingMainMenuDialog = false;
		Map.EraseAll();
		Map.Restore();
		NetInstance.RemoveAll();
		Rulebook.ResetToDefault(true);
		Map.DestroyLocalParticles();
		// The home map loads here only in the editor in dev mode, and only when there is no
		// current event or the current event is a left click already used.
		if (Game.IsEditor && Game.DevMode && (Event.current == null || Event.current.type == EventType.used && Event.current.button == 0) )
			LoadHome(false);
		Game.SwitchToDesign();
		Rulebook.GameMode = GameMode.Test;
		Map.currentMap = null;
	}

	/// <summary>
	/// Shown when hosting is not possible. FORCE (dev only) bypasses the check, RETEST starts a new
	/// connection test and closes, and HELP opens the help page through the leave dialog.
	/// </summary>
	private static DialogAction NetworkStatusWarning(Popup popup)
	{
		DialogAction action = DialogAction.None;
		
		GUILayoutEx.DrawTitle(popup.area, "Oops!");
		
		GUILayoutEx.BeginDialog(popup.area);
		
		GUILayout.Label("We're sorry - your router is not currently set up to create and host multiplayer games. Please visit the help section for information on how to change your configuration settings or test again.");

		GUILayoutEx.EndDialog();
		
		GUILayoutEx.BeginDialogButtonArea(popup.area);
		
		if (Game.DevMode)
		{
			if (GUILayoutEx.Button("FORCE", ButtonSound.yes, GUILayout.ExpandWidth(false)))
			{
				action = DialogAction.Close;
				GoToLevelBrowserCreateSession();
			}
		}
		
		if (GUILayoutEx.Button("CLOSE", ButtonSound.no, GUILayout.ExpandWidth(false)))
			action = DialogAction.Close;
		
		if (GUILayoutEx.Button("RETEST", ButtonSound.yes, GUILayout.ExpandWidth(false)))
		{
			Net.StartConnectionTest();
			action = DialogAction.Close;		
		}
		
		if (!Game.IsSocial && GUILayoutEx.Button("HELP", ButtonSound.yes, GUILayout.ExpandWidth(false)))
		{
			Interface.ShowLeaveDialog("Leaving Game", "You are about to leave the game and load the network help page.", "http://www.gamesite.example/help/view?id=43498");
			action = DialogAction.Close;		
		}
		
		GUILayoutEx.EndDialogButtonArea();
		
		return action;
	}
	
	/// <summary>
	/// Called every GUI pass; a click sets selectedMap within the same pass. The map is then loaded
	/// at once from the asset's bytes in Solo mode, the game switches to ingame, and the popup
	/// closes.
	/// </summary>
	private static DialogAction HardcodedQuickPlayPopup(Popup popup)
	{
		TextAsset[] maps = AtmoResources.HardcodedMaps;
		TextAsset selectedMap = null;
		
		GUILayoutEx.DrawTitle(popup.area, "Pick a level");
		
		GUILayoutEx.BeginDialog(popup.area);
		
		GUILayout.BeginHorizontal();
		GUILayout.FlexibleSpace();
		GUILayout.BeginVertical();
		GUILayout.FlexibleSpace();
		for (int i = 0; i < maps.Length; i++) {
			TextAsset map = maps[i];
			if (GUILayout.Button(map.name)) {
				selectedMap = map;
			}
			if (i < maps.Length - 1)
				GUILayout.Space(10);
		}
		GUILayout.FlexibleSpace();
		GUILayout.EndVertical();
		GUILayout.FlexibleSpace();
		GUILayout.EndHorizontal();

        GUILayoutEx.EndDialog(false);
		
		if (selectedMap != null) {
			DebugEx.Log("Loading hardcoded map: " + selectedMap.name);
			Map.EraseAllLocal();
			NetInstance.RemoveAll();
			
			Rulebook.GameMode = GameMode.Solo;
			
			// The map bytes are read through a MemoryStream over the text asset's raw data.
			MemoryStream ms = new MemoryStream(selectedMap.bytes);
			MapSerializer.Deserialize(ms, false, true, false);
			DebugEx.Log("Loading hardcoded map DONE!");
			
			Game.SwitchToIngame();
			
			return DialogAction.Close;
		}
		
		return DialogAction.None;
	}
	
	private static void GoToLevelBrowserCreateSession()
	{
		// Any page other than cooperative matchmaking maps to Comp.
		LevelBrowserMode mode = (currentButtonState == MainMenuButtonState.CooperativeMatchMaking ? 
    	                       LevelBrowserMode.Coop : LevelBrowserMode.Comp);
    	                       
		Game.SwitchToLevelBrowser(mode, true);
	}

	/// <summary>
	/// Runs as a coroutine because pings need frames. It takes up to 1.5 s of real time per address
	/// tried, so a list of 4 sessions with 2 unreachable addresses each can take about 12 s. The
	/// result replaces Net.SessionList with the kept sessions sorted by SessionInfoSorterByPing.
	/// </summary>
	private static IEnumerator FilterSessionsByMode()
	{
		// filtering, we remove the ones where me as a player connected already
		// because even if we get stuck with a beta session we shouldn't try to connect with our own session
		
		List<SessionInfo> infos = new List<SessionInfo>();
		foreach (SessionInfo si in Net.SessionList) {
			// connectedPlayers is matched as a comma-wrapped id list, e.g. ",12,34,". Wrapping the
			// id in commas keeps id 3 from matching 34.
			if (!si.connectedPlayers.Contains("," + Net.LoginId + ",")) {
				infos.Add(si);
			}
		}

		DebugEx.Log("FilterSessionsByMode - Updating pings");
		foreach (SessionInfo si in infos) {
			// let's get all local ping in this server
			string[] localIps = si.ipAddressLocal.Split(new char[]{','},StringSplitOptions.RemoveEmptyEntries);
			
			foreach(string ip in localIps){
				
				// we need to destroy the last ping if there is a new
				if(si.ping != null){
					// The previous ping object is destroyed before a new one replaces it, so each
					// session holds only one.
					si.ping.DestroyPing();
				}
				
				si.ping = new Ping(ip);
				float pingRequestTime = Time.realtimeSinceStartup + 1.5f;

				// The wait ends either when the ping completes or after the 1.5 s deadline,
				// checked once per frame.
				while(!si.ping.isDone){
					if(pingRequestTime < Time.realtimeSinceStartup){
						break;
					}
					yield return new WaitForEndOfFrame();
				}
				// The first address that answered (time 0 or more) is kept; later addresses are
				// not tried.
				if(si.ping.time >= 0){
					break;
				}
			}
		}
		
		DebugEx.Log("FilterSessionsByMode - Sorting pings");
		infos.Sort(SessionInfoSorterByPing);
		
		Net.SessionList = infos.ToArray();
	}
	
	/// <summary>
	/// Order: null sessions first, then sessions with no ping. Within the same mode, a lower
	/// positive ping comes first. Across modes, the mode of the current page comes first: Coop
	/// sessions on the cooperative page, non-Coop ones otherwise.
	/// </summary>
	static int SessionInfoSorterByPing(SessionInfo si1, SessionInfo si2)
	{
		if (si1 == null && si2 == null)
			return 0;
			
		if (si1 == null && si2 != null)
			return -1;
		
		if (si1 != null && si2 == null)
			return 1;
		
		if (si1.ping == null && si2.ping == null)
			return 0;
			
		if (si1.ping == null && si2.ping != null)
			return -1;
		
		if (si1.ping != null && si2.ping == null)
			return 1;
		
		if (si1.mode == si2.mode) {
			
			// Example: pings of 40 and 90 in the same mode return -1, so the 40 ms session sorts
			// first.
			if (si1.ping.time > 0 && si1.ping.time < si2.ping.time)
				return -1;
			
			if (si2.ping.time > 0 && si1.ping.time > si2.ping.time)
				return 1;		
			
		} else {
			
			if (currentButtonState == MainMenuButtonState.CooperativeMatchMaking) {
				if (si1.mode == GameMode.Coop)
					return -1;
				else
					return 1;
			} else {
				if (si1.mode == GameMode.Coop)
					return 1;
				else
					return -1;
			}
		}
		
		return 0;
	}
	
	static int SessionInfoSorterByEmptySpots(SessionInfo si1, SessionInfo si2)
	{
		int si1EmptySpots = si1.connectedPlayers.Split(new char[]{','}, StringSplitOptions.RemoveEmptyEntries).Length / si1.maxUsers;
		int si2EmptySpots = si2.connectedPlayers.Split(new char[]{','}, StringSplitOptions.RemoveEmptyEntries).Length / si2.maxUsers;
		
		if (si1EmptySpots != 1 && si1EmptySpots > si2EmptySpots)
			return 1;
		
		if (si2EmptySpots != 1 && si1EmptySpots < si2EmptySpots)
			return -1;

		return 0;
	}

	
	/// <summary>
	/// Keeps only sessions that are not full and list at least one friend of the logged-in user;
	/// the inner loop stops at the first friend found, so a session is added once.
	/// </summary>
	private static void FilterSessionsByFriends()
	{
		List<SessionInfo> infos = new List<SessionInfo>();
		foreach (SessionInfo si in Net.SessionList) {
			int connected = si.connectedPlayers.Split(new char[]{','}, StringSplitOptions.RemoveEmptyEntries).Length;
			// Example: ",5,9," splits into two ids, so a session with maxUsers 4 is kept if 5 or 9
			// is a friend.
			if (connected < si.maxUsers) {
				foreach (long friendId in User.GetFriends(Net.LoginId)) {
					// toString - compatibility with Web
					if (si.connectedPlayers.Contains("," + friendId.ToString() + ",")) {
						infos.Add(si);
						break;
					}
				}
			}
		}
		
		Net.SessionList = infos.ToArray();
	}
	
	private static void OnSessionListArrivedQuick()
	{
		Game.Instance.StartCoroutine(SessionListArrivedQuickRoutine());
	}
	
	/// <summary>
	/// Continues quick play once the list arrives. A cancel made while downloading ends it here and
	/// resets the flag.
	/// </summary>
	private static IEnumerator SessionListArrivedQuickRoutine()
	{
		if (cancelQuickPlay) {
			cancelQuickPlay = false;
			yield break;
		}
		
		yield return Game.Instance.StartCoroutine(FilterSessionsByMode());
		// The connect coroutine is not awaited. Unity runs it up to its first yield at once, so
		// with an empty list it sets error and the next line overwrites that with arrived, which
		// shows the "didn't find any sessions" text. With sessions, it yields inside ConnectToHost
		// and later sets connected or error.
		Game.Instance.StartCoroutine(ConnectToAvailableSession(Net.SessionList));
		
		sessionListState = SessionListState.arrived;
	}
	
	public static void RefreshSessionList()
	{
		RefreshSessionList(OnSessionListArrived);
	}
	
	/// <summary>
	/// Both overloads end in the three-argument form, with OnSessionListArrived and
	/// OnSessionListError as defaults.
	/// </summary>
	public static void RefreshSessionList(Request.RequestCallback success_cb)
	{
		RefreshSessionList(success_cb, OnSessionListError);
	}
	
	public static void RefreshSessionList(Request.RequestCallback success_cb, Request.RequestCallback error_cb)
	{
		SessionsFilterInfo filter = new SessionsFilterInfo();
		// Only sessions whose state is "ACTIVE" are requested; the dialogs show "downloading"
		// until a callback changes the state.
		filter.state = "ACTIVE";
		
		sessionListState = SessionListState.downloading;
		
		Net.RequestSessionList(filter, success_cb, error_cb);
	}
	
	private static void OnSessionListArrived()
	{
		Game.Instance.StartCoroutine(SessionListArrivedRoutine());
	}
	
	/// <summary>
	/// Friend filtering, when selected, runs after the own-session filtering and sorting, and the
	/// scroll resets so the new list shows from the top.
	/// </summary>
	private static IEnumerator SessionListArrivedRoutine()
	{		
		yield return Game.Instance.StartCoroutine(FilterSessionsByMode());
		
		if (filteringFriends)
			FilterSessionsByFriends();

        sessionListScrollPosition = Vector2.zero;
		
		sessionListState = SessionListState.arrived;
	}
	
	private static void OnSessionListError()
	{
		sessionListState = SessionListState.error;
	}
	
	/// <summary>
	/// Tries hosts one at a time, waiting for each ConnectToHost to finish, and checks for a cancel
	/// before each attempt. A cancel also closes the level browser's connecting dialog and stops
	/// the pending join.
	/// </summary>
	private static IEnumerator ConnectToAvailableSession(SessionInfo[] list)
	{
		if (list != null) {
			foreach (SessionInfo si in list) {
				
				if (cancelQuickPlay) {
					cancelQuickPlay = false;
					LevelBrowser.closeConnectingDialog = true;
					LevelBrowser.CancelJoinSession();
					yield break;
				}
				
				// Hosts are tried in sorted order until one makes this a client. The state is set
				// to connected on the next pass of the loop, or after the loop when the last host
				// succeeds.
				if (!NetworkEx.isClient) {
					yield return Game.Instance.StartCoroutine(LevelBrowser.ConnectToHost(si, false));
				} else {
					sessionListState = SessionListState.connected;
					break;
				}
			}
		}
		
		// The final state depends only on whether this instance ended up a client; a null list
		// ends in error.
		if (!NetworkEx.isClient){
			sessionListState = SessionListState.error;
		} else {
			sessionListState = SessionListState.connected;
		}
	}
	
	/// <summary>
	/// Shows progress text for the current list state and closes itself on connected. The title
	/// follows the current page, so any page other than cooperative reads COMPETITIVE.
	/// </summary>
	private static DialogAction QuickPlay(Popup popup)
	{
		DialogAction action = DialogAction.None;
		
		string gameTitle = currentButtonState == MainMenuButtonState.CooperativeMatchMaking ? "COOPERATIVE" : "COMPETITIVE";
		GUILayoutEx.DrawTitle(popup.area, gameTitle + " QUICK PLAY");
		
		GUILayoutEx.BeginDialog(popup.area);
			switch (sessionListState)
			{
				case SessionListState.downloading:
					GUILayoutEx.Label("Finding open sessions.\nPlease wait" + Game.MsgPoints, Interface.XB2B2B2);
					break;
				case SessionListState.arrived:
					if (Net.SessionList == null || Net.SessionList.Length == 0)
						GUILayoutEx.Label("Sorry! We didn't find any sessions to connect to.\nPlease try again later or create your own.", Interface.XB2B2B2);
					else
						GUILayoutEx.Label("Sessions Found! Selecting an open session and trying to connect.\nPlease wait" + Game.MsgPoints, Interface.XB2B2B2);
					break;
				case SessionListState.error:
					GUILayoutEx.Label("Oops. We couldn't find any sessions you can connect to.\nPlease try again later or create your own.", Interface.XB2B2B2);
					break;
				case SessionListState.connected:
					action = DialogAction.Close;
					break;
			}

			GUILayout.FlexibleSpace();
		GUILayoutEx.DrawHorizontalSeparator();
			GUILayout.BeginHorizontal();
				GUILayout.FlexibleSpace();
			    if (GUILayoutEx.Button("CANCEL", ButtonSound.no))
			    {
					// The cancel flag is acted on by whichever quick-play step runs next, so this
					// dialog closes before the search or connect stops.
					cancelQuickPlay = true;
					action = DialogAction.Close;
			    }
				GUILayout.EndHorizontal();
        GUILayoutEx.EndDialog(false);
		return action;
	}
	
	/// <summary>
	/// The column widths forward to Interface, so the header labels in FilteredSessions and the
	/// cells in DrawSessionRow use the same values and stay aligned.
	/// </summary>
	public static float PublicLabelWidth
	{
		get { return Interface.PublicLabelWidth; }
	}
	
	public static float JoinLabelWidth
	{
		get { return Interface.JoinLabelWidth; }
	}
	
	public static float PingLabelWidth
	{
		get { return Interface.PingLabelWidth; } 
	}
	
	public static float FriendLabelWidth
	{
		get { return Interface.FriendLabelWidth; }
	}

	public static float HostLabelWidth
	{
		get	{ return Interface.HostLabelWidth; }
	}
	
	public static float PlayersLabelWidth
	{
		get	{ return Interface.PlayersLabelWidth; }
	}
	
	public static float ModeLabelWidth
	{
		get	{ return Interface.ModeLabelWidth; }
	}
	
	public static float SessionNameLabelWidth
	{
		get	{ return Interface.SessionNameLabelWidth; }
	}
	
	private static DialogAction FilteredSessions(Popup popup)
	{
		DialogAction action = DialogAction.None;
		
		// Titles read "FRIENDS PLAYING" or "ALL SESSIONS".
		string gameTitle = filteringFriends ? "FRIENDS PLAYING" : "ALL";
		gameTitle += filteringFriends ? string.Empty : " SESSIONS";
		GUILayoutEx.DrawTitle (popup.area, gameTitle);
		
		GUILayoutEx.BeginDialog(popup.area);
		
			switch (sessionListState)
			{
			    case SessionListState.downloading:
					GUILayoutEx.Label("Finding open sessions.\nPlease wait" + Game.MsgPoints, Interface.XB2B2B2);
					break;
				case SessionListState.arrived:					
					if (Net.SessionList.Length == 0)
					{
						string lastMsg = filteringFriends ? "with a friend on it" : "to connect to";
						GUILayoutEx.Label("Sorry! We couldn't find any session " + lastMsg + ".\nPlease try again later or Quick Play.", Interface.XB2B2B2);
					}
					else
					{
						GUILayout.BeginHorizontal();
							GUILayoutEx.Label("JOIN", Color.white, GUILayout.Width(JoinLabelWidth));
							GUILayoutEx.Label("PING", Color.white, GUILayout.Width(PingLabelWidth));
							if (filteringFriends)
								GUILayoutEx.Label("FRIEND", Color.white, GUILayout.Width(FriendLabelWidth));
							GUILayoutEx.Label("#P", Color.white, GUILayout.Width(PlayersLabelWidth));
							GUILayoutEx.Label("MODE", Color.white, GUILayout.Width(ModeLabelWidth));
							GUILayoutEx.Label("SESSION", Color.white, GUILayout.Width(SessionNameLabelWidth));
							if (!filteringFriends)
								GUILayout.Space(103f);
							GUILayoutEx.Label("HOST", Color.white, GUILayout.Width(HostLabelWidth));
						GUILayout.EndHorizontal();
						GUILayoutEx.DrawHorizontalSeparator(Interface.XB2B2B2);
						sessionListScrollPosition = GUILayout.BeginScrollView(sessionListScrollPosition, false, false,
																	          GUILayout.MaxWidth(popup.area.width), GUILayout.MaxHeight(popup.area.height));
							GUILayout.BeginVertical();
								int count = 0;
								int secondaryCount = 0;
								// This relies on the sort putting sessions of the current page's
								// mode first. secondaryCount counts sessions of the other mode,
								// and at the first one a header for that other mode is drawn.
								foreach (SessionInfo si in Net.SessionList) {
									
									if (currentButtonState == MainMenuButtonState.CooperativeMatchMaking && si.mode != GameMode.Coop ||
										currentButtonState == MainMenuButtonState.CompetitiveMatchMaking && si.mode == GameMode.Coop)
									{
										secondaryCount++;
									}
									
									if (secondaryCount == 1)
									{
										// If no row was drawn before the first other-mode session,
										// none of the page's mode exist, so a notice appears above
										// the header.
										if (count == 0)
										{
											string label = "Oops. Looks like there are no " +
												(currentButtonState == MainMenuButtonState.CooperativeMatchMaking ?
												"Cooperative Sessions" : "Competitive Sessions") + " at the moment.";
											GUILayoutEx.Label (label, Interface.XB2B2B2, GUILayout.ExpandWidth(false));
										}

										GUILayout.BeginHorizontal();
											GUILayout.Label(currentButtonState == MainMenuButtonState.CooperativeMatchMaking ? "Competitive Sessions" : "Cooperative Sessions",
															GUILayout.ExpandWidth(false));
											GUILayoutEx.DrawHorizontalSeparator();
										GUILayout.EndHorizontal();
									}
									
									// With friends filtering a session gets one row per friend in
									// it, each naming that friend; otherwise it gets one row, with
									// -1 as the friend id to hide the friend column.
									if (filteringFriends) {
										foreach (long friendId in User.GetFriends(Net.LoginId)) {
											if (si.connectedPlayers.Contains("," + friendId.ToString() + ",")) {
												DrawSessionRow(si,friendId,si.ownerId,count++);
											}
										}
									} else {
										DrawSessionRow(si,-1,si.ownerId,count++);
									}
								}
							GUILayout.EndVertical();
						GUILayout.EndScrollView();
					}
					break;
				case SessionListState.error:
					GUILayoutEx.Label("Oops. We couldn't find any sessions you can connect to.\nPlease try again later or create your own.", Interface.XB2B2B2);
					break;
				// Polled on every GUI pass after a Join click; the state moves to connected when
				// this instance becomes a client, and the next pass closes the dialog.
				case SessionListState.connecting:
					GUILayoutEx.Label("Trying to connect to session. Please wait" + Game.MsgPoints, Interface.XB2B2B2);
					
					if (NetworkEx.isClient)
						sessionListState = SessionListState.connected;
					
					break;
				case SessionListState.connected:
					filteringFriends = false;
					action = DialogAction.Close;
					break;
			}
			
			GUILayout.FlexibleSpace();
			
        GUILayoutEx.EndDialog(false);
        
        GUILayoutEx.BeginDialogButtonArea(popup.area);
        
			
			// REFRESH is offered only when a list or an error is shown, never during a download or
			// a connection.
			if (sessionListState != SessionListState.connecting &&
			    sessionListState != SessionListState.connected &&
			    sessionListState != SessionListState.downloading)
            {
				if (GUILayout.Button("REFRESH"))
					RefreshSessionList();
			}
			
			if (GUILayoutEx.Button("CANCEL", ButtonSound.no))
			{
				// Cancelling during a connection also closes the level browser's connecting dialog
				// and stops the pending join.
				if (sessionListState == SessionListState.connecting)
				{
					LevelBrowser.closeConnectingDialog = true;
					LevelBrowser.CancelJoinSession();
				}
				
				filteringFriends = false;
				action = DialogAction.Close;
			}
			
        GUILayoutEx.EndDialogButtonArea();
		
		return action;
	}
	
	/// <summary>
	/// The ping icon textures forward to Interface.
	/// </summary>
	public static Texture2D PingVeryLow
	{
		get { return Interface.PingVeryLow; }
	}
	
	public static Texture2D PingLow
	{
		get { return Interface.PingLow; }
	}
	
	public static Texture2D PingMedium
	{
		get { return Interface.PingMedium; }
	}
	
	public static Texture2D PingHigh
	{
		get { return Interface.PingHigh; }
	}
		
	/// <summary>
	/// Draws one clickable row for a session. Sessions never pinged get no row. Join starts
	/// ConnectToHost as a coroutine and moves the list into the connecting state.
	/// </summary>
	private static void DrawSessionRow(SessionInfo si, long uid, long huid,int iteration)
	{
		if (si == null || si.ping == null)
			return;
		
		int connectedPlayers = si.connectedPlayers.Split(new char[]{','}, StringSplitOptions.RemoveEmptyEntries).Length;
		
		GUILayout.BeginHorizontal(Skins.AtmoSkin.ListDarkGrayBackground, GUILayout.ExpandWidth(true));
			if (GUILayout.Button(string.Empty, Skins.BigButtonsSkins.Join, GUILayout.Width(JoinLabelWidth)))
			{
				Game.Instance.StartCoroutine(LevelBrowser.ConnectToHost(si,true));
				sessionListState = SessionListState.connecting;
			}
			
			// A negative time (no answer) or a time at or above Net.MediumPing shows the high
			// icon. Otherwise the lowest threshold the time is below picks the icon: very low,
			// low, then medium.
			if ( si.ping.time < 0 || si.ping.time >= Net.MediumPing ) {
				GUILayout.Label(PingHigh, GUILayout.Width(PingLabelWidth));
			} else {
                if ( si.ping.time < Net.VeryLowPing ) {
					GUILayout.Label(PingVeryLow, GUILayout.Width(PingLabelWidth));
				} else if (si.ping.time < Net.LowPing){
					GUILayout.Label(PingLow, GUILayout.Width(PingLabelWidth));
				} else if (si.ping.time < Net.MediumPing){
					GUILayout.Label(PingMedium, GUILayout.Width(PingLabelWidth));
				}
			}
			
			// Only positive friend ids draw the friend link; with a friend column present the
			// session name gets a fixed width, otherwise it expands to fill the row.
			if (uid > 0)
				GUILayoutEx.UserLink(new GUIContent(User.GetInfo(uid).name, "uid:" + uid), Interface.Skin.GetStyle("Label15Clip"), GUILayout.Width(FriendLabelWidth));
			
			// Player count comes from the comma-separated id list, e.g. ",5,9," with maxUsers 4
			// shows "2/4".
			GUILayoutEx.Label(connectedPlayers + "/" + si.maxUsers, Interface.XB2B2B2, GUILayout.Width(PlayersLabelWidth));
			GUILayoutEx.Label(si.mode.ToString(), Interface.XB2B2B2, GUILayout.Width(ModeLabelWidth));
			if(uid > 0){
				GUILayoutEx.Label(StringUtils.ShortenText(si.name,35), Interface.Skin.GetStyle("Label15Clip"), Interface.XB2B2B2, GUILayout.Width(SessionNameLabelWidth));
			}
			else{
				GUILayoutEx.Label(StringUtils.ShortenText(si.name,35), Interface.Skin.GetStyle("Label15Clip"), Interface.XB2B2B2, GUILayout.ExpandWidth(true));
			}
			
			GUILayoutEx.UserLink(new GUIContent(User.GetInfo(huid).name, "uid:" + huid), Interface.Skin.GetStyle("Label15Clip"), GUILayout.Width(HostLabelWidth));
		GUILayout.EndHorizontal();
	}
	
	/// <summary>
	/// Removes the local player, resets the customization state and switches the rulebook to CC
	/// before the map is erased and the CC map loaded. After switching ingame it stores quickCC and
	/// requests the CC popup.
	/// </summary>
	public static void CharacterCustomization(bool marketPlace, bool quickCC)
	{
		DebugEx.Log("CharacterCustomization " + marketPlace + " " + quickCC);
		NetPlayer.DestroyMe();
		Customization.State = CustomizationDialogState.none;
		Rulebook.GameMode = GameMode.CC;
		Map.EraseAll();
		if (quickCC) {
			Map.Load(ccMap,true);
		} else {
			Map.Load(ccMap,true);
		}
		Game.SwitchToIngame();
		Customization.quickCC = quickCC;
		Ingame.CCPopupRequest(true,false);
	}
	
	/// <summary>
	/// The options popup callback hands its area to Options by ref, so Options can move or resize
	/// the popup.
	/// </summary>
	public static DialogAction DrawOptionsDialog(Popup popup)
	{
		return Options.DrawOptionsDialog(ref popup.area, popup.ownerMB);
	}
}
