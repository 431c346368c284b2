/*
 * Draws a full-screen loading overlay and decides each frame whether it should be showing.
 * LateUpdate calls UpdateScreen, which walks an ordered chain of loading conditions, and the first
 * match calls Show with a progress value, an optional cancel callback and a title. Show raises the
 * shared static alpha above 1. Once the smoothed visualProgress passes 0.95, alpha decays each
 * frame until OnGUI stops drawing. Most state is static and is read through the single instance
 * set in Awake. Loading tips are fetched in the background on a timer or when the player clicks.
 */
using System;
using System.Collections;
using UnityEngine;
using ICSharpCode.SharpZipLib.Zip;

public class LoadingScreen : MonoBehaviour {
  /// <summary>
  /// Callback type for the cancel button. OnGUI invokes the delegate stored in loadingCancel when
  /// the button is clicked.
  /// </summary>
  public delegate void CancelLoading();

  public Rect01 loadingBarRect = new Rect01(0f, 0f, 1f, 1f);

  public Color loadingBgColor;
  public Color loadingBarColor;
  public Color loadingBarBgColor;

  public Texture2D[] backgroundImages;
  /// <summary>
  /// Seconds between automatic tip refreshes, counted from the last successful fetch.
  /// </summary>
  static float DEFAULT_TIP_TIME = 15f;

  /// <summary>
  /// Replaced on every Show call, so a cancel button appears only while the current loading branch
  /// passed a callback.
  /// </summary>
  public static CancelLoading loadingCancel = null;

  static LoadingScreen instance;

	public static ScreenTag screenNumber = ScreenTag.loading;

  public static bool showDone = false;

  /// <summary>
  /// Overlay opacity. Show sets it to 1.5 and UpdateScreen lowers it by 0.05 per frame once
  /// progress nears completion. The overlay counts as shown only while it is at least 1, so it
  /// stays fully opaque for about ten frames. It then fades over about twenty more frames before
  /// OnGUI skips drawing at 0.
  /// </summary>
  static float alpha = 1.0f;

  /// <summary>
  /// Index into backgroundImages, picked at random each time the overlay appears from a fully
  /// hidden state.
  /// </summary>
  int currentImage = 0;

  /// <summary>
  /// Placeholder tip shown until the first fetch fills currentTip. The fetch writes into this same
  /// object.
  /// </summary>
  static TipInfo currentTip = new TipInfo(string.Empty, "Click the loading screen if you want to get another tip.");
  static bool fetchingTip = false;
  static bool requestTip = false;
  /// <summary>
  /// Real time of the last successful tip fetch. A click resets it to 0 so the refresh timer is
  /// already due.
  /// </summary>
  static float lastTipTime = 0f;

  public Texture2D[] screens;

  public static LoadingScreen Instance
  {
    get { return instance; }
  }

  /// <summary>
  /// Returns null when no instance has run Awake yet.
  /// </summary>
  public static Texture2D[] Screens
  {
    get
    {
      if(instance)
        return instance.screens;

      return null;
    }
  }

  /// <summary>
  /// False when there is no instance. In the editor, this lets Show skip updating progress and
  /// title.
  /// </summary>
  static bool ShowLoadingScreens
  {
    get
    {
      return instance && instance.showLoadingScreens;
    }
  }

  public bool showLoadingScreens = true;

	bool hideLoadingDownloadDialog = false;

  /// <summary>
  /// Uses at least 1 rather than equality because Show sets alpha to 1.5.
  /// </summary>
  public static bool IsShown
  {
    get { return LoadingScreen.alpha >= 1f; }
  }

  /// <summary>
  /// Keeps the first instance as the shared one. Later ones only log a warning and are not
  /// registered.
  /// </summary>
  void Awake()
  {
    if (instance) {
      DebugEx.LogWarning("LoadingScreen there's already an instance!", this);
      return;
    }

    instance = this;
  }

  void OnGUI()
  {
    // Fully faded out, so nothing is drawn and input is not consumed.
    if(alpha == 0f)
      return;

    // During the fade, every following GUI call is drawn with this alpha.
    if(alpha < 1f)
    {
      Color c = GUI.color;
      c.a = alpha;
      GUI.color = c;
    }

    if(Interface.Skin != null)
      GUI.skin = Interface.Skin;

    // Negative depth draws this GUI above OnGUI handlers with a higher depth.
    GUI.depth = -9;

    Color origBg = GUI.backgroundColor;
    GUI.backgroundColor = loadingBgColor;
    GUI.Box(new Rect(0,0,Screen.width,Screen.height), "");
    GUI.backgroundColor = origBg;

    // Draws the chosen background image as a 400x400 square in the bottom-right corner. On a
    // 1280x720 screen it starts at (880, 320).
    if (backgroundImages != null && currentImage < backgroundImages.Length) {
      Texture2D tex = backgroundImages[currentImage];

      float size = 400;

      GUIStyle bgStyle = new GUIStyle();
      bgStyle.normal.background = tex;
      bgStyle.fixedHeight = size;
      bgStyle.fixedWidth = size;

      if (tex != null) {
          GUI.Label(new Rect(Screen.width - size, Screen.height - size, size, size), "", bgStyle);
      }
    }

    if(Interface.Skin != null)
    {
      GUILayout.BeginArea(new Rect(0,0,Screen.width,Screen.height));

      GUILayout.Space(20f);

      GUILayout.BeginHorizontal();
      GUILayout.Space(20f);
      GUILayout.Label("", Interface.Skin.GetStyle("LogoLabel"));
      GUILayout.FlexibleSpace();

      // The mini profile is painted only once logged in and items have arrived, pulled up 20
      // pixels beside the logo.
      if (Net.LoggedIn && RENSADEXItems.ItemsReceived)
      {
        GUILayout.BeginVertical();
        GUILayout.Space(-20f);
        Miniprofile.Paint();
        GUILayout.EndVertical();
      }

      GUILayout.EndHorizontal();

      GUILayout.FlexibleSpace();

      GUILayout.EndArea();
    }

    // Exceptions from the stats block are logged and swallowed so the rest of the overlay still
    // draws.
    try {
      DrawLoadingStats();
    } catch (System.Exception x) {
      DebugEx.LogError("Exception drawing loading stats: " + x);
    }

    if(Skins.AreLoaded)
    {
      GUILayout.BeginArea(new Rect(0,0,Screen.width,Screen.height));

      GUILayout.BeginHorizontal();
      GUILayout.FlexibleSpace();

      GUILayout.BeginVertical();
      GUILayout.FlexibleSpace();

      if (Skins.AreLoaded)
      {
        if(loadingCancel != null)
        {
          // While a host connection is already being cancelled, a disabled cancel button is drawn
          // so the cancel cannot be triggered twice.
          if(CurrentLoadingTag == LoadingTag.ConnectingToHost && LevelBrowser.CancelingJoinSession)
          {
            GUILayout.Button("", Skins.AtmoSkin.MMCancelDisabled);
          }
          else
          {
            if (GUILayoutEx.Button("", Skins.AtmoSkin.MMCancel, ButtonSound.no)) {
              loadingCancel();
            }
          }
        }

        GUILayoutEx.FullscreenButton(Skins.AtmoSkin.MMButtonFullScreen, Skins.AtmoSkin.MMButtonWindowed);
      }

      GUILayout.Space(5f);

      GUILayout.EndVertical();

      GUILayout.Space(5f);

      GUILayout.EndHorizontal();

      GUILayout.EndArea();
    }

    GUILayout.BeginArea(new Rect(0, 0, Screen.width, Screen.height));
    GUILayout.FlexibleSpace();
    Game.DrawVersion();
    GUILayout.Space(5);
    GUILayout.EndArea();

    if (Game.IsBrowserClient && !Game.IsSocial && Skins.AtmoSkin != null && !hideLoadingDownloadDialog)
    {

      GUIContent content;
      // Places the 280x140 promo box 80 pixels from the right and bottom edges. On 1280x720 it
      // sits at (920, 500).
      int x = Screen.width - 280 - 80;
      int y = Screen.height - 140 - 80;

      GUILayout.BeginArea(new Rect(x, y, 280, 140), Skins.AtmoSkin.Tooltip);

      GUILayout.BeginVertical();
      GUILayout.Space(10);

      string text = "Download the free Dralato Desktop App for 80% faster performance, offline design mode and much more!";
      content = new GUIContent(String.Format(text));
      GUILayout.Label(content);

      GUILayout.FlexibleSpace();

      GUILayout.BeginHorizontal();
      GUILayout.Space(5f);

      // Both buttons close the box for the lifetime of this component. The download button also
      // opens a leave-game dialog.
      if (GUILayout.Button("No Thanks", Skins.AtmoSkin.ButtonWhiteGeneric))
      {
				hideLoadingDownloadDialog = true;
      }
      GUILayout.Space(10f);
      if (GUILayout.Button("Download NOW", Skins.AtmoSkin.ButtonGreenGeneric))
      {
        hideLoadingDownloadDialog = true;
        Interface.ShowLeaveDialog("Leaving Game", "You are about to leave the game and go to the download page.",
                                  "http://www.desktop-app.example/download");
      }
      GUILayout.Space(5f);

      GUILayout.EndHorizontal();

      GUILayout.FlexibleSpace();

      GUILayout.EndVertical();

      GUILayout.Space(10f);

      GUILayout.EndArea();
    }

    // Runs after this overlay's own controls have handled the event. Use() marks every mouse and
    // key event as consumed, so other OnGUI handlers see it as used while the overlay is drawn.
    if(Event.current.isMouse || Event.current.isKey)
    {
      // A mouse press asks for a new tip at most once every 5 seconds. It shows a placeholder text
      // and zeroes lastTipTime until the fetch completes.
      if (Event.current.type == EventType.mouseDown && Time.realtimeSinceStartup >= lastTipRequestTime + 5f) {
        LoadingScreen.requestTip = true;
        LoadingScreen.lastTipTime = 0f;
        LoadingScreen.currentTip.text = "loading" + Game.MsgPoints;
        lastTipRequestTime = Time.realtimeSinceStartup;
      }

      Event.current.Use();
    }

    Tooltip.ClearTooltip();
  }

  /// <summary>
  /// Draws the title, progress bar, percentage, download size and current tip in a column at the
  /// left. It is skipped entirely while currentProgress is negative.
  /// </summary>
  void DrawLoadingStats()
  {
    if(Interface.Skin == null) {
      return;
    }

    if (currentProgress >= 0f)
    {
      float vPad = Screen.height * .13f;

      float progress = visualProgress;

      float maxLoadingBarScreenWidth = Screen.width * 0.3f;
      // The bar fills up to 30 % of the screen width. On 1280 pixels the full bar is 384, so
      // progress 0.5 draws 192.
      float loadingBarScreenWidth = Mathf.Min(progress * maxLoadingBarScreenWidth, maxLoadingBarScreenWidth);

      GUILayout.BeginArea(new Rect(0, 80, Screen.width, Screen.height - 80));
      GUILayout.BeginHorizontal();
      GUILayout.Space(25);
      GUILayout.BeginVertical();
      GUILayout.Space(vPad);

      GUILayout.Label("Now Loading" + Game.MsgPoints, Interface.Skin.GetStyle("Label12"));

      string title = loadingTitle;
      // Titles longer than 70 characters are shortened so they fit on one line.
      if(title.Length > 70) {
        title = StringUtils.ShortenText(title, 70);
      }

      GUILayout.Label(title, Interface.Skin.GetStyle("Label27Resource"), GUILayout.MaxWidth (Screen.width));

      Rect loadingBarRect = new Rect(25, vPad + 50, maxLoadingBarScreenWidth, 12);

      // The background box is drawn first at full width, then the filled part is drawn over it at
      // the same position.
      GUILayoutEx.Box(loadingBarRect, string.Empty,
                      Interface.Skin.GetStyle("SimpleBox"), Color.black, loadingBarBgColor);

      GUILayoutEx.Box(new Rect(25, vPad + 50, loadingBarScreenWidth, 12), string.Empty,
                      Interface.Skin.GetStyle("SimpleBox"), Color.black, loadingBarColor);

      GUILayout.Space(20);

      // Truncates toward zero, so progress 0.456 shows as "45%".
      string progLabel = ((int)(progress * 100)).ToString() + "%";
      if(Game.DevMode && DebugEx.DebugNewLoading && Loaders.CurrentLoader != null) {
        progLabel += " " + Loaders.CurrentLoader.Status;
        if(CoroutineLoader.EMULATE_SLOW_LOADERS) {
          progLabel += " SLOW";
        }
      }

      GUILayout.Label(progLabel, Interface.Skin.GetStyle("ProgressLabel"));

      string downInfo = string.Empty;

      if (Game.IsBrowserClient)
      {
        if (AtmoResources.Instance.useCaching == false)
        {
          // Without caching, the label shows everything not yet loaded. With caching, it counts
          // against cached bytes and shows only when something remains to download.
          int resourcesSize = AtmoResources.Progress.requiredBytes - AtmoResources.Progress.loadedBytes;

          downInfo = "Downloading " + StringUtils.FormatFileSize(resourcesSize, true) +
                     " without caching.";
        }
        else
        {
          int resourcesSize = AtmoResources.Progress.requiredBytes - AtmoResources.Progress.cachedBytes;

          if(resourcesSize > 0) {
            downInfo = "Downloading " + StringUtils.FormatFileSize(resourcesSize, true) +
                       " of required new content. This may take a while the first time.";
          }
        }
      }

      GUILayout.Label(downInfo, Interface.Skin.GetStyle("ProgressLabel"));

      Color defaultColor = GUI.color;
      Color lowAColor = GUI.color;
      lowAColor.a = .25f;

      GUILayout.Space(35);
      GUI.color = lowAColor;
      GUILayout.Label("", Interface.Skin.GetStyle("HDivider"), GUILayout.Width(maxLoadingBarScreenWidth));
      GUI.color = defaultColor;
      GUILayout.Space(10);
      GUILayout.Label(currentTip.text, Interface.Skin.GetStyle("Label14"), GUILayout.Width(maxLoadingBarScreenWidth));
      GUILayout.Space(15);
      GUI.color = lowAColor;
      GUILayout.Label("", Interface.Skin.GetStyle("HDivider"), GUILayout.Width(maxLoadingBarScreenWidth));
      GUI.color = defaultColor;

      GUILayout.EndVertical();

      GUILayout.EndHorizontal();
      GUILayout.EndArea();
    }
  }

  /// <summary>
  /// Developer overlay listing cache usage, download queue state and any download error. It draws
  /// in the right 78 % of the screen and sets GUI colours without restoring them.
  /// </summary>
  public static void DrawLoadingDebug()
  {
    GUI.backgroundColor = Color.black;
    GUI.color = Color.white;
    GUI.contentColor = Color.white;

    Rect debugRect = new Rect(Screen.width * 0.22f, 0, Screen.width * 0.78f, Screen.height);
    GUILayout.BeginArea(debugRect);

    GUILayout.BeginVertical();
    GUILayout.Space(20);

    GUILayout.BeginHorizontal();
    GUILayout.Space(100);

    GUILayout.BeginVertical();

    if (Game.DevMode)
    {
      if (AtmoResources.Instance && AtmoResources.Instance.useCaching)
      {
        if(CachingEx.enabled) {
          GUILayoutEx.Label("Caching " + (CachingEx.enabled ? "ENABLED" : "DISABLED"), Color.white * 2, Color.black);
        }

        GUILayoutEx.Label("space used: " + StringUtils.FormatFileSize(CachingEx.spaceUsed), Color.white * 2, Color.black);
        GUILayoutEx.Label("space available: " + StringUtils.FormatFileSize(CachingEx.spaceAvailable), Color.white * 2, Color.black);
        // expirationDelay is divided by 86400 seconds per day, so 2592000 shows as 30 days.
        GUILayoutEx.Label("expiration: " + (CachingEx.expirationDelay / (60f * 60f * 24f)) + " days.", Color.white * 2, Color.black);

        GUILayoutEx.Label("NullAssetCount: " + AtmoResources.nullAssetCount, Color.white * 2, Color.black);
      }

      GUILayoutEx.Label((AtmoResources.FetchingAndDownloading ? "Downloading... " : "Finished ") + AtmoResources.QueuedResources + " left", Color.white * 2, Color.black);
      if(AtmoResources.IsMinimized) {
        GUILayoutEx.Label("IsMinimized", Color.white * 2, Color.black);
      }

      GUILayoutEx.Label("Used WWWs: " + AtmoResources.LoadingCount + " / " + AtmoResources.SimultaneousDownloads + " "
        + (AtmoResources.BackgroundLoading ? "background loading enabled" : string.Empty), Color.white * 2, Color.black);

      GUILayoutEx.Label("Requested download progress: " + AtmoResources.LoadingProgress, Color.white * 2, Color.black);
      int row = 0;
      // Lists queued resources and stops with "..." once eleven names have been printed.
      foreach(string resource in AtmoResources.QueuedResourcesNames)
      {
        GUILayoutEx.Label(resource, Color.white * 2, Color.black);
        ++row;
        if(row > 10) {
          GUILayoutEx.Label("...", Color.white * 2, Color.black);
          break;
        }
      }
    }

    string msg = string.Empty;
    msg = AtmoResources.DownloadError;

    if (msg != string.Empty)
    {
      // Retry is offered only when no fetch is running, so a second fetch is not started on top of
      // one in progress.
      if (AtmoResources.FetchingAndDownloading == false)
      {
        if (GUILayout.Button("Retry"))
        {
          AtmoResources.FetchAndLoadAll();
        }
      }

      GUILayoutEx.Label(msg, Color.white * 2, Color.black);
    }

    GUILayout.EndVertical();

    GUILayout.FlexibleSpace();
    GUILayout.EndHorizontal();
    GUILayout.FlexibleSpace();
    GUILayout.EndVertical();

    GUILayout.EndArea();
  }

  float startLoadingTime = 0f;
  float endLoadingTime = 0f;

  /// <summary>
  /// The loading phase currently reported. It changes only through the property below, which times
  /// each phase.
  /// </summary>
  LoadingTag loadingTag;
  public LoadingTag CurrentLoadingTag
  {
    get
    {
      return loadingTag;
    }
    // On every change of tag, the time spent in the previous tag is measured from the last change.
    // Phases other than None that last over half a second are posted as an event when logged in.
    set
    {
      if(loadingTag != value)
      {
        DebugEx.Log("LoadingTag set to: " + value + " at: " + Time.realtimeSinceStartup);

        endLoadingTime = Time.realtimeSinceStartup;
        if(loadingTag == LoadingTag.None) {
          DebugEx.Log("Non Loading took: " + LoadingTime);
        } else {
          DebugEx.Log("Loading for " + loadingTag + " took: " + LoadingTime);
          if(Net.LoggedIn && LoadingTime > 0.5f) {
            Hashtable map = new Hashtable();
            Hashtable props = new Hashtable();
            map.Add("uid", Net.LoginId);
            map.Add("type", "loading");
            map.Add("v1", loadingTag.ToString());
            map.Add("v2", "timeElapsed");
            // Elapsed time is sent in whole milliseconds, so 1.2345 s becomes 1234.
            map.Add("v3", (int)(LoadingTime * 1000));
            map.Add("props", props);

            if(loadingTag == LoadingTag.LoadingLevel && Map.currentMap != null) {
              props.Add("levelId", Map.currentMap.id.ToString());
            } else if(loadingTag == LoadingTag.JoiningSession || loadingTag == LoadingTag.ConnectingToHost) {
              if(Net.LoginSession != null && Net.LoginSession.sessionId > 0) {
                props.Add("sessionId", Net.LoginSession.sessionId.ToString());
              }
            }

            Request.PostEvent(map);
          }
        }

        // The end of this phase becomes the start of the next one, so LoadingTime always measures
        // the most recent completed phase.
        startLoadingTime = endLoadingTime;
      }

      loadingTag = value;
    }
  }

  float LoadingTime
  {
    get
    {
      return endLoadingTime - startLoadingTime;
    }
  }

  /// <summary>
  /// Lerp rate per second for the displayed bar. It is multiplied by 50 when the target reaches 1.
  /// </summary>
  static float LOADING_BAR_CATCH_SPEED = .3f;

  /// <summary>
  /// Picks the loading state for this frame. The first matching branch in the chain calls Show and
  /// requests the resources it is waiting for. The final else marks loading complete. After that it
  /// handles fade-out, the tag change, input locking and tip timing, in that order.
  /// </summary>
  void UpdateScreen() {
    Tooltip.ClearTooltip();

    LoadingTag newLoadingTag = LoadingTag.None;

    ResourceUsageFlags ccResourceFlags = Ingame.RequiredCCResourceUsageFlags;
    // Starts from an empty flag set and merges in the required character resources, then adds
    // design resources for a synchronized test-mode rulebook.
    ResourceUsageFlags incomingResourceFlags = new ResourceUsageFlags(false);
    incomingResourceFlags.Or(ccResourceFlags);

    if(Map.IsSynchronizedRulebook && Rulebook.GameMode == GameMode.Test) {
      incomingResourceFlags.Or(Exportable.DESIGN);
    }

    CCLoaded = Ingame.AreRequiredCCResourcesLoaded;
    // Ingame content counts as loaded when the needed resources are in and character resources are
    // loaded, unless in guest or offline mode. Equipped items must also be loaded unless character
    // resources already are.
    ingameLoaded =
      (Game.GuestMode || Game.OfflineMode || CCLoaded) &&
      AtmoResources.AreResourcesLoaded(incomingResourceFlags);

    ingameLoaded &= (RENSADEXItems.EquippedItemsLoaded || CCLoaded);

    loadingDefaultMaps =
      Game.requestingRedCarpetMap ||
      Game.requestingCCMap ||
      Game.requestingLevelBrowserMap;

    // Weights map progress at 80 % and item progress at 20 %. Map 0.5 with items 1 gives 0.6.
    float mapLoadingProgress =
      Map.LoadingProgressWithResourcesLoading * .8f + RENSADEXItems.LoadingProgress() * .2f;

    // With the new loader system on, the current loader alone drives the screen. Every later
    // branch requires that system to be off.
    if (DebugEx.DebugNewLoading && Loaders.CurrentLoader != null) {

      Loader loader = Loaders.CurrentLoader;

      newLoadingTag = loader.Tag;
      Show(ScreenTag.loading, loader.Progress, null, loader.GetTitle());
    }
    else

    if(!DebugEx.DebugNewLoading && !Game.IsStandAlone && Game.LiveLogin && Login.IsInitialLoading && !Login.InitialLoadingFlagsDone()) {

      newLoadingTag = LoadingTag.MainMenu;
      Login.UpdateLoading();
      Show(ScreenTag.loading, Login.InitialLoadingProgress(), null, Login.GetLoadingText());

    } else

    if (!DebugEx.DebugNewLoading && !AtmoResources.AreResourcesLoaded(Exportable.COMMON) ||
        Game.NoGameStateDefinedYet ||
        Game.IsRequestingMapFromLogin ||
        Game.IsGoingToEditLevelFromWeb ||
        Login.InitializeEnvironmentRoutineRunning) {
      newLoadingTag = LoadingTag.CommonResources;
      AtmoResources.Request(Exportable.COMMON);
      Show(ScreenTag.loading, AtmoResources.LoadingProgress * .8f + RENSADEXItems.LoadingProgress() * .2f, null, "Setting Up, Just A Second...");
    }

    else if (!DebugEx.DebugNewLoading && Game.IsWaitingForSessions) {
      newLoadingTag = LoadingTag.WaitingForSessions;
      Show(ScreenTag.loading, 0, null, "Requesting Session");
    }

    else if (!DebugEx.DebugNewLoading && Net.IsJoiningSessionFromLogin || LevelBrowser.CancelingJoinSession) {
      newLoadingTag = LoadingTag.ConnectingToHost;
      Show(ScreenTag.loading, 0, LevelBrowser.CancelJoinSession, "Connecting to Host");
    }

    else if (!DebugEx.DebugNewLoading && WebCC.IsActive &&
             (!RENSADEXItems.EquippedItemsLoaded || !Rulebook.AreBPInstancesLoaded)) {
      newLoadingTag = LoadingTag.LoadingWebCC;
      Show(ScreenTag.loading, 0, null, "Web Character Creator");
    }

    else if (!DebugEx.DebugNewLoading && LevelBrowser.IsActive &&
             (!AtmoResources.AreResourcesLoaded(Exportable.LEVEL_BROWSER) ||
              (!Map.IsReadyWithoutRestorePending && !LevelBrowser.IsConverting))) {
      newLoadingTag = LoadingTag.LoadingLevelBrowser;
      AtmoResources.Request(Exportable.LEVEL_BROWSER);
      Show(ScreenTag.loading, mapLoadingProgress, Map.CancelLoading, "Level Browser");
    }

    else if (!DebugEx.DebugNewLoading && Ingame.IsActive && NetworkEx.isServer &&
             (!Map.IsReadyWithoutRestorePending || !ingameLoaded)) {
      newLoadingTag = LoadingTag.CreatingSession;
      AtmoResources.Request(incomingResourceFlags);
      string sessionName = Net.CurrentSession != null ? ": " + Net.CurrentSession.name : string.Empty;
      Show(ScreenTag.loading, Net.IsReady ? mapLoadingProgress : 0f, Net.CancelCreateSession, "Configuring Session" + sessionName);
    }

    else if (!DebugEx.DebugNewLoading && Ingame.IsActive && NetworkEx.isClient &&
             (!Map.IsReadyWithoutRestorePendingF(false) || !ingameLoaded)) {

      // Dumps the join state once per appearance. The flag is re-armed only when no loading branch
      // matches.
      if(logJoiningScreenFlags) {
        DebugEx.LogWarning("Loading Screen appearing!");
        DebugEx.Log("(*) ingameLoaded: " + ingameLoaded);
        DebugEx.Log("(*) Map.IsReadyWithoutRestorePendingF(false): " + Map.IsReadyWithoutRestorePendingF(false));
        DebugEx.Log("(*) Rulebook.AreBPInstancesLoaded: " + Rulebook.AreBPInstancesLoaded);
        DebugEx.Log("(*) IsBusy: " + Map.IsBusy);
        DebugEx.Log("(*) Net.IsReady: " + Net.IsReady);
        DebugEx.Log("(*) Map.IsSynchronizedF(false): " + Map.IsSynchronizedF(false));
        DebugEx.Log("(*) IsSynchronizedInternal: " + Map.IsSynchronizedInternal);
        DebugEx.Log("(*) Time.realtimeSinceStartup < extendSynchronizedTime: " + (Time.realtimeSinceStartup < Map.extendSynchronizedTime));
        logJoiningScreenFlags = false;
      }

      newLoadingTag = LoadingTag.JoiningSession;
      AtmoResources.Request(incomingResourceFlags);
      if(Rulebook.GameMode == GameMode.Test) {
        AtmoResources.Request(Exportable.DESIGN);
      }
      string sessionName = Net.CurrentSession != null ? ": " + Net.CurrentSession.name : string.Empty;
      Show(ScreenTag.loading, mapLoadingProgress, Net.CancelJoiningSession, "Joining Session" + sessionName);
    }

    else if (!DebugEx.DebugNewLoading && Ingame.IsActive && (Rulebook.GameMode == GameMode.CC || Ingame.RequestCCMenu) &&
             (!Map.IsReadyWithoutRestorePending || !ingameLoaded)) {
      newLoadingTag = LoadingTag.CharacterCreator;
      AtmoResources.Request(incomingResourceFlags);
      Show(ScreenTag.loading, mapLoadingProgress, null, "Character Store");
    }

    else if (!DebugEx.DebugNewLoading && Ingame.IsActive && (!NetworkEx.isClientOrServer && !Map.IsReadyWithoutRestorePending || !ingameLoaded)) {

      newLoadingTag = LoadingTag.LoadingLevel;
      AtmoResources.Request(incomingResourceFlags);
      Show(ScreenTag.loading, mapLoadingProgress, Map.CancelLoading, Map.CurrentMapName);
    }

    else if (!DebugEx.DebugNewLoading && RedCarpet.IsActive && (!Map.IsReadyWithoutRestorePending || !RedCarpet.AreRedCarpetRequiredCCResourcesLoaded)) {
      newLoadingTag = LoadingTag.RedCarpetCharacterCreator;
      AtmoResources.Request(incomingResourceFlags);

      Show(ScreenTag.loading, mapLoadingProgress, null, "Welcome to Dralato!");
    }

    else if (!DebugEx.DebugNewLoading && Design.IsActive && !AtmoResources.AreResourcesLoaded(Exportable.DESIGN)) {
      newLoadingTag = LoadingTag.LoadingDesign;
      AtmoResources.Request(Exportable.DESIGN);
      Show(ScreenTag.loading, AtmoResources.LoadingProgress, null, "Design");
    }

    else if (!DebugEx.DebugNewLoading && AtmoResources.DownloadError != string.Empty) {
      newLoadingTag = LoadingTag.DownloadError;
      Show(ScreenTag.loading, AtmoResources.LoadingProgress, null, "Error Downloading");
    }

    else
    {
      // No loading condition holds, so the target becomes 1. The bar then catches up quickly and
      // the overlay starts fading.
      currentProgress = 1f;

      logJoiningScreenFlags = true;
    }

    // Near completion, each frame clears the initial-login flag, notifies the map, and decays
    // alpha. A loading branch that still matches re-raises alpha to 1.5 through Show in the same
    // call, so the overlay stays visible.
    if(visualProgress > .95f)
    {
      if(Login.IsInitialLoading) {
        Login.IsInitialLoading = false;
      }

      Map.OnLoadingScreenHidden();

      // While the map is not ready, the previous tag is kept so the phase is not reported as
      // finished.
      if(!Map.IsReady) {
        newLoadingTag = lastLoadingTag;
      }

      if(newLoadingTag == LoadingTag.None && lastLoadingTag != LoadingTag.None) {
        // make sure to cancel all loadings when leaving a loading state
        AtmoResources.CancelNewDownloadings();
      }

      // 0.05 per frame takes alpha from 1.5 to 0 in about thirty frames.
      alpha = Mathf.Max(alpha - .05f, 0f);
    }

    CurrentLoadingTag = newLoadingTag;
    lastLoadingTag = newLoadingTag;

    // During any loading phase, ingame input is locked, the cursor is unlocked and the player
    // profile is closed.
    if(newLoadingTag != LoadingTag.None) {
      if(Ingame.IsActive) {
        Ingame.LockRequest();
      }
      Cursor.Lock = false;

      if(PlayerProfile.IsVisible) {
        PlayerProfile.Hide();
      }
    }

    // Tips advance only while fully shown and logged in live, with one fetch at a time. A due
    // timer sets requestTip, and the fetch starts on the next frame that meets these conditions.
    if(IsShown && !fetchingTip && Game.LiveLogin)
    {
      if(requestTip)
      {
        requestTip = false;
        instance.ChooseRandomText();
      }
      else if(Time.realtimeSinceStartup >= LoadingScreen.lastTipTime + LoadingScreen.DEFAULT_TIP_TIME)
      {
        requestTip = true;
      }
    }
  }

  /// <summary>
  /// Tag from the previous frame, used to keep a phase while the map is not ready and to detect
  /// leaving a loading state.
  /// </summary>
  static LoadingTag lastLoadingTag = LoadingTag.None;

  static float lastTipRequestTime = 0;

  public static bool CCLoaded = false;
  public static bool ingameLoaded = false;
  public static bool loadingDefaultMaps = false;

  static bool logJoiningScreenFlags = true;

  static bool warningPrinted = false;

  /// <summary>
  /// Smoothed value drawn by the bar. It never exceeds the clamped target and drops straight to it
  /// if the target falls.
  /// </summary>
  static float visualProgress = 0f;
  void LateUpdate() {
    UpdateScreen();

    // A negative currentProgress freezes the bar.
    if(currentProgress >= 0f) {

      float progress = currentProgress;
      float clampedProgress = Mathf.Clamp01(progress);

      // Out-of-range progress is clamped to 0..1 and logged only once per run.
      if(clampedProgress != progress && !warningPrinted) {
        warningPrinted = true;
        DebugEx.LogWarning("Loading progress out of bounds: " + progress);
      }

      if(visualProgress > clampedProgress) {
        visualProgress = clampedProgress;
        DebugEx.Log("Loading progress bar goes back");
      } else {
        float speed = LOADING_BAR_CATCH_SPEED;
        if(clampedProgress >= 1f) {
          speed *= 50f;
        }
        // At 60 fps the lerp factor is about 0.016 * 0.3 = 0.005 per frame, which rises to about
        // 0.24 when the target is 1.
        visualProgress = Mathf.Lerp(visualProgress, clampedProgress, Mathf.Clamp01(TimeEx.UpdateDeltaTime * speed));
        visualProgress = Mathf.Clamp(visualProgress, 0, clampedProgress);
      }
    }

    FollowCamera c = FollowCamera.Instance;
    if(c) {
      c.UpdateRender();
    }

    // Reports progress to the browser page whenever visibility changes, and at most every 0.1 s
    // while shown. It sends 1 once hidden.
    if(IsShown != wasShowing || (IsShown && Time.realtimeSinceStartup > nextSetLoadingStatusCall))
    {
      nextSetLoadingStatusCall = Time.realtimeSinceStartup + 0.1f;
      if(Game.IsBrowserClient) {
        Application.ExternalCall("setLoadingStatus", IsShown ? visualProgress : 1f);
      }
    }

    wasShowing = IsShown;
  }

  public static float CurrentProgress {
    get {
      return currentProgress;
    }
  }

  /// <summary>
  /// Target progress from the latest Show call, or 1 when nothing is loading. It starts at 0.
  /// </summary>
  private static float currentProgress;

  static bool wasShowing = false;
  static float nextSetLoadingStatusCall = 0f;

  string loadingTitle = "Initializing";

  /// <summary>
  /// Called every frame by the matching branch of UpdateScreen. Coming from a fully hidden state,
  /// it picks a new background, requests a tip and restarts the bar at 0. In the editor with
  /// showLoadingScreens off, only alpha changes.
  /// </summary>
  static void Show(ScreenTag t, float progress, CancelLoading cancelFunc, string loadingTitle)
  {
    if(alpha == 0f) {
      LoadingScreen.instance.ChooseBackgroundImage();
      requestTip = true;
      visualProgress = 0f;
    }

    alpha = 1.5f;

    if(!Application.isEditor || ShowLoadingScreens) {
      screenNumber = t;
      LoadingScreen.currentProgress = progress;
      LoadingScreen.loadingCancel = cancelFunc;
      LoadingScreen.instance.loadingTitle = loadingTitle;
    }
  }

  void ChooseBackgroundImage() {
    // Range with an int upper bound excludes that bound, so the result is a valid index when the
    // array is non-empty.
    currentImage = UnityEngine.Random.Range(0, backgroundImages.Length);
  }

  /// <summary>
  /// Sets fetchingTip before the request so UpdateScreen starts no other fetch until a callback
  /// clears it.
  /// </summary>
  void ChooseRandomText()
  {
    fetchingTip = true;
    Request.GetLoadingTip(currentTip, OnGetTipSucceed, OnGetTipFailed);
  }

  /// <summary>
  /// Restarts the refresh timer only on success. After a failure, the next attempt follows the
  /// timer from the last success.
  /// </summary>
  static void OnGetTipSucceed() {
    lastTipTime = Time.realtimeSinceStartup;
    fetchingTip = false;
  }

  static void OnGetTipFailed() {
    DebugEx.LogError("Fetch tip failed!!");
    fetchingTip = false;
  }
}
