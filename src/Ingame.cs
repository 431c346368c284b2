using UnityEngine;

/// <summary>
/// The play screen, a child of Game like the other screens. It creates the local player, keeps the
/// cursor locked while playing, shows the pause menu when the cursor is free, the GO animation at a
/// match start and the end of a game with its result, the rating, the XP panel and the
/// pick-another-level panel. At the end of a solo level it sends the map session, the score and the
/// play count. It also hosts the character customization popup (CCPopupRequest).
/// </summary>
public class Ingame : MonoBehaviour
{
	static Ingame instance = null;
	
	public static bool showGameEnd = false;
	public static bool showGamePaused = false;
	public static bool showCCMenu = false;
	public static Vector2 scoreScrollViewPos = Vector2.zero;
	
	static bool skippingPauseMenu = false;
	static bool lockRequested = false;
	static bool requestCCMenu = false;
	static bool ccForMyCharacter = false;
	static bool ccBackToDesign = false;
	static Popup ccPopup = null;
	static bool showPickAnotherLevel = false;
	static float goAnimationStartTime = -100f;
	static int lastUpdateFrame = -100;
	static bool pausedTheMap = false;
	static bool leaving = false;
	static int oldLevel = 0;
	static long oldXP = 0;
	
	static MapInfo confirmMap = null;
	static string xpRewardText = string.Empty;
	static RatingInfo userRating = new RatingInfo();
	
	const float GO_ANIMATION_TIME = 1.5f;
	const float CC_POPUP_WIDTH = 480f;
	
	#region Static state
	
	public static bool IsActive
	{
		get { return instance && instance.gameObject.active; }
	}
	
	/// <summary>
	/// The 3D view in GUI coordinates (y from the top), the camera's pixel rect or the whole screen.
	/// </summary>
	public static Rect CurrentViewport
	{
		get
		{
			Camera cam = Camera.main;
			if(cam == null)
				return new Rect(0, 0, Screen.width, Screen.height);
			Rect r = cam.pixelRect;
			return new Rect(r.x, Screen.height - r.yMax, r.width, r.height);
		}
	}
	
	public static ResourceUsageFlags RequiredCCResourceUsageFlags
	{
		get { return Customization.quickCC ? Exportable.QUICK_CC : Exportable.CC; }
	}
	
	public static bool AreRequiredCCResourcesLoaded
	{
		get { return AtmoResources.AreResourcesLoaded(RequiredCCResourceUsageFlags); }
	}
	
	public static bool GameIsPaused { get { return showGamePaused || showCCMenu; } }
	
	/// <summary>
	/// The cursor is free but something else than the pause menu holds it (a popup, the chat, a
	/// profile, the loading screen).
	/// </summary>
	public static bool SkippingPauseMenu { get { return skippingPauseMenu; } }
	
	/// <summary>
	/// A customization popup was asked for and is not closed yet.
	/// </summary>
	public static bool RequestCCMenu { get { return requestCCMenu; } }
	
	public static bool CCInUse { get { return showCCMenu || (IsActive && Rulebook.GameMode == GameMode.CC); } }
	
	public static bool ShowPickAnotherLevel { get { return showPickAnotherLevel && showGameEnd; } }
	
	public static bool ShowXPSystemGUI
	{
		get
		{
			return showGameEnd && Net.LoggedIn && !Game.GuestMode && !Game.OfflineMode && (long)User.LocalPlayerInfo.XP > oldXP;
		}
	}
	
	public static bool DrawingGOAnimation
	{
		get { return Time.realtimeSinceStartup - goAnimationStartTime < GO_ANIMATION_TIME; }
	}
	
	/// <summary>
	/// The screen's Update ran in this frame or the previous one; the local player spawns only then.
	/// </summary>
	public static bool RecentlyUpdated { get { return Time.frameCount - lastUpdateFrame <= 1; } }
	
	#endregion
	
	#region Requests from other screens
	
	/// <summary>
	/// Opens the customization popup as soon as the map is ready: on the local player's character,
	/// or on Customization.MyCharacterGO (an NPC edited from Design, which is returned to after).
	/// </summary>
	public static void CCPopupRequest(bool myCharacter, bool backToDesign)
	{
		requestCCMenu = true;
		ccForMyCharacter = myCharacter;
		ccBackToDesign = backToDesign;
		lockRequested = false;
	}
	
	/// <summary>
	/// The cursor is locked again once nothing is loading or asking for it.
	/// </summary>
	public static void LockRequest()
	{
		lockRequested = true;
	}
	
	public static void StartGoAnimation()
	{
		goAnimationStartTime = Time.realtimeSinceStartup;
		LockRequest();
	}
	
	/// <summary>
	/// A new play starts: the level and XP before it are kept for the XP panel.
	/// </summary>
	public static void ResetOldLevel()
	{
		if(!Net.LoggedIn)
			return;
		oldLevel = (int)User.LocalPlayerInfo.Level;
		oldXP = (long)User.LocalPlayerInfo.XP;
	}
	
	/// <summary>
	/// Called by Map.RestoreLocal: the end of the previous play is cleared.
	/// </summary>
	public static void Restore()
	{
		showGameEnd = false;
		showPickAnotherLevel = false;
		scoreScrollViewPos = Vector2.zero;
		if(instance)
		{
			foreach(Rating rating in instance.GetComponentsInChildren<Rating>(true))
				rating.Restore();
		}
	}
	
	public static void CreateConfirmLOTDDialog(MonoBehaviour mb, MapInfo map)
	{
		confirmMap = map;
		Popup.Create(mb, ConfirmLOTDDialog, new Rect((Screen.width - 400) * 0.5f, (Screen.height - 200) * 0.5f, 400, 200), DialogBehaviour.IsModal);
	}
	
	public static void CreateConfirmRewardXpDialog(MonoBehaviour mb, MapInfo map)
	{
		confirmMap = map;
		xpRewardText = (map.configInfo.xpReward > 0 ? map.configInfo.xpReward : 100).ToString();
		Popup.Create(mb, ConfirmRewardXpDialog, new Rect((Screen.width - 400) * 0.5f, (Screen.height - 220) * 0.5f, 400, 220), DialogBehaviour.IsModal);
	}
	
	#endregion
	
	void Awake()
	{
		if(instance != null)
		{
			DebugEx.LogError("There can be only one Ingame instance", this);
			return;
		}
		instance = this;
	}
	
	void OnEnable()
	{
		leaving = false;
		showGameEnd = showGamePaused = showPickAnotherLevel = false;
		ResetOldLevel();
		LockRequest();
	}
	
	void OnDisable()
	{
		// Leaving a solo level before its end gives it up
		if(!showGameEnd && Rulebook.GameMode == GameMode.Solo && Rulebook.GameState == GameState.Playing)
			SendMapSession("ABANDONED");
		
		// The popups on this object close with it; the screen is being left already
		leaving = true;
		if(ccPopup)
			ccPopup.Close();
		showGameEnd = showGamePaused = showCCMenu = showPickAnotherLevel = false;
		requestCCMenu = skippingPauseMenu = false;
		if(pausedTheMap)
		{
			pausedTheMap = false;
			Map.IsPaused = false;
		}
		if(FollowCamera.Instance)
			FollowCamera.Instance.ViewportRequestSetNormalized(new Rect(0, 0, 1, 1));
		Cursor.Lock = false;
	}
	
	void Update()
	{
		lastUpdateFrame = Time.frameCount;
		
		if(!LoadingScreen.IsShown && Map.IsReady && NetPlayer.Me == null)
			NetPlayer.CreateMe();
		
		// The end of a game
		bool ended = Rulebook.GameState == GameState.Ended && Rulebook.GameMode != GameMode.CC;
		if(ended && !showGameEnd)
		{
			showGameEnd = true;
			lockRequested = false;
			Cursor.Lock = false;
			OnGameEnded();
		}
		else if(!ended && showGameEnd)
		{
			showGameEnd = showPickAnotherLevel = false;
		}
		
		UpdateCCMenu();
		// The picker lists one row of the browser's levels; the browser itself is off in play
		if(ShowPickAnotherLevel)
			LevelBrowser.UpdateNumberOfThumbnails();
		
		if(Input.GetKeyDown(KeyCode.Escape) && Cursor.Lock && !Chat.IsWritting)
			Cursor.Lock = false;
		
		bool ccRoom = Rulebook.GameMode == GameMode.CC || requestCCMenu;
		bool busy = LoadingScreen.IsShown || Popup.IsDrawingPopup || Chat.IsWritting || PlayerProfile.IsVisible;
		if(lockRequested && !busy && !showGameEnd && !ccRoom)
		{
			lockRequested = false;
			Cursor.Lock = true;
		}
		
		bool free = !Cursor.Lock;
		showGamePaused = free && !busy && !lockRequested && !showGameEnd && !ccRoom;
		skippingPauseMenu = free && !showGamePaused && !showGameEnd && !showCCMenu;
		
		// Offline, the world stands still while paused, in the character creator and once the game
		// has ended (the end screen shows the time and score it ended with), and runs otherwise,
		// whoever paused it before (a level browser's conversion loads its level paused)
		if(!NetworkEx.isClientOrServer)
		{
			bool pause = (showGamePaused && DebugEx.Instance != null && DebugEx.Instance.debugPauseIngame) || ccRoom || showGameEnd;
			if(pause != Map.IsPaused)
			{
				pausedTheMap = pause;
				Map.IsPaused = pause;
			}
		}
	}
	
	#region End of a game
	
	/// <summary>
	/// A solo level that ends sends its session state, the score when won (unless a disallowed
	/// ability was used) and the play count, and asks for this player's rating of it.
	/// </summary>
	static void OnGameEnded()
	{
		MapInfo map = Map.currentMap;
		if(Rulebook.GameMode != GameMode.Solo || Game.GuestMode || Game.OfflineMode || !Net.LoggedIn || map == null || map.id <= 0)
			return;
		
		bool won = Rulebook.Won;
		SendMapSession(won ? "WON" : "LOST");
		
		if(won && !Rulebook.DisallowedAbilityUsed && NetPlayer.Me)
		{
			RecordInfo record = new RecordInfo();
			record.userId = Net.LoginId;
			record.userName = Net.LoginName;
			record.score = Rulebook.ComputeFinalScore(NetPlayer.Me);
			Request.PostToMapLeaderBoard(record, map, OnScorePosted, null);
		}
		
		Request.UpdateMapPlaycount(map);
		
		userRating = new RatingInfo();
		userRating.id = map.id;   // the reply is kept only for the info's own level
		Request.GetMapUserRating(Net.LoginId, map.id, userRating, OnUserRatingArrived, null);
	}
	
	static void SendMapSession(string state)
	{
		MapSessionInfo session = Map.currentSession;
		MapInfo map = Map.currentMap;
		if(session == null || Game.GuestMode || Game.OfflineMode || map == null)
			return;
		// A session left from another level is not this level's
		if(session.levelId != 0 && session.levelId != map.id)
			return;
		// A level never played is listed with session id 0: its session is asked for first, as
		// every other way into a level does
		if(session.id <= 0)
		{
			Request.GetMapSession(User.LocalPlayerInfo, map, session, delegate(object[] args) { if(session.id > 0) UpdateMapSession(session, map, state); }, null);
			return;
		}
		UpdateMapSession(session, map, state);
	}
	
	static void UpdateMapSession(MapSessionInfo session, MapInfo map, string state)
	{
		session.state = state;
		session.levelId = map.id;
		session.mode = GameMode.Solo;
		MapCache.UpdateMapState(session);
		Request.UpdateMapSession(session, Rulebook.DisallowedAbilityUsed, OnMapSessionUpdated, null);
	}
	
	static void OnMapSessionUpdated()
	{
		// The server gives the XP for the level; the player is fetched again for the XP panel
		User.RefreshLocalPlayer();
	}
	
	static void OnScorePosted()
	{
		if(Map.currentMap != null)
			Leaderboard.Get(Map.currentMap.configId, true);
	}
	
	static void OnUserRatingArrived()
	{
		if(!instance)
			return;
		// The server keeps 20..100; the rows light 0..4
		StarRating star = instance.GetComponentInChildren<StarRating>();
		if(star && userRating.starRating > 0)
			star.Initialize(Mathf.RoundToInt(userRating.starRating / 20f) - 1);
		DifficultyRating difficulty = instance.GetComponentInChildren<DifficultyRating>();
		if(difficulty && userRating.difficultyRating > 0)
			difficulty.Initialize(Mathf.RoundToInt(userRating.difficultyRating / 20f) - 1);
	}
	
	static void OnAnotherLevelClick()
	{
		MapInfo map = LevelBrowser.selectedMap;
		if(map == null)
			return;
		
		showPickAnotherLevel = false;
		if(Game.GuestMode || Game.OfflineMode)
		{
			LevelBrowser.PlayLevel(map, new MapSessionInfo());
			return;
		}
		MapSessionInfo session = new MapSessionInfo();
		Request.GetMapSession(User.LocalPlayerInfo, map, session, 
			delegate(object[] args) { MapCache.UpdateMapState(session); LevelBrowser.PlayLevel(map, session); },
			delegate(object[] args) { LevelBrowser.PlayLevel(map, session); });
	}
	
	#endregion
	
	#region Character customization
	
	void UpdateCCMenu()
	{
		if(!requestCCMenu || ccPopup != null || LoadingScreen.IsShown || !Map.IsReady)
			return;
		
		GameObject character = ccForMyCharacter ? NetPlayer.MyLastSpawn : Customization.MyCharacterGO;
		if(character == null)
			return;
		
		Customization.MyCharacterGO = character;
		Customization.ResetDialog();
		Customization.UpdateCCItems();
		Cursor.Lock = false;
		showCCMenu = true;
		FollowCamera.Instance.target = character.transform;
		FollowCamera.LookAtCharacter(character);
		// The 3D view moves right of the popup, so CurrentViewport follows it
		FollowCamera.Instance.ViewportRequestSetNormalized(new Rect(CC_POPUP_WIDTH / Screen.width, 0, 1 - CC_POPUP_WIDTH / Screen.width, 1));
		ccPopup = Popup.Create(this, CCDialog, new Rect(0, 0, CC_POPUP_WIDTH, Screen.height), DialogBehaviour.IsModal, OnCCPopupClosed);
	}
	
	static DialogAction CCDialog(Popup popup)
	{
		if(Customization.requestCCDialogClose)
			return DialogAction.Close;
		
		Customization.CharacterCustomizationDialog(ref popup.area);
		return DialogAction.None;
	}
	
	static void OnCCPopupClosed()
	{
		ccPopup = null;
		showCCMenu = requestCCMenu = false;
		Customization.requestCCDialogClose = false;
		if(FollowCamera.Instance)
			FollowCamera.Instance.ViewportRequestSetNormalized(new Rect(0, 0, 1, 1));
		
		if(leaving)
			return;
		if(ccBackToDesign)
			Game.SwitchToDesign();
		else if(Rulebook.GameMode == GameMode.CC)
			Game.SwitchToLevelBrowser(LevelBrowser.CurrentMode);
		else
			LockRequest();
	}
	
	#endregion
	
	#region GUI
	
	void OnGUI()
	{
		if(!Skins.AreLoaded || LoadingScreen.IsShown)
			return;
		
		GUI.skin = Interface.Skin;
		
		if(DrawingGOAnimation)
		{
			// GO grows and fades out over the animation time
			float t = (Time.realtimeSinceStartup - goAnimationStartTime) / GO_ANIMATION_TIME;
			Rect view = CurrentViewport;
			float size = Mathf.Lerp(100f, 300f, t);
			Color color = GUI.color;
			GUI.color = new Color(1f, 1f, 1f, 1f - t);
			GUI.Label(new Rect(view.x + (view.width - size) * 0.5f, view.y + (view.height - size) * 0.5f, size, size), "GO!", Skins.InGameSkin.Go);
			GUI.color = color;
		}
		
		if(showGameEnd)
		{
			if(showPickAnotherLevel)
				DrawPickAnotherLevel();
			else
				DrawGameEnd();
		}
		else if(showGamePaused)
		{
			DrawPauseMenu();
		}
	}
	
	void DrawPauseMenu()
	{
		Rect view = CurrentViewport;
		float barHeight = Skins.InGameSkin.BottomBar.fixedHeight > 0 ? Skins.InGameSkin.BottomBar.fixedHeight : 60f;
		
		GUILayout.BeginArea(new Rect(view.x, view.y, view.width, 60f), Skins.InGameSkin.TopBar);
		GUILayout.BeginHorizontal();
		GUILayout.Space(15);
		GUILayout.Label(Map.CompleteMapName, Skins.InGameSkin.MapName);
		GUILayout.FlexibleSpace();
		GUILayout.Label("PAUSED", Skins.InGameSkin.BigTitle);
		GUILayout.Space(15);
		GUILayout.EndHorizontal();
		GUILayout.EndArea();
		
		GUILayout.BeginArea(new Rect(view.x, view.yMax - barHeight, view.width, barHeight), Skins.InGameSkin.BottomBar);
		GUILayout.BeginHorizontal();
		GUILayout.FlexibleSpace();
		if(GUILayoutEx.Button("RESUME", ButtonSound.yes))
			LockRequest();
		if(!NetworkEx.isClientOrServer && GUILayoutEx.Button("RESTART", ButtonSound.yes))
		{
			Map.Restore();
			LockRequest();
		}
		if(GUILayoutEx.Button("OPTIONS", ButtonSound.yes))
			Popup.Create(this, MainMenu.DrawOptionsDialog, new Rect((Screen.width - 500) * 0.5f, (Screen.height - 400) * 0.5f, 500, 400), DialogBehaviour.IsModal);
		DrawLeaveButtons();
		GUILayout.FlexibleSpace();
		GUILayout.EndHorizontal();
		GUILayout.EndArea();
	}
	
	/// <summary>
	/// Test plays go back to Design; multiplayer leaves the session; solo goes to the main menu.
	/// </summary>
	static void DrawLeaveButtons()
	{
		if(Rulebook.GameMode == GameMode.Test && !NetworkEx.isClient)
		{
			if(GUILayoutEx.Button("BACK TO DESIGN", ButtonSound.no))
				Game.SwitchToDesign();
		}
		else if(NetworkEx.isClientOrServer)
		{
			if(GUILayoutEx.Button("LEAVE SESSION", ButtonSound.no))
			{
				Net.Disconnect();
				NetPlayer.DestroyMe();
				Map.EraseAll();
				Game.SwitchToLevelBrowser(LevelBrowser.CurrentMode);
			}
		}
		else if(GUILayoutEx.Button("MAIN MENU", ButtonSound.no))
		{
			NetPlayer.DestroyMe();
			Map.EraseAll();
			Game.SwitchToLevelBrowser(LevelBrowser.CurrentMode);
		}
	}
	
	void DrawGameEnd()
	{
		Rect view = CurrentViewport;
		Rect area = new Rect(view.x + view.width * 0.2f, view.y + 40f, view.width * 0.6f, view.height - 80f);
		NetPlayer me = NetPlayer.Me;
		MapInfo map = Map.currentMap;
		
		GUILayout.BeginArea(area, Skins.EndGameSkin.LeftBackground);
		GUILayout.BeginVertical();
		
		string result = Rulebook.Won ? (Rulebook.IsSoloMode || Rulebook.GameMode == GameMode.Test ? "LEVEL COMPLETE!" : "YOU WIN!")
			: (Rulebook.Lost ? "GAME OVER" : "DRAW");
		GUILayoutEx.Label(result, Skins.InGameSkin.BigTitle, Color.white, Color.black);
		GUILayoutEx.Label(Map.CompleteMapName, Skins.InGameSkin.MapName, Color.white, Color.black);
		GUILayout.Space(10);
		
		scoreScrollViewPos = GUILayout.BeginScrollView(scoreScrollViewPos);
		if((Rulebook.IsSoloMode || Rulebook.GameMode == GameMode.Test) && me)
		{
			// The final score: lives, points and (solo) time left, each with its multiplier
			GUILayout.Label("YOUR SCORE", Skins.EndGameSkin.YourScore);
			DrawScoreLine("Lives left", me.Lives + " x " + Rulebook.MultiplierLivesLeft);
			DrawScoreLine("Points", me.Score + " x " + Rulebook.MultiplierScore);
			if(Rulebook.GameMode == GameMode.Solo)
				DrawScoreLine("Time left", Mathf.CeilToInt(Rulebook.RemainingTime) + " x " + Rulebook.MultiplierTimeLeft);
			DrawScoreLine("Final score", Rulebook.ComputeFinalScore(me).ToString());
			
			if(Rulebook.IsSoloMode && map != null && map.configId > 0)
				Leaderboard.Paint(false, GUILayout.Height(180));
		}
		else if(Rulebook.IsCompetitiveTeamMode)
		{
			GameHUD.DrawConnectedPlayersTeamSorted();
		}
		else
		{
			GameHUD.DrawConnectedPlayersNoTeam();
		}
		GUILayout.EndScrollView();
		
		if(ShowXPSystemGUI)
			DrawXP();
		
		// Rating, for verified players on a published level
		if(Rulebook.IsSoloMode && map != null && map.id > 0 && Net.LoggedIn && User.LocalPlayerInfo.IsVerified)
		{
			GUILayout.Label("PLEASE RATE THIS LEVEL", Skins.InGameSkin.PleaseRate);
			GUILayout.BeginHorizontal();
			foreach(Rating rating in GetComponentsInChildren<Rating>(true))
				rating.Draw();
			GUILayout.EndHorizontal();
		}
		
		GUILayout.FlexibleSpace();
		GUILayout.BeginHorizontal();
		if(!NetworkEx.isClient && GUILayout.Button("PLAY AGAIN", Skins.EndGameSkin.EndGameOption))
		{
			Map.Restore();
			LockRequest();
		}
		if(Rulebook.GameMode != GameMode.Test && !NetworkEx.isClient && GUILayout.Button("PICK ANOTHER LEVEL", Skins.EndGameSkin.EndGameOption))
		{
			if(NetworkEx.isServer)
			{
				// The host picks the session's next level in the level browser
				LevelBrowser.IsCreatingSession = LevelBrowser.IsPickingLevel = true;
				Game.SwitchToLevelBrowser(LevelBrowser.CurrentMode, true);
			}
			else
			{
				showPickAnotherLevel = true;
			}
		}
		DrawLeaveButtons();
		if(map != null && map.id > 0)
		{
			if(User.LocalProfile.isLOTDMaster && GUILayout.Button("MAKE LOTD", Skins.EndGameSkin.EndGameMakeLOTD))
				CreateConfirmLOTDDialog(this, map);
			if(User.LocalProfile.isXPMaster && GUILayout.Button("REWARD XP", Skins.EndGameSkin.EndGameXpReward))
				CreateConfirmRewardXpDialog(this, map);
		}
		GUILayout.EndHorizontal();
		
		GUILayout.EndVertical();
		GUILayout.EndArea();
	}
	
	static void DrawScoreLine(string label, string value)
	{
		GUILayout.BeginHorizontal();
		GUILayout.Label(label, Skins.EndGameSkin.Calculations);
		GUILayout.FlexibleSpace();
		GUILayout.Label(value, Skins.EndGameSkin.ScoreNumbers);
		GUILayout.EndHorizontal();
	}
	
	/// <summary>
	/// The XP gained by the play, the bar of the current level and a level-up banner.
	/// </summary>
	static void DrawXP()
	{
		PlayerInfo player = User.LocalPlayerInfo;
		int level = (int)player.Level;
		long xp = (long)player.XP;
		
		GUILayout.BeginVertical(Skins.EndGameSkin.XPBackground);
		GUILayout.BeginHorizontal();
		GUILayout.Label(level.ToString(), Skins.EndGameSkin.LVLIcon);
		GUILayout.Label("+" + (xp - oldXP) + " XP");
		GUILayout.EndHorizontal();
		
		GUILayout.Label(string.Empty, Skins.EndGameSkin.XPBarGray, GUILayout.Height(15));
		Rect gray = GUILayoutUtility.GetLastRect();
		Rect green = gray;
		float min = User.XPNeddedForLevel(level);
		float max = User.XPNeddedForLevel(level + 1);
		green.xMax = Mathf.Lerp(gray.xMin, gray.xMax, max > min ? (xp - min) / (max - min) : 1f);
		GUI.Label(green, string.Empty, Skins.EndGameSkin.XPBarGreen);
		GUI.Label(gray, xp + "/" + max, GUILayoutEx.LabelStyle(14, FontStyle.Normal, TextAnchor.MiddleRight));
		
		if(level > oldLevel)
		{
			GUILayout.BeginHorizontal(Skins.InGameSkin.LevelUpBg);
			GUILayout.Label("LEVEL UP!", Skins.InGameSkin.LevelUpLevel);
			GUILayout.Label(level.ToString(), Skins.InGameSkin.LevelUpLevel);
			GUILayout.EndHorizontal();
		}
		GUILayout.EndVertical();
	}
	
	void DrawPickAnotherLevel()
	{
		Rect view = CurrentViewport;
		GUILayout.BeginArea(new Rect(view.x, view.y, view.width, 40f), Skins.EndGameSkin.AnotherLevelBGTop);
		GUILayout.BeginHorizontal();
		GUILayout.Label("PICK ANOTHER LEVEL", Skins.InGameSkin.BigTitle);
		GUILayout.FlexibleSpace();
		if(GUILayoutEx.Button("BACK", ButtonSound.no))
			showPickAnotherLevel = false;
		GUILayout.EndHorizontal();
		GUILayout.EndArea();
		
		Rect grid = new Rect(view.x, view.y + 40f, view.width, view.height - 40f);
		GUI.Box(grid, string.Empty, Skins.EndGameSkin.AnotherLevelBG);
		GUILayout.BeginArea(grid);
		LevelBrowser.PaintLevels(1, LevelBrowser.maxColumns, 0f, grid.height, OnAnotherLevelClick);
		GUILayout.EndArea();
	}
	
	#endregion
	
	#region Level of the day and XP reward
	
	static DialogAction ConfirmLOTDDialog(Popup popup)
	{
		DialogAction action = DialogAction.None;
		
		GUILayoutEx.DrawTitle(popup.area, "Level of the Day");
		GUILayoutEx.BeginDialog(popup.area);
		GUILayout.Label("Make \"" + confirmMap.name + "\" the Level of the Day?");
		GUILayoutEx.EndDialog();
		
		GUILayoutEx.BeginDialogButtonArea(popup.area);
		if(GUILayoutEx.Button("CANCEL", ButtonSound.no))
			action = DialogAction.Close;
		if(GUILayoutEx.Button("MAKE LOTD", ButtonSound.yes))
		{
			confirmMap.configInfo.isLOTD = true;
			Request.UpdateMapConfig(confirmMap, OnLOTDSucceed, OnLOTDFailed);
			action = DialogAction.Close;
		}
		GUILayoutEx.EndDialogButtonArea();
		
		return action;
	}
	
	static void OnLOTDSucceed()
	{
		Interface.ShowMessage("Level of the Day", "\"" + confirmMap.name + "\" is now the Level of the Day.");
	}
	
	static void OnLOTDFailed()
	{
		confirmMap.configInfo.isLOTD = false;
		Interface.ShowErrorLite("Make LOTD");
	}
	
	static DialogAction ConfirmRewardXpDialog(Popup popup)
	{
		DialogAction action = DialogAction.None;
		
		GUILayoutEx.DrawTitle(popup.area, "Reward XP");
		GUILayoutEx.BeginDialog(popup.area);
		GUILayout.Label("XP given for finishing \"" + confirmMap.name + "\":");
		xpRewardText = GUILayout.TextField(xpRewardText, 6);
		GUILayoutEx.EndDialog();
		
		int xp;
		bool valid = int.TryParse(xpRewardText, out xp) && xp >= 0;
		GUILayoutEx.BeginDialogButtonArea(popup.area);
		if(GUILayoutEx.Button("CANCEL", ButtonSound.no))
			action = DialogAction.Close;
		if(valid && GUILayoutEx.Button("REWARD XP", ButtonSound.yes))
		{
			int previous = confirmMap.configInfo.xpReward;
			confirmMap.configInfo.xpReward = xp;
			Request.UpdateMapConfig(confirmMap, OnRewardXpSucceed, delegate() { confirmMap.configInfo.xpReward = previous; Interface.ShowErrorLite("Reward XP"); });
			action = DialogAction.Close;
		}
		GUILayoutEx.EndDialogButtonArea();
		
		return action;
	}
	
	static void OnRewardXpSucceed()
	{
		Interface.ShowMessage("Reward XP", "\"" + confirmMap.name + "\" now rewards " + confirmMap.configInfo.xpReward + " XP.");
	}
	
	#endregion
}
