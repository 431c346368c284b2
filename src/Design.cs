using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// The level editor screen, a child of Game like the other screens. GridMouse does the brush work;
/// this screen holds the toolbar (main menu, drafts, publish, test, rules, undo/redo, camera and
/// visibility tools, previews), the item palette, the backup draft saved on a timer after edits,
/// the screenshot for publishing and the design statistics sent with an upload.
/// </summary>
public class Design : MonoBehaviour
{
	// Design statistics of the current level (Map.SetMapConfig sends them with an upload)
	public float designTime;
	public float testTime;
	public float startTestTime;
	public int editCount;
	public int testCount;
	public int operationCount;
	public int pasteOperationCount;
	
	public float autoSaveDelay = 30f;	// seconds after the last edit
	
	public static bool isEditingFromWeb = false;
	public static bool allowAutoSave = false;
	public static Rect captureRectLocal;
	public static Texture2D mapScreenshot = null;
	public static Rect fullscreenButtonRect;
	public static VisibilityType visibilityType = VisibilityType.all;
	public static int selectedCameraControl = -1;	// -1 none (the left button paints), 0 pan, 1 orbit, 2 zoom
	public static Comparison<string> ResourceComparison = CompareResources;
	
	const string BACKUP_DRAFT = "designBackupDraft";
	static string[] CAMERA_CONTROLS = new string[] { "PAN", "ORBIT", "ZOOM" };
	
	static Design instance = null;
	static bool isEditing = false;
	static bool isOverwriting = false;
	static bool takingPicture = false;
	static bool capturingPicture = false;
	static bool waitingForCapture = false;
	static bool machinimaMode = false;
	static bool publishing = false;
	static float nextAutoSaveTime = 0f;
	static Dictionary<ItemCategory, List<string>> mapItems = new Dictionary<ItemCategory, List<string>>();
	
	bool newSession = false;
	int selectedCategory = 0;
	Vector2 paletteScroll = Vector2.zero;
	Vector2 draftsScroll = Vector2.zero;
	string draftName = string.Empty;
	string selectedDraft = string.Empty;
	List<string> drafts = new List<string>();
	string publishDescription = string.Empty;
	MapEditMode publishEditMode = MapEditMode.JustMe;
	Popup dialog = null;
	
	#region Static state
	
	public static Design Instance
	{
		get { return instance; }
	}
	
	public static bool IsActive
	{
		get { return instance && instance.gameObject.active; }
	}
	
	/// <summary>
	/// A published level is being edited, so publishing updates it.
	/// </summary>
	public static bool IsEditing
	{
		get { return isEditing; }
		set { isEditing = value; }
	}
	
	/// <summary>
	/// The designer chose to replace the published level this design came from.
	/// </summary>
	public static bool IsOverwriting
	{
		get { return isOverwriting; }
	}
	
	/// <summary>
	/// The designer frames the screenshot: the editor GUI and gizmos are hidden.
	/// </summary>
	public static bool TakingPicture
	{
		get { return takingPicture; }
	}
	
	/// <summary>
	/// Set to ask the camera for the picture of captureRectLocal; the camera clears it when
	/// mapScreenshot is made.
	/// </summary>
	public static bool CapturingPicture
	{
		get { return capturingPicture; }
		set { capturingPicture = value; }
	}
	
	/// <summary>
	/// Hides the HUD (also while testing) for recording; only the camera moves.
	/// </summary>
	public static bool MachinimaMode
	{
		get { return machinimaMode; }
	}
	
	public static DesignState State
	{
		get { return takingPicture ? DesignState.snapshot : (machinimaMode ? DesignState.machinima : DesignState.none); }
	}
	
	#endregion
	
	#region Static actions
	
	/// <summary>
	/// After a tool switches the brush to a pick mode, the grid cursor starts over: the click that
	/// chose the tool must not reach the grid as a pick.
	/// </summary>
	public static void ResetDesignCursor()
	{
		GridMouse.SkipDrawing(2);
	}
	
	/// <summary>
	/// Every edit allows the backup and moves it to autoSaveDelay seconds after the edit.
	/// </summary>
	public static void ResetAutoSaveTimer()
	{
		allowAutoSave = true;
		nextAutoSaveTime = Time.realtimeSinceStartup + (instance ? instance.autoSaveDelay : 30f);
	}
	
	/// <summary>
	/// Saves the backup draft (in the cookies) when there are edits that are not in a draft yet.
	/// </summary>
	public static void AutoSave()
	{
		nextAutoSaveTime = 0f;
		if(!allowAutoSave || Map.Instance == null || Map.IsBusy || Map.IsEmpty)
			return;
		
		DebugEx.Log("Design: saving the backup draft");
		Map.Instance.StartCoroutine(Map.SaveDraft(new MapInfo(BACKUP_DRAFT), true));
	}
	
	public static void LoadBackupDraft()
	{
		Map.LoadLocal(BACKUP_DRAFT, true, true, false);
		if(Map.LastLoadDraftError != string.Empty)
			Interface.ShowMessage("Backup Draft", "There is no backup draft to load.");
	}
	
	public static void CenterCameraOnStartPosition()
	{
		if(!IsActive || GridMouse.Instance == null)
			return;
		
		Component start = Map.GetComponentInItems(typeof(FlagStart));
		GridMouse.CenterCameraOn(start ? start.gameObject : null);
	}
	
	/// <summary>
	/// Rebuilds the palette from the loaded map items that are visible to this player (dev mode
	/// shows more), by category and in ResourceComparison order.
	/// </summary>
	public static void UpdateMapItems()
	{
		mapItems.Clear();
		foreach(string name in AtmoResources.GetResourcesNames())
		{
			MapItem mi = AtmoResources.GetComponentFromResource<MapItem>(name);
			if(mi == null || !mi.Visible)
				continue;
			if(!mapItems.ContainsKey(mi.itemCategory))
				mapItems[mi.itemCategory] = new List<string>();
			mapItems[mi.itemCategory].Add(name);
		}
		foreach(List<string> list in mapItems.Values)
			list.Sort(ResourceComparison);
	}
	
	/// <summary>
	/// Resources sort by the title of their map item, or by name when they have none.
	/// </summary>
	static int CompareResources(string a, string b)
	{
		return string.Compare(ResourceTitle(a), ResourceTitle(b), StringComparison.OrdinalIgnoreCase);
	}
	
	static string ResourceTitle(string resourceName)
	{
		MapItem mi = AtmoResources.GetComponentFromResource<MapItem>(resourceName);
		return mi != null && !string.IsNullOrEmpty(mi.title) ? mi.title : resourceName;
	}
	
	#endregion
	
	void Awake()
	{
		if(instance != null)
		{
			DebugEx.LogError("There can be only one Design instance", this);
			return;
		}
		instance = this;
	}
	
	void OnEnable()
	{
		// Coming back from a test goes on with the same design; anything else starts a session
		newSession = Rulebook.GameMode != GameMode.Test;
		Cursor.Lock = false;
		UpdateMapItems();
	}
	
	void OnDisable()
	{
		if(dialog)
			dialog.Close();
		takingPicture = capturingPicture = waitingForCapture = false;
		if(FollowCamera.Instance)
			FollowCamera.Instance.ViewportRequestSetNormalized(new Rect(0, 0, 1, 1));
	}
	
	void Update()
	{
		if(newSession)
		{
			// The statistics go on from those of the edited level (the entry points set the map
			// after the switch, so this waits for the first frame)
			newSession = false;
			MapConfigInfo config = isEditing && Map.currentMap != null ? Map.currentMap.configInfo : new MapConfigInfo();
			designTime = config.designTime;
			testTime = config.testTime;
			editCount = config.editCount + 1;
			testCount = config.testCount;
			operationCount = config.operationCount;
			pasteOperationCount = config.pasteOperationCount;
			draftName = Map.currentMap != null ? Map.currentMap.name : string.Empty;
			isOverwriting = false;
		}
		
		designTime += TimeEx.UpdateDeltaTime;
		
		// The view is the area between the toolbar (top 40) and the palette (bottom 150), so a click
		// on them does not reach the map; the picture frame and machinima have the whole screen
		if(FollowCamera.Instance)
			FollowCamera.Instance.ViewportRequestSetNormalized(takingPicture || machinimaMode ? new Rect(0, 0, 1, 1) : new Rect(0, 150f / Screen.height, 1, 1 - 190f / Screen.height));
		
		if(nextAutoSaveTime > 0f && Time.realtimeSinceStartup > nextAutoSaveTime)
			AutoSave();
		
		if(waitingForCapture && !capturingPicture)
		{
			waitingForCapture = false;
			takingPicture = false;
			OpenPublishDialog();
		}
		
		if(publishing && !Map.IsUploading)
		{
			publishing = false;
			if(Map.uploadedWithError)
			{
				Interface.ShowErrorLite("Publish Level");
			}
			else
			{
				isEditing = true;
				isOverwriting = false;
				Interface.ShowMessage("Publish Level", "\"" + Map.CurrentMapName + "\" is published.");
			}
		}
	}
	
	#region GUI
	
	void OnGUI()
	{
		if(!Skins.AreLoaded || LoadingScreen.IsShown)
			return;
		
		GUI.skin = Interface.Skin;
		
		if(takingPicture)
		{
			DrawPictureFrame();
			return;
		}
		
		if(machinimaMode)
		{
			GUILayout.BeginArea(new Rect(10, 10, 200, 40));
			machinimaMode = GUILayout.Toggle(machinimaMode, "MACHINIMA");
			GUILayout.EndArea();
			return;
		}
		
		DrawToolbar();
		DrawPalette();
	}
	
	void DrawToolbar()
	{
		GUILayout.BeginArea(new Rect(0, 0, Screen.width, 40));
		GUILayout.BeginHorizontal();
		
		if(GUILayoutEx.Button("MAIN MENU", ButtonSound.no))
		{
			AutoSave();
			isEditing = isEditingFromWeb = false;
			Game.SwitchToLevelBrowser(LevelBrowser.CurrentMode);
		}
		if(GUILayoutEx.Button("SAVE", ButtonSound.yes))
			OpenDialog(SaveDraftDialog, 350, 180);
		if(GUILayoutEx.Button("LOAD", ButtonSound.yes))
		{
			drafts = GetDraftNames();
			OpenDialog(LoadDraftDialog, 350, 400);
		}
		if(GUILayoutEx.Button("PUBLISH", ButtonSound.yes))
			Publish();
		if(GUILayoutEx.Button("TEST", ButtonSound.yes))
			Test();
		if(GUILayoutEx.Button("RULES", ButtonSound.yes))
		{
			// The rulebook dialog's CANCEL goes back to this copy
			Rulebook.tempRulebook = new MemoryStream();
			MapSerializer.SerializeRulebook(new BinaryWriter(Rulebook.tempRulebook), Rulebook.instance, Map.GameObject, false);
			OpenDialog(Rulebook.RulebookDialog, 600, 500);
		}
		if(GUILayoutEx.Button("UNDO", ButtonSound.yes))
		{
			if(GridMouse.Instance) GridMouse.LastSelectedMapItem = null;
			History.Undo();
		}
		if(GUILayoutEx.Button("REDO", ButtonSound.yes))
		{
			if(GridMouse.Instance) GridMouse.LastSelectedMapItem = null;
			History.Redo();
		}
		
		GUILayout.FlexibleSpace();
		GUI.changed = false;
		int cameraControl = GUILayout.SelectionGrid(selectedCameraControl, CAMERA_CONTROLS, CAMERA_CONTROLS.Length, GUI.skin.button);
		if(GUI.changed)	// a click on the chosen tool lets go of it, and the left button paints again
			selectedCameraControl = cameraControl == selectedCameraControl ? -1 : cameraControl;
		visibilityType = (VisibilityType)GUILayout.SelectionGrid((int)visibilityType, Enum.GetNames(typeof(VisibilityType)), 4, Skins.DesignSkin.VisibilityGroupButton);
		Rulebook.previewSun = GUILayout.Toggle(Rulebook.previewSun, "SUN", Skins.DesignSkin.PreviewSunButton);
		Rulebook.previewFog = GUILayout.Toggle(Rulebook.previewFog, "FOG", Skins.DesignSkin.PreviewFogButton);
		Rulebook.showGizmos = GUILayout.Toggle(Rulebook.showGizmos, "GIZMOS", Skins.DesignSkin.ShowGizmosButton);
		Rulebook.showTriggers = GUILayout.Toggle(Rulebook.showTriggers, "TRIGGERS", Skins.DesignSkin.ShowTriggerButton);
		machinimaMode = GUILayout.Toggle(machinimaMode, "MACHINIMA");
		
		Rect r = GUILayoutEx.FullscreenButton(Skins.AtmoSkin.MMButtonFullScreen, Skins.AtmoSkin.MMButtonWindowed);
		if(Event.current.type == EventType.Repaint)
		{
			// GridMouse compares it with Input.mousePosition, whose y goes up from the bottom
			fullscreenButtonRect = new Rect(r.x, Screen.height - r.yMax, r.width, r.height);
		}
		
		GUILayout.EndHorizontal();
		GUILayout.EndArea();
	}
	
	void DrawPalette()
	{
		if(mapItems.Count == 0)
			return;
		
		List<ItemCategory> categories = new List<ItemCategory>(mapItems.Keys);
		categories.Sort();
		string[] names = new string[categories.Count];
		for(int i = 0; i < names.Length; i++)
			names[i] = categories[i].ToString().ToUpper();
		selectedCategory = Mathf.Clamp(selectedCategory, 0, names.Length - 1);
		
		Rect area = new Rect(0, Screen.height - 150, Screen.width, 150);
		GUILayout.BeginArea(area);
		selectedCategory = GUILayout.SelectionGrid(selectedCategory, names, names.Length, GUI.skin.button);
		paletteScroll = GUILayout.BeginScrollView(paletteScroll);
		GUILayout.BeginHorizontal();
		GameObject brush = GridMouse.Instance ? GridMouse.Instance.Brush : null;
		foreach(string name in mapItems[categories[selectedCategory]])
		{
			MapItem mi = AtmoResources.GetComponentFromResource<MapItem>(name);
			if(mi == null)
				continue;
			bool active = brush != null && AtmoResources.GetResourceName(brush) == name;
			string tooltip = string.IsNullOrEmpty(mi.title) ? name : mi.title;
			if(CustomWidgets.DrawMapItemToggle(active, mi, mi.icon != null ? mi.icon : mi.icon2, tooltip, area) != active && GridMouse.Instance)
				GridMouse.Instance.Brush = active ? null : AtmoResources.Get(name);
		}
		GUILayout.EndHorizontal();
		GUILayout.EndScrollView();
		GUILayout.EndArea();
	}
	
	void DrawPictureFrame()
	{
		// The frame has the screenshot's 400x280 proportions
		float height = Mathf.Min(Screen.height - 120f, (Screen.width - 40f) * 0.7f);
		Rect frame = new Rect((Screen.width - height / 0.7f) * 0.5f, (Screen.height - height) * 0.5f - 30f, height / 0.7f, height);
		GUI.Box(frame, string.Empty);
		
		GUILayout.BeginArea(new Rect(frame.x, frame.yMax + 10, frame.width, 40));
		GUILayout.BeginHorizontal();
		GUILayout.Label("Move the camera to frame your level.");
		GUILayout.FlexibleSpace();
		if(!capturingPicture && GUILayoutEx.Button("CANCEL", ButtonSound.no))
		{
			takingPicture = false;
			OpenPublishDialog();
		}
		if(!capturingPicture && GUILayoutEx.Button("CAPTURE", ButtonSound.yes))
		{
			captureRectLocal = frame;
			capturingPicture = waitingForCapture = true;
		}
		GUILayout.EndHorizontal();
		GUILayout.EndArea();
	}
	
	void OpenDialog(Popup.Draw draw, float width, float height)
	{
		if(dialog)
			dialog.Close();
		dialog = Popup.Create(this, draw, new Rect((Screen.width - width) * 0.5f, (Screen.height - height) * 0.5f, width, height), DialogBehaviour.IsModal);
	}
	
	#endregion
	
	#region Drafts
	
	DialogAction SaveDraftDialog(Popup popup)
	{
		DialogAction action = DialogAction.None;
		
		GUILayoutEx.DrawTitle(popup.area, "Save Draft");
		GUILayoutEx.BeginDialog(popup.area);
		GUILayout.Label("Draft name:");
		draftName = GUILayout.TextField(draftName, 40, Skins.DesignSkin.TextField);
		GUILayoutEx.EndDialog();
		
		GUILayoutEx.BeginDialogButtonArea(popup.area);
		if(GUILayoutEx.Button("CANCEL", ButtonSound.no))
			action = DialogAction.Close;
		if(StringUtils.IsValidName(draftName) && GUILayoutEx.Button("SAVE", ButtonSound.yes))
		{
			MapInfo draft = new MapInfo(draftName);
			draft.isDraft = true;
			Map.Instance.StartCoroutine(Map.SaveDraft(draft, false, OnDraftSaved));
			action = DialogAction.Close;
		}
		GUILayoutEx.EndDialogButtonArea();
		
		return action;
	}
	
	void OnDraftSaved()
	{
		Interface.ShowMessage("Save Draft", "\"" + draftName + "\" is saved.");
	}
	
	/// <summary>
	/// Drafts are files in the drafts folder, or (browser) the names listed in SavedDrafts.
	/// </summary>
	static List<string> GetDraftNames()
	{
		List<string> names = new List<string>();
		if(Game.IsBrowserClient)
		{
			if(PlayerPrefs.HasKey("SavedDrafts"))
				names.AddRange(PlayerPrefs.GetString("SavedDrafts").Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries));
		}
		else if(Directory.Exists(MapSerializer.DraftsPath))
		{
			foreach(string file in Directory.GetFiles(MapSerializer.DraftsPath, "*.atmo"))
				names.Add(Path.GetFileNameWithoutExtension(file));
		}
		names.Sort();
		return names;
	}
	
	DialogAction LoadDraftDialog(Popup popup)
	{
		DialogAction action = DialogAction.None;
		
		GUILayoutEx.DrawTitle(popup.area, "Load Draft");
		GUILayoutEx.BeginDialog(popup.area);
		draftsScroll = GUILayout.BeginScrollView(draftsScroll);
		foreach(string name in drafts)
		{
			if(GUILayout.Button(name, name == selectedDraft ? Skins.DesignSkin.SelectedListItem : Skins.DesignSkin.ListItem))
				selectedDraft = name;
		}
		GUILayout.EndScrollView();
		GUILayoutEx.EndDialog();
		
		GUILayoutEx.BeginDialogButtonArea(popup.area);
		if(GUILayoutEx.Button("CANCEL", ButtonSound.no))
			action = DialogAction.Close;
		if(GUILayoutEx.Button("BACKUP", ButtonSound.yes))
		{
			LoadBackupDraft();
			action = DialogAction.Close;
		}
		if(selectedDraft != string.Empty && GUILayoutEx.Button("LOAD", ButtonSound.yes))
		{
			// A draft is a new level until it is published
			Map.currentMap = null;
			isEditing = isOverwriting = false;
			draftName = selectedDraft;
			Map.LoadLocal(selectedDraft, true, false, false);
			if(Map.LastLoadDraftError != string.Empty)
				Interface.ShowErrorLite("Load Draft");
			action = DialogAction.Close;
		}
		GUILayoutEx.EndDialogButtonArea();
		
		return action;
	}
	
	#endregion
	
	#region Test and publish
	
	void Test()
	{
		string[] needed = Rulebook.GetItemsNeeded(false);
		if(needed.Length > 0)
		{
			Interface.ShowMessage("Test Level", "The level still needs: " + string.Join(", ", needed));
			return;
		}
		AutoSave();
		testCount++;
		startTestTime = Time.realtimeSinceStartup;
		Rulebook.GameMode = GameMode.Test;
		Game.SwitchToIngame();
		Map.Restore();
	}
	
	/// <summary>
	/// Guests are asked to register and unverified accounts get the verification message; the
	/// level must be playable before the publish dialog opens.
	/// </summary>
	void Publish()
	{
		if(Game.CheckGuestMode())
			return;
		if(!User.LocalPlayerInfo.IsVerified)
		{
			Interface.ShowVerifiedRestriction();
			return;
		}
		if(!Map.IsValidToPlay)
		{
			string[] needed = Rulebook.GetItemsNeeded(false);
			Interface.ShowMessage("Publish Level", needed.Length > 0 ? "The level still needs: " + string.Join(", ", needed)
				: "The level uses too few or too many capacity points.");
			return;
		}
		if(draftName == string.Empty)
			draftName = Map.CurrentMapName;
		if(Map.currentMap != null)
		{
			publishDescription = Map.currentMap.description != null ? Map.currentMap.description : string.Empty;
			publishEditMode = Map.currentMap.editMode;
		}
		OpenPublishDialog();
	}
	
	void OpenPublishDialog()
	{
		OpenDialog(PublishDialog, 500, 480);
	}
	
	DialogAction PublishDialog(Popup popup)
	{
		DialogAction action = DialogAction.None;
		MapInfo map = Map.currentMap;
		
		GUILayoutEx.DrawTitle(popup.area, "Publish Level");
		GUILayoutEx.BeginDialog(popup.area);
		GUILayout.Label("Name:");
		draftName = GUILayout.TextField(draftName, 40, Skins.DesignSkin.TextField);
		GUILayout.Label("Description:");
		publishDescription = GUILayout.TextArea(publishDescription, GUILayout.Height(60));
		GUILayout.Label("Who can edit it:");
		publishEditMode = (MapEditMode)GUILayout.SelectionGrid((int)publishEditMode, Enum.GetNames(typeof(MapEditMode)), 3, GUI.skin.button);
		if(!isEditing && map != null && map.id > 0)
			isOverwriting = GUILayout.Toggle(isOverwriting, "Replace the published level");
		
		GUILayout.BeginHorizontal();
		GUILayout.Label(mapScreenshot != null ? (Texture)mapScreenshot : Interface.ScreenshotNotFoundBig, GUILayout.Width(200), GUILayout.Height(140));
		if(GUILayoutEx.Button("TAKE PICTURE", ButtonSound.yes))
		{
			takingPicture = true;
			action = DialogAction.Close;
		}
		GUILayout.EndHorizontal();
		GUILayoutEx.EndDialog();
		
		GUILayoutEx.BeginDialogButtonArea(popup.area);
		if(GUILayoutEx.Button("CANCEL", ButtonSound.no))
			action = DialogAction.Close;
		if(mapScreenshot != null && StringUtils.IsValidName(draftName) && GUILayoutEx.Button("PUBLISH", ButtonSound.yes))
		{
			if(map == null || (!isEditing && !isOverwriting))
			{
				map = new MapInfo(draftName);
				map.designerId = Net.LoginId;
				map.designerName = Net.LoginName;
			}
			map.name = draftName;
			map.description = publishDescription;
			map.editMode = publishEditMode;
			map.isDraft = false;
			if(map.ImageOverview != mapScreenshot)
				map.ImageOverview = mapScreenshot;
			Map.currentMap = map;
			Map.SetMapConfig(map.configInfo);
			Map.Upload(map);
			publishing = Map.IsUploading;
			action = DialogAction.Close;
		}
		GUILayoutEx.EndDialogButtonArea();
		
		return action;
	}
	
	#endregion
}
