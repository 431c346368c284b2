/*
 * Holds the game's development switches and logging. One component instance keeps many boolean
 * flags, and static properties combine them with Game.DevMode to answer feature questions for
 * other code. OnGUI uses reflection to show every visible debug-prefixed field as a toggle and
 * every public Debug-prefixed method as a button; Ctrl-clicking a button sends the call over the
 * network instead of running it. The static Log, LogWarning, LogError and LogVerbose methods write
 * to the Unity console and to a capped in-memory list that the panel shows, counting errors and
 * flashing the latest one as a banner. Until Awake sets the instance, messages reach only the
 * console and carry a "(not logged)" suffix.
 */
using UnityEngine;
using System.Collections.Generic;

public class DebugEx : MonoBehaviour
{
	/// <summary>
	/// Every public bool here whose name starts with "debug" and has no HideInInspector appears as
	/// a toggle in the dev panel, labelled without the prefix, and is included by DebugSyncFlags.
	/// The initializers are only defaults, because Unity's serialized values override them.
	/// </summary>
	public bool debugAutoScroll = true;
	public bool debugLog = true;
	public bool debugShowLog = false;
	public bool debugShowVerbose = false;
	public bool debugLogExternal = false;
	public bool debugNewLoading = false;
	public GameObject dropTextNick;
	public bool debugGuestMode = false;
	public bool debugStandAloneMode = false;
	public bool debugForgetMeOnStart = false;
	public bool debugShowAllPerkLevels = false;
	public bool debugRestrictJoiningToSession = true;
	public bool debugCacheImages = false;
	public bool debugOfflineMode = false;
	public bool debugMapDebug = false;
	public bool debugResourcesLoading = false;
	public bool debugDiagnostic = false;
	public bool debugUseLineRendererOnTriggerRenderer = false;
	public bool debugUseLODItems = false;
	public bool debugUseMapItemFixSkinnedMeshRendererRoutine = false;
	public bool debugAnimSyncSmooth = true;
	public bool debugAnimSyncEstimatesDelay = false;
	public bool debugDataSyncSmooth = true;
	public bool debugDataSyncSmoothVelocity = true;
	public bool debugDataSyncZeroVelocity = true;
	public bool debugCursorForceLock = false;
	public bool debugDropTexts = false;
	public bool debugShowGOLog = false;
	public bool debugAI = false;
	public bool debugWaitForRENSADEXItems = true;
	public bool debugAnimNames = false;
	public bool debugSpawnerLog = false;
	public bool debugNetHits = false;
	public bool debugDrawTransforms = false;
	public bool debugClubMember = false;

	/// <summary>
	/// HideInInspector fields are hidden from the Unity inspector, and both reflection loops skip
	/// them, so they appear in neither the panel nor DebugSyncFlags.
	/// </summary>
	[HideInInspector] public bool debugAllowCharacterSpawn = true;
	[HideInInspector] public bool debugAllowSounds = true;
	public bool debugMenuMusics = true;
	[HideInInspector] public bool debugSkipInitializations = false;
	[HideInInspector] public bool debugSkipStackeableMaterialRenderer = false;
	[HideInInspector] public bool debugSkipAnimationEventHandlerApply = false;
	[HideInInspector] public bool debugSkipCCRefresh = false;
	[HideInInspector] public bool debugLoadCharItemsAtSpawn = true;
	[HideInInspector] public bool debugDisableCharacterAnims = false;
	[HideInInspector] public bool debugAutoAim = true;
	public bool debugBreakableBlockParts = true;
	public bool debugMovingPlatformInfo = false;
	public bool debugDisableAI = false;
	public bool debugDisableEnemiesCBCollision = false;
	public bool debugEnemiesFastCBCollision = false;
	[HideInInspector] public bool debugNewMovingPlatformMethod = true;
	[HideInInspector] public bool debugDesignCameraVisibilityCastCheck = false;
	public bool debugAllowAutoCamera = true;
	public bool debugBundlesRebuildGizmos = false;
	public bool debugPauseIngame = true;
	[HideInInspector] public bool debugRecreateNetworkViews = true;
	[HideInInspector] public bool debugChangeSendingAndReceiving = true;
	[HideInInspector] public bool debugChangeServerReceiving = true;
	public bool debugSynchronizeHits = true;
	[HideInInspector] public bool debugHideItemsAtIngame = true;
	[HideInInspector] private bool debugAllowBlocking = true;
	public bool debugLoadCharItemsAtCCExit = true;
	public bool debugListAllOldLevels = false;
	public bool debugUseNextPreviousElements = false;
	public bool debugUseMeleeAnimAiming = false;
	public bool debugForceRedCarpet = false;
	public bool debugAskForVIDDescriptions = false;
	public bool debugFastActivables = false;
	public bool debugDisableMusic = false;
	public bool debugAllowNudity = false;
	public bool debugAutoSwitchToDesign = false;
	
	[HideInInspector] public bool debugMapSynchronizesLoadRPC = true;
	[HideInInspector] public bool debugMapSynchronizesViewIDs = true;
	[HideInInspector] public bool debugAllowGhostHit = true;
	
	public bool debugSyncSounds = true;
	
	public bool debugAllowShooting = true;
	public bool debugAllowMoving = true;
	
	public bool debugCompressPackages = true;
	public bool debugOptimizeSMR = true;
	
	public bool debugGodMode = false;
	public bool debugInfiniteAmmo = false;
	public bool debugDismemberment = false;
	
	public bool debugUseRelativePos = true;
	public bool debugAvoidMovingJumps = true;
	
	/// <summary>
	/// Singleton set in Awake; the static properties and log methods read the flags through it and
	/// treat null as "no debug component".
	/// </summary>
	private static DebugEx instance = null;
	
	public void DebugClearLogs()
	{
		// Resetting errorCount together with the list keeps the "N errors" dev button in step with
		// what the panel can show.
		logs.Clear();
		errorCount = 0;
	}
	
	public void DebugClearCache()
	{
		// Cleans only when resource caching and CachingEx are both enabled; otherwise the click
		// does nothing and shows no message.
		if (AtmoResources.Instance.useCaching && CachingEx.enabled)
		{
			CachingEx.CleanCache();
			Interface.ShowMessage("Clear Cache", "Cleaning done.");
		}
	}
	
	public void DebugDetectLeaks()
	{
		DetectLeaks leaks = this.GetComponent<DetectLeaks>();
		if (leaks)
		{
			leaks.enabled = true;
		}
		// Closes the full-screen panel so the leak detector's output is not hidden behind it.
		showDebugGUI = false;
	}
	
	public void DebugUnequipAll()
	{
		// Acts on the local player's most recent spawn; nothing happens if there is none or it has
		// no Customizer.
		GameObject mine = NetPlayer.MyLastSpawn;
		if (mine)
		{
			Customizer c = mine.GetComponent<Customizer>();
			if (c)
			{
				LogWarning("Unequipping all...");
				c.UnequipAll();
			}
		}
	}
	
	public void DebugSwitchBackgroundLoading()
	{
		AtmoResources.Instance.backgroundLoading = !AtmoResources.Instance.backgroundLoading;
	}
		
	public void DebugNetInfo()
	{
		// Both connection tests run as coroutines on Net's instance, not on this component, and a
		// modal popup shows Net.NetInfoDialog.
		Net.Instance.StartCoroutine(Net.TestConnection(true));
		Net.Instance.StartCoroutine(Net.TestConnectionNAT());
		Popup.Create(this, Net.NetInfoDialog, new Rect01(0.1f, 0.1f, 0.8f, 0.8f).Rect, DialogBehaviour.IsModal);
	}
	
	public void DebugOwnAll()
	{
		Game.GuiPet();
		Interface.ShowMessage("Own All", "All items owned.");
	}
	
	public void DebugRecreateMapRealiableNetworkViews()
	{
		MapNet.RecreateRealiableNetworkViews();
	}
	
	public void DebugRecreateMapRNV()
	{
		MapNet.RecreateMapNetworkViews();
	}
	
	public void DebugRecreateNetInstancesRNV_All()
	{
		Net.RecreateNetInstancesReliableNetworkViews(false);
	}
	
	public void DebugRecreateNetInstancesRNV_Mine()
	{
		Net.RecreateNetInstancesReliableNetworkViews(true);
	}
	
	public void DebugUpdateMapsLevelConfig()
	{
		StartCoroutine(LevelBrowser.update_maps_level_config());
	}
	
	public void DebugDelayedStartMatch()
	{
		StartCoroutine(DelayedStartMatch());
	}
	
	/// <summary>
	/// Private, so the reflection loop in OnGUI does not list it as a button.
	/// </summary>
	private static System.Collections.IEnumerator DelayedStartMatch()
	{
		// Uses real time, so the 8-second wait is not changed by TimeScale or pausing. Only a
		// server starts the match when the wait ends.
		float end = Time.realtimeSinceStartup+8;
		while (Time.realtimeSinceStartup < end)
		{
			yield return new WaitForEndOfFrame();
		}
		
		if (NetworkEx.isServer)
		{
			Rulebook.StartTheMatch();
		}
	}
	
	public void DebugAutoSave()
	{
		Design.AutoSave();
	}
	
	public void DebugLoadBackupDraft()
	{
		Design.LoadBackupDraft();
	}
	
	public void DebugSyncFlags()
	{
		Log("DebugSyncFlags");
		// Uses the same filter as the panel: public, not HideInInspector, name starting with
		// "debug" and of type bool. Each matching field's name is passed to Net.SendDebugFlag.
		foreach (System.Reflection.FieldInfo f in this.GetType().GetFields())
		{
			if (f.GetCustomAttributes(typeof(HideInInspector), true).Length > 0) { continue; }
			
			string name = f.Name;
			if (name.StartsWith("debug") && f.FieldType == typeof(bool))
			{
				Net.SendDebugFlag(f.Name);
			}
		}
	}
	
	public void DebugLogBitStreamStrings()
	{
		BitStreamEx.LogStringCount();
	}
			
	public void DebugLogWorldTime()
	{
		Net.Log("WorldTime: " + Map.WorldTime + " NetworkEx.time: " + NetworkEx.time + " ServerTimeInMilliSeconds: " + PhotonEx.ServerTimeInMilliSeconds + " RoundTripTime: " + PhotonEx.RoundTripTime);
	}
	
	public void DebugLogDiffErrorCount()
	{
		Net.Log("noInitialStateErrorCount: " + NetworkViewEx.noInitialStateErrorCount);
	}
	
	public void DebugLogNetworkPlayers()
	{
		Log("Connections:");
		NetworkPlayerEx[] connections = NetworkEx.connections;
		foreach (NetworkPlayerEx p in connections)
		{
			Log(""+p.Info + " Ping: " + Net.GetPing(p));
		}
	}
	
	public void DebugClearUnusedViewIDDescriptions()
	{
		NetworkViewIDEx.ClearUnusedDescriptions();
	}
	
	public void DebugLogViewIDDescriptions()
	{
		NetworkViewIDEx.LogDescriptions();
	}
	
	public void DebugSendViewIDDescriptions()
	{
		NetworkViewIDEx.SendDescriptions();
	}
	
	public void DebugPrintRequestReport()
	{
		Log(Measurable.PrintMeasurements());
	}
	
	public void DebugPrintTimes()
	{
		Log("MapTime.WorldTime: " + MapTime.WorldTime);
		Log("NetworkEx.time: " + NetworkEx.time);
	}
	
	public void DebugLogOut()
	{
		Login.LogOut();
	}
	
	public void DebugSlowDown()
	{
		Log("SlowDown");
		// Unpauses the map and clears the pause flag so the changed time scale is visible. Halving
		// compounds: 1.0 becomes 0.5, then 0.25.
		Map.IsPaused = false;
		instance.debugPauseIngame = false;
		
		TimeEx.TimeScale *= 0.5f;
	}
	
	public void DebugSpeedUp()
	{
		Log("SpeedUp");
		Map.IsPaused = false;
		instance.debugPauseIngame = false;
		
		// Multiplies by 1.5, so 1.0 becomes 1.5, then 2.25. One slow-down followed by one speed-up
		// gives 0.75, not 1.0; DebugNormalSpeed restores the scale exactly.
		TimeEx.TimeScale *= 1.5f;
	}
	
	public void DebugNormalSpeed()
	{
		Log("NormalSpeed");
		Map.IsPaused = false;
		instance.debugPauseIngame = false;
		
		TimeEx.TimeScale = 1.0f;
	}
	
	public static DebugEx Instance { get { return instance; } }
	
	/// <summary>
	/// Whether the full-screen debug panel is open; DrawDevButton toggles it and the "Turn OFF"
	/// button closes it.
	/// </summary>
	static bool showDebugGUI = false;
	static Vector2 debugScroll = Vector2.zero;
	static Vector2 debugLogScroll = Vector2.zero;
	
	/// <summary>
	/// Last frame in which each GameObject received a per-object log. Log(GameObject, ...) uses it
	/// to clear that object's text once per frame, and Update removes stale entries.
	/// </summary>
	public static Dictionary<GameObject, int> lastLogFrame = new Dictionary<GameObject, int>();
	/// <summary>
	/// Cap on the in-memory log list; RegisterLog drops the oldest entries beyond it.
	/// </summary>
	static int MAX_LOG = 999;
    
	public enum LogType { common, warning, error, verbose };
	public struct LogData { public string text; public LogType type; public int count; }
	static List<LogData> logs = new List<LogData>();
	static Dictionary<string, float> textTimes = new Dictionary<string, float>();
	
	/// <summary>
	/// Latest error text, shown as a red banner while the panel is closed. Update clears it 10 real
	/// seconds after it was set, or as soon as the panel opens.
	/// </summary>
	static string lastError = string.Empty;
	static float lastErrorTime = 0;
	
	public static int ErrorCount { get { return errorCount; } }
	static int errorCount = 0;
	
	public static bool ShowLog
	{
		// Like most gates below, this is true only in dev mode, with an instance, and with the
		// flag set, so it reads false whenever any of these is missing.
		get { return Game.DevMode && instance && instance.debugShowLog; }
	}
	
	public static bool DebugNewLoading
	{
		get { return instance && instance.debugNewLoading; }
	}
	
	/// <summary>
	/// Lets callers on code paths that conflict with the new-loading mode find out whether they
	/// must stop. It logs an error naming the caller's text and returns true while that mode is on.
	/// </summary>
	public static bool CheckNewLoading (string text)
	{
		if (DebugNewLoading)
		{
			LogError("NewLoading is enabled and conflicts with: " + text);
			return true;
		}
		return false;
	}
	
	public static bool ShowAllPerks
	{
		get { return Game.DevMode && instance && instance.debugShowAllPerkLevels; }
	}
	
	public static bool DebugCacheImages
	{
		get { return Game.DevMode && instance && instance.debugCacheImages; }
	}
	
	public static bool DebugMapDebug
	{
		get { return Game.DevMode && instance && instance.debugMapDebug; }
	}
	
	public static bool UseLODItems
	{
		get { return Game.DevMode && instance && instance.debugUseLODItems; }
	}
	
	public static bool DebugAnimNames
	{
		get { return Game.DevMode && instance && instance.debugAnimNames; }
	}
	
	public static bool SpawnerLog
	{
		get { return Game.DevMode && instance && instance.debugSpawnerLog; }
	}
	
	public static bool DebugNetHits
	{
		get { return Game.DevMode && instance && instance.debugNetHits; }
	}
	
	public static bool DebugWaitForRENSADEXItems
	{
		// Reverse default: true outside dev mode or with no instance. In dev mode it also needs
		// BuildFlags.Instance.liveLogin as well as the flag.
		get { return !Game.DevMode || instance == null || (BuildFlags.Instance.liveLogin && instance.debugWaitForRENSADEXItems); }
	}
	
	public static bool DebugMenuMusics
	{
		// Also defaults to true outside dev mode or without an instance; the flag can switch menu
		// music off only in dev mode.
		get { return !Game.DevMode || instance == null || instance.debugMenuMusics; }
	}
	
	public static bool DebugClubMember
	{
		get { return Game.DevMode && instance != null && instance.debugClubMember; }
	}
	
	public static bool DebugDisableAI
	{
		get { return Game.DevMode && instance && instance.debugDisableAI; }
	}
	
	public static bool AllowManualBlocking
	{
		// Reads a private field that the panel's public-field reflection never shows, so it keeps
		// its initial value unless code in this class changes it.
		get { return (instance != null && instance.debugAllowBlocking); }
	}
	
	public static bool UseNextPreviousElements
	{
		get { return (instance && instance.debugUseNextPreviousElements); }
	}
	
	public static bool UseMeleeAnimAiming
	{
		get { return (instance && instance.debugUseMeleeAnimAiming); }
	}
	
	public static bool UseFPSAnimations
	{
		// Fixed at true whatever the flags are; the same holds for the other properties that
		// return a literal.
		get { return true; }
	}
	
	public static bool AllowNudity
	{
		get { return instance && instance.debugAllowNudity && Game.DevMode; }
	}
	
	public static bool SyncLiteInstantiate
	{
		get { return true; }
	}
	
	public static bool GodMode
	{
		get { return Game.DevMode && instance && instance.debugGodMode; }
	}
	
	public static bool InfiniteAmmo
	{
		get { return Game.DevMode && instance && instance.debugInfiniteAmmo; }
	}
	
	public static bool Dismemberment
	{
		// One of the gates that does not check Game.DevMode; it depends only on the instance and
		// its flag.
		get { return instance && instance.debugDismemberment; }
	}
	
	public static bool Aiming180
	{
		get { return true; }
	}
	
	public static bool AnimationAiming
	{
		get { return true; }
	}
	
	public static bool HardcoreAim
	{
		get { return true; }
	}
	
	public static bool ReloadAndClips
	{
		get { return true; }
	}
	
	public static bool ShowDebugGUI
	{
		get { return showDebugGUI; }
	}
	
	private void Awake()
	{
		// A second instance logs an error and then replaces the first, so the most recently awoken
		// component wins.
		if (instance != null) { LogError("There should be only one instance!", this); }
		instance = this;
    }
	
	private void Start()
	{
		// Blanks the stored nickname and password, but only when running in the editor with the
		// flag set.
		if (debugForgetMeOnStart && Game.IsEditor)
		{
			PlayerPrefs.SetString("nickname", string.Empty);
			PlayerPrefs.SetString("password", string.Empty);
		}
	}
	
	private void Update()
	{
		if (Game.DevMode)
		{
			// Shortcuts work only in dev mode: Ctrl+P calls ShowProcesses, Ctrl+Comma slows down,
			// Ctrl+Period speeds up, Ctrl+Minus resets the speed.
			if (Input.GetKey(KeyCode.LeftControl) && Input.GetKeyDown(KeyCode.P))
			{
				ShowProcesses();
			}
			
			if (Input.GetKey(KeyCode.LeftControl) && Input.GetKeyDown(KeyCode.Comma))
			{
				DebugSlowDown();
			}
			
			if (Input.GetKey(KeyCode.LeftControl) && Input.GetKeyDown(KeyCode.Period))
			{
				DebugSpeedUp();
			}
			
			if (Input.GetKey(KeyCode.LeftControl) && Input.GetKeyDown(KeyCode.Minus))
			{
				DebugNormalSpeed();
			}
			
			// Removals are collected first because changing a Dictionary while enumerating it
			// throws. An entry last logged at frame 500 is removed from frame 601 onward.
			List<GameObject> deleteList = new List<GameObject>();
			foreach (KeyValuePair<GameObject, int> kvp in lastLogFrame)
			{
				if (kvp.Value + 100 < Time.frameCount)
				{
					deleteList.Add(kvp.Key);
				}
			}
			foreach (GameObject go in deleteList)
			{
				lastLogFrame.Remove(go);
			}
			
			if (showDebugGUI || Time.realtimeSinceStartup > lastErrorTime + 10)
			{
				lastError = string.Empty;
			}
		}
	}
	
	private void OnGUI()
	{
		// A very low depth draws this OnGUI above other OnGUI layers.
		GUI.depth = -10000;
		
		// The dev button shows whenever the cursor is not locked, and always on iPad.
		if (!Cursor.Lock || Game.isIPad)
		{
			DrawDevButton();
		}
		if (!Game.DevMode) { return; }
		// The loading debug view appears over the loading screen unless the panel is open, or
		// always when debugResourcesLoading is set.
		if((LoadingScreen.IsShown && !showDebugGUI) || debugResourcesLoading) LoadingScreen.DrawLoadingDebug();
		
		if (!showDebugGUI)
		{
			// With the panel closed, the only other output is the latest error, as a red button
			// centred in the lower half of the screen.
			if (!string.IsNullOrEmpty(lastError))
			{
				GUILayout.BeginArea(new Rect(0, Screen.height*0.5f, Screen.width, Screen.height*0.5f));
				GUILayout.BeginVertical();
				GUILayout.FlexibleSpace();
				GUILayout.BeginHorizontal();
				GUILayout.FlexibleSpace();
				GUI.color = Color.red;
				GUILayout.Button(lastError, GUILayout.Width(Screen.width*0.7f));
				GUILayout.FlexibleSpace();
				GUILayout.EndHorizontal();
				GUILayout.FlexibleSpace();
				GUILayout.EndVertical();
				GUILayout.EndArea();
			}
			
			return;
		}
		
		GUILayoutEx.FillScreen(Color.black);
		
		GUILayoutOption[] settingsWidth = new GUILayoutOption[] { GUILayout.Width(250) };
		GUILayout.BeginArea (new Rect(0, 0, Screen.width, Screen.height));
		if (GUILayout.Button("Turn OFF"))
		{
			showDebugGUI = false;
		}
		GUILayout.BeginHorizontal();
		
		debugScroll = GUILayout.BeginScrollView(debugScroll, settingsWidth);
		GUILayout.BeginVertical();
		// Builds the left column from reflection. A field named debugGodMode becomes a "GodMode"
		// button, green when true and red when false, and each click negates the value. Int fields
		// named "debug..." appear as read-only labels.
		foreach (System.Reflection.FieldInfo f in this.GetType().GetFields())
		{
			if (f.GetCustomAttributes(typeof(HideInInspector), true).Length > 0) { continue; }

			string name = f.Name;
			if (name.StartsWith("debug"))
			{
				name = name.Remove(0, "debug".Length);

				if (f.FieldType == typeof(bool))
				{
					bool b = (bool)f.GetValue(this);
					GUI.backgroundColor = b ? Color.white : Color.black;
					GUI.color = b ? Color.green : Color.red;
					GUI.contentColor = b ? Color.green : Color.red;
					if (GUILayout.Button(name))
					{
						f.SetValue(this, !b);
					}
				}
				if (f.FieldType == typeof(int))
				{
					int i = (int)f.GetValue(this);
					GUI.backgroundColor = Color.white;
					GUI.color = Color.white;
					GUI.contentColor = Color.white;
					GUILayoutEx.Label(name + " = " + i, Color.white*2, Color.black);
				}
			}
		}

		GUILayout.Space(10);
		// Every public method whose name starts with "Debug" becomes a yellow button. Because it
		// is invoked with no arguments, such methods must take none. Holding LeftControl sends the
		// method name through Net.SendInvokeDebugEx instead of invoking it here.
		foreach (System.Reflection.MethodInfo m in this.GetType().GetMethods())
		{
			string name = m.Name;
			if (name.StartsWith("Debug"))
			{
				name = name.Remove(0, "Debug".Length);

				GUI.backgroundColor = Color.yellow;
				GUI.color = Color.white;
				GUI.contentColor = Color.white;
				if (GUILayout.Button(name))
				{
					if (Input.GetKey(KeyCode.LeftControl))
					{
						Net.SendInvokeDebugEx(m.Name);
					}
					else
					{
						Log("Invoking: " + m.Name);
						m.Invoke(this, null);
					}
				}
			}
		}

		GUILayout.EndVertical();
		
		GUILayout.EndScrollView();

		GUI.backgroundColor = Color.black;
		GUI.color = Color.white;
		GUI.contentColor = Color.white;
		GUILayout.FlexibleSpace();
		GUILayout.BeginVertical();

		if (debugShowLog)
		{
			Vector2 scrollPosNow = debugLogScroll;
			// On each repaint, adding 9999 to the y offset pushes the scroll past the end, and the
			// scroll view keeps it at the bottom so new lines stay in view.
			if (debugAutoScroll && Event.current.type == EventType.Repaint)
			{
				scrollPosNow += new Vector2(0,9999);
			}
			debugLogScroll = GUILayout.BeginScrollView(scrollPosNow);

			// Any scroll-wheel use turns auto-scroll off; it stays off until the AutoScroll toggle
			// is pressed again.
			if (Event.current.type == EventType.ScrollWheel)
			{
				debugAutoScroll = false;
			}

			GUILayout.BeginVertical();
			
			GUI.backgroundColor = new Color(0,0,0,0.3f);
			foreach (LogData ld in logs)
			{
				switch (ld.type)
				{
				case LogType.common:
					GUI.color = Color.white;
					GUI.contentColor = Color.white;
					break;
				case LogType.warning:
					GUI.color = Color.yellow;
					GUI.contentColor = Color.yellow;
					break;
				case LogType.error:
					GUI.color = Color.red;
					GUI.contentColor = Color.red;
					break;
				case LogType.verbose:
					// Verbose entries stay in the list but are drawn only while debugShowVerbose
					// is set.
					if (!debugShowVerbose) { continue; }
					GUI.color = Color.cyan;
					GUI.contentColor = Color.cyan;
					break;
				}
				
				GUILayout.TextArea(ld.text);
			}
			
			GUILayout.EndVertical();

			GUILayout.EndScrollView();
		}

		GUILayout.EndVertical();
		
		GUILayout.FlexibleSpace();
		GUILayout.EndHorizontal();
		GUILayout.EndArea();
    }

	private static void ShowProcesses()
	{
	}

	private void DrawDevButton()
	{
		// Outside dev mode the button appears only if DevModeShow is set and the cursor is inside
		// the 60×20 corner where the button sits.
		if (Game.DevMode || (Game.DevModeShow && Cursor.Position.x < 60 && Cursor.Position.y < 20))
		{
			GUI.color = Color.white;
			string devOnButton = "Dev " + (Game.DevMode ? "ON" : "OFF");
			string devMoreButton = "More...";
			// While errors are counted, the second button reads like "3 errors" and is tinted red.
			if (errorCount != 0)
			{
				devMoreButton = "" + errorCount + " errors";
				
				GUI.color = Color.red;
			}
			
			if (GUI.Button(new Rect(0, 0, 60, 20), devOnButton))
			{
				Game.DevMode = !Game.DevMode;
			}

			if (Game.DevMode && GUI.Button(new Rect(0, 20, 60, 20), devMoreButton))
			{
				// GUI.Button has already used the click, so the event type is Used; button 1 is
				// the right mouse button. A right-click resets the error count, and any other
				// click opens or closes the panel.
				if (Event.current.type == EventType.Used && Event.current.button == 1)
				{
					errorCount = 0;
				}
				else
				{
					showDebugGUI = !showDebugGUI;
				}
			}
		}
	}
	
	#region Static Methods
	// *** DevTools METHODS ***

	public static void DrawBounds(Bounds b, Color c)
	{
		// Like the other drawing helpers, this does nothing outside dev mode, and the lines appear
		// only in the Scene view or with Gizmos enabled.
		if (!Game.DevMode) { return; }
		// The eight corners of the box: a, d, e and f have min x, g, h, i and k have max x.
		Vector3 a = new Vector3(b.min.x, b.min.y, b.min.z);
		Vector3 d = new Vector3(b.min.x, b.min.y, b.max.z);
		Vector3 e = new Vector3(b.min.x, b.max.y, b.min.z);
		Vector3 f = new Vector3(b.min.x, b.max.y, b.max.z);
		Vector3 g = new Vector3(b.max.x, b.min.y, b.min.z);
		Vector3 h = new Vector3(b.max.x, b.min.y, b.max.z);
		Vector3 i = new Vector3(b.max.x, b.max.y, b.min.z);
		Vector3 k = new Vector3(b.max.x, b.max.y, b.max.z);
		
		// Draw box edges.
		Debug.DrawLine(a, d, c); // a -> d
		// The first four lines outline the min-x face, the next four the max-x face, and the last
		// four join matching corners.
		Debug.DrawLine(d, f, c); // d -> f
		Debug.DrawLine(f, e, c); // f -> e
		Debug.DrawLine(e, a, c); // e -> a
		
		Debug.DrawLine(g, h, c); // g -> h
		Debug.DrawLine(h, k, c); // h -> k
		Debug.DrawLine(k, i, c); // k -> i
		Debug.DrawLine(i, g, c); // i -> g
		
		Debug.DrawLine(a, g, c); // a -> g
		Debug.DrawLine(d, h, c); // d -> h
		Debug.DrawLine(e, i, c); // e -> i
		Debug.DrawLine(f, k, c); // f -> k
	}
	
	public static void DrawPoint (Vector3 p, float s, Color c)
	{
		if (!Game.DevMode) { return; }
		// Six rays of length s, two along each axis, form a cross centred on p.
		Debug.DrawRay(p, Vector3.right * s, c);
		Debug.DrawRay(p, -Vector3.right* s, c);
		Debug.DrawRay(p, Vector3.up * s, c);
		Debug.DrawRay(p, -Vector3.up * s, c);
		Debug.DrawRay(p, Vector3.forward * s, c);
		Debug.DrawRay(p, -Vector3.forward * s, c);
	}
	
	public static void DrawDirection (Vector3 p, float s, Vector3 dir, Color c)
	{
		if (!Game.DevMode) { return; }
		DrawPoint(p, s, c);
		Debug.DrawRay(p, dir, c);
	}
	
	public static void DrawTransforms(Transform t)
	{
		// No DevMode check here. It draws 5 cm axes (blue forward, green up, red right) at t, then
		// a white line to each child, and recurses down the whole hierarchy.
		float l = 0.05f;
		Debug.DrawLine(t.position, t.position + t.forward * l, Color.blue);
        Debug.DrawLine(t.position, t.position + t.up * l, Color.green);
        Debug.DrawLine(t.position, t.position + t.right * l, Color.red);
		
		foreach (Transform c in t)
		{
			Debug.DrawLine(t.position, c.position);
			DrawTransforms(c);
		}
	}
	
	public static void DrawQuaternion(Quaternion q, Vector3 pos, float s)
	{
		if (!Game.DevMode) { return; }
		DrawPoint(pos, 0.05f, Color.white);
		// The rays follow the forward, up and right axes that MathfEx derives from q, scaled by s
		// and coloured like DrawTransforms.
		Debug.DrawRay(pos, MathfEx.QuaternionForward(q)*s, Color.blue);
		Debug.DrawRay(pos, MathfEx.QuaternionUp(q)*s, Color.green);
		Debug.DrawRay(pos, MathfEx.QuaternionRight(q)*s, Color.red);
	}
	
	public static void Log (GameObject go, string text, float distance)
	{
		// Needs an instance with debugShowGOLog set and dev mode on.
		if (instance == null || !instance.debugShowGOLog || !Game.DevMode) { return; }
		
		if (!lastLogFrame.ContainsKey(go))
		{
			lastLogFrame[go] = Time.frameCount;
		}
		
		// The first log to an object in a new frame clears its text, so the object shows only the
		// lines logged in the current frame.
		if (lastLogFrame[go] != Time.frameCount)
		{
			lastLogFrame[go] = Time.frameCount;
			
			go.SetText("");
		}
		
		go.PrintLn(text);

		// A distance of 0 leaves the text's position as it was; any other value places it that far
		// up.
		if (distance != 0)
		{
			go.SetTextPosition(Vector3.up*distance);
		}
	}

	public static void Log (GameObject go, string text)
	{
		Log(go,text,0);
	}
	
	public static void LogExternal(string text, UnityEngine.Object o)
	{
		// Only browser clients with debugLogExternal set pass text to the page's JavaScript
		// function through Application.ExternalCall. The callers in this class reach it only with
		// an instance.
		if (Game.IsBrowserClient && instance.debugLogExternal)
		{
			Application.ExternalCall("printToConsole", text);
		}
	}
	
	/// <summary>
	/// Appends an entry of the given type. For an error it also increases errorCount and sets the
	/// banner text and time, then trims the list to MAX_LOG.
	/// </summary>
	public static bool RegisterLog (string text, UnityEngine.Object o, LogType logType)
	{
		List<string> deleteList = new List<string>();
		
		bool isNew = true;
		foreach (KeyValuePair<string, float> kv in textTimes)
		{
			deleteList.Add(kv.Key);
		}
		
		foreach (string key in deleteList)
		{
			textTimes.Remove(key);
		}
		
		if (isNew)
		{
			textTimes[text] = Time.realtimeSinceStartup;
			LogData d = new LogData();
			d.text = text;
			d.type = logType;
			logs.Add(d);
			
			if (logType == LogType.error)
			{
				errorCount ++;
				lastError = text;
				lastErrorTime = Time.realtimeSinceStartup;
			}
		}
		
		// Drops oldest first. When the 1000th entry arrives, the first entry goes, and if it was
		// an error the count drops too, so errorCount matches the errors still in the list.
		while (logs.Count > MAX_LOG)
		{
			LogData d = logs[0];
			if (d.type == LogType.error)
			{
				errorCount --;
			}
			logs.RemoveAt(0);
		}
		
		return isNew;
	}
	
	private static bool AllowLog
	{
		// Logging happens only in the editor or in builds that allow dev mode; everywhere else
		// every log call returns at once.
		get { return Game.IsEditor || BuildFlags.AllowDevMode; }
	}
	
	public static void Log (string text, UnityEngine.Object o)
	{
		if (!AllowLog) { return; }
		// Without an instance the text is not stored in the list, and the suffix says so in the
		// console.
		if (instance == null) { text += " (not logged)"; }
		// Passing the context object lets the Unity console highlight it when the entry is
		// selected.
		if (o) { Debug.Log(text, o); } else { Debug.Log(text); }
		// The console still receives the message when debugLog is off; only the in-game list and
		// the external output are skipped.
		if (instance == null || !instance.debugLog) { return; }
		
		if (!RegisterLog(text, o, LogType.common)) { return; }
		LogExternal(text, o);
	}
	
	public static void Log (string text)
	{
		Log(text, null);
	}
	
	public static void LogWarning (string text, UnityEngine.Object o)
	{
		if (!AllowLog) { return; }
		if (instance == null) { text += " (not logged)"; }
		if (o) { Debug.LogWarning(text, o); } else { Debug.LogWarning(text); }
		if (instance == null || !instance.debugLog) { return; }
		
		if (!RegisterLog(text, o, LogType.warning)) { return; }
		LogExternal("WARNING: "+text, o);
	}
	
	public static void LogWarning (string text)
	{
		LogWarning(text, null);
	}
	
	public static void LogError (string text, UnityEngine.Object o)
	{
		if (!AllowLog) { return; }
		if (instance == null) { text += " (not logged)"; }
		if (o) { Debug.LogError(text, o); } else { Debug.LogError(text); }
		if (instance == null || !instance.debugLog) { return; }
		
		if (!RegisterLog(text, o, LogType.error)) { return; }
		
		// The prefix is added after registration, so the in-game list keeps the plain text, while
		// drop text and external output carry "ERROR: ".
		text = "ERROR: "+text;
		
		if (o)
		{
			// A Component context drops the text at its GameObject; a GameObject is used directly.
			// Other object types produce no drop text.
			Component c = o as Component;
			if (c)
			{
				DropText(c.gameObject, text);
			}
			else
			{
				GameObject go = o as GameObject;
				if (go)
				{
					DropText(go, text);
				}
			}
		}
		
		LogExternal(text, o);
	}
	
	public static void LogError (string text)
	{
		LogError(text, null);
	}
	
	public static void LogVerbose (string text, UnityEngine.Object o)
	{
		if (!AllowLog) { return; }
		if (instance == null) { text += " (not logged)"; }
		// In the editor with verbose off, the console line is skipped, but the entry is still
		// stored in the list and drawn only once debugShowVerbose is set.
		if (instance == null || instance.debugShowVerbose || !Game.IsEditor)
		{
			if (o) { Debug.Log(text, o); } else { Debug.Log(text); }
		}
		if (instance == null || !instance.debugLog) { return; }
		
		if (!RegisterLog(text, o, LogType.verbose)) { return; }
		LogExternal(text, o);
	}
	
	public static void LogVerbose (string text)
	{
		LogVerbose(text, null);
	}
	
	public static void DropText (Vector3 position, string text, float time, bool useGravity = true)
	{
		DropText(position, text, time, useGravity, false);
	}
	
	public static void DropText (Vector3 position, string text, float time, bool useGravity, bool force)
	{
		// Creates an empty holder at the position, parents it under the instance when one exists,
		// and destroys it after time seconds.
		GameObject go = new GameObject("drop: "+text);
		go.transform.position = position;
		if (instance) { go.transform.parent = instance.transform; }
		
		DropText(go, text, useGravity, force);

		Object.Destroy(go, time);
	}
	
	public static void DropText (GameObject gameObject, string text)
	{
		// Default: text falls under gravity, the debugDropTexts flag is respected, and the text is
		// removed after 1.5 seconds.
		DropText(gameObject, text, true, false, 1.5f);
	}

	public static void DropText (GameObject gameObject, string text, bool useGravity, bool force = false)
	{
		DropText(gameObject, text, useGravity, force, 1.5f);
	}

	public static void DropText (GameObject gameObject, string text, bool useGravity, bool force, float timeToDestroy)
	{
		if (!Game.DevMode) { return; }
		// force skips only the debugDropTexts check; dev mode is still required.
		if (!force)
		{
			if (instance == null || !instance.debugDropTexts) { return; }
		}
		
		// Copies the dropTextNick prefab at the object's centre with its rotation and registers
		// the copy with Particles.
		GameObject nickDrop = (GameObject)GameObject.Instantiate(Instance.dropTextNick, gameObject.Center(), gameObject.transform.rotation);

		Particles.Add(nickDrop);

		Rigidbody r = nickDrop.AddComponent<Rigidbody>();
		r.useGravity = useGravity;
		if (useGravity)
		{
			// The random vector loses its part along gravity, so the text drifts sideways while
			// being pushed up at 0.6 of gravity's strength. With gravity (0, -9.81, 0) that is
			// 5.886 m/s upward plus up to 1 m/s sideways.
			Vector3 rv = Random.onUnitSphere * 1.0f;
			rv -= Vector3.Project(rv, Physics.gravity);
			r.velocity = Physics.gravity * -.6f + rv;
		}
		else
		{
			// Without gravity the text just drifts slowly in a random direction at 0.2 m/s.
			r.velocity = Random.onUnitSphere * 0.2f;
		}
		// Inherits half of the source's rigidbody velocity so text from a moving object follows it
		// for a while.
		if (gameObject.rigidbody) { r.velocity += gameObject.rigidbody.velocity*.5f; }
		TextMesh tm = nickDrop.GetComponent<TextMesh>();
		if (tm)
		{
			tm.text = text;
		}

		Destroy(nickDrop, timeToDestroy);
	}
	#endregion
}
