/*
 * Runs as the one scene-wide controller that tracks the platform, login and mode flags, drives the
 * startup and item-download sequence, and switches between the screen states. Awake sets the
 * platform flags, claims the singleton and hooks the resource-loaded events. Start then finds the
 * state components among the direct children, turns them off, loads the options and either begins
 * login or opens the level browser. Each frame, Update advances a chain of web requests whose
 * progress is held in paired static "requesting"/"requested" flags. Launch parameters arrive from
 * the command line or the IPC file as query strings and are stored in Net before
 * InitializeWithWebParams picks the first screen.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System;

using UnityEngine;
using ExitGames.Client.Photon;

using System.Diagnostics;

using Debug = UnityEngine.Debug;

//The main game singleton class. This is the core of the application and should be
//present on every scene.
public class Game : MonoBehaviour
{
	public static int LOGO_WIDTH = 236;
	public static int LOGO_HEIGHT = 65;

    /// <summary>
    /// Stays empty until UpdateUserAgent decodes a value sent back by the browser page. Until then
    /// the browser-only checks below see no agent.
    /// </summary>
    private static string userAgent = string.Empty;
	public static CultureInfo cultureInfo = new CultureInfo("en-US");
    public static bool isWaitingForSessions = false;

    /// <summary>
    /// Reused for the single-session lookup when the launch parameters ask to join a session:
    /// maxResults is set to 1 and sessionId to the requested id.
    /// </summary>
    public static SessionsFilterInfo autoJoinFilter = new SessionsFilterInfo();

    /// <summary>
    /// Both are set only in SwitchTo. previousState is what SwitchToPrevious returns to.
    /// </summary>
    static Component currentState, previousState;
    static Game instance = null;

    public static string MsgPoints { get { return CustomWidgets.MsgPoints; } }

    /// <summary>
    /// Appends the dev build number only in dev mode. For example, version "1.2" with devVersion
    /// "7" gives "1.2.7" in dev mode and "1.2" otherwise.
    /// </summary>
    public static string Version
	{
		get
		{
			string version = BuildFlags.Instance.version;
			
			if (DevMode)
			{
				version += "." + BuildFlags.Instance.devVersion;
            }

			return version;
		}
	}
	
	public static string VersionSync
	{
		get
		{
			string version = BuildFlags.Instance.version;
				
            version += "." + BuildFlags.Instance.devVersion;
            version += "." + AtmoResources.AssetListVersion;
			
			if (RestrictJoiningToSession)
				version += ".dev";
			
			return version;
		}
	}
	
	/// <summary>
	/// True only in the editor, with the debug component present and its restrict-joining flag set,
	/// so player builds never add the ".dev" suffix.
	/// </summary>
	public static bool RestrictJoiningToSession
	{
		get
		{
			return IsEditor && DebugEx.Instance != null && DebugEx.Instance.debugRestrictJoiningToSession;
		}
	}
	
	/// <summary>
	/// Falls back to false with an error log when BuildFlags has not awakened yet, so reading this
	/// during early Awake calls gives the offline behaviour.
	/// </summary>
	public static bool LiveLogin
	{
		get
		{
			if(BuildFlags.Instance == null)
			{
				DebugEx.LogError("Asking for LiveLogin, but BuildFlags was not awakened yet. It will return false.");
			}

			return BuildFlags.Instance ? BuildFlags.Instance.liveLogin : false;
		}
	}

    public static string UserAgent { get { return userAgent; } }

    /// <summary>
    /// Called back from the browser page through the ExternalCall in Start. The argument is Base64
    /// text decoded with the platform default encoding. Null or empty input leaves the stored agent
    /// unchanged, and a decode failure is logged while the previous agent is kept.
    /// </summary>
    public void UpdateUserAgent(string base64string)
    {
        DebugEx.Log("** UpdateUserAgent: " + (base64string == null ? "null" : base64string));

        if (!string.IsNullOrEmpty(base64string))
        {
            try
            {
                byte[] bytes = System.Convert.FromBase64String(base64string);
                userAgent = System.Text.Encoding.Default.GetString(bytes);
                DebugEx.Log("** User agent received: " + userAgent);
            }
            catch (Exception e)
            {
                DebugEx.LogError("** User agent Error: " + e.ToString());
            }
        }
    }

    /// <summary>
    /// Standalone, editor and dev mode always allow fullscreen. In the browser it stays off until
    /// the user agent has arrived, then is allowed on every agent except Windows 6.x with Internet
    /// Explorer.
    /// </summary>
    public static bool SupportsFullscreen
    {
        get
        {
            if (IsStandAlone || IsEditor || DevMode)
            {
                return true;
            }
            if (string.IsNullOrEmpty(UserAgent))
            {
                return false;
            }
            return !IsWin7IE;
        }
    }

    /// <summary>
    /// Chrome agents also contain "SAFARI", so the second test is what keeps Chrome on the Mac web
    /// player out.
    /// </summary>
    public static bool IsMacSafari
    {
        get { return (Application.platform == RuntimePlatform.OSXWebPlayer) && UserAgent.ToUpper().Contains("SAFARI") && !UserAgent.ToUpper().Contains("CHROME"); }
    }

    /// <summary>
    /// "WINDOWS NT 6" matches every 6.x release, not only one of them.
    /// </summary>
    public static bool IsWin7IE
    {
        get { return (Application.platform == RuntimePlatform.WindowsWebPlayer) && UserAgent.ToUpper().Contains("MSIE") && UserAgent.ToUpper().Contains("WINDOWS NT 6"); }
    }

    public static bool NeedsToQuitBrowserToAvoidTimeoutMessages { get { return !IsEditor && Application.platform == RuntimePlatform.OSXWebPlayer; } }

    /// <summary>
    /// The editor has no real fullscreen, so the saved option stands in for Screen.fullScreen
    /// there.
    /// </summary>
    public static bool IsInFullscreen { get { return Screen.fullScreen || (IsEditor && Options.Fullscreen); } }

    public static bool IsWaitingForSessions { get { return isWaitingForSessions; } }

    public static Game Instance { get { return instance; } }

    /// <summary>
    /// True only after the whole secret key sequence has been typed in order (see the binding code
    /// in Update), and only when the build allows dev mode.
    /// </summary>
    public static bool DevModeShow { get { return BuildFlags.AllowDevMode && devModeIndex == devModeString.Length; } }

    /// <summary>
    /// The position reached in devModeString. It equals the string's length once the full sequence
    /// has been typed.
    /// </summary>
    static int devModeIndex = 0;
    static string devModeString = "qwepoizxcmnb";

    static bool devMode = false;
    /// <summary>
    /// The getter gates everything on BuildFlags.AllowDevMode, so a stored flag has no effect in
    /// builds that disallow it. The setter only does work when the value really changes: it
    /// persists the choice in PlayerPrefs, where Awake reads it back, and refreshes the map items.
    /// </summary>
    public static bool DevMode
    {
        get
        {
            if (!BuildFlags.AllowDevMode)
                return false;

            return devMode || Game.isIPad;
        }
        set
        {
            if (devMode != value)
            {
                devMode = value;

                if (devMode)
                {
                    PlayerPrefs.SetInt("devMode", 1);
                }
                else
                {
                    PlayerPrefs.DeleteKey("devMode");
                }

                Design.UpdateMapItems();
            }
        }
    }

    /// <summary>
    /// Browser builds and the iPad path get no file access. isIPad is hard-wired to false, so in
    /// practice only the browser check matters.
    /// </summary>
    public static bool CanUseSystemIO
    {
        get { return !IsBrowserClient && !isIPad; }
    }

    static bool guestMode = true;   // to become clear at the end of the login process
    /// <summary>
    /// Starts true and is cleared once login finishes. In the editor without live login it reads as
    /// false regardless, so local testing acts as a registered user.
    /// </summary>
    public static bool GuestMode
    {
        get
        {
            if (isEditor && !LiveLogin)
                return false;

            return guestMode;
        }
        set
        {
            if (guestMode != value)
                DebugEx.LogWarning("Changing GuestMode value to: " + value);

            guestMode = value;
        }
    }
    
    static bool offlineMode = true;   // to become clear at the end of the login process
    /// <summary>
    /// Besides the editor override, offline mode only applies to standalone builds. There either
    /// the stored flag or the debug offline switch turns it on; browser builds always read false.
    /// </summary>
    public static bool OfflineMode
    {
        get
        {
            if (isEditor && !LiveLogin)
                return false;

            return IsStandAlone && (offlineMode || (DebugEx.Instance && DebugEx.Instance.debugOfflineMode));
        }
        set
        {
            if (offlineMode != value)
                DebugEx.LogWarning("Changing OfflineMode value to: " + value);

            offlineMode = value;
        }
    }

    /// <summary>
    /// True for externally authenticated players, or for browser clients whose page URL is not on
    /// the game's own portal host.
    /// </summary>
    public static bool IsSocial
    {
        get
        {
            return User.LocalPlayerInfo.isExternal || (IsBrowserClient && !Application.absoluteURL.Contains("game-portal.example"));
        }
    }

	// Special states form the web
    public static bool requestingItems = false;
    /// <summary>
    /// Each download step uses a pair of flags. The "requesting" flag blocks a second request while
    /// one is in flight, and the "requested" flag marks completion. A failure callback clears only
    /// the "requesting" flag, so Update sends the request again on a later frame.
    /// </summary>
    public static bool itemsRequested = false;
    public static bool requestingItemSets = false;
    public static bool itemSetsRequested = false;
    public static bool offersRequested = false;
    public static float offersRequestedTime = 0;
    public static bool requestingPlayerItems = false;
    public static bool playerItemsRequested = false;    
    public static bool multiplierItemsRequested = false;
    public static bool requestingMultiplierItems = false;
    public static bool profileUpdated = false;
    public static bool requestingRedCarpetMap = false;
    public static bool requestingCCMap = false;
    public static bool requestingLevelBrowserMap = false;
    public static bool requestingFriends = false;

    public static bool isInTutorialMode = false;
    
    public static bool isRequestingMapFromLogin = false;
    public static bool shorcutItemsLoaded = false;
	
	// Window has focus or not
    public static bool hasFocus;
	/// <summary>
	/// Clearing the input axes on focus changes keeps keys that were held when the window lost
	/// focus from staying stuck.
	/// </summary>
	public void OnApplicationFocus(bool focus)
	{
		hasFocus = focus;
        Input.ResetInputAxes();
	}

    public static bool IsRequestingMapFromLogin { get { return isRequestingMapFromLogin; } }

    /// <summary>
    /// Used by Update to report changed tamper results at most once every 20 seconds.
    /// </summary>
    static string lastTamperedAssetsString = string.Empty;
    static float lastTamperedAssetsTime = 0;

    /// <summary>
    /// Next realtime at which an unverified local player is requested again.
    /// forceLocalPlayerRequest skips that wait once.
    /// </summary>
    static float nextLocalPlayerRequestTime = 0;
    static bool forceLocalPlayerRequest = false;

    /// <summary>
    /// Makes the editor's auto-switch to Design in LateUpdate happen only once per Game instance.
    /// </summary>
    bool autoSwitchToDesignDone = false;
    /// <summary>
    /// Lets Update spot the frame where fullscreen turns off.
    /// </summary>
    bool lastFrameFullscreenStatus;

    public static bool charSetsUpdated = false;

    /// <summary>
    /// Runs the live-login download chain in order: items, then item sets, then offers, then the
    /// player's owned items once the profile is known, then multiplier items, then the quick bar.
    /// After that it updates static subsystems, relinks character sets once both item lists and the
    /// customization resources exist, and tracks the dev-mode key sequence, fullscreen exits and
    /// tamper warnings.
    /// </summary>
    void Update()
	{
        if (LiveLogin)
        {
            // Nothing is downloaded until the game context has been requested, and never for
            // guests or offline play.
            if (Request.gameContextRequested && !GuestMode && !OfflineMode)
            {
                // Also waits for any game-context request still in flight.
                if (!itemsRequested && !requestingItems && !Request.requestingGameContext)
                {
                    requestingItems = true;
                    Request.GetItems(OnItemsRequestSucceed, OnItemsRequestFailed);
                }

                // Item sets depend on the item list, so this fires only after
                // OnItemsRequestSucceed has set itemsRequested.
                if (!itemSetsRequested && !requestingItemSets && itemsRequested)
                {
                    requestingItemSets = true;
                    Request.GetItemSets(OnItemSetsRequestSucceed, OnItemSetsRequestFailed);
                }

                // RENSADEXItems.UpdateOffers is retried every frame until it returns true.
                if (!offersRequested && itemSetsRequested)
                {
                    if (RENSADEXItems.UpdateOffers())
                    {
                        offersRequested = true;
                    }
                }

                // Owned items are fetched only for the logged-in account's own profile, after its
                // profile update and the item list. During the red carpet the request is held back
                // until that screen ends.
                if (Net.LoggedIn && User.LocalPlayerInfo.id == Net.LoginId && profileUpdated && !playerItemsRequested && !requestingPlayerItems && itemsRequested)
                {
                    if (!RedCarpet.IsActive)
                    {
                        requestingPlayerItems = true;
                        Request.GetPlayerItems(User.LocalPlayerInfo, OnPlayerItemsRequestSucceed, OnPlayerItemsRequestFailed);
                    }
                }

                // Multiplier items are chained after the owned items.
                if (playerItemsRequested && !multiplierItemsRequested && !requestingMultiplierItems)
                {
                    requestingMultiplierItems = true;
                    Request.GetPlayerMultiplierItems(User.LocalPlayerInfo, OnMultiplierItemsSucceed, OnMultiplierItemsFailed);
                }

                // Sent once per run in the browser, because requestSendSettings starts true and is
                // cleared here. For example, resolution "1280x720", fullscreen and shadows on give
                // v1 "1280x720fS".
                if (Net.LoggedIn && requestSendSettings && IsBrowserClient)
                {
                    requestSendSettings = false;
                    Hashtable data = new Hashtable();
                    Hashtable properties = new Hashtable();
                    
					data.Add("uid", Net.LoginId);
					data.Add("type", "settings");
					data.Add("v1", Options.CurrentFSResolution + (Screen.fullScreen?"f":"w") + (Options.ShadowsEnabled?"S":"O"));
					data.Add("v2", Options.QualityLevelLabel);
					data.Add("v3", Options.Visibility);
					
					properties.Add("autoaim", Options.AutoAim.ToString());
					properties.Add("autocam", Options.AutoRotateCamera.ToString());
					properties.Add("autoblock", Options.AutoBlockEnabled.ToString());
					data.Add("props", properties);
					
                    Request.PostEvent(data);
                }

                // The quick bar is loaded once, after the owned items and the profile are known,
                // since its shortcuts refer to owned items.
                if (!shorcutItemsLoaded && playerItemsRequested && profileUpdated)
                {
                    shorcutItemsLoaded = true;
                    QuickBar.Load();
                }

                // These confirmations are polled every frame until the item module reports its
                // data as received.
                if (!RENSADEXItems.PlayerItemsAreReady && RENSADEXItems.EquippedItemsLoaded)
                {
                    RENSADEXItems.ConfirmPlayerItemsReadyStatus();
                }

                if (!RENSADEXItems.MultiplierItemsAreReady && RENSADEXItems.MultiplierItemsReceived)
                {
                    RENSADEXItems.ConfirmMultiplierItemsReadyStatus();
                }
            }

            // Runs on every live-login frame, even before the game context exists.
            RandomCheck();
        }
        else
        {
            // Without live login nothing is downloaded, so the quick bar is loaded on the first
            // frame.
            if (!shorcutItemsLoaded)
            {
                QuickBar.Load();
                shorcutItemsLoaded = true;
            }
        }

        // These subsystems have no per-object update of their own and rely on this call once per
        // frame.
        Activator.StaticUpdate();
        Customization.StaticUpdate();
        CharacterAI.StaticUpdate();
        TriggerRenderer.StaticUpdate();
        Chat.StaticUpdate();

        // Relinks the character sets once, the first frame that both item lists are in and the
        // customization resources have loaded. When the build lets players own all character
        // items, GuiPet marks them owned before the customization cache is cleared.
        if (playerItemsRequested && itemSetsRequested && !charSetsUpdated)
        {
            if (AtmoResources.AreResourcesLoaded(Exportable.CC))
            {
                DebugEx.Log("Updating CharSets references");
                CSet.UpdateAllCharItems();
                RENSADEXItems.UpdateOwnedItemSets();
                charSetsUpdated = true;
                if (BuildFlags.AllowOwnAllCharItems)
                {
                    GuiPet();
                }
                Customization.ClearCache();
            }
        }

        //BINDINGS
        if (Cursor.Lock == false && Input.anyKeyDown && !Input.GetKeyDown(KeyCode.Mouse0))
        {
            // Any key press other than the left mouse button while the cursor is free moves
            // through the sequence. A matching key advances the index. A wrong key resets it to 0,
            // but if that key is the first character it counts as a fresh start at 1. Once the
            // index equals the length, the next key press lands in the else branch and resets it,
            // so DevModeShow lasts only until another key is pressed.
            if (devModeIndex < devModeString.Length && Input.GetKeyDown(devModeString[devModeIndex].ToString()))
            {
                devModeIndex++;
            }
            else
            {
                devModeIndex = 0;

                if (Input.GetKeyDown(devModeString[devModeIndex].ToString()))
                    devModeIndex++;
            }
        }

        // Reacts only to the frame where fullscreen goes from on to off. It frees the cursor and
        // saves windowed mode so the option matches the screen.
        if (Screen.fullScreen != lastFrameFullscreenStatus && !Screen.fullScreen)
        {
            Cursor.Lock = false;
            Options.Fullscreen = false;
            Options.Save();
        }

        lastFrameFullscreenStatus = Screen.fullScreen;

        // Only developers see this, and only outside the loading screen with a free cursor.
        if (User.ImDev && !LoadingScreen.IsShown && !Cursor.Lock)
        {
            // A changed result is shown at most every 20 seconds of real time. The stored string
            // is updated when shown, so the same result is not reported twice.
            if (AtmoResources.TamperedAssetsString != lastTamperedAssetsString && Time.realtimeSinceStartup > lastTamperedAssetsTime + 20)
            {
                lastTamperedAssetsString = AtmoResources.TamperedAssetsString;
                lastTamperedAssetsTime = Time.realtimeSinceStartup;
                string s = lastTamperedAssetsString;
                int w = 200;
                // Long lists are cut to 200 characters plus "(...)" so the message box stays
                // readable.
                if (s.Length > w) s = s.Substring(0, w) + "(...)";
                Interface.ShowMessage("Tampered assets found", s);
            }
        }
    }

    /// <summary>
    /// quit is set by ParseCommandLineArguments when a standalone build starts without the
    /// "standalone" argument. Every 5 seconds of real time a roll is made: Random.value rounds to 0
    /// or 1, and only 0 passes the modulo-19 test, so roughly half the rolls show the error. After
    /// it is shown, quit is cleared so it appears once.
    /// </summary>
    private static void RandomCheck()
    {
        if (quit && Time.realtimeSinceStartup - lastQuitTime > 5)
        {
            lastQuitTime = Time.realtimeSinceStartup;
            if (Mathf.RoundToInt(UnityEngine.Random.value) % 19 == 0)
            {
                Interface.ShowQuitError("An error ocurred. Error code: 1024.\nPlease contact support if the issue persists.", 300, 200);
                quit = false;
            }
        }
    }

    /// <summary>
    /// Makes LateUpdate skip its 20-second wait on its next pass, but the request is still sent
    /// only if the local player is unverified.
    /// </summary>
    public static void ReRequestLocalPlayerInfo()
    {
        forceLocalPlayerRequest = true;
    }

    /// <summary>
    /// Captured in Awake before anything changes the frame rate, so throttling can return to it.
    /// </summary>
    static int initialTargetFrameRate = 0; 
    /// <summary>
    /// While this is true, Awake forces background running and the throttling block in LateUpdate
    /// is skipped.
    /// </summary>
    static bool ALWAYS_RUN_IN_BACKGROUND = true;    
	/// <summary>
	/// Runs the late static updates and two timed checks: re-requesting an unverified local player
	/// every 20 seconds, and the one-time editor auto-switch to Design.
	/// </summary>
	void LateUpdate()
	{
        if (!ALWAYS_RUN_IN_BACKGROUND)
        {
            Application.runInBackground = NetworkEx.isClient || NetworkEx.isServer || LoadingScreen.IsShown;
            bool freeRun = Application.runInBackground || Cursor.Lock || !Cursor.IsVeryStill;
            // When throttled, the frame rate drops to a third of the initial rate, or to 5 if the
            // initial rate was unlimited (zero or less). For example, 60 becomes 20.
            ApplicationEx.targetFrameRate = freeRun ? initialTargetFrameRate : (initialTargetFrameRate <= 0 ? 5 : initialTargetFrameRate / 3);
        }

        Waypoint.StaticLateUpdate();
        Customizer.StaticUpdate();
        NetPlayer.StaticUpdate();
        SkyboxItem.StaticUpdate();
        PropRotate.StaticUpdate();
        NetworkViewEx.UpdateStatic();
        Gravitable.StaticUpdate();
        MovingProp.StaticUpdate();
        global::LevelBrowser.StaticUpdate();

        if (LiveLogin)
        {
            // forceLocalPlayerRequest is cleared only when a request is actually sent, so a forced
            // request waits for an unverified player with a positive id.
            if (Time.realtimeSinceStartup > nextLocalPlayerRequestTime || forceLocalPlayerRequest)
            {
                if (!User.LocalPlayerInfo.IsVerified && User.LocalPlayerInfo.id > 0)
                {
                    DebugEx.LogWarning("RE-Requesting LocalPlayer because its not verified");
                    nextLocalPlayerRequestTime = Time.realtimeSinceStartup + 20;
                    forceLocalPlayerRequest = false;
                    User.ForceRequestLocalPlayer();
                }
            }
        }

        // Waits until loading has finished, because SwitchTo requires Start to have run and the
        // screen states to be ready.
        if (IsEditor && !LoadingScreen.IsShown)
        {
            if (DebugEx.Instance && DebugEx.Instance.debugAutoSwitchToDesign && !autoSwitchToDesignDone)
            {
                DebugEx.LogWarning("Autoswitching to Design!");
                MainMenu.SwitchToDesign();
                autoSwitchToDesignDone = true;
            }
        }
	}
	
	/// <summary>
	/// Draws a blinking "Dev Build" label at the bottom centre of the screen. It is hidden while a
	/// picture is taken, before BuildFlags exists, or when every dev feature is disabled, live
	/// login is on and no prefabs are included. The very low depth keeps it above every other GUI
	/// layer.
	/// </summary>
	void OnGUI()
	{
		BuildFlags bf = BuildFlags.Instance;
		if(Design.TakingPicture || bf == null || 
			(bf.disableDevMode && bf.disableTesterItems && bf.disableOwnAllCharItems && bf.liveLogin && AtmoResources.HasIncludedPrefabs == false))
			return;
		
		GUI.depth = -999999;
		GUILayout.BeginArea(new Rect(0, 0, Screen.width, Screen.height));
			GUILayout.FlexibleSpace();
			GUILayout.BeginHorizontal();
				GUILayout.FlexibleSpace();
                // Mathf.Repeat gives a 2-second cycle: yellow for the first second, red for the
                // second.
                GUILayoutEx.Label("Dev Build", Mathf.Repeat(Time.realtimeSinceStartup, 2) < 1.0f ? Color.yellow : Color.red, Color.black);
				GUILayout.FlexibleSpace();
			GUILayout.EndHorizontal();
			GUILayout.Space(5);
		GUILayout.EndArea();
	}
	
    /// <summary>
    /// Refreshes the character items and gear before setting the flag, so the item-set step that
    /// Update unlocks next sees the new list.
    /// </summary>
    void OnItemsRequestSucceed()
    {
		RENSADEXItems.UpdateCharacterItems();
		RENSADEXItems.UpdateCharacterGears();
        itemsRequested = true;
        requestingItems = false;
    }

    /// <summary>
    /// Clearing the in-flight flag lets Update retry on the next frame. The error is shown only
    /// with live login.
    /// </summary>
    void OnItemsRequestFailed()
    {
        requestingItems = false;
        if (LiveLogin)
        {
            Interface.ShowErrorLite("Items List Request");
        }
    }

    void OnItemSetsRequestSucceed()
    {
		RENSADEXItems.UpdateCharacterItemSets();
        itemSetsRequested = true;
        requestingItemSets = false;
    }

    void OnItemSetsRequestFailed()
    {
        requestingItemSets = false;
        if (LiveLogin)
        {
            Interface.ShowErrorLite("ItemSets List Request");
        }
    }
	
	void OnMarketPlaceOffersSucceed()
	{
		float timeTaken = Time.realtimeSinceStartup - offersRequestedTime;
		DebugEx.Log("Market Place Offers Succeed. It took: " + timeTaken);
	}
	
	/// <summary>
	/// Clearing offersRequested makes the offers step in Update eligible to run again.
	/// </summary>
	void OnMarketPlaceOffersFailed()
	{
		offersRequested = false;
		DebugEx.LogWarning("OnMarketPlaceOffersFailed");
	}

    /// <summary>
    /// Setting playerItemsRequested unlocks the multiplier request, the quick bar and the
    /// character-set relink in Update.
    /// </summary>
    void OnPlayerItemsRequestSucceed()
    {
        DebugEx.Log("OnPlayerItemsRequestSucceed");
        playerItemsRequested = true;
        requestingPlayerItems = false;
		RENSADEXItems.UpdateOwnedItems();
		Customization.UpdateCCItems();
    }

    /// <summary>
    /// The in-flight flag is cleared, so Update retries, only with live login. Update only issues
    /// this request under live login.
    /// </summary>
    void OnPlayerItemsRequestFailed()
    {
        if (LiveLogin)
        {
            requestingPlayerItems = false;
            Interface.ShowErrorLite("Player Items Request");
        }
    }
	
	void OnMultiplierItemsSucceed()
	{
		DebugEx.Log("OnMultiplierItemsSucceed");
		multiplierItemsRequested = true;
        requestingMultiplierItems = false;
	}

	void OnMultiplierItemsFailed()
	{
        if (LiveLogin)
        {
            requestingMultiplierItems = false;
            Interface.ShowErrorLite("Player Multiplier Items Request");
        }
	}

    public static LevelBrowser LevelBrowser { get { return levelBrowser; } }

	/// <summary>
	/// Only does anything on a Mac standalone player. The process is started without waiting for
	/// it, so the change may not have applied when this returns. The path is escaped and wrapped in
	/// double quotes, while the mode is passed as it stands.
	/// </summary>
	public static void Chmod(string mode, string path)
	{
		if (Application.platform == RuntimePlatform.OSXPlayer)
		{
			Process p = new Process();
			p.StartInfo.FileName = "chmod";
			p.StartInfo.UseShellExecute = false;
			p.StartInfo.Arguments = string.Format("{0} \"{1}\"", mode, EscapeArgument(path));
			p.Start();
		}
	}

	/// <summary>
	/// Backslashes are doubled first, then quotes are escaped, so the added backslashes are not
	/// doubled again. For example, a"b\c becomes a\"b\\c. Null gives an empty string.
	/// </summary>
	static string EscapeArgument(string value)
	{
		if (value == null)
			return string.Empty;

		return value.Replace("\\", "\\\\").Replace("\"", "\\\"");
	}

	/// <summary>
	/// These platform flags are set in Awake and read false before it runs.
	/// </summary>
	private static bool isBrowserClient = false;
	public static bool IsBrowserClient
	{
		get { return isBrowserClient; }
	}

	private static bool isWindows = false;
	public static bool IsWindows
	{
		get { return isWindows; }
	}

	private static bool isMac = false;
	public static bool IsMac
	{
		get { return isMac; }
	}

	private static bool isEditor = false;
	public static bool IsEditor
	{
		get { return isEditor; }
	}

	private static bool isStandAlone = false;
	public static bool IsStandAlone
	{
		// The debug component can make editor runs act as standalone, which also affects
		// OfflineMode, CanUseSystemIO and Start's launcher handling.
		get { return isStandAlone || (DebugEx.Instance && DebugEx.Instance.debugStandAloneMode); }
	}

    public static bool IsStoreEnabled
    {
        get { return AtmoResources.isAllcharPrefabList || IsStandAlone ? true : true; }
    }
		
	public static bool isIPad { get { return false; } }

	// Set up environment flags
	void Awake()
	{
		// Sets the platform flags before the singleton check, so a second Game still refreshes
		// them (to the same values) but registers no events. Web players count as both browser and
		// Windows or Mac. The editor counts as Windows or Mac but not as standalone.
		isMac = Application.platform == RuntimePlatform.OSXPlayer ||
				Application.platform == RuntimePlatform.OSXWebPlayer ||
				Application.platform == RuntimePlatform.OSXEditor;
		isWindows = Application.platform == RuntimePlatform.WindowsPlayer ||
					Application.platform == RuntimePlatform.WindowsEditor ||
					Application.platform == RuntimePlatform.WindowsWebPlayer;
		isBrowserClient = Application.platform == RuntimePlatform.WindowsWebPlayer ||
						  Application.platform == RuntimePlatform.OSXWebPlayer;
		isEditor = Application.platform == RuntimePlatform.WindowsEditor ||
				   Application.platform == RuntimePlatform.OSXEditor;
		isStandAlone =  Application.platform == RuntimePlatform.OSXPlayer ||
						Application.platform == RuntimePlatform.WindowsPlayer;

        // Saved before anything changes the frame rate, for LateUpdate's throttling.
        initialTargetFrameRate = ApplicationEx.targetFrameRate;
        DebugEx.Log("initialTargetFrameRate: " + initialTargetFrameRate);
        
        if (ALWAYS_RUN_IN_BACKGROUND)
            Application.runInBackground = true;

        // A duplicate Game logs an error and keeps the first instance. It still runs its own Start
        // and Update, because nothing here disables or destroys it.
        if (instance != null)
        {
            DebugEx.LogError("There can be only one Game instance!", this);
            return;
        }

        instance = this;

        // Restores the dev-mode choice that the DevMode setter saves.
        devMode = PlayerPrefs.GetInt("devMode", 0) != 0;

        // Subscribed only once, by the first instance. Every later resource load then fires these
        // handlers, including GuiPetOne, which marks loaded character items owned when the build
        // allows it.
        AtmoResources.IngameResourcesLoaded += WeaponSounds.RegisterClips;
        AtmoResources.IngameResourcesLoaded += PerkSounds.RegisterClips;

        AtmoResources.DelayedResourceLoaded += Design.UpdateMapItems;

        AtmoResources.ResourceLoaded += AudioClipHolder.RegisterClips;
        AtmoResources.ResourceLoaded += GuiPetOne;

        AtmoResources.ResourceLoaded += RENSADEXItems.UpdateCharacterItem;
        AtmoResources.ResourceLoaded += RENSADEXItems.UpdateCharacterGear;
        AtmoResources.ResourceLoaded += RENSADEXItems.UpdateCharacterItemSet;
        AtmoResources.ResourceLoaded += RENSADEXItems.UpdateOwnedItem;
        AtmoResources.ResourceLoaded += RENSADEXItems.UpdateOwnedItemSet;

        AtmoResources.ResourceLoaded += MapSerializer.ResourceLoaded;
        AtmoResources.ResourceLoaded += MapItemBuilder.BuildQueuedResources;
    }
    	
    /// <summary>
    /// Runs only for standalone player builds. quit is set first and cleared only if an argument
    /// equals "standalone", which arms the periodic error in RandomCheck. Any argument in the
    /// custom link scheme is parsed like an IPC message.
    /// </summary>
    private static void ParseCommandLineArguments()
	{
        DebugEx.Log("ParseCommandLineArguments");

        if (Application.isEditor == false && IsStandAlone)
		{
            quit = true;
			foreach (string arg in Environment.GetCommandLineArgs())
			{			  
                if (arg.Equals("standalone"))	quit = false;

				if (arg.StartsWith("atmo://"))
					ParseAtmoLink(arg);
			}
		}
	}

    public IPCFile ipcFile;
    static bool startComplete = false;

    /// <summary>
    /// Runs once the scene is ready. It looks up each screen state among the direct children,
    /// switches all children off until a state is chosen, adds the helper components and loads
    /// options. Only after started is set can SwitchTo work. It then chooses either the login flow
    /// or the level browser. The IPC handler and command line are wired first so launch parameters
    /// are stored before login starts.
    /// </summary>
    void Start()
    {		
		// Search for the children scene references
        about = (About)FindInFirstChildren(typeof(About));
        // FindInFirstChildren searches one level deep only. A state nested further down stays
        // null, and switching to it would fail.
        levelBrowser = (LevelBrowser)FindInFirstChildren(typeof(LevelBrowser));
        design = (Design)FindInFirstChildren(typeof(Design));
        redCarpet = (RedCarpet)FindInFirstChildren(typeof(RedCarpet));
        ingame = (Ingame)FindInFirstChildren(typeof(Ingame));
        webCC = (WebCC)FindInFirstChildren(typeof(WebCC));
		
		// In standalone builds the launcher passes links through the IPC file. UpdateNow reads any
		// waiting message at once so its parameters are in place before login.
		if (IsStandAlone)
		{
            if (ipcFile)
            {
                ipcFile.onIPCMessageRead = OnReceivedIPCMessage;
                ipcFile.UpdateNow();
            }
            else
            {
                DebugEx.LogError("Standalone needs the ipcFile component receive messages from the launcher.");
            }
            
			ParseCommandLineArguments();
		}

        // Quiet the screen while loading
        foreach (Transform child in transform)
            GameObjectEx.SetActiveRecursively(child.gameObject, false);
		
		// Watermark
		gameObject.AddComponent<CustomWidgets>();

        GameObject WebGO = new GameObject("Web");
        WebGO.AddComponent<Web>();

        // New Loading System
        if (DebugEx.DebugNewLoading)
        {
            gameObject.AddComponent<Loaders>();
        }
        
        // Options must be loaded before the fullscreen and resolution restore below, which
        // overwrites and saves them.
        Options.Load();
        
        // Set on instance, not this, so a duplicate Game's Start marks the first instance as
        // started.
        instance.started = true;

        // The page is asked for its user agent and answers by calling UpdateUserAgent on the
        // object named "Game".
        if (IsBrowserClient)
        {
            Application.ExternalCall("getUserAgent", "Game", "UpdateUserAgent");
        }
        else if (IsStandAlone)
        {
            // On the Mac, the engine's own saved resolution and fullscreen keys are copied into
            // the options, with the current refresh rate added. For example, 1280 by 720 at 60 Hz
            // becomes "1280x720@60".
            if (Application.platform == RuntimePlatform.OSXPlayer || Application.platform == RuntimePlatform.OSXEditor)
            {
                if (PlayerPrefs.HasKey("Screenmanager Resolution Height") && PlayerPrefs.HasKey("Screenmanager Resolution Width"))
                {
                    Options.CurrentFSResolution = PlayerPrefs.GetInt("Screenmanager Resolution Width") + "x" + PlayerPrefs.GetInt("Screenmanager Resolution Height") + "@" + Screen.currentResolution.refreshRate;
                    Options.CurrentWSResolution = PlayerPrefs.GetInt("Screenmanager Resolution Width") + "x" + PlayerPrefs.GetInt("Screenmanager Resolution Height") + "@" + Screen.currentResolution.refreshRate;
                }

                if (PlayerPrefs.HasKey("Screenmanager Is Fullscreen mode"))
                {
                    // The fullscreen dialog is suppressed while Fullscreen is assigned and then
                    // set back, so restoring the saved state does not show it.
                    var previousDialogValue = Options.showFullscreenDialog;
                    Options.showFullscreenDialog = false;
                    Options.Fullscreen = PlayerPrefs.GetInt("Screenmanager Is Fullscreen mode") != 0;
                    Options.showFullscreenDialog = previousDialogValue;
                }

                Options.Save();
            }
            else
            {
                // Other standalone platforms restore fullscreen from the options' own saved key,
                // again with the dialog suppressed.
                var previousDialogValue = Options.showFullscreenDialog;
                Options.showFullscreenDialog = false;
                Options.Fullscreen = PlayerPrefs.GetInt("O:Fullscreen") != 0;
                Options.showFullscreenDialog = previousDialogValue;
                Options.Save();
            }
        }
		
		ImageCache.Initialize();

		// With the new loading system, login is left to the Loaders component added above.
		if (LiveLogin)
		{
            if (!DebugEx.DebugNewLoading)
            {
                Login.Start();
            }
		}
        else
        {
            // Without live login, play starts straight in the level browser.
            SwitchToLevelBrowser(global::LevelBrowser.CurrentMode);
        }

		startComplete = true;
    }
	
	/// <summary>
	/// Called from outside with a 0 or nonzero flag. Nonzero means the window is minimized.
	/// </summary>
	public void SetMinimizedState(int state)
	{
		DebugEx.LogWarning("SetMinimizedState " + state + " at " + Time.realtimeSinceStartup + " it was: " + minimized);
		minimized = state != 0;
	}

	static bool minimized = false;
	public static bool Minimized { get { return minimized; } }

    bool started;

    /// <summary>
    /// Picks the first screen after login from the parameters stored in Net. The new loading system
    /// takes over when it is active.
    /// </summary>
    public static void InitializeWithWebParams()
    {
        // Returns early when the new loading system is handling this step.
        if (DebugEx.CheckNewLoading("Game.InitializeWithWebParams"))
            return;

        DebugEx.LogWarning("InitializeWithWebParams");
        // For a logged-in user it resets and fetches the mini profile, requests the public IP if
        // it is unknown, and marks the red carpet done.
        isInTutorialMode = false;
        if (Net.LoggedIn)
        {
            DebugEx.LogWarning("InitializeWithWebParams: user is LoggedIn");
            Miniprofile.Reset();
            Miniprofile.Fetch(Net.LoginId);
            if (Net.publicIp == string.Empty)
                Request.GetPlayerIp();

            if (!User.LocalProfile.redCarpetDone)
                User.LocalProfile.SetRedCarpetDone();
        }

        // The branches are tried in order: a level with create mode 1 to 4 hosts or plays it, then
        // a session id joins that session, then any other create mode selects a screen, and
        // otherwise the login-done callback runs. For example, levelId 42 with mode 5 skips the
        // first branch because mode 5 is not below 5. If no session id is set, it reaches case 5
        // and opens the level for editing.
        DebugEx.Log("Game.RedCarpetDone" +
            "\nNet.LoginSession.levelId: " + Net.LoginSession.levelId +
            "\nNet.LoginCreateMode: " + Net.LoginCreateMode +
            "\nNet.LoginSession.sessionId: " + Net.LoginSession.sessionId);

        // We'll check if we'll need to create or join a new session
        if (Net.LoginSession.levelId > 0 && Net.LoginCreateMode > 0 && Net.LoginCreateMode < 5)
        {
            Login.InitialState = InitialLoadingState.hostSession;
            // Mode 1 plays the level instead of hosting it, and reports a guest play event for
            // that level.
            if (Net.LoginCreateMode == 1)
            {
                Login.InitialState = InitialLoadingState.playLevel;
                Request.PostEventGuestPlayLevel(Net.LoginMapSession.levelId);
            }
            DebugEx.Log("Create a session! LEVEL ID: " + Net.LoginSession.levelId + ", MODE: " + Net.LoginCreateMode);
            Net.IsCreatingSessionFromLogin = true;
            isRequestingMapFromLogin = true;
            instance.StartCoroutine(create_game_from_web());
        }
        else if (Net.LoginSession.sessionId > 0)
        {
            // Guests cannot join a live session, so they get a modal dialog offering login,
            // registration or solo play.
            if (GuestMode)
            {               
                DebugEx.LogError("Trying to join a session as a GUEST");
                Popup.Create(Instance, MultiplayerGuestDialog, new Rect((Screen.width - 400) * 0.5f, (Screen.height - 250) * 0.5f, 400, 250), DialogBehaviour.IsModal);
            }
            else
            {
                Login.InitialState = InitialLoadingState.joinSession;
                DebugEx.Log("Join a MP session! SESSION ID: " + Net.LoginSession.sessionId);
                isWaitingForSessions = true;
                autoJoinFilter.maxResults = 1;
                autoJoinFilter.sessionId = Net.LoginSession.sessionId;
                Request.GetSessionsList(autoJoinFilter, OnGetSessionSucceed, OnGetSessionFailed);
            }
        }
        else if (Net.LoginCreateMode > 0)
        {
            // Create mode without a level picks a starting screen: 1 the browser in its current
            // mode, 2 an emptied Design, 3 character customization (or the red carpet for guests),
            // 4 the solo browser, 5 level editing. Any other value falls back to the browser.
            DebugEx.Log("LoginCreateMode " + Net.LoginCreateMode);
            switch (Net.LoginCreateMode)
            {
                case 1:
                    Login.InitialState = InitialLoadingState.levelBrowser;
                    SwitchToLevelBrowser(global::LevelBrowser.CurrentMode);
                        MainMenu.currentButtonState = MainMenu.MainMenuButtonState.ChooseGameType;
                    break;
                case 2:
                    Request.PostEventGuestDesign();
                    Login.InitialState = InitialLoadingState.design;
                    // Clears the current map, network instances, rules and particles so Design
                    // opens on a blank level.
                    Map.EraseAll();
                    Map.Restore();
                    NetInstance.RemoveAll();
                    Rulebook.ResetToDefault(true);
                    Map.DestroyLocalParticles();
                    SwitchToDesign();
                    break;
                case 3:
                    if (GuestMode)
                    {
                        Login.GoToRedCarpet();
                    }
                    else
                    {
                        Login.InitialState = InitialLoadingState.customization;
                        MainMenu.CharacterCustomization(false, false);
                    }
                    break;
                case 4:
                    Login.InitialState = InitialLoadingState.levelBrowser;
                    SwitchToLevelBrowser(LevelBrowserMode.Solo);
                    break;
                case 5:
                    Login.InitialState = InitialLoadingState.editLevel;
                    instance.StartCoroutine(edit_level_from_web());
                    break;
                default:
                    Login.InitialState = InitialLoadingState.levelBrowser;
                    SwitchToLevelBrowser(global::LevelBrowser.CurrentMode);
                    break;
            }
        }
        else
        {
            DebugEx.Log("About to run loginDoneCallback... " + Input.GetKey(KeyCode.W));
            // In dev mode, holding W at this moment opens the web customization screen in place of
            // the login callback.
            if (DevMode && Input.GetKey(KeyCode.W))
            {
                DebugEx.Log("Handy switch to WebCC");
                SwitchToWebCC();
            }
            else if (Login.loginDoneCallback != null)
                Login.loginDoneCallback();
        }
    }

    /// <summary>
    /// Waits until the GUI resources are loaded, then requests the level from the launch
    /// parameters. OnGetMapSucceed continues from there.
    /// </summary>
    static IEnumerator create_game_from_web()
    {
        if (DebugEx.CheckNewLoading("Game.create_game_from_web"))
            yield break;

        while (!AtmoResources.AreResourcesLoaded(Exportable.GUI))
            yield return new WaitForEndOfFrame();
        DebugEx.LogVerbose("* Reguesting Map to create a session...");
        Request.GetMap(Net.LoginSession.levelId, Net.LoginMap, OnGetMapSucceed, OnGetMapFailed);
    }

    /// <summary>
    /// Started by OnGetSessionSucceed once Net.LoginSession holds the found session. After the GUI
    /// resources are loaded, it opens the browser and joins that session.
    /// </summary>
    static IEnumerator join_game_from_web()
    {
        if (DebugEx.CheckNewLoading("Game.join_game_from_web"))
            yield break;

        while (!AtmoResources.AreResourcesLoaded(Exportable.GUI))
            yield return new WaitForEndOfFrame();
        SwitchToLevelBrowser(global::LevelBrowser.CurrentMode);
        global::LevelBrowser.JoinSession(Net.LoginSession, instance, false);
    }

    public static bool IsGoingToEditLevelFromWeb = false;
    /// <summary>
    /// Loads the given level and waits until it is ready, then asks whether the user may edit it.
    /// IsLevelEditable receives the answer. A level id of zero or less clears the local map and
    /// returns to the browser with an error.
    /// </summary>
    public static IEnumerator edit_level_from_web()
    {
        if (DebugEx.CheckNewLoading("Game.edit_level_from_web"))
            yield break;

        // Set before waiting so other code can tell an edit from the web is pending. It is cleared
        // in IsLevelEditable when editing is allowed.
        IsGoingToEditLevelFromWeb = true;
        while (!AtmoResources.AreResourcesLoaded(Exportable.GUI))
            yield return new WaitForEndOfFrame();
        if (Net.LoginSession.levelId > 0)
        {
            DebugEx.Log("The maps it's about to be loaded");
            Map.LoadLocal(Net.LoginSession.levelId);

            // Polls once per frame until the map reports ready.
            while (!Map.IsReady)
            {
                yield return new WaitForEndOfFrame();
            }

            Map.TestEditMode(Map.currentMap, IsLevelEditable);
        }
        else
        {
            Map.EraseAllLocal();
            SwitchToLevelBrowser(global::LevelBrowser.CurrentMode);
            Interface.ShowError("The specified level Id is not valid");
        }
    }

    /// <summary>
    /// Callback for the edit check. Allowed edits mark Design as editing from the web and switch to
    /// it. A refusal clears the local map, returns to the browser and shows an error.
    /// </summary>
    public static void IsLevelEditable(MapInfo map, bool result)
    {
        if (result)
        {
            IsGoingToEditLevelFromWeb = false;
            Design.IsEditing = Design.isEditingFromWeb = true;
            SwitchToDesign();
        }
        else
        {
            Map.EraseAllLocal();
            SwitchToLevelBrowser(global::LevelBrowser.CurrentMode);
            Interface.ShowError("You are not allowed to edit this level!");
        }
    }

    /// <summary>
    /// The red carpet, customization and browser maps are fetched one after another. Each success
    /// callback starts the next request and moves the matching in-flight flag along.
    /// </summary>
    public static void OnGetRedcarpetMapSucceed()
    {
        requestingRedCarpetMap = false;

        requestingCCMap = true;
        DebugEx.LogVerbose("* Reguesting CC Map...");
        Request.GetMap(MainMenu.ccMap.id, MainMenu.ccMap, OnGetCCMapSucceed, OnGetCCMapFailed);
    }

    public static void OnGetRedcarpetMapFailed()
    {
        DebugEx.LogError("GET RED CARPET FAILED");
        Interface.ShowError("Couldn't retrieve the Red Carpet Level");

        requestingRedCarpetMap = false;
    }

    /// <summary>
    /// The second link of the chain: the customization map is done, so the level browser map is
    /// requested next.
    /// </summary>
    public static void OnGetCCMapSucceed()
    {
        requestingCCMap = false;

        requestingLevelBrowserMap = true;
        DebugEx.LogVerbose("* Reguesting LB Map...");
        Request.GetMap(MainMenu.levelBrowserMap.id, MainMenu.levelBrowserMap, OnGetLevelBrowserMapSucceed, OnGetLevelBrowserMapFailed);
    }

    public static void OnGetCCMapFailed()
    {
        DebugEx.Log("GET CC FAILED");

    }

    public static void OnGetLevelBrowserMapSucceed()
    {
        requestingLevelBrowserMap = false;
    }

    public static void OnGetLevelBrowserMapFailed()
    {
        DebugEx.LogError("GET LB FAILED");
    }

    /// <summary>
    /// A game context has arrived, so login moves on to its routine.
    /// </summary>
    public static void OnGameContextSucceed()
	{
        DebugEx.LogWarning("GameContext Succeed!");
        Login.StartLoginRoutine();
    }

    /// <summary>
    /// Without a game context the game switches to offline mode and opens the level browser. This
    /// forces OfflineMode on only in standalone builds, since OfflineMode always reads false
    /// elsewhere.
    /// </summary>
    public static void OnGameContextFailed()
    {
        DebugEx.LogError("GameContext Failed!");
        Interface.ShowErrorLite("Game Context");
        OfflineMode = true;
        Login.InitialState = InitialLoadingState.levelBrowser;
        SwitchToLevelBrowser(global::LevelBrowser.CurrentMode);
    }

    /// <summary>
    /// Continues create_game_from_web. The new loading system can take over while the request is in
    /// flight, so the result is dropped then.
    /// </summary>
    static void OnGetMapSucceed()
    {
        // Avoid processing the request if new loading state changed.
        if (DebugEx.CheckNewLoading("Game.OnGetMapSucceed"))
            return;

        // Create modes start at 1 and the browser modes at enum value 0, so subtracting one gives
        // the mode. For example, create mode 1 gives enum value 0, and only Solo continues to
        // fetch a map session and play.
        LevelBrowserMode mode = (LevelBrowserMode)Net.LoginCreateMode - 1;

        // Solo play for a registered, online user first fetches that user's map session. Guests
        // and offline players start the level right away.
        if (mode == LevelBrowserMode.Solo)
        {
            if (!GuestMode && !OfflineMode)
            {
                Request.GetMapSession(User.LocalPlayerInfo, Net.LoginMap, Net.LoginMapSession, OnMapSessionArrived, OnMapSessionArrived);
            }
            else
            {
                OnMapSessionArrived();
            }
        }
        else
        {
            isRequestingMapFromLogin = false;
            SwitchToLevelBrowser(mode);
        }
    }

    static void OnGetMapFailed()
    {
        // Avoid processing the request if new loading state changed.
        if (DebugEx.CheckNewLoading("Game.OnGetMapFailed"))
            return;

        isRequestingMapFromLogin = false;
        DebugEx.Log("Sorry, couldn't load the map given in the login");
    }

    /// <summary>
    /// Used as both the success and failure callback of the map-session request. A MapSessionInfo
    /// in the first argument updates the map cache. In every case the level is played with the
    /// stored login map and session.
    /// </summary>
    static void OnMapSessionArrived(params object[] args)
    {
        isRequestingMapFromLogin = false;

        if (args.Length > 0 && args[0] != null && args[0] is MapSessionInfo)
        {
            MapCache.UpdateMapState(args[0] as MapSessionInfo);
        }

        global::LevelBrowser.PlayLevel(Net.LoginMap, Net.LoginMapSession);
    }
    
    /// <summary>
    /// Called from outside with an option value that is only logged. It forces a full garbage
    /// collection.
    /// </summary>
    public void CleanUp(int opt)
    {
        DebugEx.LogWarning("CleanUp!!! " + opt);
        System.GC.Collect();
    }

    /// <summary>
    /// Both browser focus callbacks clear input axes so keys held during the switch don't stick.
    /// </summary>
    public void BrowserFocus(string text)
    {
        DebugEx.Log("BrowserFocus - Reseting input axis " + text);
        Input.ResetInputAxes();
    }
    public void BrowserBlur(string text)
    {
        DebugEx.Log("BrowserBlur - Reseting input axis " + text);
        Input.ResetInputAxes();
    }

    /// <summary>
    /// The lookup asked for one session by id, so an empty result counts as a failure and returns
    /// to the level browser. Otherwise the first result becomes the login session and the join
    /// coroutine starts.
    /// </summary>
    public static void OnGetSessionSucceed()
    {
        if (Net.sessionData.Length == 0)
        {
            OnGetSessionFailed();
            return;
        }
        isWaitingForSessions = false;
        Net.IsJoiningSessionFromLogin = true;
        Net.LoginSession = Net.sessionData[0];
        instance.StartCoroutine(join_game_from_web());
    }
    public static void OnGetSessionFailed()
    {
        isWaitingForSessions = false;

        SwitchToLevelBrowser(global::LevelBrowser.CurrentMode);
    }

    /// <summary>
    /// Returns the active state's object name, or "null" before the first switch.
    /// </summary>
    public static string GameState { get { return currentState != null ? currentState.name : "null"; } }
    public static bool NoGameStateDefinedYet { get { return currentState == null; } }
    /// <summary>
    /// Builds a status string from the first active screen, checked in the order browser, in-game,
    /// design. In-game reports test and customization modes by name, and other modes as the map
    /// name plus the mode.
    /// </summary>
    public static string CurrentStatus
    {
        get
        {
            if (global::LevelBrowser.IsActive)
                return "Browsing for " + global::LevelBrowser.CurrentMode + " levels.";
            if (Ingame.IsActive)
            {
                if (Rulebook.GameMode == GameMode.Test)
                    return "Testing a level.";
                else if (Rulebook.GameMode == GameMode.CC)
                    return "Picking clothes!";

                return "Playing " + Map.CurrentMapName + " in " + Rulebook.GameMode + " mode.";
            }
            if (Design.IsActive)
                return "Designing awesome levels.";
            return "Idle";
        }
    }

    /// <summary>
    /// A map id only while in-game with no network connection and a current map. Otherwise -1.
    /// </summary>
    public static long CurrentMap
    {
        get { return Ingame.IsActive && NetworkEx.peerType == NetworkPeerType.Disconnected && Map.currentMap != null ? Map.currentMap.id : -1; }
    }

    /// <summary>
    /// Reads -1 unless connected. Writing stores the id and pushes a presence update.
    /// </summary>
    public static long CurrentHostSession
    {
        get { return (NetworkEx.peerType == NetworkPeerType.Disconnected || NetworkEx.peerType == NetworkPeerType.Connecting) ? -1 : Net.currentHostSession; }
        set { Net.currentHostSession = value; Request.UpdatePresence(); }
    }

    static About about;
    static Lobby lobby;
    static LevelBrowser levelBrowser;
    static Design design;
    static RedCarpet redCarpet;
    static Ingame ingame;
    static Login login;
    static WebCC webCC;
    public static bool isStandAloneFirstRun = false;

    /// <summary>
    /// Returns the first direct child with the requested component, or null if none has it.
    /// </summary>
    Component FindInFirstChildren(Type type)
    {
        foreach (Transform child in transform)
        {
            Component component = child.GetComponent(type);
            if (component)
                return component;
        }
        return null;
    }

    public static string CurrentStateName { get { return currentState == null ? "null" : currentState.name; } }

    /// <summary>
    /// Deactivates the current state's object tree and activates the new one. The order of guards
    /// matters: it refuses to run before Awake or Start and ignores a switch to the state already
    /// active. Profiling stops when leaving in-game, and the transition effect is skipped between
    /// in-game and Design. Every real switch updates presence.
    /// </summary>
    static void SwitchTo(Component state)
    {
        if (instance == null)
        {
            DebugEx.LogError("Trying to make a SwitchTo before Game.Awake()");
            return;
        }
        // Start must have run, because the state references and the deactivated children are set
        // up there.
        if (!instance.started)
        {
            DebugEx.LogError("Trying to make a SwitchTo before Game.Start()");
            return;
        }

        // This early return keeps a repeated switch from setting previousState to the current
        // state.
        if (state == currentState)
            return;

        if (currentState == ingame)
        {
            FPSProfiler.StopProfiling();
        }

        if (currentState)
        {
            // Moving between in-game and Design in either direction skips the transition effect,
            // so testing a level is not interrupted by it.
            bool transition = true;

            // Do not show transition when changing between ingame and design
            if (((currentState == ingame) && (state == design)) ||
                    ((state == ingame) && (currentState == design)))
                transition = false;

            if (transition)
                Transition.StartTransition();

            GameObjectEx.SetActiveRecursively(currentState.gameObject, false);
        }
        GameObjectEx.SetActiveRecursively(state.gameObject, true);
        // previousState is set only on a real switch, and SwitchToPrevious depends on it.
        previousState = currentState;
        currentState = state;

        Request.UpdatePresence();
        DebugEx.Log("Game.SwitchTo " + currentState + " from: " + previousState);
    }

    /// <summary>
    /// With no previous state, it falls back to the solo browser for solo games and to the
    /// browser's current mode otherwise.
    /// </summary>
    public static void SwitchToPrevious()
    {
        if (previousState != null)
            SwitchTo(previousState);
        else if (Rulebook.GameMode == GameMode.Solo)
            SwitchToLevelBrowser(LevelBrowserMode.Solo);
        else
            SwitchToLevelBrowser(global::LevelBrowser.CurrentMode);
    }

    public static void SwitchToAbout() { SwitchTo(about); }

    /// <summary>
    /// The create-session flag is kept only while a session is being created from login.
    /// showCreateMode turns it on. An out-of-range mode becomes Solo. The mode is applied after the
    /// switch, so the browser's activation still sees the old mode.
    /// </summary>
    public static void SwitchToLevelBrowser(LevelBrowserMode mode, bool showCreateMode)
    {
        if (!Net.IsCreatingSessionFromLogin)
            global::LevelBrowser.IsCreatingSession = false;

        if (showCreateMode)
            global::LevelBrowser.IsCreatingSession = true;

        SwitchTo(levelBrowser);
        // Values below Solo or above Comp are treated as Solo. An example is the create mode
        // shifted down by one in OnGetMapSucceed.
        if (mode < LevelBrowserMode.Solo || mode > LevelBrowserMode.Comp)
            mode = LevelBrowserMode.Solo;

        global::LevelBrowser.CurrentMode = mode;
        global::LevelBrowser.updateNumberOfThumbnailsInvoked = false;
    }

    public static void SwitchToLevelBrowser(LevelBrowserMode mode)
    {
        SwitchToLevelBrowser(mode, false);
    }

    public static void SwitchToRedCarpet() { SwitchTo(redCarpet); }
    public static void SwitchToDesign()
    {
        // Leaving a level test for Design adds the time spent since the test began to the design's
        // total test time.
        if (Rulebook.GameMode == GameMode.Test && Design.Instance != null) Design.Instance.testTime += Time.realtimeSinceStartup - Design.Instance.startTestTime;
        SwitchTo(design);
    }
    /// <summary>
    /// Entering the game ends any session creation from login and turns off quick customization.
    /// Frame-rate profiling runs only for registered, online players, and SwitchTo stops it again
    /// when leaving.
    /// </summary>
    public static void SwitchToIngame()
    {
        Net.IsCreatingSessionFromLogin = false;

        SwitchTo(ingame);
        Customization.quickCC = false;

        if (!GuestMode && !OfflineMode) FPSProfiler.StartProfiling();
    }

    public static void SwitchToWebCC() { SwitchTo(webCC); }

    /// <summary>
    /// Draws the version line at the top left, but only once the interface skin exists. Dev mode
    /// adds the asset list version, and browser builds note when caching is off. A connected client
    /// also sees its network status.
    /// </summary>
    public static void DrawVersion()
    {
        if (Interface.Skin)
        {
            GUILayout.BeginVertical();
            GUILayout.BeginHorizontal();
            GUILayout.Space(5);

            string s = Version + (DevMode ? " (" + AtmoResources.AssetListVersion + ")" : string.Empty);
            if (IsBrowserClient)
            {
                if (!AtmoResources.Instance.useCaching || !CachingEx.enabled)
                    s += " (no caching)";
            }
            GUILayoutEx.Label(s, Interface.Skin.GetStyle("Label12"), Color.white, Color.black);

            if (NetworkEx.peerType == NetworkPeerType.Client && !LoadingScreen.IsShown)
            {
                GUILayout.Space(5);
                GUILayoutEx.Label("Net status: " + Net.ConnectionStatus, Interface.Skin.GetStyle("Label12"), Color.white, Color.black, GUILayout.ExpandWidth(false));
            }
            GUILayout.FlexibleSpace();

            GUILayout.EndHorizontal();
            GUILayout.EndVertical();
        }
    }

    /// <summary>
    /// Calls GuiPetOne for every resource name known so far. Resources loaded later are handled by
    /// GuiPetOne's ResourceLoaded subscription from Awake.
    /// </summary>
    public static void GuiPet()
    {
        DebugEx.LogWarning("OWNING ALL ITEMS!");

        string[] resourcesNames = AtmoResources.GetResourcesNames();
        foreach (string s in resourcesNames)
        {
            GuiPetOne(s);
        }
    }



    /// <summary>
    /// Marks the resource's CharItem as owned, along with every CharItem among its PrefabGroup
    /// prefabs. It does nothing when BuildFlags is missing or owning all items is disabled. A
    /// resource that can't be found is skipped.
    /// </summary>
    public static void GuiPetOne(string resourceName)
    {
        if (BuildFlags.Instance == null || BuildFlags.Instance.disableOwnAllCharItems)
            return;

        if (isIPad)
        {
            Debug.Log("GuiPetOne begin: " + resourceName);
        }
        GameObject o = AtmoResources.Get(resourceName);
        if (o)
        {
            CharItem item = o.GetComponent<CharItem>();
            if (item)
            {
                item.owned = true;
            }
            PrefabGroup loadspritegroup = o.GetComponent<PrefabGroup>();
            if (loadspritegroup)
            {
                foreach (GameObject go in loadspritegroup.prefabs)
                {
                    CharItem i = go.GetComponent<CharItem>();
                    if (i)
                    {
                        i.owned = true;
                    }
                }
            }
        }
        if (isIPad)
        {
            Debug.Log("GuiPetOne end: " + resourceName);
        }
    }

	/// <summary>
	/// State for RandomCheck: the time of the last roll and whether the launcher argument check
	/// failed.
	/// </summary>
	static float lastQuitTime = 0;
	static bool quit = false;

	/// <summary>
	/// Starts true so Update sends the settings event once per run.
	/// </summary>
	static bool requestSendSettings = true;

	/// <summary>
	/// Leaves fullscreen first so the page can be seen. A logged-in user's URL is wrapped in the
	/// portal's token login, with both the target and the token URL-escaped. Standalone and Mac web
	/// players open it directly. Other builds ask the page to redirect.
	/// </summary>
	public static void OpenURL(string url)
	{
		Options.Fullscreen = false;
		if (Net.LoggedIn)
		{
			url = "https://www.game-portal.example/login/token?url=" + WWW.EscapeURL(url) + "&token=" + WWW.EscapeURL(Request.SecurityToken);
		}
        if (IsStandAlone || Application.platform == RuntimePlatform.OSXWebPlayer)
            Application.OpenURL(url);
        else
            Application.ExternalCall("redirectURI", url);
	}

    /// <summary>
    /// Holds the open register popup. While it is non-null, CreatePleaseRegisterDialog opens no
    /// second one.
    /// </summary>
    public static Popup pleaseRegister = null;
	
    /// <summary>
    /// The frame the register popup was opened. Escape is ignored for 60 frames after that, so the
    /// key press that led here doesn't close it at once.
    /// </summary>
    static int lastFrameCount = 0;
	/// <summary>
	/// Returns true and asks the guest to register when in guest mode. Callers use the true result
	/// to skip features that need an account.
	/// </summary>
	public static bool CheckGuestMode()
	{
		if (GuestMode)
		{
			CreatePleaseRegisterDialog();
			return true;
		}
		return false;
	}

	/// <summary>
	/// Offline play shows no register prompt, since registering needs the server.
	/// </summary>
	public static void CreatePleaseRegisterDialog()
	{
		if (OfflineMode) return;

        if (pleaseRegister == null)
        {
            lastFrameCount = Time.frameCount;

            pleaseRegister = Popup.Create(Instance, PleaseRegisterDialog, 
                new Rect((Screen.width - 500) * 0.5f, (Screen.height - 250) * 0.5f, 500, 250), DialogBehaviour.HasCloseLabel | DialogBehaviour.IsModal);
        }
	}

    /// <summary>
    /// Draws the register prompt and returns Close on Cancel, on Escape after the 60-frame delay,
    /// on Register (which also starts the red carpet), or as soon as a login finishes. Log In opens
    /// the login dialog but leaves this popup open until the login completes.
    /// </summary>
    static DialogAction PleaseRegisterDialog(Popup popup)
    {
        DialogAction action = DialogAction.None;

        GUILayoutEx.DrawTitle(popup.area, "Register Now!");

        GUILayoutEx.BeginDialog(popup.area);

        GUILayout.Label("It's free!", Skins.AtmoSkin.Label16);
        GUILayout.Label("Register to customize your character, record your scores, upload levels and much more!", Skins.AtmoSkin.Label16);

        GUILayoutEx.EndDialog();

        GUILayoutEx.BeginDialogButtonArea(popup.area, false);

        GUILayout.Space(10);

        if (GUILayout.Button("CANCEL", Interface.Skin.button) ||
            (Event.current.keyCode == KeyCode.Escape && Time.frameCount > lastFrameCount + 60))
        {
            action = DialogAction.Close;
        }

        if (GUILayout.Button("LOG IN", Interface.Skin.button))
        {
            Login.CreateDialog(true);
        }

        GUILayout.FlexibleSpace();

        if (GUILayout.Button("REGISTER", Interface.Skin.button))
        {
            action = DialogAction.Close;

            Login.GoToRedCarpet();
        }

        GUILayoutEx.EndDialogButtonArea();

        if (Net.LoggedIn)
        {
            action = DialogAction.Close;
        }


        return action;
    }

    /// <summary>
    /// Shown when a guest's launch link asks to join a session. Log In opens the login dialog, and
    /// the popup closes once a login completes. Register goes to the red carpet. Play Solo opens
    /// the solo browser.
    /// </summary>
    static DialogAction MultiplayerGuestDialog(Popup popup)
    {
        DialogAction action = DialogAction.None;

        GUILayoutEx.DrawTitle(popup.area, "Oops");

        GUILayoutEx.BeginDialog(popup.area);

        GUILayout.Label("You can not join an active multiplayer session while playing as a Guest. Please login or register and try again.");

        GUILayoutEx.EndDialog(true);
        GUILayoutEx.BeginDialogButtonArea(popup.area);

        if (GUILayout.Button("LOG IN", Interface.Skin.button))
        {
            Login.CreateDialog(true);
        }

        if (GUILayout.Button("REGISTER", Interface.Skin.button))
        {
            action = DialogAction.Close;

            Login.GoToRedCarpet();
        }

        if (GUILayout.Button("PLAY SOLO", Interface.Skin.button))
        {
            action = DialogAction.Close;

            Login.InitialState = InitialLoadingState.levelBrowser;

            SwitchToLevelBrowser(LevelBrowserMode.Solo);
        }

        GUILayoutEx.EndDialogButtonArea();

        if (Net.LoggedIn)
        {
            action = DialogAction.Close;
        }

        return action;
    }

    /// <summary>
    /// Stops the networking thread when the Game object is disabled or destroyed.
    /// </summary>
    void OnDisable()
	{
		PhotonEx.StopThread();
    }

    #region IPC File
    /// <summary>
    /// Messages read from the launcher's IPC file are treated as launch links.
    /// </summary>
    private void OnReceivedIPCMessage(string message)
    {
        ParseAtmoLink(message);
    }

    /// <summary>
    /// Splits a launch link at '?' and then at '&amp;' into key=value pairs, and hands them to
    /// InitHashtableParams. If Start has already finished, login is run again so the new parameters
    /// take effect. During Start the regular login call handles them instead.
    /// </summary>
    private static void ParseAtmoLink(string link)
    {
        if (string.IsNullOrEmpty(link) == false)
        {
            // Only the part before '?' is logged, so the parameters, which can include the auth
            // token, stay out of the log.
            DebugEx.LogWarning("ParseAtmoLink: " + link.Split('?')[0]);
            var splits = link.Split(new char[] { '?' }, StringSplitOptions.RemoveEmptyEntries);
            if (splits.Length > 1)
            {
                // For example, "...?userId=5&mode=2&x=" yields userId 5 and mode 2. "x=" has an
                // empty value, so it is logged and skipped.
                var params_splits = splits[1].Split(new char[] { '&' }, StringSplitOptions.RemoveEmptyEntries);
                var params_table = new Hashtable();
                for (int i = 0; i < params_splits.Length; ++i)
                {
                    // Only the text between the first and second '=' is kept, so "a=b=c" stores
                    // "b" under "a". A repeated key makes Hashtable.Add throw.
                    string[] a = params_splits[i].Split(new char[] { '=' });
                    if (a.Length < 2 || string.IsNullOrEmpty(a[1]))
                    {
                        DebugEx.LogWarning("null key: " + a[0]);
                    }
                    else
                    {
                        params_table.Add(a[0], a[1]);
                    }
                }
                InitHashtableParams(params_table);
            }

            // Restarts login with the new parameters, either by queuing a start loader in front or
            // by calling Login.Start directly.
            if (startComplete)
            {
                DebugEx.LogWarning("Game was already started... force Login.Start due ipc");
                if (DebugEx.DebugNewLoading)
                {
                    DebugEx.Log("Adding a LoaderStart from Game.ParseAtmoLink()");
                    Loaders.AddFirst(new LoaderStart());
                }
                else
                {
                    Login.Start();
                }
            }
        }
    }

    /// <summary>
    /// Copies launch parameters into PlayerPrefs and Net. Parse failures are logged and leave the
    /// -1 defaults. A level id takes priority over a session id, which takes priority over a bare
    /// mode.
    /// </summary>
    private static void InitHashtableParams(Hashtable table)
    {
        int mode = -1;
        long levelId = -1;
        long sessionId = -1;

        string username = string.Empty;
        bool updateLogin = true;

        // The saved nickname is kept only when the link carries the same name, compared
        // case-insensitively. Any other case, including a link with no username, overwrites it
        // (with an empty string if missing) and clears the saved password.
        if (table.ContainsKey("username"))
        {
            username = table["username"].ToString();
            if (PlayerPrefs.HasKey("nickname"))
            {
                string loginUsername = PlayerPrefs.GetString("nickname");
                if (loginUsername.ToLower() == username.ToLower())
                    updateLogin = false;
            }
        }

        if (updateLogin)
        {
            PlayerPrefs.SetString("nickname", username);
            PlayerPrefs.SetString("password", string.Empty);
        }

        // Both the escaped and raw '#' are turned into '=' before the token is stored for later
        // requests.
        if (table.ContainsKey("authToken"))
        {
            string token = table["authToken"].ToString();
            token = token.Replace("%23", "=");
            token = token.Replace("#", "=");
            Request.SecurityToken = token;
        }

        if (table.ContainsKey("userId"))
        {
            int id;
            if (!int.TryParse(table["userId"].ToString(), out id))
            {
                DebugEx.LogWarning("Couldn't parse userId.");
            }
            // Assigned even when parsing fails. int.TryParse then leaves id at 0, so the login id
            // becomes 0.
            Net.LoginId = id;
        }

        // A key that is missing leaves the -1 default. A value that is present but doesn't parse
        // also ends up as 0 for mode, and the same goes for levelId and sessionId below.
        if (table.ContainsKey("mode") && !int.TryParse(table["mode"].ToString(), out mode))
        {
            DebugEx.LogWarning("Couldn't parse mode.");
        }
        if (table.ContainsKey("levelId") && !long.TryParse(table["levelId"].ToString(), out levelId))
        {
            DebugEx.LogWarning("Couldn't parse levelId.");
        }
        if (table.ContainsKey("sessionId") && !long.TryParse(table["sessionId"].ToString(), out sessionId))
        {
            DebugEx.LogWarning("Couldn't parse sessionId.");
        }

        // With a level, a mode from 1 to 5 is kept and anything else becomes 1 (play). For
        // example, levelId 42 with mode 9 gives create mode 1.
        if (levelId > 0)
        {
            Net.LoginSession.levelId = levelId;
            if (mode > 0 && mode <= 5)
                Net.LoginCreateMode = mode;
            else
                Net.LoginCreateMode = 1;
        }
        else if (sessionId > 0)
        {
            Net.LoginSession.sessionId = sessionId;
        }
        else if (mode > 0)
        {
            Net.LoginCreateMode = mode;
        }
    }

    #endregion

    //Assert the login token to the server
    public void AssertToken(string token)
    {
        // Called from outside with a token, which is passed on to login for checking with the
        // server.
        Login.GetTokenFromServer(token);
    }

    public static bool LiteRegistration { get { return true; } }
    
}
