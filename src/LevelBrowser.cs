/*
 * Runs the level browser screen as a MonoBehaviour whose state is almost all static. It lists
 * levels through LevelFilters into the shared maps list, draws them as a paged thumbnail grid, and
 * opens a level card popup with info, comments, leaderboard, configuration and session-setup tabs.
 * Update sizes the grid from the screen and relists when the slot count or screen changes.
 * Requests in flight are tracked by static flags that callbacks clear and that Update or popups
 * poll on each pass. Card actions start solo play, editing, hosting or joining a session, or a map
 * operation (delete, leaderboard reset, report, format conversion) whose shared wait dialog reads
 * the current operation and its busy and failed flags.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class LevelBrowser : MonoBehaviour
{
	/// <summary>
	/// Designer id written into TutorialsFilter.uid whenever the tutorials filter is chosen,
	/// whether by SearchTutorialLevels, CheckSearchFilter or DrawFiltersComboBox.
	/// </summary>
	public static long tutorialUserId = 18287;
	/// <summary>
	/// Number of connection rounds ConnectToHost makes. CancelJoinSession also sets
	/// connectingRetries to this value, so the retry loop ends at its next check.
	/// </summary>
	public const int MAX_CONNECTING_RETRIES = 4;
	public Rect myMiniprofileRect;
	public float hspace;
	public float wspace;
	public Rect01 dialogRect = new Rect01(0,0,1,1);
	public Color levelBrowserBgColor = Color.white;
	public Rect searchFilterComboBoxRect = new Rect(5f, 28f, 120f, 22f);
	public Rect modeSelectComboBoxRect = new Rect(13f, 10f, 46f, 46f);

	/// <summary>
	/// Set by OnMapListArrived from the raw listing count before padding, so PaintLevels can show
	/// "No results found" instead of a grid of placeholders.
	/// </summary>
	private static bool mapListIsEmpty = false;
	
	/// <summary>
	/// Shared list that LevelFilters.List fills in place. UpdateNumberOfThumbnails creates it, so
	/// it is null until that has run once. Dialog actions index it with selectedMapIndex.
	/// </summary>
	static List<MapInfo> maps;
	static List<string> tags = new List<string>();
	/// <summary>
	/// Session state for the current listing, keyed by map id. Each listing clears it and refills
	/// it from MapCache, and the batch request callback then adds the uncached ids. PaintLevels
	/// passes a missing entry on as null.
	/// </summary>
	static Dictionary<long, MapSessionInfo> mapSessions = new Dictionary<long, MapSessionInfo>();
	/// <summary>
	/// Grid size computed by UpdateNumberOfThumbnails. The product of rows and columns is the page
	/// size written into the filter's maxResults.
	/// </summary>
	public static int maxColumns = 0;
	static int maxRows = 0;
	/// <summary>
	/// Index into maps of the clicked level. StartListing resets it to 0 unless a session is being
	/// created from login. The delete, reset, report and comments code reads
	/// maps[selectedMapIndex], so it depends on no relist having replaced the list since the click.
	/// </summary>
	static int selectedMapIndex = 0;
	/// <summary>
	/// Reference to the clicked entry of maps. The card reads it on every GUI pass.
	/// </summary>
	public static MapInfo selectedMap = null;
	static MapSessionInfo selectedSession = null;
	/// <summary>
	/// Cleared when a card opens and set later by the IsLevelEditable callback, so the EDIT button
	/// can appear a few frames after the card does.
	/// </summary>
	static bool canEditSelectedMap = false;
	static LevelOverviewTab selectedLevelOverviewTab = LevelOverviewTab.Info;
	/// <summary>
	/// Along with tabsChanged, this is a request flag that UpdateLevelOverviewTabs consumes once
	/// per frame.
	/// </summary>
	static bool mapSelected = false;
	static bool tabsChanged = false;
	
	/// <summary>
	/// Handle to the open card popup. Profile searches use it to close an open card before they
	/// relist.
	/// </summary>
	public static Popup levelOverview;
	
	/// <summary>
	/// Each label serves both as display text and as the PlayerPrefsEx key in SaveCustomFilters and
	/// LoadCustomFilters, so renaming a label loses its saved value. Index 0 of each array is the
	/// catch-all entry.
	/// </summary>
	static string[] difficultyFilters = { "All Difficulties", "Very Easy", "Beginner", "Intermediate", "Advanced", "Hard" };
	static string[] ratingFilters = { "All Ratings", "Poor", "Below Average", "Average", "Great", "Perfect" };
	static string[] timeFilters = { "All Time", "This Year", "This Month", "This Week", "Today" };
	static string[] recordFilters = { "All", "Wins", "Losses", "Abandons" };
	/// <summary>
	/// These arrays are parallel by index to the label arrays above. Difficulty and rating allow
	/// several checks, with index 0 meaning all; time and record behave as a single choice.
	/// </summary>
	public static bool[] difficultySettings = { true, true, true, true, true, true };
	public static bool[] ratingSettings = { true, true, true, true, true, true };
	public static bool[] timeSettings = { true, false, false, false, false };
	/// <summary>
	/// Read only by StartListing in Solo mode. Index 1, 2 or 3 selects the WON, LOST or ABANDONED
	/// session state, and index 0 means no state filter.
	/// </summary>
	public static bool[] recordSettings = { true, false, false, false };
	
	static bool tutorialLevels = false;
	/// <summary>
	/// Cleared by OnDisable, so the first UpdateNumberOfThumbnails after re-enabling recomputes the
	/// grid and relists even when the screen has not changed.
	/// </summary>
	static bool wasInLevelBrowser = false;
	/// <summary>
	/// Compared with Screen.fullScreen, so toggling fullscreen forces a recompute.
	/// </summary>
	static bool wasInFullscreen = false;
	/// <summary>
	/// Set when a session is being created from login. Update opens the card for Net.LoginMap once
	/// the loading screen is gone and the config request has returned.
	/// </summary>
	static bool requestLevelOverview = false;
	/// <summary>
	/// True while a GetMapConfig request is out. It holds back the deferred card in Update and
	/// keeps the loading popup open.
	/// </summary>
	static bool requestingMapConfig = false;
	/// <summary>
	/// Cleared by the session callbacks and polled by DrawLoadingLevelOverview before that popup
	/// closes.
	/// </summary>
	static bool requestingMapSession = false;
	/// <summary>
	/// Hides the session name and player count inputs and changes the confirm button to "Pick
	/// Now!". It is cleared when that button is pressed.
	/// </summary>
	static bool isPickingLevel = false;
	/// <summary>
	/// One-shot request to close the card on its next GUI pass. DrawLevelOverview clears it when it
	/// acts on it.
	/// </summary>
	static bool forceHideOverview = false;
	
	static Vector2 scrollPositionBrowser = Vector2.zero;
	static Vector2 sessionScrollViewPos = Vector2.zero;
	/// <summary>
	/// Rating shown on the card. Its id records which map the values came from, so OnLevelClick
	/// copies a map's rating only when the selection changes.
	/// </summary>
	static RatingInfo currentRating = new RatingInfo();
	/// <summary>
	/// Card size. DrawLevelOverview recenters the popup using this size on every pass.
	/// </summary>
	static Rect levelCardArea = new Rect(0f, 0f, 693f, 287f);
	
	// Public
	public static Color customFilterBgColor = new Color( 108f / 255f, 0f / 255f, 194f / 255f, 0.75f);
	public static Color blackBgColor = new Color(0f, 0f, 0f, 0.5f);
	public static Color blueBgColor = new Color( 8f / 255f, 107f / 255f, 164f / 255f, 0.75f);
	public static Color orangeBgColor = new Color( 245f / 255f, 123f / 255f, 36f / 255f, 0.75f);
	public static Color alphaFontColor = new Color(1f, 1f, 1f, 0.5f);
	
	/// <summary>
	/// Set by Awake. Static code uses it as a popup owner and as the source of hspace and wspace,
	/// and Paint draws nothing while it is null.
	/// </summary>
	static LevelBrowser instance = null;
	static LevelBrowserMode currentMode = LevelBrowserMode.Solo;
	static bool creatingSession = false;
	/// <summary>
	/// Operation that DrawWaitMessageBox titles and reports on. It is set when an operation starts
	/// and goes back to None when the user acknowledges the result.
	/// </summary>
	static MapOperation currentMapOperation = MapOperation.None;
	/// <summary>
	/// Set by the failure callbacks and cleared each time an operation starts.
	/// </summary>
	static bool lastOperationFailed = false;
	static bool mapAlreadyReported = false;
	/// <summary>
	/// Set by the conversion when the map has no capacity points left. It turns the conversion
	/// result into a prompt to open design mode.
	/// </summary>
	static bool mustEditToConvert = false;
	/// <summary>
	/// While any one of the four busy flags is true, DrawWaitMessageBox shows its wait text. Each
	/// flag is cleared by its own operation's callback or coroutine.
	/// </summary>
	static bool isDeletingMap = false;
	static bool isReportingMap = false;
	static bool isResetingMap = false;
	static bool isConverting = false;
	/// <summary>
	/// Set by the wait dialog's CANCEL button. convert_map_format checks it at every wait and ends
	/// through CancelConversion.
	/// </summary>
	static bool requestAbortConversion = false;

	/// <summary>
	/// Name typed on the card's session tabs. If it is still empty when the session is created, a
	/// default built from the login name fills it.
	/// </summary>
	public static string sessionName = string.Empty;
	public static string csvTags = string.Empty;
	/// <summary>
	/// A float because it backs a slider. The session tabs clamp and round it on every pass, and
	/// Net.InitializeServer receives it through Mathf.RoundToInt.
	/// </summary>
	public static float maxNumberOfSessionPlayers = 4f;
	public static int connectingRetries = 0;
	/// <summary>
	/// Shared between ConnectingToHost and ConnectToHost. Either the CANCEL button or the end of
	/// the coroutine sets it, which closes the dialog and ends every wait loop in the coroutine.
	/// </summary>
	public static bool closeConnectingDialog = false;

	public static Texture2D downloading_big_blue
	{
		get { return Interface.Instance.EditorDownloading_big_blue; }
	}

	public static Texture2D downloading_small_gray
	{
		get { return Interface.Instance.EditorDownloading_small_gray; }
	}

	public static Texture2D downloading_big_gray
	{
		get { return Interface.Instance.EditorDownloading_big_gray; }
	}
	
	public static bool IsConverting
	{
	  	get { return isConverting; }
	}
	
	public static LevelBrowser Instance
	{
		get { return instance; }
	}
	
	public static bool IsCreatingSession
	{
		get { return creatingSession; }
		set { creatingSession = value; }
	}

	public static bool IsPickingLevel
	{
		get { return isPickingLevel; }
		set { isPickingLevel = value; }
	}

	/// <summary>
	/// Assigning the mode that is already current keeps the filter and page. A different mode
	/// returns to page 0 and the default filter.
	/// </summary>
	public static LevelBrowserMode CurrentMode
	{
		get { return currentMode; }
		set
		{
			if(currentMode != value){
				currentMode = value;
				ResetPageCounters();
				ResetToDefaultFilter();
			}
		}
	}

	/// <summary>
	/// Title drawn under the filter box. Any mode other than the three listed gets an empty title.
	/// </summary>
	public static string LevelBrowserModeTitle
	{
		get 
		{
			switch(CurrentMode)
			{
			case LevelBrowserMode.Solo:		return "Solo Play Browser";
			case LevelBrowserMode.Comp:		return "Competitive Play Browser";
			case LevelBrowserMode.Coop:		return "Cooperative Play Browser";
			default:						return string.Empty;
			}
		}
	}
	
	/// <summary>
	/// Set by the profile searches. While it is true, StartListing leaves the filter's SessionState
	/// alone instead of clearing it. Picking a listed filter, saving custom filters or disabling
	/// the browser clears it.
	/// </summary>
	public static bool isUsingPlayerProfileFilters = false;
	
	/// <summary>
	/// True from StartListing until either list callback runs. update_maps_level_config polls it to
	/// wait for each page.
	/// </summary>
	private static bool fetchingMapList = false;
	private static bool isUpdatingLevelConfig = false;
	/// <summary>
	/// Keeps OnLevelClick from starting a second fetch while a card is loading. It is set for
	/// non-guests when the fetch starts and cleared by the GetMap callbacks just before the card
	/// opens.
	/// </summary>
	private static bool hasOpenedLevelOverview = false;
	/// <summary>
	/// Shadow setting saved in OnEnable and restored in OnDisable. Shadows are off while the
	/// browser is shown.
	/// </summary>
	private static bool oldShadowsValue = false;
	
	/// <summary>
	/// A second instance only logs an error and still replaces the stored instance. Awake also
	/// selects the default filter and page 0 before any Update runs.
	/// </summary>
	void Awake()
	{
		if(instance != null)
		{
			DebugEx.LogError("There can be only one LevelBrowser instance!",this);
		}
		instance = this;
		ResetToDefaultFilter();
	}
	
	/// <summary>
	/// False when no instance exists or its GameObject is inactive.
	/// </summary>
	public static bool IsActive
	{
		get { return instance && instance.gameObject.active; }
	}

	/// <summary>
	/// Calls Reset on every non-null listed map and leaves the entries in the list. It runs before
	/// relists, before conversions and on disable.
	/// </summary>
	private static void DestroyTextures()
	{
		if(maps == null) return;
		for(int i=0; i < maps.Count; i++)
		{
			if(maps[i]!=null) maps[i].Reset();
		}
	}

	/// <summary>
	/// Each activation refreshes the profile, restores defaults that a host may have changed, turns
	/// shadows off after saving the old value for OnDisable, and clears
	/// updateNumberOfThumbnailsInvoked so the next Update recomputes the grid and relists.
	/// </summary>
	public void OnEnable()
	{
		// First refresh the user data
		Miniprofile.Fetch(Net.LoginId);
		
		// Then open the level browser in the correct mode, depending on how the user logged in
		if(Net.IsCreatingSessionFromLogin && (Net.LoginCreateMode -1)!=(int)LevelBrowserMode.Solo)
		{
			// Reached only when the login asked to create a session in a mode other than Solo;
			// LoginCreateMode is compared after subtracting one. The card itself opens from Update
			// once this map's config has arrived.
			IsCreatingSession = true;
			requestLevelOverview = true;
			selectedMap = Net.LoginMap;
			
			// Refresh map config of the preselected map
			requestingMapConfig = true;
			Request.GetMapConfig(Net.LoginMap,new Request.RequestCallback(OnGetMapConfigSucceed), new Request.RequestCallback(OnGetMapConfigFailed));
		}

		// Reset everything that the host might changed
		Rulebook.ResetOverrideSessionOptions();
		oldShadowsValue = Sun.Shadows;
		Sun.Shadows = false;

		// Reset leaderboards
		Leaderboard.Reset();
		LevelComments.Reset();

		// Get map slots
		updateNumberOfThumbnailsInvoked = false;
		// Leaderboards and comments each page ten entries at a time on the card.
		Leaderboard.MaxResults = 10;
		LevelComments.MaxResults = 10;
		
		// Offline mode and a standalone first run both open the main menu dialog from Update,
		// which waits until no loading screen is shown.
		if(Game.OfflineMode)
		{
			requestOpenMainMenuDialog = true;
		}
		
		// If this is the first run of a standalone, open the main menu dialog
		if(Game.isStandAloneFirstRun)
		{
			requestOpenMainMenuDialog = true;
		}

		NetworkEx.ForceRENSADEXTimestampRefresh();
	}

	/// <summary>
	/// Shared callback for both GetMapConfig calls, the login preselection and level clicks.
	/// Clearing the flag releases the deferred card in Update and lets the loading popup close.
	/// </summary>
	static void OnGetMapConfigSucceed()
	{
		requestingMapConfig = false;
		
		// Update LB to accomodate edge cases where number of possible players is different form the default
		Lobby.UpdateSelectedMode(Net.LoginMap);
	}
	
	static void OnGetMapConfigFailed()
	{
		requestingMapConfig = false;
	}

	static float lastLevelBrowserWidth = 0f;
	static float lastLevelBrowserHeight = 0f;
	public static bool updateNumberOfThumbnailsInvoked = false;

	/// <summary>
	/// Called every Update, but recomputes only when the screen size or fullscreen state changed,
	/// on the first call after enabling, or after the browser was left. Each recompute relists from
	/// page 0 unless a session is being joined from login.
	/// </summary>
	public static void UpdateNumberOfThumbnails()
	{
		int width = Screen.width;
		int height = Screen.height;
		
		// react only to screen size changes
		if(width!=lastLevelBrowserWidth || height != lastLevelBrowserHeight || !updateNumberOfThumbnailsInvoked || !wasInLevelBrowser || wasInFullscreen != Screen.fullScreen)
		{
			// Needs both the skin metrics and a filter. Returning here leaves
			// updateNumberOfThumbnailsInvoked false, so the check repeats next frame and Paint
			// stays blank until it succeeds.
			if(Skins.LevelBrowserSkin == null || LevelFilters.CurrentFilter == null) return;
			
			// Vertical room is the screen height minus both bars and 8 pixels, and each thumb
			// takes its fixed height plus 8. For example, with bars totalling 120 the reserve is
			// 128, and on a 720-pixel screen with 150-pixel thumbs, rows = floor(592 / 158) = 3.
			int fieldHeight = Mathf.FloorToInt(Skins.LevelBrowserSkin.BottomBarBlue.fixedHeight+Skins.LevelBrowserSkin.TopBar.fixedHeight+(8f));
			// 72 pixels of side margin. With 200-pixel thumbs on a 1280-pixel screen, columns =
			// floor(1208 / 208) = 5, giving 15 slots per page with 3 rows.
			int fieldWidth = Mathf.FloorToInt(36f+(36f));
			
			maxRows = Mathf.FloorToInt((float)(height-fieldHeight)/(Skins.LevelBrowserSkin.LevelThumbButton.fixedHeight+8f));
			maxColumns = Mathf.FloorToInt((float)(width-fieldWidth)/(Skins.LevelBrowserSkin.LevelThumbButton.fixedWidth+8f));

			// The in-game pick-another-level view always shows a single row.
			if(Ingame.IsActive && Ingame.ShowPickAnotherLevel)
			{
				maxRows = 1;
			}

			// React only to number of slots changes
			MapFilterInfo info = LevelFilters.CurrentFilter.FilterInfo;
			// Only a change in slot count throws away the current page contents. The list is
			// emptied so that LevelFilters.List refills it at the new page size.
			if(info.maxResults != maxRows*maxColumns)
			{
				info.maxResults = maxRows*maxColumns;
				DestroyTextures();
				DebugEx.Log("UpdateNumberOfThumbnails "+width+" x "+height+" -> "+maxRows+" x "+maxColumns);
				
				if(maps!=null)
				{
					foreach(MapInfo map in maps) map.Reset();
					maps.Clear();
				}
				else
				{
					maps = new List<MapInfo>();
				}
			}

			// No listing is started while joining a session from login. The bookkeeping below
			// still runs, so this block does not repeat every frame.
			if(!Net.IsJoiningSessionFromLogin)
			{
				ResetPageCounters();
				StartListing();
			}

			lastLevelBrowserWidth = width;
			lastLevelBrowserHeight = height;
			updateNumberOfThumbnailsInvoked = true;
			wasInLevelBrowser = true;
			wasInFullscreen = Screen.fullScreen;
		}
	}

	
	/// <summary>
	/// Clears state tied to this visit and restores the shadow setting saved in OnEnable.
	/// </summary>
	void OnDisable()
	{
		wasInLevelBrowser = false;
		tutorialLevels = false;
		
		// Clean up player profile filters
		if(isUsingPlayerProfileFilters)
		{
			isUsingPlayerProfileFilters = false;
		}
		
		DestroyTextures();
		Sun.Shadows = oldShadowsValue;
	}
	
	/// <summary>
	/// Folds the record toggle into the current filter, then asks LevelFilters.List to refill maps
	/// asynchronously. fetchingMapList stays true until either callback runs. The method does
	/// nothing unless the player is live-logged in.
	/// </summary>
	public static void StartListing()
	{ 
		if(!Game.LiveLogin) return;
		
		// A session being created from login keeps its selection and thumbnails. Otherwise the
		// selection goes back to the first slot.
		if(!Net.IsCreatingSessionFromLogin)
		{
			selectedMapIndex = 0;
			DestroyTextures();
		}

		// Record filtering applies only in Solo mode with "All" unchecked. The first checked entry
		// wins, and if none is checked, targetState stays null.
		if(!recordSettings[0] && CurrentMode == LevelBrowserMode.Solo)
		{	
			string targetState = null;
			if(recordSettings[1])
				targetState = LevelSessionState.WON.ToString();
			else if(recordSettings[2])
				targetState = LevelSessionState.LOST.ToString();
			else if(recordSettings[3])
				targetState = LevelSessionState.ABANDONED.ToString();
				
			if(LevelFilters.CurrentFilter == null)
			{
				DebugEx.LogError("CurrentFilter is null");
			}
			else
			{
				LevelFilters.CurrentFilter.SessionState = targetState;
			}
		}
		else if(!isUsingPlayerProfileFilters)
		{
			// Outside that case SessionState is cleared, unless a profile search set it; that
			// value has to survive the relist the search starts.
			LevelFilters.CurrentFilter.SessionState = string.Empty;
		}
		
		if(LevelFilters.CurrentFilter == null)
		{
			DebugEx.LogError("CurrentFilter is null");
		}
		else
		{
			LevelFilters.CurrentFilter.FilterInfo.searchScreenshots = true;
		}
		fetchingMapList = true;
		LevelFilters.List(maps, OnMapListArrived, OnMapListFailed);
	}
	
	public static void OnMapListArrived()
	{	
		MapFilterInfo info = LevelFilters.CurrentFilter.FilterInfo;
		// Tested before padding, because after padding the list is non-empty whenever maxResults
		// is positive.
		if(maps.Count > 0)
		{
			mapListIsEmpty = false;
		}
		else
		{
			mapListIsEmpty = true;
		}

		// Check if we need to complete the list
		if(maps.Count < info.maxResults)
		{
			// Padding appends blank MapInfo objects so that the list reaches at least maxResults
			// entries.
			int lastRealMap = maps.Count - 1;
			for(int i=lastRealMap; i < info.maxResults; i++)
			{
				maps.Add(new MapInfo());
			}
		}
		
		if(!Game.GuestMode)
		{
			List<MapInfo> mapsNeedingOnlineState = new List<MapInfo>();
			List<MapSessionInfo> mapSessionsInfoStore = new List<MapSessionInfo>();
			
			// Get status for this maps
			mapSessions.Clear ();
			for(int i=0; i < maps.Count; i++)
			{
				// Entries whose id is not above 0 get no session entry and are not requested.
				if(maps[i].id > 0)
				{
					// Check if level state is cached. If so, no need to insert it in the list
					if(MapCache.IsCached(maps[i].id))
					{
						// Cached entries are built from MapCache with the login id as owner, so
						// only uncached ids go into the network batch.
						mapSessions.Add(maps[i].id, new MapSessionInfo(MapCache.GetMapSessionId(maps[i].id),maps[i].id,Net.LoginId,MapCache.GetMapState(maps[i].id)));
					}
					else
					{
						mapsNeedingOnlineState.Add(maps[i]);
					}
				}
			}
			
			// Only request those that are not in cache
			if(mapsNeedingOnlineState.Count > 0)
				Request.GetMapSessionsBatch(mapsNeedingOnlineState,mapSessionsInfoStore,OnGetMapSessionsBatchSucceed, OnGetMapSessionsBatchFailed);
		}
		
		// Covers only the listing itself. The session batch, if one was started, completes
		// separately.
		fetchingMapList = false;
	}
	
	static void OnMapListFailed()
	{
		fetchingMapList = false;
	}

	/// <summary>
	/// Delete flow: a confirmation popup, then Request.DeleteMap with the wait box.
	/// DeleteMapConfirmation or DeleteMapFailed clears isDeletingMap, which switches the wait box
	/// to its result.
	/// </summary>
	static void DeleteMap()
	{
		Popup.Create(Game.Instance, DeleteMapDialog, new Rect((float)(Screen.width/2)-150.0f,(float)(Screen.height/2)-125.0f,300f,200f));
	}
	
	/// <summary>
	/// While Map.IsUploading is true no buttons are drawn, so the popup stays open until the upload
	/// ends. OK deletes maps[selectedMapIndex], not selectedMap.
	/// </summary>
	public static DialogAction DeleteMapDialog(Popup popup)
	{
		DialogAction result = DialogAction.None;
		
		GUILayoutEx.DrawTitle(popup.area, "Delete Level");
		GUILayoutEx.BeginDialog(popup.area);
		GUILayout.Label("The selected level will be deleted.",Skins.AtmoSkin.Label14);
		GUILayoutEx.EndDialog();
		GUILayoutEx.BeginDialogButtonArea(popup.area);

		if(!Map.IsUploading)
		{
			if(GUILayoutEx.Button("OK"))
			{
				isDeletingMap = true;
				currentMapOperation = MapOperation.Delete;
				lastOperationFailed = false;
				Request.DeleteMap(maps[selectedMapIndex],DeleteMapConfirmation, DeleteMapFailed);
				Popup.Create(Game.Instance, DrawWaitMessageBox, new Rect((float)(Screen.width/2)-115.0f,(float)(Screen.height/2)-125.0f,230f,200f), DialogBehaviour.RightNow);
				result = DialogAction.Close;
			}
			if(GUILayoutEx.Button("CANCEL", ButtonSound.no))
			{
				result = DialogAction.Close;
			}
		}
		GUILayoutEx.EndDialogButtonArea();

		return result;
	}

	/// <summary>
	/// Closes the card on its next pass and relists, so the deleted level drops out of the grid.
	/// </summary>
	public static void DeleteMapConfirmation()
	{
		forceHideOverview = true;
		
		// Refresh list
		StartListing();
		
		isDeletingMap = false;
	}

	public static void DeleteMapFailed()
	{
		lastOperationFailed = true;
		isDeletingMap = false;
	}
	
	/// <summary>
	/// Leaderboard reset flow. It follows the same pattern as delete, using isResetingMap and the
	/// shared wait box.
	/// </summary>
	static void ResetMapLeaderboard()
	{
		Popup.Create(Game.Instance, ResetMapDialog, new Rect((float)(Screen.width/2)-150.0f,(float)(Screen.height/2)-110.0f,300f,220f));
	}
	
	public static DialogAction ResetMapDialog(Popup popup)
	{
		DialogAction result = DialogAction.None;
		
		GUILayoutEx.DrawTitle(popup.area, "Reset Leaderboards?");
		GUILayoutEx.BeginDialog(popup.area);
		GUILayout.Label("Would you like to reset the leaderboards for this level? You should only do this if you have made significant changes in design mode to invalidate old scores.",Skins.AtmoSkin.Label14);
		GUILayoutEx.EndDialog();
		GUILayoutEx.BeginDialogButtonArea(popup.area);

		if(GUILayoutEx.Button("RESET", ButtonSound.yes))
		{
			currentMapOperation = MapOperation.ResetLeaderboard;
			lastOperationFailed = false;
			isResetingMap = true;
			Request.DeleteMapLeaderBoard(maps[selectedMapIndex],ResetMapConfirmation, ResetMapFailed);
			Popup.Create(Game.Instance, DrawWaitMessageBox, new Rect((float)(Screen.width/2)-115.0f,(float)(Screen.height/2)-125.0f,230f,200f), DialogBehaviour.RightNow);
			result = DialogAction.Close;
		}
		if(GUILayoutEx.Button("CANCEL", ButtonSound.no))
		{
			result = DialogAction.Close;
		}
		GUILayoutEx.EndDialogButtonArea();
		
		return result;
	}
	
	/// <summary>
	/// Reloads the now-empty leaderboard using the selected map's config id.
	/// </summary>
	public static void ResetMapConfirmation()
	{
		Leaderboard.Reset();
		Leaderboard.Get(selectedMap.configId);
		isResetingMap = false;
	}

	public static void ResetMapFailed()
	{
		lastOperationFailed = true;
		isResetingMap = false;
	}
	
	/// <summary>
	/// Starts the conversion flow. The card's convert button first sets Map.currentMap to a copy of
	/// the selected level, and convert_map_format works on that copy.
	/// </summary>
	static void ConvertMap()
	{
		Popup.Create(Game.Instance, ConvertMapDialog, new Rect((float)(Screen.width/2)-160.0f,(float)(Screen.height/2)-120.0f,320f,240f));
	}
	
	/// <summary>
	/// OK closes the card through forceHideOverview, runs convert_map_format on Game.Instance and
	/// shows the wait box, which follows isConverting. The buttons are hidden while Map.IsSaving is
	/// true.
	/// </summary>
	public static DialogAction ConvertMapDialog(Popup popup)
	{
		if(Microprofile.IsVisible)
		{
			Microprofile.HideAll();
		}

		DialogAction result = DialogAction.None;

		GUILayoutEx.DrawTitle(popup.area, "Convert Level");
		GUILayoutEx.BeginDialog(popup.area);
		GUILayout.Label("Old levels needs to be converted to the new Atmosphir level's format in order to be shared with the community. If you want to convert this level at this time press OK to continue. Larger levels takes more time, please be patient.",Skins.AtmoSkin.Label14);
		GUILayoutEx.EndDialog();
		GUILayoutEx.BeginDialogButtonArea(popup.area);
		if(!Map.IsSaving)
		{
			if(GUILayoutEx.Button("OK", ButtonSound.yes))
			{
				lastOperationFailed = false;
				currentMapOperation = MapOperation.Convert;
				forceHideOverview = true;
				
				Game.Instance.StartCoroutine(convert_map_format());
				Popup.Create(Game.Instance, DrawWaitMessageBox, new Rect((float)(Screen.width/2)-170.0f,(float)(Screen.height/2)-130.0f,340f,260f));
				result = DialogAction.Close;
			}
			
			if(GUILayoutEx.Button("CANCEL", ButtonSound.no))
			{
				result = DialogAction.Close;
			}
		}
		GUILayoutEx.EndDialogButtonArea();
		
		return result;
	}
	
	static void ReportMap()
	{
		Popup.Create(Game.Instance, ReportMapDialog, new Rect((float)(Screen.width/2)-170.0f,(float)(Screen.height/2)-130.0f,340f,260f));
	}
	
	/// <summary>
	/// mapAlreadyReported is cleared before sending, so an earlier report's outcome does not change
	/// the message for this one.
	/// </summary>
	public static DialogAction ReportMapDialog(Popup popup)
	{
		DialogAction result = DialogAction.None;
		
		GUILayoutEx.DrawTitle(popup.area, "Report Level");
		GUILayoutEx.BeginDialog(popup.area);
		GUILayout.Label("You are about to report a level. This means it has offensive or questionable content that may not be suitable for players of all ages, or breaks a rule in the terms of service. Reported levels are subject to review and deletion by our staff. Are you sure you want to report this level?",Skins.AtmoSkin.Label14);
		GUILayoutEx.EndDialog();
		GUILayoutEx.BeginDialogButtonArea(popup.area);
		
		if(GUILayoutEx.Button("REPORT", ButtonSound.yes))
		{
			currentMapOperation = MapOperation.Report;
			lastOperationFailed = false;
			mapAlreadyReported = false;
			isReportingMap = true;
			Request.ReportMap(maps[selectedMapIndex],User.LocalPlayerInfo,OnReportMapSucceed, OnReportMapFailed);
			Popup.Create(Game.Instance, DrawWaitMessageBox, new Rect((float)(Screen.width/2)-115.0f,(float)(Screen.height/2)-125.0f,230f,200f), DialogBehaviour.RightNow);
			result = DialogAction.Close;
		}
		if(GUILayoutEx.Button("CANCEL", ButtonSound.no))
		{
			result = DialogAction.Close;
		}
		GUILayoutEx.EndDialogButtonArea();
		
		return result;
	}
	
	public static void OnReportMapSucceed()
	{
		isReportingMap = false;
	}
	
	/// <summary>
	/// A first result equal to 53 marks the level as already reported, which DrawWaitMessageBox
	/// shows as its own message. Any failure sets lastOperationFailed.
	/// </summary>
	public static void OnReportMapFailed(params object[] results)
	{
		if(results != null && results.Length > 0)
		{
			if((int) results[0] == 53)
			{
				mapAlreadyReported = true;
			}
		}

		lastOperationFailed = true;
		isReportingMap = false;
	}

	/// <summary>
	/// One wait box serves all four operations. While any busy flag is set it shows a wait line;
	/// afterwards it shows the outcome for currentMapOperation. OK resets the operation to None
	/// and, for a conversion, also decides what happens next.
	/// </summary>
	public static DialogAction DrawWaitMessageBox(Popup popup)
	{
		if(Microprofile.IsVisible)
		{
			Microprofile.HideAll();
		}

		DialogAction result = DialogAction.None;

		string operationMsg = string.Empty;
		switch(currentMapOperation)
		{
		case MapOperation.Delete:
			{
				operationMsg = "Delete Level";
				break;
			}
			
		case MapOperation.ResetLeaderboard:
			{
				operationMsg = "Reset Leaderboards";
				break;
			}

		case MapOperation.Convert:
			{
				operationMsg = "Convert Level";
				break;
			}
		case MapOperation.Report:
			{
				operationMsg = "Report Level";
				break;
			}
		}

		GUILayoutEx.DrawTitle(popup.area, operationMsg);

		// Any busy flag keeps the box in its wait state, including a flag that belongs to a
		// different operation.
		bool operationBusy = isDeletingMap || isResetingMap || isConverting || isReportingMap;

		GUILayoutEx.BeginDialog(popup.area);
		if(operationBusy)
		{
			GUILayout.Label("Wait a moment, please"+Game.MsgPoints,Skins.AtmoSkin.Label14);
		}
		else
		{
			string resultMsg = string.Empty;
			switch(currentMapOperation)
			{
			case MapOperation.Delete:
				{
					resultMsg = !lastOperationFailed? "Level deleted. Thank you!" : "Sorry, the level couldn't be deleted. Please try again later.";
					break;
				}
				
			case MapOperation.ResetLeaderboard:
				{
					resultMsg = !lastOperationFailed? "The leaderboards of the current level have been reseted. Thank you!" : "Sorry, the leaderboards couldn't be reseted. Please try again later.";
					break;
				}
				
			case MapOperation.Convert:
				{
					// Conversion success is read from Map's load and upload error flags, not from
					// lastOperationFailed.
					if(!Map.loadedWithError && !Map.uploadedWithError)
					{
						resultMsg = !mustEditToConvert? "The level has been successfully converted. Thanks for your patience." : "Unfortunately this level is too big to convert to the new Atmosphir engine. This is usually due to having too many basic platforms and boxes, which now have capacity values for better universal performance. Would you like to open this level in design mode to delete blocks to fit within the new limitations?";
					}
					else
					{
						resultMsg = "Sorry, there was an error converting the level. Please try again later.";
					}
					break;
				}
			case MapOperation.Report:
			{
				if(!lastOperationFailed)
				{
					resultMsg = "Level reported. Thank you!";
				}
				else if(mapAlreadyReported)
				{
					resultMsg = "This level has already been reported!";
				}
				else
				{
					resultMsg = "Sorry, the level couldn't be reported. Please try again later.";
				}
				break;
			}
			}			
			GUILayout.Label(resultMsg,Skins.AtmoSkin.Label14);
		}
		GUILayoutEx.EndDialog(!operationBusy || (isConverting && !Map.IsUploading));
		
		if(!operationBusy)
		{
			GUILayoutEx.BeginDialogButtonArea(popup.area);
			if(GUILayoutEx.Button("OK", ButtonSound.yes))
			{
				result = DialogAction.Close;

				// Check if we need to open level in design mode (for converted levels)
				if(currentMapOperation == MapOperation.Convert)
				{
					// After a conversion there are three outcomes. If no edit is needed,
					// Map.currentMap is cleared and the list refreshed. If an edit is needed and
					// there were no errors, design mode opens with the loaded map. If an edit is
					// needed after an error, the local map is erased and the list refreshed.
					if(!mustEditToConvert)
					{
						Map.currentMap = null;
						StartListing ();
					}
					else
					{
						if(!Map.uploadedWithError && !Map.loadedWithError)
						{
							Game.SwitchToDesign();
						}
						else
						{
							Map.EraseAllLocal();
							StartListing ();
						}
					}
					
					mustEditToConvert = false;
					result = DialogAction.Close;
				}
				
				currentMapOperation = MapOperation.None;
			}
			
			// CANCEL is drawn only for the must-edit prompt, and it discards the loaded map.
			if(currentMapOperation == MapOperation.Convert && mustEditToConvert && GUILayoutEx.Button("CANCEL", ButtonSound.no))
			{
				mustEditToConvert = false;
				Map.EraseAllLocal();
				StartListing ();
				result = DialogAction.Close;
			}

			GUILayoutEx.EndDialogButtonArea();
		}
		else if(isConverting && !Map.IsUploading)
		{
			// Before the upload starts, CANCEL closes the box and asks the coroutine to abort.
			// Once uploading has begun, no button is shown.
			GUILayoutEx.BeginDialogButtonArea(popup.area);
			if(GUILayoutEx.Button("CANCEL", ButtonSound.no))
			{
				result = DialogAction.Close;
				requestAbortConversion = true;
			}
			GUILayoutEx.EndDialogButtonArea();
		}
		return result;
	}
	
	/// <summary>
	/// Deferred request. Update opens the main menu dialog once no loading screen is shown.
	/// </summary>
	static bool requestOpenMainMenuDialog = false;
	
	/// <summary>
	/// Each frame runs in this order: tab data loads, the server forces session creation, the
	/// camera updates, the deferred card opens, the grid is sized, the deferred main menu opens,
	/// and then the default map is loaded if needed.
	/// </summary>
	void Update()
	{
		
		UpdateLevelOverviewTabs();
		if(NetworkEx.isServer)
		{
			// On a server IsCreatingSession is forced true every frame, so clearing it anywhere
			// else has no lasting effect there.
			IsCreatingSession = true;
		}
		
		FollowCamera.Instance.UpdateAuto();

		// The card deferred from OnEnable opens only once the loading screen is gone and the
		// config request has returned.
		if(requestLevelOverview && !LoadingScreen.IsShown && !requestingMapConfig)
		{
			requestLevelOverview = false;
			OnLevelClick();
		}
		
		UpdateNumberOfThumbnails();
		
		// Show main menu dialog if requested
		if(!LoadingScreen.IsShown)
		{
			if(requestOpenMainMenuDialog)
			{
				requestOpenMainMenuDialog = false;
				MainMenu.CreateDialog(this);
			}
		}
		
		// Try to load the default map if we don't have anything in our empty level
		if(Game.LiveLogin && !Map.IsBusy && Map.IsEmpty && NetworkEx.peerType == NetworkPeerType.Disconnected && !Net.IsCreatingSessionFromLogin && !Net.IsJoiningSessionFromLogin && !AtmoResources.IPadOnly)
		{
			// An empty scene loads MainMenu.levelBrowserMap only in Solo and Coop modes, and only
			// when the map is not busy, no network peer exists, no login session flow is running
			// and AtmoResources.IPadOnly is false.
			if(CurrentMode == LevelBrowserMode.Solo || CurrentMode == LevelBrowserMode.Coop)
			{
				DebugEx.Log("LevelBrowser has an empty level. Loading the default one.");
				Map.Load(MainMenu.levelBrowserMap, true);
			}
		}
	}

	/// <summary>
	/// Loads data for the open tab: leaderboards by config id, or comments for
	/// maps[selectedMapIndex] with the posting form hidden. The other tabs fetch nothing here.
	/// </summary>
	public static void UpdateLevelOverviewTabs()
	{
		if(tabsChanged || mapSelected)
		{
			switch(selectedLevelOverviewTab)
			{
			case LevelOverviewTab.Leaderboards:
				{
					if(selectedMap != null)
					{
						Leaderboard.Get(selectedMap.configId);
					}
					break;
				}
				
			case LevelOverviewTab.Comments:
				{
					if(selectedMap != null)
					{
						LevelComments.HidePosting();
						LevelComments.Get(maps[selectedMapIndex]);
					}
					break;
				}
			}
			// Both are cleared once a frame, here, and set only by OnLevelClick and a tab switch, so
			// the tab's data is fetched once per click.
			tabsChanged = mapSelected = false;
		}
	}

	/// <summary>
	/// Dims the whole screen, then draws the browser only once the grid has at least one row and
	/// one column.
	/// </summary>
	void OnGUI()
	{
		if(Skins.AreLoaded)
		{
			GUI.depth = 1;
			GUI.skin = Interface.Skin;
			Color backgroundColor = new Color(0f, 0f, 0f, 0.6f);
			GUILayoutEx.Box(new Rect(0f, 0f, Screen.width, Screen.height), string.Empty, backgroundColor, backgroundColor);
			if(maxRows > 0 && maxColumns > 0)
			{
				Paint(maxRows, maxColumns, new Rect(0f, 0f, Screen.width, Screen.height), true, OnLevelClick);
			}
		}
	}

	/// <summary>
	/// Draws a fixed 2 by 3 grid into a popup, with no home button and no click handler, so
	/// clicking a thumbnail there only updates the selection.
	/// </summary>
	public static DialogAction DrawInsidePopUp(Popup popup)
	{
		DialogAction result = DialogAction.None;
		Paint(2, 3, popup.area, false, null);
		return result;
	}

	/// <summary>
	/// Layout tuning values read from the scene instance. Outside dev mode each read logs an error,
	/// and with no instance the value is 0.
	/// </summary>
	public static float HSPACE
	{
		get
		{
			if(!Game.DevMode)
			{
				DebugEx.LogError("Using HSPACE on release");
			}
			if(instance == null)
			{
				DebugEx.LogError("Using HSPACE while instance is null");
				return 0f;
			}
			return instance.hspace;
		}
	}

	public static float WSPACE
	{
		get
		{
			if(!Game.DevMode)
			{
				DebugEx.LogError("Using WSPACE on release");
			}
			if(instance == null)
			{
				DebugEx.LogError("Using WSPACE while instance is null");
				return 0f;
			}
			return instance.wspace;
		}
	}

	/// <summary>
	/// Draws the whole browser inside area: the top bar (filter box, mode title, search, advanced
	/// filters, boosters, profile), the level grid with its edge arrows, and the bottom bar (menu,
	/// fullscreen, logo, page controls). The GUILayout Begin and End calls are paired across the
	/// method and must stay balanced.
	/// </summary>
	public static void Paint(int maxRows, int maxColumns, Rect area, bool homeButtonEnabled, LevelClickCallback clickHandler)
	{
		if(instance == null)
		{
			DebugEx.LogError("LevelBrowser.Paint(): Instance is null");
			return;
		}
		// Nothing is drawn until UpdateNumberOfThumbnails has completed at least once since the
		// browser was enabled.
		if(!Skins.AreLoaded || maxRows <= 0 || maxColumns <= 0 || !updateNumberOfThumbnailsInvoked) return;

		GUILayout.BeginArea(area);
		GUILayout.BeginVertical(GUILayout.Height(area.height));

		// Top bar
		GUILayout.BeginHorizontal(Skins.LevelBrowserSkin.TopBar, GUILayout.Width(area.width), GUILayout.Height(Skins.LevelBrowserSkin.TopBar.fixedHeight));
		GUILayout.Space(10f);
		GUILayout.BeginVertical();
		GUILayout.Space(5f);
		FiltersComboBox();
		GUILayout.Space(2f);
		GUILayoutEx.Label(LevelBrowserModeTitle, GUILayoutEx.LabelStyle(12, FontStyle.Bold), new Color(1f, 1f, 1f, 0.5f));
		GUILayout.EndVertical();
		GUILayout.Space(10f);
		GUILayout.BeginVertical();
		GUILayout.Space(2f);
		DrawSearchButton();
		GUIStyle advancedFiltersStyle = GUILayoutEx.LabelStyle(12, FontStyle.Normal, TextAnchor.MiddleCenter);
		advancedFiltersStyle.normal.textColor = new Color(Interface.X0C81BC.r + 0.2f, Interface.X0C81BC.g + 0.2f, Interface.X0C81BC.b + 0.2f);
		advancedFiltersStyle.hover.textColor = new Color(Interface.X0C81BC.r + 0.3f, Interface.X0C81BC.g + 0.3f, Interface.X0C81BC.b + 0.3f);
		if(GUILayout.Button("Advanced filters", advancedFiltersStyle))
		{
			// The advanced filters popup gets CustomizeFilterDialogClosed as its close callback,
			// which reloads the saved toggles.
			Popup customFilterPopup = Popup.Create(instance, DrawCustomFilterPopUp, new Rect((Screen.width - 693) * 0.5f, (Screen.height - 287) * 0.5f, 693f, 287f), DialogBehaviour.Fullscreen, CustomizeFilterDialogClosed);
			customFilterPopup.backgroundColor = customFilterBgColor;
		}
		GUILayout.EndVertical();
		GUILayout.FlexibleSpace();

		// Boosters
		if(Net.LoggedIn)
		{
			StoreItem[] ownedItems = User.GetOwnedStoreItems;
			if(ownedItems.Length > 0)
			{
				// Rotates through owned boosters every 3 seconds of real time. The index only
				// grows and is wrapped by the modulo; for example, with 2 boosters an index of 5
				// shows item 1.
				if(Time.realtimeSinceStartup - lastChangedBoosterTime > 3f)
				{
					lastChangedBoosterTime = Time.realtimeSinceStartup;
					storeItemIndex++;
				}
				StoreItem booster = ownedItems[storeItemIndex % ownedItems.Length];
				GUILayout.BeginVertical();
				GUILayout.Space(-15f);
				GUILayout.BeginVertical(Skins.ProfileSkin.MiniprofileBg, GUILayout.Width(65f), GUILayout.Height(70f));
				GUILayout.Space(8f);
				GUILayout.Label("BOOSTERS", GUILayoutEx.LabelStyle(12, FontStyle.Normal, TextAnchor.MiddleCenter));
				GUILayout.BeginHorizontal();
				GUILayout.Space(24f);
				GUILayout.Label(booster.icon, GUILayout.Width(23f), GUILayout.Height(23f));
				GUILayout.EndHorizontal();
				if(booster.TimeLeft > 0)
				{
					GUILayoutEx.Label(string.Empty + StringUtils.TimeFormat((int)booster.TimeLeft, true), GUILayoutEx.LabelStyle(10, FontStyle.Normal, TextAnchor.MiddleCenter), Interface.XFFFFFF7F, GUILayout.Width(65f));
				}
				else
				{
					GUILayoutEx.Label("Expired", GUILayoutEx.LabelStyle(10, FontStyle.Normal, TextAnchor.MiddleCenter), Interface.XFFFFFF7F, GUILayout.Width(65f));
				}
				GUILayout.EndVertical();
				GUILayout.EndVertical();
				GUILayout.Space(3f);
			}
		}

		// Miniprofile
		GUILayout.BeginVertical();
		GUILayout.Space(-15f);
		if(Net.LoggedIn)
		{
			Miniprofile.Paint();
		}
		else
		{
			GUILayout.BeginVertical(Skins.ProfileSkin.MiniprofileBg, GUILayout.Width(338f), GUILayout.Height(70f));
			GUILayout.Space(5f);
			GUILayoutEx.Label("You are playing as a guest.", GUILayoutEx.LabelStyle(14, FontStyle.Normal, TextAnchor.UpperCenter), Color.white);
			GUILayout.FlexibleSpace();
			GUILayout.BeginHorizontal();
			GUILayout.FlexibleSpace();
			if(GUILayoutEx.Button("LOGIN", Skins.LevelBrowserSkin.ButtonMiniBlue, ButtonSound.yes))
			{
				Login.CreateDialog(true);
			}
			GUILayout.Space(10f);
			if(GUILayoutEx.Button("REGISTER", Skins.LevelBrowserSkin.ButtonMiniBlue, ButtonSound.yes))
			{
				Login.GoToRedCarpet();
			}
			GUILayout.FlexibleSpace();
			GUILayout.EndHorizontal();
			GUILayout.Space(7f);
			GUILayout.EndVertical();
		}
		GUILayout.EndVertical();
		GUILayout.EndHorizontal();

		// The page arrows are scaled against the full screen height here, so their scale
		// multiplier is 1.
		PaintLevels(maxRows, maxColumns, 0f, Screen.height, clickHandler);
		GUILayout.FlexibleSpace();

		// Bottom bar
		GUILayout.BeginVertical(Skins.LevelBrowserSkin.BottomBarBlue, GUILayout.Height(Skins.LevelBrowserSkin.BottomBarBlue.fixedHeight));
		GUILayout.BeginHorizontal();
		// A server gets a Back to Game button in place of the Main Menu button.
		if(NetworkEx.isServer)
		{
			GUILayout.BeginVertical(GUILayout.Height(35f));
			GUILayout.FlexibleSpace();
			if(GUILayoutEx.Button("Back to Game", Skins.LevelBrowserSkin.ButtonBack, ButtonSound.no))
			{
				Game.SwitchToIngame();
			}
			GUILayout.FlexibleSpace();
			GUILayout.EndVertical();
		}
		else if(GUILayoutEx.Button("Main Menu", Skins.LevelBrowserSkin.ButtonMainMenu, ButtonSound.yes))
		{
			requestOpenMainMenuDialog = true;
		}
		GUILayout.Space(10f);
		GUILayout.BeginVertical();
		GUILayout.Space(Network.isServer ? 0 : 8);
		GUILayoutEx.FullscreenButton(Skins.AtmoSkin.MMButtonFullScreen, Skins.AtmoSkin.MMButtonWindowed);
		GUILayout.EndVertical();
		GUILayout.FlexibleSpace();
		GUILayout.Space(150f);
		GUILayout.BeginVertical();
		GUILayout.Space(-2f);
		GUILayout.Label(string.Empty, Skins.LevelBrowserSkin.LogoLevelBrowser);
		GUILayout.EndVertical();
		GUILayout.FlexibleSpace();
		DrawBottomPageControls(Network.isServer);
		GUILayout.Space(10f);
		GUILayout.EndHorizontal();
		GUILayout.EndVertical();

		GUILayout.EndVertical();
		GUILayout.EndArea();
	}
	
	/// <summary>
	/// Guests skip the card: the play is posted as a guest event, the level is loaded and Solo play
	/// starts. Everyone else has the open guard cleared and the card shown.
	/// </summary>
	private static void OnGetMapInfoSucceed()
	{
		if(Game.GuestMode)
		{
			DebugEx.Log("The user is a GUEST, instead of showing the level card, we go directly to the selected level");
			
			// The user is a GUEST, instead of showing the level card, we go directly to the selected level
			Request.PostEventGuestPlayLevel(selectedMap.id);
			Map.Load(selectedMap, false);
			Rulebook.GameMode = GameMode.Solo;
			Game.SwitchToIngame();
		}
		else
		{
			hasOpenedLevelOverview = false;
			
			// Show the level screen
			ShowLevelOverview();
		}
	}
	
	/// <summary>
	/// A failed fetch still opens the card, using whatever selectedMap already holds.
	/// </summary>
	private static void OnGetMapInfoFailed()
	{
		DebugEx.LogError("Level's MapInfo retrieval failed");
		
		// In any case, show the level screen
		hasOpenedLevelOverview = false;
		ShowLevelOverview();
	}
	
	/// <summary>
	/// Starts the asynchronous editability test, then either refreshes sessions for multiplayer
	/// browsing or, when creating a session, seeds the player count and game mode from the map and
	/// the current filter. Finally it creates the card popup.
	/// </summary>
	private static void ShowLevelOverview()
	{
		canEditSelectedMap = false;
		Map.TestEditMode(selectedMap, new Map.TestResultCallback(IsLevelEditable));
		
		// Refresh sessions
		if(CurrentMode != LevelBrowserMode.Solo && !IsCreatingSession)
		{
			// Browsing Comp or Coop without creating a session requests the level's ACTIVE
			// sessions.
			Net.RequestSessionList(new SessionsFilterInfo()
			                           {
				state = "ACTIVE",
				levelId = selectedMap.id
			},null,null);
		}
		else if(CurrentMode == LevelBrowserMode.Comp && IsCreatingSession)
		{
			// Update creation values, and the current game mode, to map values, in case the user decided to create a session after this window openned the first time
			maxNumberOfSessionPlayers = selectedMap.configInfo.maxCompPlayers;
			
			Lobby.UpdateSelectedMode(selectedMap);
			// The filter type sets Net.selectedGameMode, the index the Game Type combo box reads
			// from Lobby.coompetitiveGameModes. Any other filter keeps the previous value.
			if(LevelFilters.CurrentFilter is FreeCombatFilter)
				Net.selectedGameMode = 0;
			else if(LevelFilters.CurrentFilter is TeamCombatFilter)
				Net.selectedGameMode = 1;
			else if(LevelFilters.CurrentFilter is CaptureTheFlagFilter)
				Net.selectedGameMode = 2;
			else if(LevelFilters.CurrentFilter is AtmoBallFilter)
				Net.selectedGameMode = 3;
		}
		else if(CurrentMode == LevelBrowserMode.Coop && IsCreatingSession)
		{
			// Update creation values, and the current game mode, to map values, in case the user decided to create a session after this window openned the first time
			maxNumberOfSessionPlayers = selectedMap.configInfo.maxCoopPlayers;
		}

		levelOverview = Popup.Create(Game.Instance,DrawLevelOverview,levelCardArea, DialogBehaviour.Fullscreen);
		// An orange background marks session creation; a blue one marks plain browsing.
		levelOverview.backgroundColor = IsCreatingSession ? orangeBgColor : blueBgColor;
	}

	/// <summary>
	/// A result for a map other than the current selection is dropped. Power users can edit any
	/// level whatever the test returns.
	/// </summary>
	private static void IsLevelEditable(MapInfo map, bool result)
	{
		if(map.id == selectedMap.id)
		{
			canEditSelectedMap = result || User.IsPowerUser(Net.LoginName);
		}
	}
		
	/// <summary>
	/// Card body, redrawn on every GUI pass: a left column of tab toggles, the tab's content, then
	/// a footer with the designer, play count and the mode's action button. It returns Close after
	/// an action that leaves the card, on Escape unless a profile is visible, or when
	/// forceHideOverview is set.
	/// </summary>
	static DialogAction DrawLevelOverview(Popup popup)
	{	
		DialogAction result = DialogAction.None;
		// Tab at the start of this pass. It is compared with the tab below to detect a switch.
		LevelOverviewTab pendingLevelOverviewTab = selectedLevelOverviewTab;

		// Recentered on every pass, so a screen size change keeps the card centered.
		popup.area.x = (Screen.width - popup.area.width)*0.5f;
		popup.area.y = (Screen.height - popup.area.height)*0.5f;
		
		GUILayout.BeginHorizontal(Skins.LevelBrowserSkin.LevelCardBackground);
		GUILayout.Space(10f);
		GUILayout.BeginVertical();
		GUILayout.Space(13f);
		if(GUILayoutEx.ToggleButton(new GUIContent(string.Empty, "Info"),Skins.LevelBrowserSkin.ButtonLevelInfo, ButtonSound.yes, true, selectedLevelOverviewTab == LevelOverviewTab.Info))
		{
			selectedLevelOverviewTab = LevelOverviewTab.Info;
		}
		GUILayout.Space(5f);
		if(GUILayoutEx.ToggleButton(new GUIContent(string.Empty, "Comments"),Skins.LevelBrowserSkin.ButtonLevelComments, ButtonSound.yes, true, selectedLevelOverviewTab == LevelOverviewTab.Comments))
		{
			selectedLevelOverviewTab = LevelOverviewTab.Comments;
		}
		GUILayout.Space(5f);
		// The third tab depends on the mode: Solo shows leaderboards, while Coop and Comp show
		// their session setup tabs. All three use the "Leaderboards" tooltip.
		switch(currentMode)
		{
		case LevelBrowserMode.Solo:
			{
				if(GUILayoutEx.ToggleButton(new GUIContent(string.Empty, "Leaderboards"),Skins.LevelBrowserSkin.ButtonLevelLeaderboards, ButtonSound.yes, true, selectedLevelOverviewTab == LevelOverviewTab.Leaderboards))
				{
					selectedLevelOverviewTab = LevelOverviewTab.Leaderboards;
				}
				break;
			}

		case LevelBrowserMode.Coop:
			{
				if(GUILayoutEx.ToggleButton(new GUIContent(string.Empty, "Leaderboards"),Skins.LevelBrowserSkin.ButtonLevelCooperative, ButtonSound.yes, true, selectedLevelOverviewTab == LevelOverviewTab.Cooperative))
				{
					selectedLevelOverviewTab = LevelOverviewTab.Cooperative;
				}
				break;
			}

		case LevelBrowserMode.Comp:
			{
				if(GUILayoutEx.ToggleButton(new GUIContent(string.Empty, "Leaderboards"),Skins.LevelBrowserSkin.ButtonLevelCompetitive, ButtonSound.yes, true, selectedLevelOverviewTab == LevelOverviewTab.Competitive))
				{
					selectedLevelOverviewTab = LevelOverviewTab.Competitive;
				}
				break;
			}
		}
		GUILayout.Space(5f);
		if(GUILayoutEx.ToggleButton(new GUIContent(string.Empty, "Configuration"),Skins.LevelBrowserSkin.ButtonLevelConfiguration, ButtonSound.yes, true, selectedLevelOverviewTab == LevelOverviewTab.Configuration))
		{
			// Tags are fetched only when the player enters the Configuration tab, not on every
			// pass while it stays open.
			if(selectedLevelOverviewTab != LevelOverviewTab.Configuration)
			{			
				tags.Clear();
				Request.GetLevelTags(selectedMap, tags,OnGetTagsSuccess,OnGetTagsError);
			}
			selectedLevelOverviewTab = LevelOverviewTab.Configuration;
		}
		// Tells UpdateLevelOverviewTabs to load data for a tab the player just switched to; it
		// stays set through the frame's later OnGUI passes until Update has loaded it.
		tabsChanged |= selectedLevelOverviewTab != pendingLevelOverviewTab;
		GUILayout.EndVertical();
		
		GUILayout.Space(22f);
		
		GUILayout.BeginVertical();
		GUILayout.Space(13f);
		
		switch(selectedLevelOverviewTab)
		{
		case LevelOverviewTab.Info:
			{
				GUILayout.BeginHorizontal();
				// Until the overview image arrives, a downloading placeholder is shown: blue when
				// browsing, gray when creating a session.
				Texture2D imgOverview = selectedMap.ImageOverview != null ? selectedMap.ImageOverview : !IsCreatingSession ? downloading_big_blue : downloading_big_gray;
				GUILayout.Label(imgOverview,Interface.Skin.GetStyle("Empty"),GUILayout.Width(276f),GUILayout.Height(194f));
				// The LOTD icon wins when a level is both LOTD and an XP reward. The icon is
				// offset 176 pixels into the image.
				if(selectedMap.configInfo.isLOTD ||	selectedMap.configInfo.xpReward > 0)
				{
					Rect bounds = GUILayoutUtility.GetLastRect();
					Rect iconPosition = new Rect(bounds.x+176f,bounds.y,bounds.width, bounds.height);
					GUI.Label(iconPosition,string.Empty, selectedMap.configInfo.isLOTD? Skins.LevelBrowserSkin.LotdIconBig : Skins.LevelBrowserSkin.RewardXpIconBig);
				}

				GUILayout.Space(10f);
				GUILayout.BeginVertical();
				GUILayout.BeginHorizontal();
				DrawStarRate();
				DrawDiffcultyRate();
				GUILayout.EndHorizontal();
				GUILayout.Space(10f);
				scrollPositionBrowser = GUILayout.BeginScrollView(scrollPositionBrowser, false, false, GUILayout.Height(149f), GUILayout.Width(303f));
				GUILayout.Label(selectedMap.description,GUILayoutEx.LabelStyle(15, FontStyle.Normal, TextAnchor.UpperLeft, true, Skins.AtmoSkin.LabelMediumDynamic));
				GUILayout.EndScrollView();
				GUILayout.EndVertical();
				GUILayout.EndHorizontal();
				break;
			}
			
		case LevelOverviewTab.Comments:
			{
				LevelComments.Paint(selectedMap, true, GUILayout.Width(297f), GUILayout.Height(163f));
				break;
			}
			
		case LevelOverviewTab.Leaderboards:
			{	
				GUILayout.BeginHorizontal(GUILayout.Height(194f), GUILayout.Width(589f));
				

				GUILayout.FlexibleSpace();
				
				GUILayout.BeginVertical();
				GUILayout.FlexibleSpace();
				GUILayout.BeginHorizontal();
				if(GUILayoutEx.Button(string.Empty,Skins.LevelBrowserSkin.ButtonFirstPageBig))
				{
					Leaderboard.ChangePage(PageCommand.First);
				}
				if(GUILayoutEx.Button(string.Empty,Skins.LevelBrowserSkin.ButtonPreviousPageBig))
				{
					Leaderboard.ChangePage(PageCommand.Previous);
				}
				GUILayout.EndHorizontal();
				GUILayout.FlexibleSpace();
				GUILayout.EndVertical();
				
				GUILayout.FlexibleSpace();
				
				GUILayout.BeginVertical();
				Leaderboard.Paint(false, false, true,GUILayout.Width(300),GUILayout.Height(175));
				GUILayoutEx.DrawHorizontalSeparator(Skins.LevelBrowserSkin.HDivider);
				GUILayout.FlexibleSpace();
				GUILayout.Label(Leaderboard.CurrentVisiblePage + "/" + Leaderboard.LastVisiblePage,GUILayoutEx.LabelStyle(12, FontStyle.Bold, TextAnchor.LowerCenter));
				GUILayout.EndVertical();
				
				GUILayout.FlexibleSpace();
				
				GUILayout.BeginVertical();
				GUILayout.FlexibleSpace();
				GUILayout.BeginHorizontal();
				if(GUILayoutEx.Button(string.Empty,Skins.LevelBrowserSkin.ButtonNextPageBig))
				{
					Leaderboard.ChangePage(PageCommand.Next);
				}
				if(GUILayoutEx.Button(string.Empty,Skins.LevelBrowserSkin.ButtonLastPageBig))
				{
					Leaderboard.ChangePage(PageCommand.Last);
				}
				GUILayout.EndHorizontal();
				GUILayout.FlexibleSpace();
				GUILayout.EndVertical();
				
				GUILayout.FlexibleSpace();				

				GUILayout.EndHorizontal();
				break;
			}
			
		case LevelOverviewTab.Configuration:
			{
				GUILayout.BeginHorizontal(GUILayout.Height(194f));
					// tags
					GUILayout.BeginVertical();
						GUIStyle labelSemiboldStyle = GUILayoutEx.LabelStyle(15, FontStyle.Normal, TextAnchor.UpperLeft, true, Skins.AtmoSkin.LabelMediumDynamic);
						GUILayout.Label("Tags",labelSemiboldStyle);
						// Tags wrap into rows of at most 474 pixels. For widths 200, 200 and 100,
						// the third tag would bring the row to 500, so the row closes and that tag
						// starts a new one. wasAnyTagPainted lets a single tag wider than the
						// limit still take a row of its own.
						float currentTagsWidth = 0;
						float maxTagsWidth = 474;
						bool wasAnyTagPainted = false;
						foreach(string tag in tags)
						{
							Vector2 tagSize = Skins.LevelBrowserSkin.Button.CalcSize(new GUIContent(tag));
							if(currentTagsWidth+tagSize.x > maxTagsWidth && wasAnyTagPainted)
							{
								GUILayout.EndHorizontal();
								wasAnyTagPainted = false;
								currentTagsWidth = 0;
							}
							if(!wasAnyTagPainted)
							{
								wasAnyTagPainted = true;
								GUILayout.BeginHorizontal();
							}
							
							currentTagsWidth += tagSize.x;
							
							// Clicking a tag lists levels with the "tag:" prefix from page 0 and
							// closes the card.
							if(GUILayout.Button(tag,Skins.LevelBrowserSkin.Button,GUILayout.ExpandWidth(false)))
							{
								ResetPageCounters();
								LevelFilters.SetTagFilter("tag:"+tag);
								StartListing();
								result = DialogAction.Close;
							}
						}

						if(wasAnyTagPainted)
						{
							GUILayout.EndHorizontal();
						}

						GUILayout.FlexibleSpace();

						// edit tags
						GUILayout.BeginHorizontal();
							csvTags = GUILayout.TextField(csvTags,Skins.LevelBrowserSkin.DefaultTextField,GUILayout.Width(Rulebook.CREATE_SESSION_TEXTFIELD_WIDTH));
							// Submitting clears the shown tags and passes the list to SetLevelTags
							// along with the typed text. The field is emptied right away.
							if(GUILayoutEx.Button("ADD TAGS",Skins.LevelBrowserSkin.Button, ButtonSound.yes, GUILayout.ExpandWidth(false)))
							{
								tags.Clear();
								Request.SetLevelTags(selectedMap,csvTags,tags);
								csvTags = string.Empty;
							}
						GUILayout.EndHorizontal();
						GUILayout.Label("Comma separated, up to 32 characters, 20 tags max.",GUILayoutEx.LabelStyle(12, FontStyle.Normal, TextAnchor.UpperLeft, true, Skins.AtmoSkin.LabelMediumDynamic));
					GUILayout.EndVertical();
					
					GUILayout.FlexibleSpace();
					
					GUILayoutEx.DrawVerticalSeparator(Skins.LevelBrowserSkin.VDivider);
					GUILayout.BeginVertical();
						// PLAY here appears only for old-format levels in dev mode when no session
						// is being created.
						if(!IsCreatingSession && Game.DevMode && selectedMap.isOld && GUILayout.Button("PLAY",Skins.LevelBrowserSkin.Button, GUILayout.Width(80)))
						{
							PlayLevel(selectedMap, selectedSession);
						}
						if(!selectedMap.isOld && canEditSelectedMap && GUILayout.Button("EDIT",Skins.LevelBrowserSkin.Button, GUILayout.Width(80)))
						{
							EditLevel(selectedMap);
							result = DialogAction.Close;
						}
						if(GUILayout.Button("REPORT",Skins.LevelBrowserSkin.Button, GUILayout.Width(80)))
						{
							ReportMap();
						}
						// RESET and DELETE are offered to the level's designer and to power users.
						// DELETE is hidden while creating a session.
						if(selectedMap.designerId == Net.LoginId || User.IsPowerUser(Net.LoginName))
						{
							if(GUILayout.Button("RESET",Skins.LevelBrowserSkin.Button, GUILayout.Width(80)))
							{
								ResetMapLeaderboard();
							}
						}
						if(!IsCreatingSession)
						{
							if(selectedMap.designerId == Net.LoginId || User.IsPowerUser(Net.LoginName))
							{
								if(GUILayout.Button("DELETE",Skins.LevelBrowserSkin.Button, GUILayout.Width(80)))
								{
									DeleteMap();
								}
							}
						}
						if(User.LocalProfile.isLOTDMaster)
						{
							if(GUILayout.Button("MAKE LOTD",Skins.LevelBrowserSkin.ButtonMakeLOTD, GUILayout.Width(80)))
							{
								Ingame.CreateConfirmLOTDDialog(instance, selectedMap);
							}
						}
						if(User.LocalProfile.isXPMaster)
						{
							if(GUILayout.Button("REWARD XP",Skins.LevelBrowserSkin.ButtonAwardXP, GUILayout.Width(80)))
							{
								Ingame.CreateConfirmRewardXpDialog(instance, selectedMap);
							}
						}
						GUILayout.FlexibleSpace();
					GUILayout.EndVertical();
				GUILayout.EndHorizontal();
				break;
			}
			
		case LevelOverviewTab.Cooperative:
			{
				GUILayout.BeginVertical(GUILayout.Height(194f));
				GUILayout.FlexibleSpace();
				Color gray = new Color(1f,1f,1f,0.8f);
				
				// Row 1, session name

				GUILayout.BeginHorizontal();

				if(!IsPickingLevel)
				{	
					GUILayout.BeginVertical();
					
					GUILayoutEx.Label("Session Name",GUILayoutEx.LabelStyle(16, FontStyle.Normal, TextAnchor.UpperLeft,false,Skins.AtmoSkin.LabelSemiboldDynamic),gray);
					sessionName = GUILayout.TextField(sessionName, Skins.LevelBrowserSkin.DefaultTextField, GUILayout.Width(Rulebook.CREATE_SESSION_TEXTFIELD_WIDTH));
				
					GUILayout.EndVertical();
				}

				GUILayout.FlexibleSpace();
				
				// Row 2, max users
				GUILayout.BeginVertical();
				GUILayout.Space(10f);
				GUILayout.BeginHorizontal();
				GUILayoutEx.Label("Players",GUILayoutEx.LabelStyle(16,FontStyle.Normal,TextAnchor.MiddleRight,false,Skins.AtmoSkin.LabelSemiboldDynamic),gray,GUILayout.Width(Rulebook.CREATE_SESSION_LABEL_WIDTH));
				GUILayout.Space(5f);
				// A slider appears only when the map allows a range below the global cap;
				// otherwise the count is fixed at the map maximum, but at least 2. For example,
				// with a minimum of 2 and a maximum of 6, under a cap of at least 6, the slider
				// runs from 2 to 6.
				if(selectedMap.configInfo.minCoopPlayers < Mathf.Min(selectedMap.configInfo.maxCoopPlayers,SessionInfo.MAX_ALLOWED_PLAYERS))
				{	
					
					maxNumberOfSessionPlayers = GUILayout.HorizontalSlider(Mathf.Min(maxNumberOfSessionPlayers,SessionInfo.MAX_ALLOWED_PLAYERS),selectedMap.configInfo.minCoopPlayers,selectedMap.configInfo.maxCoopPlayers,GUILayout.Width(Rulebook.CREATE_SESSION_SLIDER_WIDTH),GUILayout.Height(Rulebook.CREATE_SESSION_LABEL_HEIGHT));
				}
				else
				{
					maxNumberOfSessionPlayers = selectedMap.configInfo.maxCoopPlayers;
					maxNumberOfSessionPlayers = Mathf.Max(maxNumberOfSessionPlayers,2f);
				}
				GUILayoutEx.Label(maxNumberOfSessionPlayers.ToString(),GUILayoutEx.LabelStyle(16,FontStyle.Normal,TextAnchor.MiddleLeft,false,Skins.AtmoSkin.LabelSemiboldDynamic),gray,GUILayout.Width(Rulebook.CREATE_SESSION_VALUE_WIDTH));
				
				// Clamped and rounded after drawing, so a slider value of 4.6 becomes 5 and a map
				// maximum above MAX_ALLOWED_PLAYERS is cut to the cap.
				maxNumberOfSessionPlayers = Mathf.Min(maxNumberOfSessionPlayers,(int)SessionInfo.MAX_ALLOWED_PLAYERS);
				maxNumberOfSessionPlayers = Mathf.Round(maxNumberOfSessionPlayers);
				
				GUILayout.EndHorizontal();
				GUILayout.EndVertical();
				
				GUILayout.EndHorizontal();
				GUILayout.FlexibleSpace();
				
				GUILayout.EndVertical();
				break;
			}
			
		case LevelOverviewTab.Competitive:
			{
				GUILayout.BeginHorizontal(GUILayout.Height(194f));
				Color whole = new Color(1f,1f,1f,0.8f);
				GUILayout.BeginVertical();
				GUILayout.FlexibleSpace();
				
				// Row 1, session name
				if(!IsPickingLevel)
				{
					// Same rules as the cooperative tab, using the competitive limits. The player
					// count row is hidden when only picking a level.
					GUILayoutEx.Label("Session Name",GUILayoutEx.LabelStyle(16,FontStyle.Normal,TextAnchor.UpperLeft,false,Skins.AtmoSkin.LabelSemiboldDynamic),whole);
					sessionName = GUILayout.TextField(sessionName, Skins.LevelBrowserSkin.DefaultTextField, GUILayout.Width(Rulebook.CREATE_SESSION_TEXTFIELD_WIDTH));
					GUILayout.FlexibleSpace();
				}
				
				GUILayoutEx.Label("Game Type",whole,GUILayout.Width(Rulebook.CREATE_SESSION_LABEL_WIDTH));
				GUILayoutEx.ComboBox(Lobby.coompetitiveGameModes[Net.selectedGameMode],Lobby.coompetitiveGameModes.Length,Net.ComboBoxDrawCompetitiveMode,Game.Instance,Skins.LevelBrowserSkin.ComboBoxLabel,Skins.LevelBrowserSkin.ComboBoxDropdownButton,GUILayout.Width(Rulebook.CREATE_SESSION_TEXTFIELD_WIDTH));
				GUILayout.FlexibleSpace();
				GUILayoutEx.Label("Time Limit",whole,GUILayout.Width(Rulebook.CREATE_SESSION_LABEL_WIDTH));
				GUILayoutEx.ComboBox(Rulebook.timeLimits[Rulebook.selectedOverrideTimeLimit],Rulebook.timeLimits.Length,Rulebook.ComboBoxTimeLimit,Game.Instance,Skins.LevelBrowserSkin.ComboBoxLabel,Skins.LevelBrowserSkin.ComboBoxDropdownButton,GUILayout.Width(Rulebook.CREATE_SESSION_TEXTFIELD_WIDTH));
				GUILayout.FlexibleSpace();
				
				GUILayout.EndVertical();
				
				GUILayout.FlexibleSpace();
				
				GUILayout.BeginVertical();
				GUILayout.FlexibleSpace();
				
				// Row 3, number of slots
				if(!IsPickingLevel)
				{
					// Row 2, max users
					GUILayout.BeginHorizontal();
					GUILayoutEx.Label("Players",GUILayoutEx.LabelStyle(16,FontStyle.Normal,TextAnchor.MiddleRight,false,Skins.AtmoSkin.LabelSemiboldDynamic),whole,GUILayout.Width(Rulebook.CREATE_SESSION_LABEL_WIDTH));
					GUILayout.Space(5f);
					if(selectedMap.configInfo.minCompPlayers < Mathf.Min(selectedMap.configInfo.maxCompPlayers,SessionInfo.MAX_ALLOWED_PLAYERS))
					{	
						maxNumberOfSessionPlayers = GUILayout.HorizontalSlider(Mathf.Min(maxNumberOfSessionPlayers,(float)SessionInfo.MAX_ALLOWED_PLAYERS),selectedMap.configInfo.minCompPlayers,selectedMap.configInfo.maxCompPlayers,GUILayout.Width(Rulebook.CREATE_SESSION_SLIDER_WIDTH),GUILayout.Height(Rulebook.CREATE_SESSION_LABEL_HEIGHT));
					}
					else
					{
						maxNumberOfSessionPlayers = selectedMap.configInfo.maxCompPlayers;
						maxNumberOfSessionPlayers = Mathf.Max(maxNumberOfSessionPlayers,2f);
					}
					GUILayoutEx.Label(maxNumberOfSessionPlayers.ToString(),GUILayoutEx.LabelStyle(16,FontStyle.Normal,TextAnchor.MiddleLeft,false,Skins.AtmoSkin.LabelSemiboldDynamic),whole,GUILayout.Width(Rulebook.CREATE_SESSION_VALUE_WIDTH));
					
					maxNumberOfSessionPlayers = Mathf.Min(maxNumberOfSessionPlayers,(int)SessionInfo.MAX_ALLOWED_PLAYERS);
					maxNumberOfSessionPlayers = Mathf.Round(maxNumberOfSessionPlayers);
					
					GUILayout.EndHorizontal();
					
					GUILayout.FlexibleSpace();
				}
				
				// The rules are drawn for the game mode currently chosen in the Game Type combo
				// box.
				Rulebook.DrawHostRules(Lobby.GetGameMode(Lobby.coompetitiveGameModes[Net.selectedGameMode]),false);
				
				GUILayout.FlexibleSpace();
				
				GUILayout.EndVertical();
				GUILayout.EndHorizontal();
				break;
			}
		}
		GUILayout.Space(10f);
		GUILayoutEx.DrawHorizontalSeparator(Skins.LevelBrowserSkin.HDivider);
		GUILayout.Space(10f);

		GUILayout.BeginHorizontal();
		GUILayoutEx.UserAvatar(selectedMap.designerId,GUILayout.Width(45f),GUILayout.Height(45f));
		GUILayout.Space(5f);
		GUILayout.BeginVertical();
		// Level name
		string shortString = StringUtils.ShortenText(selectedMap.name,30);
		// The level name is cut to 30 characters, with the full name kept as its tooltip. While
		// User.GetInfo still returns an empty name, the designer link shows loading text.
		string designerName = User.GetInfo(selectedMap.designerId).name;
		Rect labelRect = GUILayoutUtility.GetRect(new GUIContent(shortString),Skins.LevelBrowserSkin.LevelName,GUILayout.Height(20f), GUILayout.MaxWidth(230f));
		GUI.Label(labelRect,new GUIContent(shortString,selectedMap.name),Skins.LevelBrowserSkin.LevelName);
		
		// Level designer and play count
		GUILayout.BeginHorizontal();
		GUILayoutEx.UserLink(designerName != string.Empty ? designerName : "loading"+Game.MsgPoints, selectedMap.designerId);
		GUIStyle smallLabel = GUILayoutEx.LabelStyle(15, FontStyle.Normal,TextAnchor.MiddleLeft);
		GUILayout.Space(10f);
		GUILayoutEx.Label(selectedMap.playCount.ToString()+" Plays", smallLabel, Color.white);
		GUILayout.FlexibleSpace();
		GUILayout.EndHorizontal();
		
		GUILayout.FlexibleSpace();
		GUILayout.EndVertical();
		
		GUILayout.FlexibleSpace();

		// Footer action: in Solo, old levels get Convert and others get Play Now! if solo play is
		// allowed. Other modes show a confirm button only while creating a session.
		if(currentMode == LevelBrowserMode.Solo)
		{
			if(selectedMap.isOld)
			{
				if(GUILayoutEx.Button(string.Empty,Skins.LevelBrowserSkin.ButtonConvertOrange))
				{
					NetPlayer.DestroyMe();
					// A copy: the conversion resets the listed levels (DestroyTextures) before it loads this one.
					Map.currentMap = new MapInfo(selectedMap);
					ConvertMap();
				}
			}
			else if(selectedMap.configInfo.canPlaySolo && GUILayoutEx.Button("Play Now!",Skins.LevelBrowserSkin.ButtonPlayGreen))
			{
				PlayLevel(selectedMap, selectedSession);
				result = DialogAction.Close;
			}
		}
		else if(IsCreatingSession)
		{
			string ConfirmText = !IsPickingLevel? "Create Now!" : "Pick Now!";
			if(GUILayoutEx.Button(ConfirmText,Skins.LevelBrowserSkin.ButtonPlayGreen))
			{
				IsPickingLevel = false;
				NetPlayer.DestroyMe();
				Map.currentMap = selectedMap;
				if(CurrentMode == LevelBrowserMode.Coop)
				{
					Rulebook.GameMode = GameMode.Coop;
				}
				else
				{
					Rulebook.GameMode = Lobby.GetGameMode(Lobby.coompetitiveGameModes[Net.selectedGameMode]);
				}

				// The network role decides what confirming does. A client asks the host to load
				// the map; a machine with no network role starts a server with the chosen name and
				// player count; a server registers as host, loads the map and goes in game.
				if(NetworkEx.isClient)
				{
					MapNet.LoadRequestToHost(selectedMap);
				}
				else if(!NetworkEx.isServer)
				{
					// An empty name becomes the login name plus "'s game", with " (dev only)"
					// appended when joining is restricted.
					if(sessionName == string.Empty)
					{
						sessionName = Net.LoginName + "'s game";
						if(Game.RestrictJoiningToSession)
						{
							sessionName += " (dev only)";
						}
					}
					Net.InitializeServer(sessionName, Mathf.RoundToInt(maxNumberOfSessionPlayers));					
				}
				else
				{	
					Net.RegisterHost();
					Map.LoadCurrentMap();
					Game.SwitchToIngame();
				}
				Request.UpdatePresence();
				result = DialogAction.Close;
			}
		}
		
		GUILayout.EndHorizontal();
		GUILayout.EndVertical();
		GUILayout.Space(10f);
		GUILayout.EndHorizontal();
		Tooltip.DrawTooltip();
		
		// forceHideOverview is a one-shot flag: it is cleared as soon as it closes the card.
		if((Event.current.keyCode == KeyCode.Escape && !PlayerProfile.IsVisible) || forceHideOverview)
		{
			forceHideOverview = false;
			result = DialogAction.Close;
		}
		return result;
	}
	
	/// <summary>
	/// Checks again that the level is new-format and editable, then loads it and switches to design
	/// with the Test rule mode. Otherwise it does nothing.
	/// </summary>
	public static void EditLevel(MapInfo selectedMap)
	{
		if(!selectedMap.isOld && canEditSelectedMap)
		{
			Map.Load (selectedMap, false);
			Design.IsEditing=true;
			Game.SwitchToDesign(); 
			Rulebook.GameMode=GameMode.Test;
		}
	}
	
	/// <summary>
	/// Stars round up, so a rating of 3.2 fills 4 of the 5 stars. A rating of 0 shows the not-rated
	/// text instead.
	/// </summary>
	private static void DrawStarRate()
	{
		int roundedRating = Mathf.CeilToInt(currentRating.starRating);
		GUIStyle style = GUILayoutEx.LabelStyle(12, FontStyle.Normal, TextAnchor.MiddleLeft, false, Skins.AtmoSkin.LabelMediumDynamic);
		
		if(roundedRating > 0)
		{		
			GUILayout.BeginVertical();
			GUILayout.BeginHorizontal();
			
			for(int i = 0; i < 5; i ++)
			{
				GUILayout.Label(string.Empty, i < roundedRating? Skins.LevelBrowserSkin.StarLabel : Skins.LevelBrowserSkin.StarLabelGray, GUILayout.Width(16f), GUILayout.Height(16f));
				GUILayout.Space(2f);
			}
			GUILayout.EndHorizontal();
			GUILayout.Space(5f);
			Color prevColor = GUI.contentColor;
			GUI.contentColor = alphaFontColor;
			GUILayout.Label(roundedRating + " stars", style);
			GUI.contentColor = prevColor;
			GUILayout.EndVertical();
		}
		else
		{
			GUILayout.Label("Level\nnot yet rated", style);
		}
	}
	
	/// <summary>
	/// Difficulty rounds down, so 3.8 fills 3 cells in the level-3 style, draws the other 2 gray,
	/// and picks DIFFICULTY_LABELS[2]. A value below 1 shows the not-rated text.
	/// </summary>
	private static void DrawDiffcultyRate()
	{
		int roundedRating = Mathf.FloorToInt(currentRating.difficultyRating);
		GUIStyle style = GUILayoutEx.LabelStyle(12, FontStyle.Normal, TextAnchor.MiddleLeft, false, Skins.AtmoSkin.LabelMediumDynamic);
		
		if(roundedRating > 0)
		{
			GUILayout.BeginVertical();
			GUILayout.BeginHorizontal();
			
			for(int i = 0; i < 5; i ++)
			{
				GUILayout.Label(string.Empty, i < roundedRating? DifficultyStyle(roundedRating) : DifficultyStyle(-1), GUILayout.Width(14f), GUILayout.Height(14f));
				GUILayout.Space(2f);
			}
			GUILayout.EndHorizontal();
			GUILayout.Space(5f);
			Color prevColor = GUI.contentColor;
			GUI.contentColor = alphaFontColor;
			GUILayout.Label(DifficultyRating.DIFFICULTY_LABELS[roundedRating-1], style);
			GUI.contentColor = prevColor;
			GUILayout.EndVertical();
		}
		else
		{
			GUILayout.Label("Difficulty\nnot yet rated", style);
		}
	}
	
	/// <summary>
	/// Values outside 1 to 5 fall back to the level-1 style.
	/// </summary>
	public static GUIStyle DifficultyMiniStyle(int difficulty)
	{
		switch(difficulty)
		{
		case 1: return Skins.LevelBrowserSkin.Difficulty1MiniLabel;
		case 2: return Skins.LevelBrowserSkin.Difficulty2MiniLabel;
		case 3: return Skins.LevelBrowserSkin.Difficulty3MiniLabel;
		case 4: return Skins.LevelBrowserSkin.Difficulty4MiniLabel;
		case 5: return Skins.LevelBrowserSkin.Difficulty5MiniLabel;
			default: return Skins.LevelBrowserSkin.Difficulty1MiniLabel;
		}
	}
	
	/// <summary>
	/// Values outside 1 to 5, such as the -1 used for empty cells, get the gray style.
	/// </summary>
	public static GUIStyle DifficultyStyle(int difficulty)
	{
		switch(difficulty)
		{
		case 1: return Skins.LevelBrowserSkin.Difficulty1Label;
		case 2: return Skins.LevelBrowserSkin.Difficulty2Label;
		case 3: return Skins.LevelBrowserSkin.Difficulty3Label;
		case 4: return Skins.LevelBrowserSkin.Difficulty4Label;
		case 5: return Skins.LevelBrowserSkin.Difficulty5Label;
			default: return Skins.LevelBrowserSkin.DifficultyGray;
		}
	}
	
	/// <summary>
	/// Lists sessions, each with an avatar grid of maxUsers slots, 4 to a row: connected user ids
	/// fill slots in order and the rest are drawn as open squares. The join button shows ping:
	/// green below 50 or unknown, orange from 50 to 99, red at 100 or more.
	/// </summary>
	private static void DrawSessions(SessionInfo[] sessions)
	{
		sessionScrollViewPos = GUILayout.BeginScrollView(sessionScrollViewPos, false, true);
		GUILayout.BeginVertical(GUILayout.Height(351.1f));
		
		if(sessions == null || sessions.Length == 0)
		{
			GUILayoutEx.Label("Couldn't get any session for this map.\nPlease try again.",Color.white);
			if(GUILayout.Button("Refresh"))
			{
				Net.RequestHostList();
			}
		}
		else
		{
			int sessionCount = -1;
			sessionCount = sessions.Length;
			for(int i = 0; i < sessionCount; i ++)
			{
				GUILayoutEx.Label(sessions[i].name, Color.white);
				GUILayout.Space(5f);
				GUILayout.BeginHorizontal();
				GUILayout.BeginVertical();

				bool m = false;
				
				GUILayout.BeginVertical();
				
				string[] users = sessions[i].connectedPlayers.Split(new char[]{','}, StringSplitOptions.RemoveEmptyEntries);
				
				// m tracks whether a row is open. With maxUsers 6, slot 0 opens a row, slot 3
				// closes it, slot 4 opens another, and the check after the loop closes that one
				// because slot 7 is never reached.
				for(int j = 0, max = sessions[i].maxUsers; j < max; j ++)
				{
					if(j % 4 == 0 && !m)
					{
						GUILayout.BeginHorizontal();
						m = true;
					}
					
					if(j <= users.Length - 1)
					{
						// Each comma-separated entry in connectedPlayers is parsed as a long user
						// id.
						long userId = long.Parse(users[j]);
						GUILayoutEx.UserAvatar(userId,GUILayout.Width(45),GUILayout.Height(45));
					}
					else
					{
						GUILayoutEx.Box(String.Empty, Skins.LevelBrowserSkin.SessionOpenSquare, Interface.X4C4C4C, Interface.X4C4C4C, GUILayout.Width(45), GUILayout.Height(45));
					}

					GUILayout.Space(5f);
					
					if(j % 4 == 3 && m)
					{
						GUILayout.EndHorizontal();
						GUILayout.Space(5);
						m = false;
					}
				}
				if(m)
				{
					GUILayout.EndHorizontal();
				}
				
				GUILayout.EndVertical();

				GUILayoutEx.Label(sessions[i].mode.ToString(), Color.white);
				GUILayoutEx.Label(sessions[i].state, Color.green);
				GUILayout.EndVertical();
				if(!IsPickingLevel)
				{
					GUIStyle joinButtonStyle = Skins.LevelBrowserSkin.ButtonJoinGreen;
					if(sessions[i].ping != null && sessions[i].ping.time >= 50 && sessions[i].ping.time < 100)
					{
						joinButtonStyle = Skins.LevelBrowserSkin.ButtonJoinOrange;
					}
					else if(sessions[i].ping != null && sessions[i].ping.time >= 100)
					{
						joinButtonStyle = Skins.LevelBrowserSkin.ButtonJoinRed;
					}
					
					GUILayout.BeginVertical();
					if(GUILayout.Button(string.Empty,joinButtonStyle))
					{
						JoinSession(sessions[i],instance,true);
					}
					GUILayoutEx.Label("JOIN", Color.white);
					GUILayout.EndVertical();
				}
				GUILayout.EndHorizontal();
				GUILayoutEx.DrawHorizontalSeparator();
			}
		}
		GUILayout.EndVertical();
		GUILayout.EndScrollView();
	}
	
	/// <summary>
	/// Adds one to the local play count, loads the map and enters Solo play. Setting
	/// currentRating.id to 0 makes the next OnLevelClick copy the rating again. A null session only
	/// logs an error: play still starts, and Map.currentSession is not set here.
	/// </summary>
	public static void PlayLevel(MapInfo map, MapSessionInfo session)
	{
		map.playCount++;
		NetPlayer.DestroyMe();
		Map.Load (map, false);
		Rulebook.GameMode = GameMode.Solo;
		Game.SwitchToIngame();
		currentRating.id = 0;
		
		if(session != null)
		{
			session.mode = GameMode.Solo;
			Map.currentSession = session;
		}
		else
		{
			DebugEx.LogError("Session for level "+map.id+" has a null Session.");
		}
	}
	
	/// <summary>
	/// Optionally shows the connecting dialog, then runs ConnectToHost on the given behaviour, so
	/// the coroutine stops if that behaviour is destroyed or its object deactivated.
	/// </summary>
	public static void JoinSession(SessionInfo info, MonoBehaviour mb, bool showDialog)
	{
		if(showDialog)
		{
			Popup.Create(mb, ConnectingToHost, new Rect01(0.3f,0.3f,0.4f,0.4f).Rect, DialogBehaviour.RightNow);
		}
		mb.StartCoroutine(ConnectToHost(info,true));
	}
	
	public static bool CancelingJoinSession
	{
		get { return cancelingJoinSession; }
	}
	
	private static bool cancelingJoinSession = false;

	/// <summary> Cancels the join session routine if it's running</summary>
	public static void CancelJoinSession()
	{
		cancelingJoinSession = true;
		// Raising connectingRetries to the maximum makes the retry loop end at its next check.
		connectingRetries = MAX_CONNECTING_RETRIES;
		Net.IsJoiningSessionFromLogin = false;
	}
	
	/// <summary>
	/// Closes either from its own CANCEL button or when ConnectToHost sets closeConnectingDialog at
	/// the end of the attempt.
	/// </summary>
	public static DialogAction ConnectingToHost(Popup popup)
	{
		DialogAction result = DialogAction.None;

		GUILayoutEx.DrawTitle(popup.area, "CONNECTING TO HOST");
		GUILayoutEx.BeginDialog(popup.area);
		GUILayout.Label("Connecting to host, please be patient.");
		GUILayout.FlexibleSpace();
		GUILayout.BeginHorizontal();
			GUILayout.FlexibleSpace();
			if(GUILayoutEx.Button("CANCEL", ButtonSound.no))
			{
				closeConnectingDialog = true;
				CancelJoinSession();
				result = DialogAction.Close;
			}
		GUILayout.EndHorizontal();

		GUILayoutEx.EndDialog(false);

		if(closeConnectingDialog)
		{
			result = DialogAction.Close;
		}

		return result;
	}	
	
	/// <summary>
	/// Refuses a full session. Otherwise it makes up to MAX_CONNECTING_RETRIES rounds, each trying
	/// every address in ipAddressLocal, until it connects or is cancelled. A failure cancels the
	/// join, shows an error if asked, posts a tracking event and clears Net.CurrentSession. Every
	/// exit sets closeConnectingDialog and clears cancelingJoinSession.
	/// </summary>
	public static IEnumerator ConnectToHost(SessionInfo info, bool showErrors)
	{
		// Occupancy counts the comma-separated entries; for example, "12,34" against maxUsers 2
		// counts as full.
		int numberOfUsersInSession = info.connectedPlayers.Split(new char[]{','}, StringSplitOptions.RemoveEmptyEntries).Length;

		if(numberOfUsersInSession < info.maxUsers)
		{
			connectingRetries = 0;
			closeConnectingDialog = false;
			while(connectingRetries<MAX_CONNECTING_RETRIES && !closeConnectingDialog && !NetworkEx.isClientOrServer)
			{
				// A round counts only when the peer is disconnected. While a connection is still
				// active or pending, the loop just waits and checks again.
				if(NetworkEx.peerType == NetworkPeerType.Disconnected)
				{
					// Rounds 0 and 2 try with NAT and rounds 1 and 3 without.
					Net.onFailedToConnectCount = 0;
					
					// Alternate the nat connection
					NetworkEx.useNat = connectingRetries%2 == 0;
					
					// Iterate ips list
					string[] ips = info.ipAddressLocal.Split(new char[]{','}, StringSplitOptions.RemoveEmptyEntries);
					Net.CurrentSession = info;
					foreach(string ip in ips)
					{
						string gameName = info.name;
						Net.Connect(new string[1]{ip},info.port,NetworkEx.useNat,info.sessionId,gameName);
						
						// Wait legth of timeOut or onFailedToConnect being called (whatever happens first)
						float timeOut = Time.realtimeSinceStartup+10f;
						int counter = Net.onFailedToConnectCount;
						// Each address waits until a new connect failure is counted, the dialog
						// closes, or a connection exists. Once a network type is set, it also
						// stops when the peer drops to disconnected or 10 seconds pass.
						while(counter == Net.onFailedToConnectCount && !closeConnectingDialog && !NetworkEx.isClientOrServer)
						{
							yield return new WaitForEndOfFrame();
							if(NetworkEx.Type != NetType.None && (NetworkEx.peerType == NetworkPeerType.Disconnected || Time.realtimeSinceStartup > timeOut )) break;
						}
						if(closeConnectingDialog || NetworkEx.isClientOrServer) break;
					}
					connectingRetries++;
				}
				// Wait before doing a new connection retry
				float timer = Time.realtimeSinceStartup+5f;
				// Between rounds there is a 5-second pause, then a further wait for as long as a
				// connection is still pending.
				while(timer > Time.realtimeSinceStartup && !closeConnectingDialog && !NetworkEx.isClientOrServer)
				{
					yield return new WaitForEndOfFrame();
				}
				while(NetworkEx.peerType == NetworkPeerType.Connecting && !closeConnectingDialog && !NetworkEx.isClientOrServer)
				{
					yield return new WaitForEndOfFrame();
				}
			}
			// Getting here without a connection means the retries ran out or the user cancelled.
			if(!NetworkEx.isClientOrServer)
			{
				CancelJoinSession();
				
				// Show error message
				if(showErrors)
				{
					MainMenu.RefreshSessionList();
					Interface.ShowError("Couldn't connect to session "+info.name+".\nYou may not be able to connect to this session because of the session network configuration.\nPlease try again later or select another session.");
				}
				
				// Tracking
				Hashtable eventParams = new Hashtable(); 
				Hashtable eventProps  = new Hashtable();
				
				
				eventParams.Add("uid", Net.LoginId);
				eventParams.Add("type","session");
				eventParams.Add("v1","failed to connect");
				eventParams.Add("v2","too many retries");
				
				eventProps.Add("sid",info.sessionId.ToString());
				eventProps.Add("session type","Public"+(info.useNat?" NAT":string.Empty)+" host");
				eventProps.Add("client nat",Net.ConnectionStatus);
				
				eventParams.Add("props",eventProps);

				Request.PostEvent(eventParams);
				
				Net.CurrentSession = null;
			}
		}
		else
		{
			CancelJoinSession();
			
			// Show error message
			if(showErrors)
			{
				MainMenu.RefreshSessionList();
				Interface.ShowError("Couldn't connect to session "+info.name+".\nYou cannot connect to this session because it's full.\nPlease try again later or select another session.");
			}
			
			// Tracking
			Hashtable eventParams = new Hashtable(); 
			Hashtable eventProps  = new Hashtable();

			eventParams.Add("uid", Net.LoginId);
			eventParams.Add("type","session");
			eventParams.Add("v1","failed to connect");
			eventParams.Add("v2","too many players");
			
			eventProps.Add("sid",info.sessionId.ToString());
			
			eventParams.Add("props",eventProps);

			Request.PostEvent(eventParams);
			
			Net.CurrentSession = null;
		}
		// Runs on every exit, closing the connecting dialog whether or not the join worked.
		closeConnectingDialog = true;
		cancelingJoinSession = false;
	}
	
	/// <summary>
	/// Switches to the tutorials filter with the fixed designer id and lists it, then marks
	/// tutorialLevels, which OnDisable clears.
	/// </summary>
	public static void SearchTutorialLevels()
	{
		LevelFilters.CurrentFilter = LevelFilters.GetLevelFilterByType(typeof(TutorialsFilter));
		if(LevelFilters.CurrentFilter == null)
		{
			DebugEx.LogError("LevelFilters.CurrentFilter is null");
			return;
		}

		(LevelFilters.CurrentFilter as TutorialsFilter).uid = tutorialUserId;
		StartListing();
		tutorialLevels = true;
		DebugEx.Log("tutorialLevels = "+tutorialLevels);
	}
	
	/// <summary>
	/// Converts Map.currentMap. It frees listed textures and cached images, loads the map paused,
	/// and waits for it to load and refresh. It then re-saves the config and uploads the map if
	/// capacity allows, or sets mustEditToConvert. Each wait checks requestAbortConversion, and
	/// isConverting drops at the end so the wait box shows the result.
	/// </summary>
	static IEnumerator convert_map_format()
	{
		isConverting = true;
		DestroyTextures();
		Map.currentMap.ImageOverview = null;
		Map.currentMap.ImageSmall = null;
		User.RemoveAllAvatars();
		LevelComments.Reset();
		Leaderboard.Reset();
		
		Map.LoadCurrentMap();
		Map.IsPaused = true;
		
		// Wait until loaded
		while(!Map.IsReady && !Map.loadedWithError)
		{
			if(requestAbortConversion)
			{
				CancelConversion();
				yield break;
			}
			yield return new WaitForEndOfFrame();
		}

		// Wait for scene to be ready and usable
		while(Map.NeedsRefresh)
		{
			if(requestAbortConversion)
			{
				CancelConversion();
				yield break;
			}
			yield return new WaitForEndOfFrame();
		}

		DebugEx.Log("Conversion ended");
		// if we haven't any errors loading the map, upload it
		if(!Map.loadedWithError && Map.GameObject != null)
		{
			// Design.IsEditing is reset at the end only when no edit is needed. A map whose load
			// failed skips this block, and the wait box reports the error.
			Design.IsEditing = true;
			
			// Check capacity (old maps have no capacity blocks)
			if(Map.HasCapacityPointsLeft){		
				// Clear screenshot and reupdate levelConfig
				
				Map.currentMap.ImageOverview = null;
				Map.SetMapConfig(Map.currentMap.configInfo);
				Map.Upload(Map.currentMap);
				
				// Wait for upload to complete
				while(!Map.uploadedWithError && Map.IsSaving)
				{
					if(requestAbortConversion)
					{
						CancelConversion();
						yield break;
					}
					yield return new WaitForEndOfFrame();
				}
			}else{
				mustEditToConvert = true;
			}
		}

		if(requestAbortConversion)
		{
			CancelConversion();
			yield break;
		}

		isConverting = false;
		
		if(!mustEditToConvert)
		{
			Design.IsEditing = false;
		}
	}

	/// <summary>
	/// Clears all conversion flags, stops a running map data request, discards the local map and
	/// relists.
	/// </summary>
	private static void CancelConversion()
	{
		requestAbortConversion = mustEditToConvert = isConverting = false;
		if(Map.IsLoading)
		{
			Request.CancelMapDataRequest();
		}
		
		Map.EraseAllLocal();
		StartListing();
	}

	public static string searchFieldControlName = "SearchLevelsField";
	public static int searchFieldControlID = -1;

	/// <summary>
	/// Walks every page of the all-solo-levels filter. For each listed level it loads the map,
	/// waits until ready, writes the config back with UpdateMapConfig and waits for the callback,
	/// counting successes. Pages advance by raising currentPage and relisting, which replaces the
	/// contents of maps.
	/// </summary>
	public static IEnumerator update_maps_level_config()
	{
		updatedMapCount = 0;
		
		LevelFilters.CurrentFilter = LevelFilters.GetLevelFilterByType(typeof(AllSoloLevelsFilter));
		if(LevelFilters.CurrentFilter == null)
		{
			DebugEx.LogError("LevelFilters.CurrentFilter is null");
			yield break;
		}

		ResetPageCounters();
		StartListing();
		
		// Wait for list to be completed
		while(fetchingMapList)
		{
			yield return new WaitForEndOfFrame();
		}
		
		DebugEx.Log("* Maps to convert: "+LevelFilters.CurrentFilter.FilterInfo.total+", Pages: "+LevelFilters.CurrentFilter.FilterInfo.numberOfPages);
		// The page bound is read again on each pass of the outer loop.
		for(int p=0; p < LevelFilters.CurrentFilter.FilterInfo.numberOfPages; p++)
		{
			foreach(MapInfo map in maps)
			{
				if(map.id > 0)
				{
					// Load the map
					Map.Load(map, false);
				
					while(!Map.IsReady)
					{
						yield return new WaitForEndOfFrame();
					}
				
					isUpdatingLevelConfig = true;
					
					// Update the map configuration
					Map.SetMapConfig(Map.currentMap.configInfo);
					Request.UpdateMapConfig(map, OnSetMapConfigSucceed, OnSetMapConfigFailed);
				
					while(isUpdatingLevelConfig)
					{
						yield return new WaitForEndOfFrame();
					}
					DebugEx.Log("* Map: "+map.name+" LC updated!");
				}
			}
			
			// Move to the next page
			if(LevelFilters.CurrentFilter.FilterInfo.currentPage+1 < LevelFilters.CurrentFilter.FilterInfo.numberOfPages)
			{
				// Advances only when another page exists. On the last page no relist happens.
				LevelFilters.CurrentFilter.FilterInfo.currentPage += 1;
				StartListing();
			
				// Wait for list to be completed
				while(fetchingMapList)
				{
					yield return new WaitForEndOfFrame();
				}
			}
		}
		
		Map.EraseAllLocal();
		DebugEx.Log("* Process finished. "+updatedMapCount+" maps updated.");
		Interface.ShowMessage("Update Maps LevelConfig", "Process finished. "+updatedMapCount+" maps updated.",true,300,200);
	}

	/// <summary>
	/// Counts only successful config updates; it is reset at the start of each run.
	/// </summary>
	private static int updatedMapCount = 0;

	private static void OnSetMapConfigSucceed()
	{
		isUpdatingLevelConfig = false;
		updatedMapCount ++;
	}
	
	private static void OnSetMapConfigFailed()
	{
		isUpdatingLevelConfig = false;
	}
	
	private static  void OnGetMapSessionSucceed(params object[] args)
	{
		requestingMapSession = false;
		if(args.Length>0 && args[0]!=null && args[0] is SessionInfo)
		{
			MapCache.UpdateMapState(args[0] as MapSessionInfo);
		}
	}
	
	private static void OnGetMapSessionFailed(params object[] args)
	{
		requestingMapSession = false;
	}
	
	/// <summary>
	/// Matches returned states to listed, uncached maps by level id. A level with no returned state
	/// gets a placeholder with session id 0 and state "NULL". Each result goes into both
	/// mapSessions and MapCache, so the next listing reads it from the cache.
	/// </summary>
	private static void OnGetMapSessionsBatchSucceed(params object[] args)
	{
		requestingMapSession = false;
		if(args.Length>0 && args[0]!=null && args[0] is List<MapSessionInfo>)
		{
			List<MapSessionInfo> mapSessionsInfoStore = args[0] as List<MapSessionInfo>;
			
			// Update static cache
			foreach(MapInfo map in maps)
			{
				if(map.id > 0)
				{
					// Only cache those not already cached
					if(!MapCache.IsCached(map.id))
					{
						// Always update map list
						MapSessionInfo levelState = mapSessionsInfoStore.Find (delegate (MapSessionInfo sessionInfo) {
							return sessionInfo.levelId == map.id;
						});
						
						// Status not found = level has never been played, so in practice is like has no state
						if(levelState == null)
						{
							levelState = new MapSessionInfo(0,map.id,Net.LoginId,"NULL");
						}
						
						// Dictionary.Add throws if the id is already present. Cached ids were
						// added in OnMapListArrived and are skipped here by the IsCached test.
						mapSessions.Add(levelState.levelId,levelState);
						
						// Update cache
						MapCache.UpdateMapState(levelState);
					}
				}
			}
		}
	}
	
	private static void OnGetMapSessionsBatchFailed(params object[] args)
	{
		requestingMapSession = false;
	}
	
	/// <summary>
	/// Closes once GetMap has answered, which clears hasOpenedLevelOverview, and no config or
	/// session request is still pending.
	/// </summary>
	private static DialogAction DrawLoadingLevelOverview(Popup popup)
	{
		DialogAction result = DialogAction.None;
		GUILayoutEx.DrawTitle(popup.area, "Loading Level Card");
		GUILayout.Space(5f);
		GUILayoutEx.BeginDialog(popup.area);
		GUILayout.Label("Please wait"+Game.MsgPoints,Skins.AtmoSkin.Label14);
		GUILayoutEx.EndDialog();
		GUILayout.FlexibleSpace();
		
		// Check if the pending requests finished
		if(!hasOpenedLevelOverview && !requestingMapConfig && !requestingMapSession)
		{
			result = DialogAction.Close;
		}
		
		return result;
	}
	
	private static void OnGetTagsSuccess()
	{
		
	}
	
	private static void OnGetTagsError()
	{
		
	}

	/// <summary>
	/// Profile search by play state. It switches to the Solo browser if needed, filters all solo
	/// levels by the profile's state and player, closes an open card and relists.
	/// isUsingPlayerProfileFilters keeps StartListing from clearing this SessionState.
	/// </summary>
	public static void FindSoloLevelsByState()
	{
		if(!IsActive)
		{
			Game.SwitchToLevelBrowser(LevelBrowserMode.Solo);
		}
		
		LevelFilters.CurrentFilter = LevelFilters.GetLevelFilterByType(typeof(AllSoloLevelsFilter));
		if(LevelFilters.CurrentFilter == null)
		{
			DebugEx.LogError("LevelFilters.CurrentFilter is null");
			return;
		}
		
		LevelFilters.CurrentFilter.SessionState = PlayerProfile.StateToFind.ToString();
		LevelFilters.CurrentFilter.SessionOwner = PlayerProfile.CurrentPlayerId;
		ResetPageCounters();
		isUsingPlayerProfileFilters = true;
		
		// Close level overview if needed
		if(levelOverview != null && levelOverview.enabled)
		{
			levelOverview.Close();
		}
		StartListing();
	}

	/// <summary>
	/// Lists every solo level by the profile's player through a new AllLevelsByUserFilter. After
	/// the listing starts, the search text is set to the player's name followed by "'s levels".
	/// </summary>
	public static void FindAllSoloLevelsByDesigner()
	{
		if(!IsActive)
		{
			Game.SwitchToLevelBrowser(LevelBrowserMode.Solo);
		}
		
		LevelFilters.CurrentFilter = new AllLevelsByUserFilter();
		(LevelFilters.CurrentFilter as AllLevelsByUserFilter).uid = PlayerProfile.CurrentPlayerId;
		ResetPageCounters();
		isUsingPlayerProfileFilters = true;
		
		// Close level overview if needed
		if(levelOverview != null && levelOverview.enabled)
		{
			levelOverview.Close();
		}
		StartListing();
		LevelFilters.CurrentFilter.FilterInfo.searchString = User.GetInfo(PlayerProfile.CurrentPlayerId).name+"'s levels";
	}
	
	/// <summary>
	/// Same as the designer search above, but with a LevelsUserFilter for the given mode, switching
	/// the browser to that mode if it is inactive.
	/// </summary>
	public static void FindLevelsByDesigner(LevelBrowserMode mode)
	{
		if(!IsActive)
		{
			Game.SwitchToLevelBrowser(mode);
		}
		
		LevelFilters.CurrentFilter = new LevelsUserFilter(mode);
		(LevelFilters.CurrentFilter as LevelsUserFilter).uid = PlayerProfile.CurrentPlayerId;
		ResetPageCounters();
		isUsingPlayerProfileFilters = true;
		
		// Close level overview if needed
		if(levelOverview != null && levelOverview.enabled)
		{
			levelOverview.Close();
		}
		
		StartListing();
		LevelFilters.CurrentFilter.FilterInfo.searchString = User.GetInfo(PlayerProfile.CurrentPlayerId).name+"'s levels";
	}
	
	/// <summary>
	/// Goes back to page 0 with a page count of 0. The page label then shows 1, and the next-page
	/// controls have nowhere to move.
	/// </summary>
	public static void ResetPageCounters()
	{
		if(LevelFilters.CurrentFilter != null)
		{
			LevelFilters.CurrentFilter.FilterInfo.currentPage = 0;
			LevelFilters.CurrentFilter.FilterInfo.numberOfPages = 0;
		}
	}
	
	/// <summary>
	/// Selects the default filter, asks it for screenshots and returns to page 0.
	/// </summary>
	public static void ResetToDefaultFilter()
	{
		LevelFilters.SetDefaultFilter();
		if(LevelFilters.CurrentFilter != null)
		{
			LevelFilters.CurrentFilter.FilterInfo.searchScreenshots = true;
		}
		ResetPageCounters();
	}
	
	/// <summary>
	/// Compares the typed text with filter labels, ignoring case. On a match that filter becomes
	/// current, its label becomes the search text and a listing starts. Returns false when nothing
	/// matches, for example for "tag:red".
	/// </summary>
	public static bool CheckSearchFilter(string search)
	{
		bool result = false;
		foreach(BaseLevelFilter filter in LevelFilters.ActiveFilters)
		{
			if(!(filter is SeparatorFilter) && filter.Label.ToLower() == search.ToLower())
			{
				LevelFilters.CurrentFilter = filter;
				LevelFilters.CurrentFilter.FilterInfo.searchString = filter.Label;
				ResetPageCounters();
				if(filter is TutorialsFilter)
				{
					(filter as TutorialsFilter).uid = tutorialUserId;
				}
				isUsingPlayerProfileFilters = false;
				StartListing();
				result = true;
				break;
			}
		}
		return result;
	}
	
	/// <summary>
	/// A search runs on the button, or on Enter released while the search field has focus. Text
	/// matching a filter label selects that filter. Otherwise "designer:" and "tag:" prefixes pick
	/// those filters and anything else becomes a free text search. A designer or tag filter that is
	/// already current is relisted unchanged.
	/// </summary>
	public static void DrawSearchButton()
	{
		bool isInputFieldFocused = GUI.GetNameOfFocusedControl() == searchFieldControlName;
		bool isEnterKeyPressed = Event.current.type == EventType.KeyUp && (Event.current.keyCode == KeyCode.Return || Event.current.keyCode == KeyCode.KeypadEnter);

		if(GUILayout.Button("Search",Skins.LevelBrowserSkin.ButtonSearch) || (isEnterKeyPressed && isInputFieldFocused))
		{
			if(LevelFilters.CurrentFilter == null)
			{
				DebugEx.LogError("LevelFilters.CurrentFilter is null");
			}
			else
			{
				string search = LevelFilters.CurrentFilter.FilterInfo.searchString;
				
				if(!string.IsNullOrEmpty(search) && !CheckSearchFilter(search))
				{
					// Dropping keyboard focus moves it out of the search field.
					GUIUtility.keyboardControl = 0;
					
					ResetPageCounters();
					if(LevelFilters.CurrentFilter is DesignerFilter || LevelFilters.CurrentFilter is TagFilter)
					{
						// Do nothing
					}
					else if(search.StartsWith("designer:"))
					{
						LevelFilters.SetDesignFilter(search);
					}
					else if(search.StartsWith("tag:"))
					{
						LevelFilters.SetTagFilter(search);
					}
					else
					{
						LevelFilters.SetSearchFilter(search);
					}

					StartListing();
				}
			}
		}

		if(isInputFieldFocused)
		{
			// Input axes are reset on every pass while the field has focus, so keys typed into it
			// do not also drive axis input.
			Input.ResetInputAxes();
		}
	}
	
	public static void FiltersComboBox()
	{
		if(LevelFilters.CurrentFilter != null && LevelFilters.ActiveFilters != null)
		{
			string search = LevelFilters.CurrentFilter.FilterInfo.searchString;
			search = CustomWidgets.EditableComboBox(search,LevelFilters.ActiveFilters.Count,DrawFiltersComboBox,Game.Instance,
                                                    Skins.LevelBrowserSkin.SearchField,
                                                    Skins.LevelBrowserSkin.ComboBoxDropdownButtonBig, GUILayout.Width(250f));

			// Editing a designer or tag filter's text so that its prefix is gone switches to a
			// plain search filter. The && terms bind before the ||.
			if(LevelFilters.CurrentFilter is DesignerFilter && !search.StartsWith("designer:") || LevelFilters.CurrentFilter is TagFilter && !search.StartsWith("tag:"))
			{
				LevelFilters.SetSearchFilter(search);
			}

			LevelFilters.CurrentFilter.FilterInfo.searchString = search;		
		}
	}

	/// <summary>
	/// Draws the grid column by column but indexes it row-major, so with 5 columns, row 2 column 1
	/// is maps[11]. A click always records the selection and its session; the handler runs only for
	/// a non-draft level with an id above 0.
	/// </summary>
	public static void PaintLevels(int maxRows, int maxColumns, float yOffset, float height, LevelClickCallback clickHandler)
	{
		GUILayout.BeginHorizontal();
		GUILayout.FlexibleSpace();
		GUILayout.BeginVertical();
		GUILayout.FlexibleSpace();
		GUILayout.BeginHorizontal();
		if(mapListIsEmpty)
		{
			GUILayout.BeginHorizontal();
			GUILayout.FlexibleSpace();
			GUILayout.BeginVertical();
			GUILayout.FlexibleSpace();
			GUILayout.Label("No results found", Skins.AtmoSkin.Label24Center);
			GUILayout.FlexibleSpace();
			GUILayout.EndVertical();
			GUILayout.FlexibleSpace();
			GUILayout.EndHorizontal();
		}
		else
		{
			for(int j=0; j<maxColumns; j++)
			{
				GUILayout.BeginVertical();
				for(int i=0; i<maxRows; i++)
				{
					int mapIndex = i*maxColumns +j;
					if(mapIndex < maps.Count)
					{
						MapInfo currentMap = maps[mapIndex];
						MapSessionInfo currentState = mapSessions.ContainsKey(currentMap.id) ? mapSessions[currentMap.id] : null;
						
						if(CustomWidgets.DrawLevelButton(currentMap, currentState))
						{					
							selectedMapIndex = mapIndex;
							selectedMap = maps[selectedMapIndex];
							selectedSession = currentState;
							if(!maps[selectedMapIndex].isDraft && clickHandler != null && maps[mapIndex].id>0)
							{
								clickHandler();
							}
						}
					}
				}
				GUILayout.EndVertical();
			}
		}
		GUILayout.EndHorizontal();
		GUILayout.FlexibleSpace();
		GUILayout.EndVertical();
		GUILayout.FlexibleSpace();
		GUILayout.EndHorizontal();
		DrawButtonPagePrevious(yOffset,height);
		DrawButtonPageNext(yOffset,height);
	}
	
	// panning section  
	private static UnityEngine.Color buttonPagePrevColor = new UnityEngine.Color (1f, 1f, 1f, 0f);
	private static UnityEngine.Color buttonPageNextColor = new UnityEngine.Color (1f, 1f, 1f, 0f);

	/// <summary>
	/// Width of the hover and click zones at the left and right screen edges used by the page
	/// arrows.
	/// </summary>
	private static float bigArrowAreaWidth = 70;

	private static int storeItemIndex = 0;
	private static float lastChangedBoosterTime = 0f;
	
	/// <summary>
	/// Edits the custom filter toggles in place. CANCEL restores the saved values; SAVE stores
	/// them, clears the profile search mode and relists from page 0.
	/// </summary>
	public static DialogAction DrawCustomFilterPopUp(Popup popup)
	{
		DialogAction result = DialogAction.None;
		popup.area = new Rect((Screen.width - 693) * 0.5f,(Screen.height - 287) * 0.5f,693f,287f);
		GUILayout.BeginHorizontal(Skins.LevelBrowserSkin.LevelCardBackground);
		GUILayout.Label(string.Empty, Skins.LevelBrowserSkin.CustomFilterLabel);
		GUILayout.BeginVertical();
		GUILayout.Space(5f);
		GUIStyle styleNote = GUILayoutEx.LabelStyle(12, FontStyle.Normal);
		GUILayout.Label("Note: Your custom filters will be saved and loaded automatically through your sessions in this computer.", styleNote);
		GUILayout.BeginHorizontal();
		GUILayout.Space(10f);
		GUILayout.BeginVertical();
		GUILayout.Space(20f);
		GUILayout.Label("Difficulty",GUILayout.Width(80f));
		GUILayout.Space(20f);
		int selectedIndexes = 0;
		
		// Index 0 is "All": while it is checked, every other entry is forced on. Unchecking any
		// entry clears "All". selectedIndexes counts the checked specific entries, and if none are
		// left "All" is checked again. For example, with everything on, unchecking "Beginner"
		// forces it back on at i = 0, but its own toggle then returns false and clears "All",
		// leaving four levels checked.
		for(int i=0;i<difficultyFilters.Length;i++)
		{
			difficultySettings[i] = GUILayout.Toggle(difficultySettings[i], difficultyFilters[i]);
			if(i == 0 && difficultySettings[i])
			{
				for(int j=1;j<difficultySettings.Length;j++)
				{
					difficultySettings[j] = true;
				}
			}
			else if(!difficultySettings[i])
			{
				difficultySettings[0] = false;
			}
			else
			{
				selectedIndexes ++;
			}
		}
		if(selectedIndexes == 0)
		{
			difficultySettings[0] = true;
		}
		GUILayout.EndVertical();
		
		GUILayout.BeginVertical();
		GUILayout.Space(20f);
		GUILayout.Label("Ratings",GUILayout.Width(80f));
		GUILayout.Space(20f);
		selectedIndexes = 0;
		
		// Ratings follow the same "All" rule as difficulty.
		for(int i=0;i<ratingFilters.Length;i++)
		{
			ratingSettings[i] = GUILayout.Toggle(ratingSettings[i], ratingFilters[i]);
			if(i == 0 && ratingSettings[i])
			{
				for(int j=1;j<ratingSettings.Length;j++)
				{
					ratingSettings[j] = true;
				}
			}
			else if(!ratingSettings[i])
			{
				ratingSettings[0] = false;
			}
			else
			{
				selectedIndexes ++;
			}
		}
		if(selectedIndexes == 0)
		{
			ratingSettings[0] = true;
		}
		GUILayout.EndVertical();
		
		GUILayout.BeginVertical();
		GUILayout.Space(20f);
		GUILayout.Label("Time",GUILayout.Width(80f));
		GUILayout.Space(20f);
		
		// Time is a single choice: a checked entry clears all the others. Clicking "This Week"
		// while "All Time" is on leaves "All Time" checked at i = 0, then clears it at i = 3.
		for(int i=0;i<timeFilters.Length;i++)
		{
			timeSettings[i] = GUILayout.Toggle(timeSettings[i], timeFilters[i]);
			if(timeSettings[i])
			{
				for(int j=0;j<timeSettings.Length;j++)
				{
					if(j != i)
					{
						timeSettings[j] = false;
					}
				}
			}
		}
		GUILayout.EndVertical();
		
		// The Records column appears only in Solo, matching StartListing, which applies it only
		// there.
		if(CurrentMode == LevelBrowserMode.Solo)
		{
			GUILayout.BeginVertical();
			GUILayout.Space(20f);
			GUILayout.Label("Records",GUILayout.Width(80f));
			GUILayout.Space(20f);
			
			for(int i=0;i<recordFilters.Length;i++)
			{
				recordSettings[i] = GUILayout.Toggle(recordSettings[i], recordFilters[i]);
				if(recordSettings[i])
				{
					for(int j=0;j<recordSettings.Length;j++)
					{
						if(j != i)
						{
							recordSettings[j] = false;
						}
					}
				}
			}
			GUILayout.EndVertical();
		}
		
		GUILayout.EndHorizontal();
		GUILayout.FlexibleSpace();
		GUILayout.BeginHorizontal();
		GUILayout.FlexibleSpace();
		if(GUILayoutEx.Button("CANCEL", ButtonSound.no))
		{
			result = DialogAction.Close;
			LoadCustomFilters();
		}
		GUILayout.Space(5f);
		if(GUILayoutEx.Button("SAVE", ButtonSound.yes))
		{
			SaveCustomFilters();
			result = DialogAction.Close;
			isUsingPlayerProfileFilters = false;
			
			ResetPageCounters();
			StartListing();
		}
		GUILayout.Space(10f);
		GUILayout.EndHorizontal();
		GUILayout.EndVertical();
		GUILayout.EndHorizontal();
		
		return result;
	}
	
	/// <summary>
	/// Discards unsaved toggle edits by reloading the stored values.
	/// </summary>
	public static void CustomizeFilterDialogClosed()
	{
		LoadCustomFilters();
	}
	
	/// <summary>
	/// Reads each toggle from PlayerPrefsEx under its label; a nonzero stored value means checked.
	/// </summary>
	public static void LoadCustomFilters()
	{
		for(int i=0;i<difficultyFilters.Length;i++)
		{
			difficultySettings[i] = PlayerPrefsEx.GetInt(difficultyFilters[i]) != 0;
		}
		for(int i=0;i<ratingFilters.Length;i++)
		{
			ratingSettings[i] = PlayerPrefsEx.GetInt(ratingFilters[i]) != 0;
		}
		for(int i=0;i<timeFilters.Length;i++)
		{
			timeSettings[i] = PlayerPrefsEx.GetInt(timeFilters[i]) != 0;
		}
		for(int i = 0; i < recordFilters.Length; i++)
		{
			recordSettings[i] = PlayerPrefsEx.GetInt(recordFilters[i]) != 0;
		}
	}

	/// <summary>
	/// Stores each toggle under its label as 1 or 0.
	/// </summary>
	public static void SaveCustomFilters()
	{
		for(int i=0;i<difficultyFilters.Length;i++)
		{
			PlayerPrefsEx.SetInt(difficultyFilters[i], difficultySettings[i]? 1 : 0);
		}
		for(int i=0;i<ratingFilters.Length;i++)
		{
			PlayerPrefsEx.SetInt(ratingFilters[i], ratingSettings[i]? 1 : 0);
		}
		for(int i=0;i<timeFilters.Length;i++)
		{
			PlayerPrefsEx.SetInt(timeFilters[i], timeSettings[i]? 1 : 0);
		}
		for(int i = 0; i < recordFilters.Length; i++)
		{
			PlayerPrefsEx.SetInt(recordFilters[i], recordSettings[i]? 1 : 0);
		}
	}
	
	/// <summary>
	/// The label shows the one-based page over the page count, or over 1 when the count is 0. Each
	/// button is drawn before its condition is tested, so all four always render. A page change
	/// resets the card's scroll position and relists.
	/// </summary>
	private static void DrawBottomPageControls(bool useSpace)
	{
		if(LevelFilters.CurrentFilter == null)
		{
			DebugEx.LogError("LevelFilters.CurrentFilter is null");
			return;
		}
		
		MapFilterInfo info = LevelFilters.CurrentFilter.FilterInfo;
		
		GUILayout.BeginHorizontal();
		{
			GUILayout.BeginVertical();
			GUILayout.Space(useSpace? 0 : 4);
			GUILayoutEx.Label(""+(info.currentPage+1)+"/"+(info.numberOfPages>0?info.numberOfPages:1), GUILayoutEx.LabelStyle(22, FontStyle.Bold, TextAnchor.MiddleRight,false,Skins.AtmoSkin.LabelMediumDynamic),Interface.X303030,GUILayout.Width(150));
			GUILayout.EndVertical();
			// Manage page control
			if(GUILayoutEx.Button(string.Empty,Skins.LevelBrowserSkin.ButtonFirstPageBig) && info.currentPage != 0)
			{
				// Only acts when the current page is not already the first.
				scrollPositionBrowser.x = scrollPositionBrowser.y = 0;
				info.currentPage = 0;
				StartListing();
			}

			if(GUILayoutEx.Button(string.Empty,Skins.LevelBrowserSkin.ButtonPreviousPageBig))
			{
				scrollPositionBrowser.x = scrollPositionBrowser.y = 0;
				int nextPage = Mathf.Max(info.currentPage-1,0);
				if(nextPage != info.currentPage)
				{
					info.currentPage = nextPage;
					StartListing();
				}
			}			
			if(GUILayoutEx.Button(string.Empty,Skins.LevelBrowserSkin.ButtonNextPageBig))
			{
				scrollPositionBrowser.x = scrollPositionBrowser.y = 0;
				// Clamped into the valid range: on page 4 of 5, min(5, 4) = 4 leaves the page
				// unchanged, and with 0 pages min(1, -1) = -1 becomes 0.
				int nextPage = Mathf.Max(Mathf.Min(info.currentPage+1,info.numberOfPages-1),0);
				if(nextPage != info.currentPage)
				{
					info.currentPage = nextPage;
					StartListing();
				}
			}
			if(GUILayoutEx.Button(string.Empty,Skins.LevelBrowserSkin.ButtonLastPageBig) && info.currentPage != Mathf.Max(info.numberOfPages - 1,0))
			{
				scrollPositionBrowser.x = scrollPositionBrowser.y = 0;
				info.currentPage = Mathf.Max(info.numberOfPages - 1,0);
				StartListing();	
			}
		}
		GUILayout.EndHorizontal();
	}
	/// <summary>
	/// Left-edge arrow, shown when a previous page exists. It fades in while the mouse is over its
	/// zone, or always when in game, at a rate of 3 times the frame time. A mouse down anywhere in
	/// the zone goes back one page.
	/// </summary>
	private static void DrawButtonPagePrevious(float position, float height)
	{
		if(LevelFilters.CurrentFilter == null)
		{
			DebugEx.LogError("LevelFilters.CurrentFilter is null");
			return;
		}
		
		MapFilterInfo info = LevelFilters.CurrentFilter.FilterInfo;
		
		Rect prevArea = new Rect(0f,75f,bigArrowAreaWidth,Screen.height-135f);
		bool showArrow = info.currentPage > 0;
		bool mouseOver = prevArea.Contains(Event.current.mousePosition);
		// height / Screen.height scales the arrow; Paint passes the full screen height, so the
		// scale is 1.
		float multiplier = height/Screen.height;
		if(showArrow)
		{
			if(mouseOver || Ingame.IsActive)
			{
				buttonPagePrevColor =  Color.Lerp (buttonPagePrevColor, Color.white, TimeEx.UpdateDeltaTime * 3);
			}
			else
			{
				buttonPagePrevColor = Color.Lerp (buttonPagePrevColor, new Color(1f,1f,1f,0f), TimeEx.UpdateDeltaTime * 3);
			}
			Color backupColor = GUI.color;
			GUI.color = buttonPagePrevColor;
			GUI.DrawTexture(new Rect(10f,position + ((height - (Interface.LevelBrowserPrevArrow.height*multiplier))*0.5f),Interface.LevelBrowserPrevArrow.width*multiplier,Interface.LevelBrowserPrevArrow.height*multiplier),Interface.LevelBrowserPrevArrow,ScaleMode.ScaleToFit,true);
			// Update Stuff
			if(Event.current.type == EventType.MouseDown && mouseOver)
			{
				scrollPositionBrowser.x = scrollPositionBrowser.y = 0;
				int nextPage = Mathf.Max(info.currentPage-1,0);
				if(nextPage != info.currentPage)
				{
					info.currentPage = nextPage;
					StartListing();
				}
			}
			GUI.color = backupColor;
		}
		else
		{
			buttonPagePrevColor = new Color(1f,1f,1f,0f);
		}
	}
	
	/// <summary>
	/// Right-edge counterpart of the previous-page arrow. It shows only while a later page exists,
	/// so the clamped page below always moves forward by one.
	/// </summary>
	private static void DrawButtonPageNext(float position, float height)
	{
		if(LevelFilters.CurrentFilter == null)
		{
			DebugEx.LogError("LevelFilters.CurrentFilter is null");
			return;
		}
		
		MapFilterInfo info = LevelFilters.CurrentFilter.FilterInfo;
		
		Rect nextArea =	new Rect(Screen.width-bigArrowAreaWidth,75f,bigArrowAreaWidth,Screen.height-135f);
		bool showArrow = info.currentPage + 1 < info.numberOfPages;
		bool mouseOver = nextArea.Contains(Event.current.mousePosition);
		float multiplier = height/Screen.height;
		if(showArrow)
		{
			if(mouseOver || Ingame.IsActive)
			{
				buttonPageNextColor =  Color.Lerp (buttonPageNextColor, Color.white, TimeEx.UpdateDeltaTime * 3);
			}
			else
			{
				buttonPageNextColor = Color.Lerp (buttonPageNextColor, new Color(1f,1f,1f,0f), TimeEx.UpdateDeltaTime * 3);
			}
			Color backupColor = GUI.color;
			GUI.color = buttonPageNextColor;
			GUI.DrawTexture(new Rect(Screen.width - (Interface.LevelBrowserNextArrow.width*multiplier) - 10,position+((height - (Interface.LevelBrowserNextArrow.height*multiplier))*0.5f),Interface.LevelBrowserNextArrow.width*multiplier,Interface.LevelBrowserNextArrow.height*multiplier),Interface.LevelBrowserNextArrow,ScaleMode.ScaleToFit,true);
			// Update Stuff
			if(Event.current.type == EventType.MouseDown && mouseOver)
			{
				scrollPositionBrowser.x = scrollPositionBrowser.y = 0;
				int nextPage = Mathf.Min(info.currentPage+1,info.numberOfPages-1);
				if(nextPage != info.currentPage)
				{
					info.currentPage = nextPage;
					StartListing();
				}
			}
			GUI.color = backupColor;
		}
		else
		{
			buttonPageNextColor = new Color(1f,1f,1f,0f);
		}
	}
	
	// Filter section
	private static Vector2 filtersComboBoxScroll = new Vector2(0,0);
	
	/// <summary>
	/// Dropdown of the active filters, with separators drawn as plain labels. Designer, tag and
	/// free text filters only preset the search text ("designer:", "tag:" or empty) and wait for a
	/// search. Any other filter lists from page 0 at once.
	/// </summary>
	private static DialogAction DrawFiltersComboBox(Popup popup)
	{
		// Keeps the dropdown's bottom edge on the screen.
		popup.area.yMax = Mathf.Min(Screen.height, popup.area.yMax);
		
		DialogAction result = DialogAction.None;
		int index = 0;
		filtersComboBoxScroll = GUILayout.BeginScrollView(filtersComboBoxScroll);
		
		foreach( BaseLevelFilter filter in LevelFilters.ActiveFilters )
		{
			if(!(filter is SeparatorFilter) && filter.Label != string.Empty)
			{
				if(GUILayout.Button(filter.Label, Skins.LevelBrowserSkin.ComboBoxDropdownSelector))
				{
					LevelFilters.CurrentFilter = filter;
					if(filter is DesignerFilter)
					{
						LevelFilters.CurrentFilter.FilterInfo.searchString = "designer:";
					}
					else if(filter is TagFilter)
					{
						LevelFilters.CurrentFilter.FilterInfo.searchString = "tag:";
					}
					else if(filter is StringSearchFilter)
					{
						LevelFilters.CurrentFilter.FilterInfo.searchString = string.Empty;
					}
					else
					{
						LevelFilters.CurrentFilter.FilterInfo.searchString = filter.Label;
						
						if(filter is TutorialsFilter)
						{
							(LevelFilters.CurrentFilter as TutorialsFilter).uid = tutorialUserId;
						}
						ResetPageCounters();
						isUsingPlayerProfileFilters = false;
						StartListing();
					}
					result = DialogAction.Close;
				}
			}
			else if(filter is SeparatorFilter)
			{		
				GUILayout.Label(filter.Label,Skins.LevelBrowserSkin.ComboBoxDropdownSelector);
			}
			index ++;
		}
		GUILayout.EndScrollView();
		return result;
	}

	/// <summary>
	/// Selection handler. It resets to the Info tab and flags the tab data, copies the rating and
	/// resets the leaderboard only when the map changed, then fetches the map info and config
	/// unless a fetch is already under way.
	/// </summary>
	public static void OnLevelClick()
	{
		DebugEx.Log("* Selected Level: "+selectedMap.name+", Id: "+selectedMap.id+", Config ID: "+selectedMap.configId+", Asset ID: "+selectedMap.dataId+", Version: "+selectedMap.version+", Owner: "+selectedMap.designerId+", Session Level Id: "+(selectedSession!=null ? selectedSession.id : 0));
		selectedLevelOverviewTab = LevelOverviewTab.Info;
		tabsChanged = mapSelected = true;
		if(currentRating.id != selectedMap.id)
		{
			currentRating.id = selectedMap.id;
			if(selectedMap.rating != null)
			{
				currentRating.starRating= selectedMap.rating.starRating;
				currentRating.difficultyRating = selectedMap.rating.difficultyRating;
			}
			
			Leaderboard.Reset();
		}

		// Get the level's data for the overview
		if(!hasOpenedLevelOverview)
		{
			// If the user is a guest, don't generate multiples requests: we won't use it
			if(!Game.GuestMode)
			{
				hasOpenedLevelOverview = true;
			}
			// GetMap's callback opens the card, or starts play for a guest. GetMapConfig runs
			// alongside and holds the loading popup open through requestingMapConfig.
			Request.GetMap(selectedMap.id, selectedMap, OnGetMapInfoSucceed, OnGetMapInfoFailed);
			requestingMapConfig = true;
			Request.GetMapConfig(selectedMap,OnGetMapConfigSucceed,OnGetMapConfigFailed);
			
			if(!Game.GuestMode)
			{
				// Pop up a loading screen with a router to shows the level overview
				// once the needed data are loaded
				// This popup is required to block the creation of multiples level overview because of Unity 3.5 onclick
				// that generates multiples calls when the user holds the click
				Popup.Create(Game.Instance,DrawLoadingLevelOverview,new Rect((float)(Screen.width/2)-110.0f,(float)(Screen.height/2)-75.0f,220f,150f));
			}
		}
	}

	/// <summary>
	/// Passes both images of each listed map to Texture2DEx.Watch.
	/// </summary>
	public static void StaticUpdate()
	{
		if(maps != null)
		{
			foreach(MapInfo map in maps)
			{
				Texture2DEx.Watch(map.ImageOverview, false);
				Texture2DEx.Watch(map.ImageSmall, false);
			}
		}
	}

	/// <summary>
	/// Click handler signature. By the time it runs, the selection is already stored in selectedMap
	/// and selectedSession.
	/// </summary>
	public delegate void LevelClickCallback();
}
