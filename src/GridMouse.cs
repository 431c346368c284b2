/*
 * Runs the level editor's mouse and keyboard tools: each Update reads input, raycasts the mouse
 * against the world and against the grid plane, and works out a brush position and rotation that
 * painting, erasing, picking, copying and pasting then use. One static instance, set in Awake,
 * backs the static accessors, and several of them use it without a null check. The grid's
 * orientation and floor live in gridRotation, floorCentered and gridCustomHeight. UpdateTransforms
 * turns them into the grid, selector and camera-target transforms at the end of every frame,
 * easing each towards its target. The brush is a non-physical copy of a prefab parented under this
 * object, and copied items wait as children of selectionBundle until pasted. The properties,
 * picker and conditions popups share the brush mode and a remembered properties source, so the
 * properties dialog can come back after a pick.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.IO;
using System.Linq;


/// <summary>
/// Expects selector, selection, selectionBundle and grid to be assigned in the scene; grid needs a
/// collider, because Update raycasts against grid.collider every frame the mouse is usable.
/// </summary>
public class GridMouse : MonoBehaviour
{
	// State
	public enum BrushMode {
		/// <summary>
		/// normal paints the brush prefab. waypoint also links each painted waypoint to the one
		/// painted before it. cameraWaypoint gives the camera free input and places waypoints at
		/// the camera. The three pick modes feed the picker popup. fill paints the brush over the
		/// items Map.GetMagic returns around the brush cell.
		/// </summary>
		normal,
		waypoint,
		cameraWaypoint,
		pickArea,
		pickCell,
		pickObject,
		fill
	}

	/// <summary>
	/// The cell marker drawn on the grid; its position eases towards selectorPosition and its
	/// rotation copies gridRotation.
	/// </summary>
	public Transform selector;
	/// <summary>
	/// The area box: its position and localScale form the Bounds used for copy, cut, delete and
	/// pickArea. Its own renderers are hidden in Awake, and selectionVisible draws it instead.
	/// </summary>
	public Transform selection;
	/// <summary>
	/// Used only by Copy, to keep the paste origin of a multi-item copy inside this collider's
	/// bounds.
	/// </summary>
	public Collider selectionCollider;
	/// <summary>
	/// Parent of the clipboard clones made by Copy. When it has any children, Update pastes them
	/// instead of painting the brush.
	/// </summary>
	public Transform selectionBundle;
	public Transform grid;
	public AxisGizmo axisGuizmo;
	public float mousePanSpeed = 0.3f;
	public float keyboardPanSpeed = 0.1f;
	private float scaleSpeed = 0.1f;
	/// <summary>
	/// Floor index of the grid, counted in cells along GridNormal from Map.center. Every write
	/// through the Floor setter clamps it to gridBounds.
	/// </summary>
	private int floorCentered = -40;
	/// <summary>
	/// Filled when an object is clicked in pickObject mode with the conditions of the field being
	/// edited. ConditionsDialog reads it and ConditionsDialogClosed clears it.
	/// </summary>
	public static FieldInstance[] objectConditions;
	/// <summary>
	/// Bundle of the item that ColorizeMapItem tinted; null again once that item is restored.
	/// </summary>
	private static Bundle selectedBundle = null;
	
	public float gridSpeed = 10f;
	/// <summary>
	/// Lift of the grid plane above its floor. Update subtracts it from grid hits, so hit points
	/// land on the floor itself.
	/// </summary>
	public float gridSteadyHeight = 0.1f;
	private float gridCustomHeightSpeed = 0.05f;
	/// <summary>
	/// Handed to the camera as headFromGravity in every mode except cameraWaypoint.
	/// </summary>
	public bool useGravityNormal;

	Vector2 scrollViewPos = new Vector2();
	public float positionCatchSpeed = 15f;
    /// <summary>
    /// Target up of the brush. UpdateTransforms turns gridRotation onto it to get
    /// brushBaseRotation.
    /// </summary>
    private Vector3 brushNormal = Vector3.up;
	private Vector3 brushPosition = Vector3.zero;
	private Quaternion brushBaseRotation = Quaternion.identity;
	private Quaternion brushRotation = Quaternion.identity;
	/// <summary>
	/// User rotation on top of brushBaseRotation; brushRotation = brushBaseRotation *
	/// brushCustomRotation, recomputed every frame.
	/// </summary>
	private Quaternion brushCustomRotation = Quaternion.identity;
	public float brushRotationSpeed = 2.5f;
	public float brushRotationCatchSpeed = 10f;
	
	/// <summary>
	/// After a copy, true only when every copied item allows free placement and none has a
	/// Waypoint. It then lets the clipboard take helper-object positions and scroll rotation.
	/// </summary>
	bool selectionCanBeFreePlaced = false;	
	public Mesh movingPlatformDirectionMesh;
	public Material movingPlatformDirectionMaterial;
	
	/// <summary>
	/// Target position of the selector. It stays on the grid plane, lifted by gridSteadyHeight.
	/// </summary>
	Vector3 selectorPosition = Vector3.zero;
	float brushScale = 1f;
	public float brushScaleSpeed = 10f;
	private Bounds gridBounds;
	/// <summary>
	/// Extra offset along GridNormal inside the current floor. It is forced to zero unless the
	/// brush or clipboard can be free-placed, and kept within 0 to CellSize minus
	/// gridCustomHeightSpeed by the Q/E scroll handling.
	/// </summary>
	private float gridCustomHeight = 0;
	
	/// <summary>
	/// Set to 2 when Q or E is scrolled, and lowered in each frame where neither key is held.
	/// UpdateCameraInput steps floors on a Q/E release only at zero. So the release that ends a
	/// scroll turns 2 into 1 in that same frame and causes no extra floor step.
	/// </summary>
	private int mustReleaseFloorKeys;
	
	/// <summary>
	/// Frame countdown. While above zero, the mouse tools are skipped. Update sets it to 2 whenever
	/// the mouse is outside the viewport or over a blocking popup, and SkipDrawing sets it from
	/// outside.
	/// </summary>
	private static int skipDrawing = 0;

	/// <summary>
	/// Target grid rotation, kept axis-aligned by the GridNormal setter and UpdateTransforms.
	/// gridPosition is derived from it every frame.
	/// </summary>
	private Quaternion gridRotation;
	private Vector3 gridPosition;
	/// <summary>
	/// Corners of the area drag. When they are equal and the mode is not pickArea, UpdateSelection
	/// empties the clipboard and hides the box.
	/// </summary>
	private Vector3 selectionEnd;
	private Vector3 selectionBegin;
	/// <summary>
	/// Copy of the selection object with its renderers switched on, made in EnableSelection. It
	/// eases towards the real selection box and is destroyed when the box is hidden.
	/// </summary>
	private GameObject selectionVisible;
	/// <summary>
	/// Shared materials saved per renderer name by ColorizeMapItem. Renderers with the same name
	/// share one entry, and the first one saved is kept.
	/// </summary>
	private static Dictionary<string, Material[]> oldMaterials = new Dictionary<string,Material[]>();
	private MapItem _lastSelectedMapItem;

	/// <summary>
	/// The getter is null-safe, but the setter needs instance. A non-null value first clears the
	/// area selection. Any value restores the old item's materials; SelectObject tints the new
	/// item, not this setter.
	/// </summary>
	public static MapItem LastSelectedMapItem {
		get						{ return instance != null ? instance._lastSelectedMapItem : null; 	}
		set
		{
			if(value != null) instance.ClearSelection();
			instance.ColorizeMapItem(instance._lastSelectedMapItem, false);
			instance._lastSelectedMapItem = value;
		}
	}

	/// <summary>
	/// Turns the selected item into the brush by loading the prefab named by its ResourceName, then
	/// deselects it. Returns false when nothing is selected.
	/// </summary>
	public static bool SetLastSelectedMapItemAsBrush() 
	{
		MapItem mi = LastSelectedMapItem;
		if(mi == null) return false;
		instance.Brush = AtmoResources.Get(mi.ResourceName);
		LastSelectedMapItem = null;
		return true;
	}
	
	public MapItem lastSetMapItem = null;
	private BrushMode brushMode = BrushMode.normal;
	
	/// <summary>
	/// Switching into waypoint mode from any other mode drops the chain of painted waypoints. The
	/// glow effect is on only while picking objects.
	/// </summary>
	public BrushMode BrushSetMode 
	{ 
		get	{ return brushMode; }
		set
		{
			if(value == BrushMode.waypoint && brushMode != BrushMode.waypoint) {
				lastSetMapItem = null;
				ClearBrushWaypointConnections();
			}
			if(FunkyGlowingThingsEffect.Instance) 
				FunkyGlowingThingsEffect.Instance.enabled = value == BrushMode.pickObject;
			brushMode = value; 
		}
	}
	
	/// <summary>
	/// In these modes Update keeps the mouse tools running while a popup is drawn, so clicks in the
	/// scene reach the picker.
	/// </summary>
	public bool BrushSetModeUsesPopup 
	{
		get {
			return brushMode == BrushMode.pickArea || brushMode == BrushMode.pickCell || brushMode == BrushMode.pickObject;
		}
	}
	
	MapItem propertiesSource = null;
	/// <summary>
	/// lastPaintPosition and this flag stop a held button from painting or erasing the same spot
	/// again every frame. The flag is reset in any frame without a mouse action.
	/// </summary>
	bool ignoreLastPaintPosition = false;
	Vector3 lastPaintPosition = Vector3.zero;
	
	private GameObject cameraTarget = null;
	private GameObject brushPrefab = null;
	private MapItem brushMapItem = null;
	private GameObject brushInstance = null;
	/// <summary>
	/// Set when R is held while scrolling, so the release of R does not also do a 90 degree step.
	/// It clears once R is up.
	/// </summary>
	private bool brushRotationSkipKeyRelease = false;
	
	static public Bundle SelectedBundle {
		get {return selectedBundle;}
	}
	
	/// <summary>
	/// Ends the waypoint chain. It also makes the brush's own preview Waypoint record history and
	/// drop itself from the destinations of other waypoints.
	/// </summary>
	private void ClearBrushWaypointConnections()
	{
		lastSetMapItem=null;
		if(brushInstance) {
			Waypoint w = brushInstance.GetComponent<Waypoint>();
			if(w) {
				w.UpdateHistory();
				w.RemoveFromDestinations();
			}
		}
	}
	
	/// <summary>
	/// The getter is the grid's normalized up. The setter rotates gridRotation by the shortest turn
	/// from its current up to MathfEx.ToAxis(value), then passes the whole rotation through ToAxis
	/// again, so reading back can give a different vector than the one assigned.
	/// </summary>
	public Vector3 GridNormal
	{
		get {
			return MathfEx.QuaternionUp(gridRotation).normalized;
		}
		set
		{
			gridRotation = Quaternion.FromToRotation(MathfEx.QuaternionUp(gridRotation), MathfEx.ToAxis(value)) * gridRotation;
			gridRotation = MathfEx.ToAxis(gridRotation);
		}
	}
	
	public Vector3 GridPosition {
		get {
			return gridPosition;
		}	
	}

	/// <summary>
	/// Size of gridBounds in cells. Awake makes it 100 cells on every side.
	/// </summary>
	public Vector3 GridSize 
	{
         get { return gridBounds.size/Map.CellSize; }
	}

	/// <summary>
	/// Reads true only when every renderer under grid, inactive ones included, is enabled. Writing
	/// sets them all at once, so a mixed state reads as hidden.
	/// </summary>
	public bool GridVisible
	{
		get
		{
			bool visible = true;
			foreach(Renderer r in grid.GetComponentsInChildren(typeof(Renderer), true)) {
				visible = visible && r.enabled;
			}
			return visible;
		}
		set {
			foreach(Renderer r in grid.GetComponentsInChildren(typeof(Renderer), true)) {
				r.enabled = value;
			}				
		}
	}
	
	/// <summary>
	/// The limits are gridBounds projected on the normal, in cells. For a negative normal the two
	/// projections swap sign; for example, with CellSize 1 and Map.center at the origin, min -50
	/// and max 50 become 50 and -50, and the swap gives the range -51 to 49.
	/// </summary>
	public int Floor
	{
		get { return floorCentered; }
		set {
			int min = Mathf.RoundToInt( Vector3.Dot(GridNormal, gridBounds.min) / Map.CellSize );
			int max = Mathf.RoundToInt( Vector3.Dot(GridNormal, gridBounds.max) / Map.CellSize );
			if(min > max) {int t=max; max=min-1; min=t-1;}
			floorCentered = Mathf.Clamp(value, min, max);
		}
	}
	
	/// <summary>
	/// Floor of the selector counted from the bounds' low side, less one when any component of
	/// GridNormal is negative.
	/// </summary>
	public int FloorNumber
	{
		get
		{
			int orientationOffset = (GridNormal.x < 0 || GridNormal.y < 0 || GridNormal.z < 0)? 1 : 0;
			return GetFloorFromBoundsAt(selector.transform.position) - orientationOffset;
		}
	}
	
	/// <summary>
	/// Projects the offset from Map.center onto the normal and rounds down to whole cells. With
	/// CellSize 2, offsets of 5 and -1 along the normal give floors 2 and -1.
	/// </summary>
	public int GetFloorAt(Vector3 position, Vector3 gridNormal)
	{
		return (int) Mathf.Floor(Vector3.Dot(gridNormal, position - Map.center) / Map.CellSize);
	}
	public int GetFloorAt(Vector3 position)
	{
		return GetFloorAt(position, GridNormal);
	}
	/// <summary>
	/// Same idea as GetFloorAt, but measured from gridBounds.min. The result is clamped between
	/// zero and the rounded extent of gridBounds.size along the normal.
	/// </summary>
	public int GetFloorFromBoundsAt(Vector3 position)
	{
		int floor = Mathf.FloorToInt( Vector3.Dot(GridNormal, position - Map.center - gridBounds.min ) / Map.CellSize);
		
		// don't ask me why but the following line fixes a concern when is downside on half
		float maxAxis = Vector3.Dot(GridNormal, Vector3.one);
		// The sum of the normal's components is negative only for negative normals. For example,
		// (0,-1,0) gives -1, so the floor count is negated.
		if(maxAxis < 0) floor = -floor;
		
		return Mathf.Clamp(floor , 0, Mathf.Abs((int) Mathf.RoundToInt(Vector3.Dot(GridNormal, gridBounds.size))));
	}
	
	/// <summary>
	/// Clearing the source while one was set also puts the brush back into normal mode, which ends
	/// any pick in progress.
	/// </summary>
	public static MapItem PropertiesSource {
		get { return instance.propertiesSource;}
		set 
		{
			if(value == null && instance.propertiesSource != null) instance.BrushSetMode = BrushMode.normal;
			instance.propertiesSource = value;
		}
	}
	
	public Vector3 CameraTargetPosition 
	{
		get { return cameraTarget.transform.position; }
		set {cameraTarget.transform.position = value;}
	}
	
	/// <summary>
	/// A null object resets the view: the camera target goes to the origin, the grid turns against
	/// gravity and the floor goes back to -40. Otherwise the camera centers on the item's
	/// AssignedPosition (or the object's center if it has no MapItem), with the object's up as grid
	/// normal.
	/// </summary>
	public static void CenterCameraOn(GameObject go)
	{
		if(instance == null){ DebugEx.LogError("CenterCameraOn, GridMouse instance is null"); return; }
		if(go == null) {
			if(instance == null){ DebugEx.LogError("CenterCameraOn, GridMouse instance is null"); return; }
			FollowCamera cam = FollowCamera.Instance;
			instance.CameraTargetPosition = Vector3.zero ;
			instance.GridNormal = -Map.gravity.normalized;
			instance.Floor = -40;// the original value
			if(cam) {
				cam.currentX = -30f;
				cam.currentY = -30f;
				cam.distance = cam.distanceMax;
			}
		} else {
			MapItem mi = go.GetComponent<MapItem>();
			Vector3 position = (mi == null)? go.Center() : mi.AssignedPosition;
			CenterCameraOn(position, go.transform.up, instance.GetFloorAt(position));
		}
	}
	
	/// <summary>
	/// Moves the camera target and grid to the position. The orbit angles are moved by -30 from
	/// wherever they were, and the distance is set to 10.
	/// </summary>
	public static void CenterCameraOn(Vector3 position, Vector3 gridNormal, int floor)
	{
		if(instance == null){ DebugEx.LogError("CenterCameraOn, GridMouse instance is null"); return; }
		FollowCamera cam = FollowCamera.Instance;
		instance.CameraTargetPosition = position ;
		instance.GridNormal = gridNormal;
		instance.Floor = floor;
		if(cam) {
			cam.currentX -= 30f;
			cam.currentY -= 30f;
			cam.distance = 10;
		}
	}
	
	public static Vector3 BrushPosition {
		get { return Instance.brushPosition; }
	}	
	public static Quaternion BrushRotation {
		get { return Instance.brushRotation; }
	}

	/// <summary>
	/// The new brush takes over the old brush's pose, or the selector's pose when there was none,
	/// so it does not jump. Scale and custom rotation are reset, the area selection and clipboard
	/// are cleared, and the mode becomes waypoint only if the prefab carries a Waypoint.
	/// </summary>
	public GameObject Brush
	{
		get {return brushPrefab;}

		set {
			Vector3 pos;Quaternion rot;
			if(brushInstance) {
				pos = brushInstance.transform.position; 
				rot = brushInstance.transform.rotation;
				Destroy(brushInstance);brushInstance=null;
			} else {
				pos = selector.transform.position; 
				rot = selector.transform.rotation;
			}
			brushScale = 1f;
			ClampBrushRotation();
			brushCustomRotation = Quaternion.identity;
			
			ClearSelection();
			// Deselecting here also restores the tinted item's materials.
			LastSelectedMapItem = null;
			
			brushPrefab = value;
			
			ClearBrushWaypointConnections();
			
			if(brushPrefab != null) {
				// Instantiate a brush
				brushInstance = (GameObject)Instantiate(brushPrefab);
				brushInstance.transform.position = pos;
				brushInstance.transform.rotation = rot;
				// Parenting under this object ties the brush's lifetime to the editor and puts it
				// with selectionVisible.
				brushInstance.transform.parent = transform;
				brushMapItem = brushInstance.GetComponent<MapItem>();
				
				// Send OnBrushInstantiated message to everything in the brush prefab
				brushInstance.BroadcastMessage("OnBrushInstantiated", null, SendMessageOptions.DontRequireReceiver);
				
				// deactive all networks because colliders and everything is destroyed on instantiate
				foreach(NetworkViewEx g in brushInstance.GetComponentsInChildren<NetworkViewEx>(true)) g.enabled = false;
				// Triggers and disabled gravity keep the preview from pushing or falling onto map
				// items. Update also moves it to the ignore-raycast layer every frame.
				foreach(Collider c in brushInstance.GetComponentsInChildren<Collider>(true)) c.isTrigger = true;
				foreach(Rigidbody r in brushInstance.GetComponentsInChildren<Rigidbody>(true)) Gravitable.SetGravity(r.gameObject, false);
				
				foreach (BaseProp p in brushInstance.GetComponentsInChildren<BaseProp>(true)) 
				{
					// Only Waypoint and MovingPlatform props stay enabled. Update later reads the
					// brush's Waypoint to draw the link to the next painted waypoint.
					if(p as Waypoint == null && p as MovingPlatform == null) p.enabled = false;
				}
				BrushSetMode = (brushPrefab.GetComponent<Waypoint>() != null)? BrushMode.waypoint : BrushMode.normal;
			} else {				
				BrushSetMode = BrushMode.normal;
				brushMapItem = null;
			}
		}
	}

    /// <summary>
    /// Set in Awake; if more than one GridMouse wakes, the last one wins.
    /// </summary>
    private static GridMouse instance = null;
    public static GridMouse Instance {
        get { return instance; }
    }

	/// <summary>
	/// Updated on each Layout event in OnGUI: true for a click count of 2 or 3. Update uses it to
	/// select without holding P.
	/// </summary>
	private bool doubleClicked=false;

	/// <summary>
	/// Builds gridBounds as a cube 100 cells wide centered on Map.center. With CellSize 1 that is
	/// center ± 50, which is what the Floor clamp works against.
	/// </summary>
	void Awake()
	{
		instance = this;
		
		// Create a target for the camera
		cameraTarget = new GameObject("CameraTarget");
		cameraTarget.transform.position = Map.center;
		cameraTarget.transform.parent = transform.parent;

		int gridMapSize = 100;
		float gridSize = Map.CellSize * gridMapSize;
         gridBounds.min = Map.center - Vector3.one * gridSize*0.5f;
         gridBounds.max = Map.center + Vector3.one * gridSize*0.5f;
		
		gridRotation = grid.rotation;
		// The grid's starting scene pose becomes the target, so the first UpdateTransforms does
		// not swing it.
		gridPosition = grid.position;
	
		foreach(Renderer r in selection.GetComponentsInChildren<Renderer>(true)) {
			r.enabled = false;
		}
	}
    public static Popup PropertiesPopup {
        get {
            if(instance) 
                return instance.propertiesPopup;
            return null;
        }
    }
	
	/// <summary>
	/// While the loading screen is up, key and mouse events are used up here, so GUI controls
	/// underneath never see them.
	/// </summary>
	void OnGUI()
	{
		if(LoadingScreen.IsShown) { 
			if(Event.current.isKey || Event.current.isMouse) {
				Event.current.Use();
			}
		}
		if(Event.current.type == EventType.Layout) {
			doubleClicked = Event.current.clickCount > 1 && Event.current.clickCount < 4;
		}
	}

	void OnEnable()
	{
		BrushSetMode = BrushMode.normal;
		ClearSelection();
	}
	
	/// <summary>
	/// Saved when the properties popup hands over to the picker popup, so ClosePickerPopup can
	/// reselect the item and reopen its dialog. A width of -1 means no area is saved.
	/// </summary>
	static private MapItem lastPropertiesSource = null; 
	static private Rect lastPropertiesArea = new Rect(0,0,-1,-1);
	
	void OnDisable()
	{
		lastPropertiesSource = null;
		ClosePickerPopup();
	}

	/// <summary>
	/// Mouse position in GUI coordinates (y counted from the top), which is the space popup areas
	/// use.
	/// </summary>
	static private Vector3 screenMousePosition;

	/// <summary>
	/// Static, so a repaint does not start a second picker popup while the first is open;
	/// ClosePickerPopup resets it.
	/// </summary>
	private static bool openingPickDialog=false;
	/// <summary>
	/// Makes the next UpdateTransforms snap the grid and selection box instead of easing. It is
	/// cleared there after use.
	/// </summary>
	private bool gridInstantMove;
	/// <summary>
	/// Set by MoveGridTo, so the next UpdateTransforms leaves the grid transform where MoveGridTo
	/// put it for one frame.
	/// </summary>
	private bool gridCustomPosition;
	/// <summary>
	/// After a click on the axis gizmo, all input is ignored until no key or button is held, so the
	/// same press does not also paint.
	/// </summary>
	private bool mustReleaseButtons;
	/// <summary>
	/// Records whether the current drag began inside the viewport. A drag that began outside keeps
	/// the tools blocked until the buttons are released.
	/// </summary>
	private bool firstClickInsideViewport = false;
	private bool wasMouseClicking = false;
	/// <summary>
	/// Set when this frame's raycasts found a brush position. It is cleared each frame before they
	/// run, so a frame without a hit uses the fallback that projects onto the grid plane.
	/// </summary>
	private bool wasValidBrushPosition = false;

	/// <summary>
	/// Order per frame: bail out for dialogs, update skipDrawing and the camera mode, handle states
	/// where the brush is not in use, then the axis gizmo, then the raycasts and brush position.
	/// Tools are then tried by priority: N, L, P or double click, H, pan and orbit, Ctrl erase,
	/// right-button erase, Delete, left-button paint, then the C/R/Q/E adjustments. Rotation steps,
	/// undo, redo, copy and delete run after that, and UpdateCameraInput and UpdateTransforms
	/// always close the frame.
	/// </summary>
	void Update()	
	{	
		if(LoadingScreen.IsShown || Login.loginDialog != null || (Game.DevMode && DebugEx.ShowDebugGUI)) return;

		if (Game.DevMode) DebugEx.Log(selector.gameObject, selector.position.ToString());
		if (brushMode == BrushMode.pickArea)   Cursor.Show(CursorType.pickArea, 1);
		if (brushMode == BrushMode.pickCell)   Cursor.Show(CursorType.pickCell, 1);
		
		// Input.mousePosition counts y from the bottom; flipping it lets it be tested against
		// popup rects.
		screenMousePosition = new Vector3(Input.mousePosition.x, Screen.height - Input.mousePosition.y, 0f);
		
		// Any of these blocks the mouse tools for this frame and the next. The counter then runs
		// down one per frame once the mouse is clear.
		if ((Camera.main && !Camera.main.pixelRect.Contains(Input.mousePosition))
		|| (Design.fullscreenButtonRect.Contains(Input.mousePosition) && !Game.IsInFullscreen)
		|| (Popup.IsDrawingPopup && !BrushSetModeUsesPopup)) {
			skipDrawing = 2;
		} else if (propertiesPopup && propertiesPopup.area.Contains(screenMousePosition)) {
			skipDrawing = 2;
		} else if (skipDrawing > 0) --skipDrawing;
		
		FollowCamera cam = FollowCamera.Instance;
		cam.visibilityCastCheck = DebugEx.Instance.debugDesignCameraVisibilityCastCheck;
		cam.distanceMax = 100;
		
		float mouseX = Input.GetAxis("Mouse X");
		float mouseY = Input.GetAxis("Mouse Y");
		
		// Mouse delta turned into world movement in the camera's frame and scaled by zoom.
		// Subtracting it from the camera target drags the view with the cursor.
		var mouseMovement = cam.IncrementByZoom(cam.TransformDirection(mouseX, mouseY, true) * mousePanSpeed);
		
		// In cameraWaypoint mode the camera handles its own input and has no target. In every
		// other mode it follows cameraTarget and its head stays on GridNormal.
		if (brushMode == BrushMode.cameraWaypoint) {
		   cam.target = null;
		   cam.handleInput = true;
		   cam.headFromGravity = false;
		   FollowCamera.UpdateRequest();
		} else {
		   cam.handleInput = false;
		   cam.headNormal = GridNormal;
		   cam.headFromGravity = useGravityNormal;
		   // When the camera was following something else and it is a character, the target and
		   // floor jump to that character. Otherwise the camera is asked to move instantly, and in
		   // both cases the grid snaps.
		   if(cam.target != cameraTarget.transform) {
			    if(cam.target && cam.target.GetComponentInChildren<CharacterBehaviour>()) {
					cameraTarget.transform.position = cam.target.position;
					Floor = GetFloorAt(cameraTarget.transform.position);
			    } else
					cam.InstantMoveRequest();
				gridInstantMove = true;
			    cam.target = cameraTarget.transform;
			}
		}
		
		// don't allow to use brush and selector tools while loading
		bool canShowBrushTools = !Map.IsBusy;
		ShowSelector(canShowBrushTools);
		ShowBrush(canShowBrushTools);
		
		bool mouseInsideViewport = Camera.main && Camera.main.pixelRect.Contains(Input.mousePosition);
		// Three mouse buttons count as clicking. The viewport test is taken only on the first
		// pressed frame, so a drag from outside stays blocked even after the cursor enters.
		bool isMouseClicking = Input.GetMouseButton(0) || Input.GetMouseButton(1) || Input.GetMouseButton(2);
		if(isMouseClicking) {
			if(!wasMouseClicking) firstClickInsideViewport = mouseInsideViewport;
			if(!firstClickInsideViewport) skipDrawing = 2;
		}
		wasMouseClicking = isMouseClicking;

		// Without a hit last frame, the selector is moved along GridNormal onto the grid plane,
		// and the brush is put on the clamped floor position just above it, so the brush does not
		// hang at a stale height.
		if(!wasValidBrushPosition) {
			// trying to even a valid brush position for a subframe
			selectorPosition -= Vector3.Project(selectorPosition, GridNormal);
			selectorPosition += Vector3.Project(gridPosition, GridNormal); 
			
			Vector3 gridSurfaceAxis = MathfEx.ToAxis(gridRotation * MathfEx.QuaternionUp(brushCustomRotation));
			Vector3 surfacePosition = Map.ClampWorldFloorPosition(selectorPosition + GridNormal * 0.01f, gridSurfaceAxis);
			brushPosition = surfacePosition;
			brushNormal = GridNormal;
		}
		wasValidBrushPosition = false;
		
		// In any other design state the brush and selector are hidden and only camera pan, orbit,
		// zoom and grid re-orientation run.
		bool shouldUseBrush = Design.State == DesignState.none;
		if(!shouldUseBrush) {
			ShowBrush(false);
			ShowSelector(false);
			if(Input.GetMouseButton(2) || (Input.GetMouseButton(0) && Input.GetKey (KeyCode.LeftShift))) {
				cameraTarget.transform.position -= mouseMovement;
			} else if(cam && Input.GetMouseButton(0)) {
				cam.ProcessOrbitInput(mouseX, mouseY);
			}
			
			if(cam) {
				if(Input.GetKeyDown(KeyCode.Z)) {
					GridNormal = -cam.transform.right;
					Floor = GetFloorAt(cam.target.position);
					gridInstantMove = true;
					gridCustomHeight = 0f;
				} else if(Input.GetKeyDown(KeyCode.X)) {
					GridNormal = cam.transform.right;
					Floor = GetFloorAt(cam.target.position);
					gridInstantMove = true;
					gridCustomHeight = 0f;
				}
			
			    if(Input.GetKey (KeyCode.LeftShift) || Input.GetKey (KeyCode.LeftAlt)) {
					// Scrolling down raises the floor and scrolling up lowers it while Shift or
					// Alt is held; otherwise the wheel zooms.
					if (Input.GetAxis ("Mouse ScrollWheel") < 0) FloorUp();
					else if (Input.GetAxis ("Mouse ScrollWheel") > 0) FloorDown();
				} else cam.ProcessDistanceInput(Input.GetAxis("Mouse ScrollWheel"));
			}
			UpdateCameraInput();
			UpdateTransforms(TimeEx.UpdateDeltaTime);
			return;
		} else {
		  // Outside the pick modes, an open Popup on this object or on Design freezes the tools,
		  // but transforms still update.
		  if(!BrushSetModeUsesPopup) {
   			if(GetComponent<Popup>() != null || Design.Instance.GetComponent<Popup>() != null) {
				ShowBrush(false);
				UpdateTransforms(TimeEx.UpdateDeltaTime);
				return;
			  }
		  }
		}
		
		Vector3 hoveringAxis = Vector3.zero;
		// The gizmo axis under the cursor, or zero when the cursor is not over it.
		if(axisGuizmo) hoveringAxis = axisGuizmo.AxisOverMouse;
		bool showHelperObjects = Input.GetKey (KeyCode.F);
		
		// change of grid visibility
        if(Input.GetKeyDown(KeyCode.G)) {
			GridVisible = !GridVisible;
		}
		
		if(mustReleaseButtons) {
			if(!Input.anyKey) mustReleaseButtons = false;
		} else if(hoveringAxis != Vector3.zero) {			
			// Right click, or Shift with left click, on an axis sets gravity along it at the map's
			// gravity strength. The Vector3.one value is left out.
			if(Input.GetMouseButtonDown(1) | (Input.GetMouseButtonDown(0) && Input.GetKey (KeyCode.LeftShift))) {
				if(hoveringAxis != Vector3.one) {
					Physics.gravity = hoveringAxis * Map.gravity.magnitude;
					mustReleaseButtons = true;
				}
			} else if(Input.GetMouseButtonDown(0)) {
				// Turns the camera to look down the chosen axis, tilted slightly against its head
				// normal so the view is not exactly edge-on.
				Vector3 wave = - cam.headNormal * 0.2f;
				cam.Forward = - hoveringAxis + wave;
				mustReleaseButtons = true;
			}
		} else if (mouseInsideViewport && skipDrawing == 0)
		{
			Ray picker = Camera.main.ScreenPointToRay(Input.mousePosition);
			RaycastHit worldHit;
			if(RaycastHitEx.RaycastDesign(picker.origin, picker.direction, out worldHit)) {
				Debug.DrawRay(worldHit.point, worldHit.normal, Color.green);
			}
			
			RaycastHit gridHit;
			if(grid.collider.Raycast(picker, out gridHit, Mathf.Infinity)) {
				// The grid plane sits gridSteadyHeight above its floor; moving the hit back down
				// puts it on the floor itself.
				gridHit.point -= grid.transform.up * gridSteadyHeight;
				Debug.DrawRay(gridHit.point, gridHit.normal, Color.red);
			}
			
			bool floatingItem = false;
			bool autoHeight = false;
			MapItem brushItem = null;
			// The clipboard, when it holds anything, decides whether free placement is allowed;
			// otherwise the brush's MapItem decides. The brush is also moved to the ignore-raycast
			// layer so the raycasts look past it.
			if(selectionBundle.childCount > 0) {
				floatingItem = selectionCanBeFreePlaced;
			} else if(brushInstance) {
				brushItem = brushInstance.GetComponent<MapItem>();
				floatingItem = brushItem.AllowFreePlace;
				autoHeight = brushItem.AllowAutoHeight;
				foreach(Transform t in brushInstance.GetComponentsInChildren(typeof(Transform), true)) {
					t.gameObject.layer = 2; //ignore raycast
				}
			}			
			
		    // if not a movable brush, can't have any custom high!
		    if(!floatingItem) gridCustomHeight = 0f;

			if(showHelperObjects) {
				Map.ForceVisibilityAllFrame();
			}
			
			// Calculate the final selector brush Position
			bool wasValid = false;
			bool wasItemFreePlaced = false;
			brushNormal = GridNormal;
			Vector3 hitPosition = this.brushPosition;
			Vector3 hitNormal = Vector3.zero;
			if(worldHit.collider != null) {
				if((brushInstance != null || selectionBundle.childCount > 0)) if(showHelperObjects)
				{
					// With F held and a brush or clipboard in use, a world hit wins when the grid
					// is hidden, missed, or farther away than the world hit. The brush then sits
					// on the surface, lifted by gridCustomHeight.
					if(!GridVisible || gridHit.collider == null || gridHit.distance > worldHit.distance)
					{
						// Normal free placed mode (helper objects).
						hitPosition = worldHit.point + worldHit.normal * gridCustomHeight;
						hitNormal = worldHit.normal;
						wasValid = true;
					}
				}
			}
			if(!wasValid) {
				// Normal paint mode.
				if(gridHit.collider != null) {
					hitPosition = gridHit.point;
					hitNormal = GridNormal;					
					wasValid = true;
				}
			}
			if(wasValid) {
				wasValidBrushPosition = true;
				
				// Free-placed items keep the exact surface point and normal, while the selector
				// still marks the clamped floor cell.
				if(floatingItem && showHelperObjects) {
					// Free placed items must be positioned clamped to the current floor.
					Vector3 floorPosition = Map.ClampWorldFloorPosition(hitPosition, GridNormal);
					
					selectorPosition = floorPosition + GridNormal * gridSteadyHeight;
					this.brushPosition = hitPosition;
					this.brushNormal = hitNormal;
					wasItemFreePlaced = true;
				} else {
					
					// Without a custom height the point is nudged 0.01 off the surface before
					// clamping, so it rounds into the cell above the hit plane rather than the one
					// under it.
					Vector3 pos = hitPosition + hitNormal * (gridCustomHeight == 0f? 0.01f : 0f);
					// on paint mode we force to align with the current grid axis. 
					if(gridCustomHeight == 0f && !showHelperObjects) {
						pos -= Vector3.Project(pos, GridNormal);
						pos += Vector3.Project(gridPosition, GridNormal); 
					}
					Vector3 floorPosition = Map.ClampWorldFloorPosition(pos, GridNormal);
					// The brush's up in the grid frame, snapped to an axis. It clamps the brush on
					// the surface the item will stand on, which can differ from the floor normal
					// once the brush is rotated.
					Vector3 gridSurfaceAxis = MathfEx.ToAxis(gridRotation * MathfEx.QuaternionUp(brushCustomRotation));
					Vector3 surfacePosition = Map.ClampWorldFloorPosition(pos, gridSurfaceAxis);
					
					selectorPosition = floorPosition + GridNormal * gridSteadyHeight;
					this.brushPosition = surfacePosition + GridNormal * gridCustomHeight;
					this.brushNormal = GridNormal;
					
					// Casts down from a quarter cell above the brush. A hit at distance d raises
					// the brush by the quarter cell minus d; for example, with CellSize 1 a hit at
					// 0.1 raises it by 0.15, so it rests on what is below.
					if(autoHeight && !wasItemFreePlaced)
					{
						Vector3 brushY = gridSurfaceAxis;
						float ray_height = Map.CellSize * 0.25f;
						Vector3 brush_ray_base = this.brushPosition + brushY * ray_height;
						RaycastHit nHit;
						if(RaycastHitEx.RaycastNonTrigger(brush_ray_base, -brushY, out nHit, ray_height)) {
							this.brushPosition += brushY * (ray_height - nHit.distance);
						}
					}
				}
			}
			
			// Don't use the mouse normal for paint mode or moving platform brushes.
			if(brushInstance != null) {
				
				// Moving platform brushes snap onto a waypoint on the path layer at the selector
				// cell. If the waypoint rotates, they take its rotation relative to the base.
				MovingPlatform mp = brushInstance.GetComponentInChildren<MovingPlatform>();
				if(mp != null) {
					bool searchNormal = false;
					MapItem mi = Map.Get(selectorPosition, GridNormal, MapLayer.path);
					if(mi != null) {
						Waypoint wpt = mi.GetComponent<Waypoint>();
						if(wpt) {
							searchNormal = true;
							this.brushPosition = mi.WorldPosition;
							this.brushNormal = mi.transform.up;
							if(wpt.rotates) {
								this.brushCustomRotation = Quaternion.Inverse(brushBaseRotation) * mi.transform.rotation;
							}
						}
					}
					// Keeps the heading of the custom rotation but turns its up back to
					// Vector3.up, since the surface normal already comes from brushNormal.
					if(searchNormal) {
						Vector3 oldUp = MathfEx.QuaternionUp(this.brushCustomRotation);
						this.brushCustomRotation = Quaternion.FromToRotation(oldUp, Vector3.up) * this.brushCustomRotation;
					}
				}
			}
			
			// Search a chest and put the collectable on the top of it.
			Chest chest = null;
			Collectable collectable = null;
			// A collectable brush over a chest that can hold collectables snaps onto the chest's
			// position and up; the paint step later ties it to the chest.
			if(brushItem) {
				collectable = brushItem.GetComponentInChildren<Collectable>();
				if(collectable) {
					MapItem chestItem = Map.Get(selectorPosition, GridNormal, MapLayer.prop);
					if(chestItem) {
						chest = chestItem.GetComponentInChildren<Chest>();
						if(chest && chest.canContainCollectables) {
							Vector3 pos = chestItem.WorldPosition;
							Vector3 floorPosition = Map.ClampWorldFloorPosition(pos, GridNormal);
							selectorPosition = floorPosition + GridNormal * gridSteadyHeight;
							this.brushPosition = pos;
							this.brushNormal = MathfEx.QuaternionUp(chestItem.WorldRotation);
							Vector3 oldUp = MathfEx.QuaternionUp(this.brushCustomRotation);
							this.brushCustomRotation = Quaternion.FromToRotation(oldUp, Vector3.up) * this.brushCustomRotation;
						}
					}
				}
			}
			
			// Fx.A "hammer" tools: floor change and selecting
			if(Input.GetKey(KeyCode.N)) {
				// grid normal change. N is for normal (it's like a hammer).
				Cursor.Show(CursorType.grid, 1);
				ShowSelector(false);
				ShowBrush(false);
				Map.ForceVisibilityAllFrame();
				bool releaseButton = Input.GetMouseButtonUp(0);
				// While N is held, the grid previews on the surface under the cursor. Releasing
				// the left button makes that surface the grid normal and floor, and moves the
				// camera target there.
				if(worldHit.collider) {
					Vector3 point = worldHit.point + worldHit.normal * 0.1f;
					Vector3 normal = worldHit.normal;
					if(releaseButton) {
						GridNormal = normal;
						Floor = GetFloorAt(point);
						gridInstantMove = true;
						cameraTarget.transform.position = point;
						// Forces the camera pitch negative, so after the re-orientation it looks
						// at the surface from the side the normal points to.
						if(cam.currentY > 0) cam.currentY = -cam.currentY;
					} else {
						MoveGridTo(point, normal);
					}
				} else {
					// Releasing N over empty space sets the grid normal to the camera's up and
					// keeps the current camera target's floor.
					if(releaseButton) {
						Vector3 old = GridNormal;
						GridNormal = cam.transform.up;
						Floor = GetFloorAt(cameraTarget.transform.position);
						if(old != GridNormal) {
							cam.currentY = 0; // look down ;)
							cam.headNormal = GridNormal;
							cam.InstantMoveRequest();
						}
					}
				}
			} else if (Input.GetKey (KeyCode.L))  {
				// Move the player to the picked point
				Cursor.Show(CursorType.select, 1);
				ShowBrush(false);
				Map.ForceVisibilityAllFrame();
				
				GameObject playerA = NetPlayer.MyLastSpawn;
				// On left release the last spawned player moves to the world hit, else the grid
				// hit, else the selector. It is turned upright to the hit normal and lifted by its
				// collider extents, and its velocities are zeroed.
				if(playerA && Input.GetMouseButtonUp(0))
				{
					Vector3 point = selector.transform.position;
					Vector3 normal = GridNormal;
					if(worldHit.collider != null) {
						point = worldHit.point;
						normal = worldHit.normal;
					} else if(gridHit.collider != null) {
						point = gridHit.point;
						normal = gridHit.normal;
					}
					// Keeps DontGoThroughThings from treating this teleport as a movement through
					// geometry for the frame.
					DontGoThroughThings.IgnoreFrame(playerA);
					playerA.transform.position = point;
					playerA.transform.rotation = Quaternion.FromToRotation(
						MathfEx.QuaternionUp(playerA.transform.rotation), normal) 
						* playerA.transform.rotation;
					if(playerA.collider) {
						playerA.transform.position += playerA.transform.up * playerA.collider.bounds.extents.magnitude;
					}
					if(playerA.rigidbody) {
						playerA.rigidbody.velocity = Vector3.zero;
						playerA.rigidbody.angularVelocity = Vector3.zero;
					}
				}
			} else {
				// Toggle and hold behaviour
				if((Input.GetKey(KeyCode.P) || (doubleClicked && brushPrefab == null))
				   && !conditionsPopup && !pickerPopup && selectionBundle.childCount == 0) {
					// Selecting a brush or a copied item
					Cursor.Show(CursorType.select, 1);
					ShowBrush(false);
				    if(doubleClicked || Input.GetMouseButtonUp(0)) {
						SelectObject(worldHit);
						if(LastSelectedMapItem != null && LastSelectedMapItem.gameObject.GetComponentsInChildren<BaseProp>() != null) ShowPropertiesDialog(LastSelectedMapItem);
					}
				} else if(Input.GetKey(KeyCode.H)) { // Set as brush
					// H on release turns the clicked item, or else the item at the grid hit, into
					// the brush. When neither is found the brush is cleared.
					if(Input.GetMouseButtonUp(0)) {
						MapItem printedItem = null;
						GameObject brushObject=null;
						SelectObject(worldHit);
						printedItem = LastSelectedMapItem;

						if(!printedItem && gridHit.collider) printedItem = Map.Get(gridHit.point, gridHit.normal);

						if(printedItem) brushObject = AtmoResources.Get(printedItem.ResourceName);
						Brush = brushObject;
					}
					Cursor.Show(CursorType.select, 1);
					ShowBrush(false);
				} else if(Input.GetMouseButton(2) && (Input.GetKey (KeyCode.LeftShift) || Input.GetKey (KeyCode.LeftAlt))
				      || (Input.GetMouseButton(0) && Input.GetKey (KeyCode.LeftShift))) {
					cameraTarget.transform.position -= mouseMovement;					
				} else if(Input.GetMouseButton(2) || (Input.GetMouseButton(0) && Input.GetKey (KeyCode.LeftAlt))) {
					cam.ProcessOrbitInput(mouseX, mouseY);
				} else if(Input.GetMouseButton(0) && Design.selectedCameraControl == 0) {
					cameraTarget.transform.position -= mouseMovement;
				} else if(Input.GetMouseButton(0) && Design.selectedCameraControl == 1) {
					cam.ProcessOrbitInput(mouseX, mouseY);
				} else if(Input.GetMouseButton(0) && Design.selectedCameraControl == 2) {
					cam.ProcessDistanceInput(Input.GetAxis("Mouse Y") * -1f);
				} else if(Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)) {
					// Erase single map item
	
					Cursor.Show(CursorType.select, 1);
					ShowBrush(false);
					if(Input.GetMouseButtonDown(0) || Input.GetMouseButton(1)) {				
						SelectObject(worldHit);
						if (LastSelectedMapItem) {
							MapItem mi = LastSelectedMapItem;
							LastSelectedMapItem = null;
							EraseMapItem(mi);
						}
					}
				} else if(Input.GetMouseButton(1)) {
					// Erase a single map item paint mode
					
					if(BrushSetMode == BrushMode.pickCell || BrushSetMode == BrushMode.pickObject) {
						//do nothing
					} else if(BrushSetMode == BrushMode.waypoint && lastSetMapItem != null) { 
						// stops linear continuity for waypoints
						ClearBrushWaypointConnections();
						this.lastPaintPosition = selectorPosition;
						ignoreLastPaintPosition = true;
					} else if(wasValid) {
						// Unselect last mapitem
						LastSelectedMapItem = null;
						
						// Erasing keeps going on a drag only once the selector cell has changed or
						// the mouse has moved since the last erase.
						if(!ignoreLastPaintPosition || selectorPosition != lastPaintPosition || Input.GetAxis("Mouse Y")!=0f || Input.GetAxis("Mouse X")!=0f) {
							MapItem mi = Map.Get(selectorPosition, GridNormal);
							EraseMapItem(mi);							
						}
					}
				} else if(Input.GetKeyDown(KeyCode.Backspace) || Input.GetKeyDown(KeyCode.Delete)) {
					ClearBrushWaypointConnections();
					MapItem printedItem = LastSelectedMapItem;
					if(printedItem) {
						LastSelectedMapItem=null;
                        bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
                        bool alt  = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
                        if(alt && shift) {
                            foreach(MapItem mi in Map.GetComponentsInItems(typeof(MapItem))) {
                                if(printedItem.name == mi.name && printedItem != mi) {
                                    EraseMapItem(mi);
                                }
                            }
                        }
                        EraseMapItem(printedItem);
					}
				} else if(Input.GetMouseButton(0)) {
					// Mouse draw or paste or brush mode
					if(wasValid) {
						
						// A pickCell click sends the selector's cell position to BaseProp.PickCell
						// and ends the pick, unless the picker popup is taking the event.
						if(BrushSetMode == BrushMode.pickCell && pickerPopup && !pickerPopup.CanUseEvent)
						{
							if(Input.GetMouseButtonDown(0)) {
								Vector3 cellPosition = Map.WorldToCellPosition(selectorPosition, GridNormal);
	
								BaseProp.PickCell(cellPosition);
								ClosePickerPopup();
							}
						} else if(BrushSetMode == BrushMode.pickObject) {
							// Gathers the conditions that the clicked item's props offer for the
							// field being edited. The conditions popup opens only when there is at
							// least one.
							if(Input.GetMouseButtonDown(0) && !conditionsPopup && pickerPopup && !pickerPopup.CanUseEvent) {
								
								MapItem item = PickObject(worldHit);
								
								if(item) {

									List<FieldInstance> conditions = new List<FieldInstance>();
									foreach(BaseProp bp in item.BaseProps) {
										
										// only conditions of the current editing fields.
										conditions.AddRange(BaseProp.Conditions(bp, BaseProp.CurrentEditingFieldLocal));
									}
									
									objectConditions = conditions.ToArray();
									objectConditionsArePublic = item.HasPublicConditions();
									
									if(objectConditions.Length > 0) {
										float width = 300f;
										float height = 360f;
										conditionsPopup = Popup.Create(this, ConditionsDialog, new Rect((Screen.width-width)*0.5f, (Screen.height-height)*0.5f, width, height), DialogBehaviour.AutoResizes | DialogBehaviour.alignBottomOnParent | DialogBehaviour.FadesOut | DialogBehaviour.ESCClosesDialog | DialogBehaviour.additionalMouseFocus, ConditionsDialogClosed);
									}
								}
							}
						} else if (selectionBundle.childCount > 0 && Input.GetMouseButtonDown(0)) {
							// spawn copied items buffer
							
							if(Design.Instance != null) ++Design.Instance.pasteOperationCount;
							// Paste, cut and area delete are wrapped between two MultiCommand
							// entries, so the map changes between them form one history step.
							History.Do(new BrushCommand(CommandAction.MultiCommand), HistoryType.update);
							// Used by design tools clipboard
							selectionBundle.rotation = brushRotation;
							selectionBundle.position = brushPosition;
							foreach(MapItem item in selectionBundle.GetComponentsInChildren<MapItem>(true)) 
							{
								// The map's capacity is checked per item. The first item that does
								// not fit shows an error and stops the paste, and the items
								// already set stay.
								if (Map.HasCapacityPointsLeftFor(item.CapacityPoints)) {
								   Vector3 pos = item.transform.position;
								   // Uses the largest local scale component as the item's single
								   // scale value.
								   Map.Set(item.gameObject, pos, item.transform.rotation, MathfEx.Max(item.transform.localScale), item.gameObject.GetHintsData(true));
								} else {
									Interface.ShowErrorLite("The capacity of the map is full");
									break;
								}
							}
							
							// set the conditions AFTER all instances are set
							foreach(MapItem item in selectionBundle.GetComponentsInChildren<MapItem>(true)) 
							{
								foreach(BaseProp bp in item.BaseProps) {
									foreach(FieldInstance fi in BaseProp.ReferenceValues(bp)) {
										Map.SetItemField(fi);
									}
								}
							}
							History.Do(new BrushCommand(CommandAction.MultiCommand), HistoryType.update);
						} else if(brushPrefab) {
							// Draw a brush
							Map.DisableRefresh();
							// With helper objects shown, painting happens only on the press, not
							// while dragging.
							if(!showHelperObjects || Input.GetMouseButtonDown(0)) {
								if(brushMapItem != null && Map.HasCapacityPointsLeftFor(brushMapItem.CapacityPoints)) {
									if(!ignoreLastPaintPosition || brushPosition != lastPaintPosition) {
										MapItem mi = MapItem.Get(brushPrefab);
										MapItem sameItem = Map.Get(brushPosition, brushRotation, mi.layer);

										// Painting is skipped when the same resource with the same
										// rotation is already on this layer at the brush. A
										// different item or rotation is set over it.
										if(sameItem == null || mi.ResourceName != sameItem.ResourceName || brushRotation != sameItem.WorldRotation) {
											if(brushMode == BrushMode.waypoint && sameItem && sameItem.GetComponent<Waypoint>()) {
												// there is waypoint here!
											} else if(Input.GetKey (KeyCode.F10) && Game.DevMode) {
												// Full Footprint Mode
												for(int x=-100; x<100; ++x) {
													for(int z=-100; z<100; ++z) {
														brushPosition.x = x;	brushPosition.z =z;
														Map.Set(brushPrefab, brushPosition, brushRotation, brushScale, "");
													}	
												}
											} else if(brushMode == BrushMode.fill && brushMapItem) {
												MapItem neighbour = Map.Get(brushPosition, brushRotation);
												if(neighbour) {
													// by tags
													foreach(MapItem nmi in Map.GetMagic(neighbour, 4f))
													{
														Vector3 pos = nmi.WorldPosition;
														Quaternion rot = nmi.WorldRotation;
														float scale = nmi.Scale;
														if (!floatingItem) {
															pos = Map.ClampWorldFloorPosition(nmi.AssignedPosition, GridNormal);
															rot = brushRotation;
															scale = brushScale;
														}
														if(nmi.layer != brushMapItem.layer) {
															int mask = 1 << (int)nmi.layer;
															Map.Erase(pos, rot, mask);
														}
														Map.Set(brushPrefab, pos, rot, scale , "");
													}
												} else {
													// constant
													Vector3 cellPos = Map.WorldToCellPosition(brushPosition, brushRotation);
													Vector3 offset = brushPosition - Map.CellToWorldPosition(cellPos);
													
													MapItem belowNeighbour = Map.Get(brushPosition - GridNormal * Map.CellSize, brushRotation);
													if(belowNeighbour) {
														// by tags
														foreach(MapItem nmi in Map.GetMagic(belowNeighbour, 4f))
														{
															Vector3 cPos = nmi.CellPosition + GridNormal * 1;
															MapItem actualPos = Map.GetAtCell(cPos); // the actual
															if(actualPos == null) {
																Vector3 pos = Map.CellToWorldPosition(cPos) + offset;
																if(nmi.layer != brushMapItem.layer) {
																	int mask = 1 << (int)nmi.layer;
																	Map.Erase(pos, brushRotation, mask);
																}
																Map.Set(brushPrefab, pos, brushRotation, brushScale, "");
															}
														}
													}
												}
											} else {
												string options = String.Empty;
												Map.Set(brushPrefab, brushPosition, brushRotation, brushScale, options);
												// Queried again so that sameItem is the item just
												// placed, which the waypoint and chest steps below
												// need.
												sameItem = Map.Get(brushPosition, brushRotation, mi.layer);
											}
										}
										if(sameItem) {
											// Links the previous waypoint to the one just painted.
											// The brush's preview Waypoint is then pointed at it,
											// so the next link is drawn before it is painted.
											if(BrushSetMode == BrushMode.waypoint) {
												Waypoint wpt = sameItem.GetComponent<Waypoint>();
												if(lastSetMapItem != null) {
													Waypoint lastWpt = lastSetMapItem.GetComponent<Waypoint>();
													if(lastWpt && wpt) {
														lastWpt.Add(wpt);
														lastWpt.UpdateHistory();
													}
												}
												ClearBrushWaypointConnections();
												lastSetMapItem = sameItem;
												Waypoint brushWpt = brushInstance.GetComponent<Waypoint>();
												if(brushWpt && wpt) brushWpt.Add(wpt);
											}
											
											// Each collectable in the new item gets a visibility
											// trigger on the chest's opened field. The bundle hash
											// is then invalidated and the sync state extended so
											// the change is sent.
											if(collectable && chest && chest.canContainCollectables) {
												foreach(Collectable c in sameItem.GetComponentsInChildren<Collectable>(true)) {
													DebugEx.Log("Auto setting collectable trigger with chest");
													c.visibleTrigger.SetCondition(new FieldInstance("opened", chest));
												}
												sameItem.InvalidateBundleHash();
												MapNet.ExtendSynchronizedState();
											}
										}
										lastPaintPosition = brushPosition;
										ignoreLastPaintPosition = true;
									}
								}
							}
						} else if(!ignoreLastPaintPosition){
							// one time
							lastPaintPosition = brushPosition;
							// No brush prefab, selection mode: Select a mapitem in scene or paint an area
							if(selectionBundle.childCount == 0) {
								// The press sets both corners and dragging moves the end.
								// Scrolling during the drag changes floors, so the box can span
								// several floors.
								selectionEnd = brushPosition;
								if(Input.GetMouseButtonDown(0)) {
									selectionBegin = brushPosition;
								}
								UpdateSelection();
								
								if (Input.GetAxis ("Mouse ScrollWheel") < 0) FloorUp();
								else if (Input.GetAxis ("Mouse ScrollWheel") > 0) FloorDown();
							}
							
							// Select Mapitem in scene.
							if(selectionBundle.childCount == 0) {
								// A click without a drag selects the item under the cursor; a real
								// drag drops the selection so only the area is active.
								if(selectionBegin == selectionEnd) {
									SelectObject(worldHit);
								} else {
									LastSelectedMapItem = null;
								}
							}
						}
					}
				} else {
					// No mouse action
					ignoreLastPaintPosition = false;
					if(Input.GetKey(KeyCode.C)) {
						// Change brush prefab scale
						if(brushItem && brushItem.AllowScaling) brushScale -= Input.GetAxis ("Mouse ScrollWheel") * scaleSpeed 
							* ((Input.GetKey (KeyCode.LeftShift) || Input.GetKey (KeyCode.RightShift))? 5f : 1f);
					} else if(Input.GetKey(KeyCode.R) || Input.GetKey(KeyCode.F)) {
						// Change brush prefab rotation
						if(brushItem && brushItem.AllowFreePlace || (selectionBundle.childCount > 0 && selectionCanBeFreePlaced)) {
							// Scrolling with R or F held turns the custom rotation about the
							// brush's own up, or its right with Shift, by brushRotationSpeed per
							// wheel unit.
							float up = Input.GetAxis ("Mouse ScrollWheel");
							if(up != 0f) brushRotationSkipKeyRelease = true;
							Vector3 axis = Input.GetKey(KeyCode.LeftShift)? Vector3.right : Vector3.up;
							brushCustomRotation = Quaternion.AngleAxis(up * brushRotationSpeed, brushCustomRotation * axis) * brushCustomRotation;
						}
					} else if(Input.GetKey(KeyCode.Q) || Input.GetKey(KeyCode.E)) {
						float roll = Input.GetAxis("Mouse ScrollWheel");
						// Scrolling with Q or E lifts free-placed items within the floor. For
						// example, with CellSize 1 the ceiling is 0.95. Passing it moves one floor
						// up and starts at 0, unless Floor is already at its clamp, where the
						// height stays at 0.95. Dropping below 0 works the same way downwards.
						if(floatingItem) {
						   gridCustomHeight -= roll * gridCustomHeightSpeed;
						}
						float minBound = 0f;
						float maxBound = Map.CellSize-gridCustomHeightSpeed;
						if(gridCustomHeight > maxBound) {
							int oldFloor = Floor;
							Floor++;
							if(oldFloor != Floor) {
						    	gridCustomHeight = minBound;
								gridInstantMove = true;
							} else {
								gridCustomHeight  = maxBound;
							}
						}
						if(gridCustomHeight < minBound){
							int oldFloor = Floor;
							Floor--;
							if(oldFloor != Floor) {
						    	gridCustomHeight = maxBound;
								gridInstantMove = true;
							} else {
								gridCustomHeight  = minBound;
							}
						}
						if(roll!=0f) {
							mustReleaseFloorKeys = 2; // 2 times releasing the button for go to next floor.
						}
					} else {
						if(mustReleaseFloorKeys > 0) --mustReleaseFloorKeys;
						if(Input.GetKey (KeyCode.LeftShift) || Input.GetKey (KeyCode.LeftAlt)) {
							if (Input.GetAxis ("Mouse ScrollWheel") < 0) FloorUp();
							else if (Input.GetAxis ("Mouse ScrollWheel") > 0) FloorDown();
						} else
							cam.ProcessDistanceInput(Input.GetAxis("Mouse ScrollWheel"));
					}
				}
			}
		}	
		
		if(brushMode != BrushMode.cameraWaypoint) {
			// Releasing R without having scrolled turns the brush 90 degrees about its up, or
			// about its right with Shift. Holding Ctrl turns it the other way.
			if(Input.GetKeyUp(KeyCode.R) && ! brushRotationSkipKeyRelease) {
				Vector3 axis = Input.GetKey(KeyCode.LeftShift)? Vector3.right : Vector3.up;
				RotateBrush(!Input.GetKey(KeyCode.LeftControl), axis);
			}
			if(!Input.GetKey(KeyCode.R)) brushRotationSkipKeyRelease = false;
			
			// The selection is dropped before redo or undo so the tinted item gets its materials
			// back before history changes the map. J and K work only in the editor.
			if((Input.GetKey (KeyCode.LeftControl) && Input.GetKeyDown(KeyCode.Y)) || (Application.isEditor && Input.GetKeyDown(KeyCode.K))) {
				 LastSelectedMapItem = null;
				 History.Redo();
			} else if((Input.GetKey (KeyCode.LeftControl) && Input.GetKeyDown(KeyCode.Z)) || (Application.isEditor && Input.GetKeyDown(KeyCode.J))) {
				 LastSelectedMapItem = null;
				 History.Undo();
			} else if((Input.GetKey (KeyCode.LeftControl) && (Input.GetKeyDown(KeyCode.C) || Input.GetKeyDown(KeyCode.X))) || (Application.isEditor && Input.GetKeyDown(KeyCode.I))) {
				// With an area box, every item in its bounds is copied, and a cut also erases the
				// area. Without one, the selected item alone is copied.
				if(selection.gameObject.active) {
					Copy(Map.Get(new Bounds(selection.position, selection.localScale)), showHelperObjects);
					if(Input.GetKeyDown(KeyCode.X)) {
						History.Do(new BrushCommand(CommandAction.MultiCommand), HistoryType.update);
						Map.Erase(new Bounds(selection.position, selection.localScale));
						History.Do(new BrushCommand(CommandAction.MultiCommand), HistoryType.update);
					}
					EnableSelection(false);
				} else 
				if(LastSelectedMapItem) {
					MapItem mi = LastSelectedMapItem;
					LastSelectedMapItem=null;
					Copy(new MapItem[]{mi}, false);
				}
				// Recomputed after every copy: a single item that cannot be free-placed, or that
				// has a Waypoint, makes the whole clipboard grid-bound.
				selectionCanBeFreePlaced = true;
				foreach(MapItem mi in selectionBundle.GetComponentsInChildren<MapItem>(true)) {
					if(!mi.AllowFreePlace || mi.GetComponentInChildren<Waypoint>()) {
						selectionCanBeFreePlaced = false;
						break;
					}
				}
			} else {
				// Delete with an area box erases everything in its bounds, whatever the item under
				// the cursor.
				if(selection.gameObject.active && (Input.GetKeyDown(KeyCode.Backspace) || Input.GetKeyDown(KeyCode.Delete))) {
					LastSelectedMapItem=null;
					History.Do(new BrushCommand(CommandAction.MultiCommand), HistoryType.update);
					Map.Erase(new Bounds(selection.position, selection.localScale));
					History.Do(new BrushCommand(CommandAction.MultiCommand), HistoryType.update);
				} else {
					// Z and X turn the grid to face against or along the camera's right, with the
					// floor taken at the camera target, giving a side-on wall grid.
					if(Input.GetKeyDown(KeyCode.Z)) {
						GridNormal = - cam.transform.right;
						Floor = GetFloorAt(cam.target.position);
						gridInstantMove = true;
						gridCustomHeight = 0f;
					} else if(Input.GetKeyDown(KeyCode.X)) {
						GridNormal = cam.transform.right;
						Floor = GetFloorAt(cam.target.position);
						gridInstantMove = true;
						gridCustomHeight = 0f;
					}
				}
			}
		}		
		
		if(Input.GetKeyDown(KeyCode.Space)) {
			// Space restores the map here, while UpdateCameraInput, called just after, re-orients
			// the grid on the same key press.
			Map.Restore();
		}
		
		UpdateCameraInput();
		UpdateTransforms(TimeEx.UpdateDeltaTime);
	}

	/// <summary>
	/// Blocks the mouse tools for the given number of frames; Update counts it down once the mouse
	/// is clear.
	/// </summary>
	public static void SkipDrawing(int frames)
	{
		skipDrawing = frames;
	}
		
	/// <summary>
	/// Clones each item from its resource prefab into selectionBundle as a trigger-only preview and
	/// records which clone belongs to which original. A second pass then repoints waypoint paths
	/// and trigger tokens at the clones when the item they refer to was copied too.
	/// </summary>
	void Copy(MapItem[] items, bool freePlaceKeyDown) 
	{
		Dictionary<MapItem, MapItem> clonedParent2Original = new Dictionary<MapItem, MapItem>();
		Dictionary<MapItem, MapItem> originalParent2Cloned = new Dictionary<MapItem, MapItem>();
		bool first = false;
		foreach (MapItem mi in items)
		{
			if(!first) {
				first = true;
				// A single item is copied with its own floor position as origin. A multi-item copy
				// uses the brush position, pulled inside the selection collider unless F is held.
				if(items.Length == 1)
				{
					selectionBundle.transform.rotation = brushRotation;
					selectionBundle.transform.position = Map.ClampWorldFloorPosition(mi.WorldPosition, GridNormal);
				} else {
					Vector3 pos = brushPosition;
					if(selectionCollider && !freePlaceKeyDown) {
						if(!selectionCollider.bounds.Contains(pos)) {
							pos = selectionCollider.ClosestPointOnBounds(pos);
							// Pulls the point 0.1 towards the collider's center before clamping,
							// so it rounds into a cell inside the area rather than onto its
							// border.
							Vector3 wave = (selectionCollider.transform.position - pos).normalized;
							pos = Map.ClampWorldFloorPosition(pos + wave * 0.1f, GridNormal);
						}
					}
					selectionBundle.transform.rotation = brushRotation;
					selectionBundle.transform.position = pos;
				}
			}
			
			// Warnings about network views are turned off only around the instantiation of the
			// copy.
			Net.warnWhenNetworkViewFound = false;
			GameObject prefab = AtmoResources.Get(AtmoResources.GetResourceName(mi.gameObject));
			GameObject clone = null;
			if(prefab) {
				clone = (GameObject)Instantiate(prefab, mi.WorldPosition, mi.WorldRotation);
				MapItem cmi = clone.GetComponent<MapItem>();
				if(cmi) {
					cmi.Scale = mi.Scale;
				} else {
					clone.transform.localScale = Vector3.one * mi.Scale;
					DebugEx.LogWarning("Clone instance of mapitem doesn't have map item?");
				}
			} else {
				DebugEx.LogError("Prefab not found: " + mi.name);
			}
			Net.warnWhenNetworkViewFound = true;
			
			if(clone) {
				MapItem parentClone = MapItem.FindInParents(clone);
				if(parentClone) {
					clonedParent2Original.Add(parentClone, mi);
					originalParent2Cloned.Add(mi, parentClone);
				}
				
				// Turned off while hints data is copied onto the clone, then put back to its
				// previous value.
				bool old = MapItem.InvalidateBundleDataWarning; MapItem.InvalidateBundleDataWarning=false;
				
				// be carefull this option can be dangerous restoring an item wich was previously at that position.
				clone.gameObject.SetHintsData(mi.gameObject.GetHintsData());
				
				MapItem.InvalidateBundleDataWarning = old;
				
				// Drops the "(Clone)" suffix Unity adds on instantiate, so the clone carries the
				// same object name as its source.
				clone.name = clone.name.Replace("(Clone)", "");
				clone.transform.parent = selectionBundle; 
				
				foreach(Renderer r in clone.GetComponentsInChildren<Renderer>(true)) {
					// Renderers whose names start with broken_ stay hidden in the preview; all
					// others are shown.
					r.renderer.enabled = !r.name.StartsWith("broken_");
				}
				foreach(Collider c in clone.GetComponentsInChildren<Collider>(true)) {
					if(c != null) {
						c.isTrigger = true; // Brush!
						if(c.attachedRigidbody) Gravitable.SetGravity(c.attachedRigidbody.gameObject, false);
					}
				}
				if(parentClone) {
					MonoBehaviour[] scripts = parentClone.GetComponentsInChildren<MonoBehaviour>(true);
					foreach(MonoBehaviour script in scripts) {
						if(script as Waypoint) continue;
						if(script as MovingPlatform) continue;
						if(script as HitterCollider == null || script as JumpingPlatform == null || script as HitterCollider == null ) {
							script.enabled = false; // Bye, bye , behaviours ;)
						}
					}				
				}
			}
		}
		
		foreach(var kvp in clonedParent2Original) {

			foreach(BaseProp bp in kvp.Key.BaseProps) {
				
				foreach(Waypoint wpt in bp.GetComponentsInChildren<Waypoint>(true)) {
					List<Waypoint> paths = new List<Waypoint>();
					foreach(Waypoint w in wpt.Waypoints) {
						MapItem mi = MapItem.FindInParents(w.gameObject);
						// Paths to waypoints outside the copy keep their original targets. Paths
						// to copied items switch to the clone's Waypoint, or keep the original
						// when the clone has none.
						if(!originalParent2Cloned.ContainsKey(mi)) {
							paths.Add(w);
						} else {
							MapItem parentClone = originalParent2Cloned[mi];
							Waypoint cloned = parentClone.GetComponentInChildren<Waypoint>();
							if(cloned == null) paths.Add(w);
							else paths.Add(cloned);
						}
					}
					wpt.Waypoints = paths.ToArray();
				}
				
				// replace also all possible triggered waypoints, moving platforms or other referenced objects.
				foreach(FieldInstance cfi in BaseProp.Triggers(bp)) {
					Trigger condition = (Trigger)cfi.Value.value;
					foreach(object t in condition.Tokens) {
						FieldInstance fi = t as FieldInstance;
						if(fi == null) continue;
						BaseProp fi_bp = fi.instance as BaseProp;
						if(fi_bp == null) continue;
						// find the old instance
						MapItem mi = MapItem.FindInParents(fi_bp.gameObject);
						if(!originalParent2Cloned.ContainsKey(mi)) continue;
						// replace the old instance for the cloned one.
						MapItem parentClone = originalParent2Cloned[mi];
						foreach(BaseProp new_bp in parentClone.BaseProps) {
							if(new_bp.GetType() == fi_bp.GetType()) {
								fi.instance = new_bp;
								break;
							}
						}
					}
				}
			}
		}
	}

	/// <summary>
	/// Arrow keys and WASD pan the camera target in the camera's frame: four times faster with
	/// Shift, half speed in standalone builds, scaled by zoom. Q and E step floors on release.
	/// Space re-orients the grid.
	/// </summary>
	public void UpdateCameraInput()
	{
		// FX. SCROLL CAMERA
		FollowCamera cam = FollowCamera.Instance;
		if(cam && cam.target){
			Vector3  keyboardMovement = cam.TransformDirection(Input.GetAxis("Horizontal"), Input.GetAxis("Vertical"), true) 
				* keyboardPanSpeed;
		  if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)) { //Fx. FASTER SCROLL
			    keyboardMovement *= 4f;
		  }
		  if(Game.IsStandAlone) {
			keyboardMovement *= 0.5f;
		  }
			cameraTarget.transform.position += cam.IncrementByZoom(keyboardMovement);
		}
		
		// FLOOR CHANGE
		int floors = (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))? 10 : 1;
		if(mustReleaseFloorKeys == 0) {
			if(Input.GetKeyUp(KeyCode.Q)) FloorChange(-floors);
			if(Input.GetKeyUp(KeyCode.E)) FloorChange(floors);
		}
		
		if(Input.GetKeyDown(KeyCode.Space) && cam) {
			// Ctrl+Space makes the grid face the camera's up and reframes the view. Plain Space
			// turns it back against gravity. Either way the floor is taken at the camera target
			// and the custom height is cleared.
			if(Input.GetKey (KeyCode.LeftControl)) {
				Vector3 oldNormal = GridNormal;
				GridNormal = cam.transform.up;
				if(oldNormal != GridNormal) {
					cam.currentY = -30; // look down the grid
					cam.headNormal = GridNormal;
					cam.InstantMoveRequest();
				}
			} else {
				GridNormal = -Map.gravity.normalized;
				cam.currentY = -30; // stop looking down ;)
			}
			Floor = GetFloorAt(cameraTarget.transform.position);
			gridCustomHeight = 0f;
		}
	}
	
	public void FloorUp()
	{
		FloorChange(1);
	}
	public void FloorDown() 
	{
		FloorChange(-1);
	}
	/// <summary>
	/// Going up always moves the floor. Going down by one first only clears a nonzero custom
	/// height, dropping the brush to the base of the current floor; bigger steps always move. For
	/// example, at floor 3 with height 0.4, FloorDown leaves floor 3 at height 0.
	/// </summary>
	public void FloorChange(int floors)
	{
		// Move up and down
		if(floors > 0) {
			Floor += floors;
			gridCustomHeight = 0f;
		} else if(floors < 0) {
			if(gridCustomHeight == 0f || floors < -1) {
				Floor += floors;
			}
			gridCustomHeight = 0f;
		}
	}
	
	/// <summary>
	/// Erases only the item's own layer in its cell, so items on other layers there stay. The
	/// selector cell is recorded so a held button does not erase it again at once.
	/// </summary>
	void EraseMapItem(MapItem mi)
	{
		if(Map.IsBusy) {
			DebugEx.LogWarning("Map is busy. Can't set.");
			return;
		}
		if (mi) {
			Design.ResetAutoSaveTimer();
			int mask = 1 << (int)mi.layer;
			Map.EraseCell(mi.CellPosition, mask);
			lastPaintPosition = selectorPosition;
			ignoreLastPaintPosition = true;
			lastSetMapItem = null;
		}
	}
	
	/// <summary>
	/// Returns the MapItem that owns the hit collider. A hit on generated geometry gets mesh
	/// colliders added to the Bundleable siblings for one more raycast, so the decal's own item is
	/// found; those colliders are destroyed again straight after.
	/// </summary>
	MapItem PickObject(RaycastHit worldHit)
	{
		if(worldHit.collider) {
			MapItem mapItem = MapItem.FindInParents(worldHit.collider.gameObject);
			
			GeneratedGeometry gg = (GeneratedGeometry) worldHit.collider.gameObject.GetComponent(typeof(GeneratedGeometry));
			if(gg != null && Camera.main) { // decal
				Ray ray = Camera.main.ScreenPointToRay(Input.mousePosition);
				foreach (Bundleable renderer in gg.transform.parent.gameObject.GetComponentsInChildren(typeof (Bundleable), true) )
				{
					renderer.gameObject.AddComponent(typeof(MeshCollider));
				}
				RaycastHit worldHit2;
				if(RaycastHitEx.RaycastDesign(ray.origin, ray.direction, out worldHit2, true) && worldHit2.collider) {
					mapItem = MapItem.FindInParents(worldHit2.collider.gameObject);
				}
				foreach (Bundleable renderer in gg.transform.parent.gameObject.GetComponentsInChildren(typeof (Bundleable), true) )
				{
					Destroy(renderer.collider);
				}
			}
			return mapItem;
		}
		return null;
	}
	
	/// <summary>
	/// Clicking the item that is already selected keeps it selected without tinting it again; a
	/// click on nothing deselects.
	/// </summary>
	void SelectObject(RaycastHit worldHit) 
	{
		if(worldHit.collider) {
			MapItem mapItem = PickObject(worldHit);
			if(mapItem != null && mapItem != LastSelectedMapItem) {
				LastSelectedMapItem = mapItem;
				ColorizeMapItem(mapItem, true);
			}
		} else {
			LastSelectedMapItem = null;
		}
	}
	
	/// <summary>
	/// Tinting saves each renderer's shared materials under its name, colors the instanced
	/// materials reddish, and turns off generated geometry for the item's bundle. Restoring puts
	/// the saved materials back by name and turns generated geometry on again for the item's
	/// bundle.
	/// </summary>
	private void ColorizeMapItem(MapItem mapItem, bool colorize)
	{
		if(mapItem != null) {
			if(colorize) {
				oldMaterials.Clear();
				foreach(Renderer r in mapItem.GetComponentsInChildren<Renderer>(true)) {
					// skip items already visible
					if(DebugEx.Instance && DebugEx.Instance.debugUseLineRendererOnTriggerRenderer && r.GetComponent<LineRenderer>()) continue;

					UvAnimation uva = r.GetComponent<UvAnimation>();
					if(!oldMaterials.ContainsKey(r.name)) {
						oldMaterials.Add(r.name, r.sharedMaterials);
					}
					// r.materials gives per-renderer copies, so the tint does not change the
					// shared assets that the saved entries point to.
					foreach(Material m in r.materials) {
						if(m.HasProperty("_Color")) {
							// in edit mode we use the native materials because we have the time to reload on exit
							if(m.HasProperty("_Color")) m.color = new Color(0.8f, 0.2f, 0.2f, 1f);
							if(uva) uva.mMaterial = m;
							m.name += "colorized";
						}						
					}
				}
				selectedBundle = Map.GetBundleAtWorld(mapItem.WorldPosition, mapItem.WorldRotation);
				selectedBundle.canUseGeneratedGeometry = false;
				Map.UpdateVisibility(selectedBundle);
			} else {
				foreach(Renderer r in mapItem.GetComponentsInChildren<Renderer>(true)) {
					if(oldMaterials.ContainsKey(r.name)) {
						r.materials = oldMaterials[r.name];
						
						UvAnimation uva = r.GetComponent<UvAnimation>();
						if(uva != null) {
							uva.mMaterial = oldMaterials[r.name][0];
						}
					}
				}
				oldMaterials.Clear();
				selectedBundle = null;
				Bundle selectedBundle1 = mapItem.Bundle;
				selectedBundle1.canUseGeneratedGeometry = true;
				Map.UpdateVisibility(selectedBundle1);
			}
			
		}
	}
	
	/// <summary>
	/// Only renderers on active objects under the selector are found here, unlike GridVisible.
	/// </summary>
	public void ShowSelector(bool enabled)
	{
		foreach(Renderer r in selector.GetComponentsInChildren(typeof(Renderer))) {
			r.enabled = enabled;
		}
	}
	/// <summary>
	/// Shows or hides the brush by activating or deactivating its whole hierarchy; UpdateTransforms
	/// sets the root active again every frame.
	/// </summary>
	private void ShowBrush(bool enabled)
	{
		if(brushInstance) {
			GameObjectEx.SetActiveRecursively(brushInstance, enabled);			
		}
	}
	
	/// <summary>
	/// Collapsing the box to a point makes UpdateSelection destroy the clipboard clones as well as
	/// hide the area, unless the mode is pickArea.
	/// </summary>
	public void ClearSelection()
	{
		selectionBegin = selectionEnd;
		UpdateSelection();	
	}
	
	/// <summary>
	/// Skipped while the mouse is over an enabled picker popup. The box covers the corners plus one
	/// cell on each side; for example, corners (0,0,0) and (3,0,1) give scale (5,2,3), centered
	/// between them and moved one unit along GridNormal.
	/// </summary>
	private void UpdateSelection()
	{
		if(pickerPopup == null || pickerPopup.enabled == false || pickerPopup.area.Contains(screenMousePosition) == false) {
			Vector3 size = selectionBegin - selectionEnd;
			if( size == Vector3.zero && brushMode != BrushMode.pickArea) {
				if(selectionBundle) {
					foreach(MapItem mi in selectionBundle.GetComponentsInChildren<MapItem>(true)) Destroy(mi.gameObject);
					EnableSelection(false);
				}
			} else {
				selection.localScale = Vector3.Max(size, -size) + Vector3.one * 2;
				selection.position = selectionBegin + size * -0.5f + GridNormal;
				gridCustomHeight = 0f;
				EnableSelection(true);
			}
		}
	}

	/// <summary>
	/// Acts only on a change. Showing makes selectionVisible once; hiding destroys it, so the next
	/// show starts a new copy.
	/// </summary>
	private void EnableSelection(bool active)
	{
		if(selection.gameObject.active != active) {
			GameObjectEx.SetActiveRecursively(selection.gameObject, active);
			if(active) {
				if(selectionVisible == null) {
					selectionVisible = (GameObject)Instantiate(selection.gameObject);
					selectionVisible.transform.parent = transform;
					foreach(Renderer r in selectionVisible.GetComponentsInChildren<Renderer>(true)) {
						r.enabled = true;
					}
				}
			} else {
				if(selectionVisible) Destroy(selectionVisible);
			}
		}
	}
	
	/// <summary>
	/// Eases brush, selector and clipboard towards their targets at rates clamped to at most one
	/// per frame. It rebuilds the grid position from the floor, pins the camera target to the grid,
	/// and nudges previews 0.001 towards the camera.
	/// </summary>
	private void UpdateTransforms(float dt)
	{
		Camera cam = Camera.main;
	    Vector3 cameraOffset = Vector3.zero;
		if(cam) {
		  float offsetDistance=0.001f;
		  cameraOffset = (cam.transform.position - selector.position).normalized * offsetDistance;
		}
		// Turns the grid rotation so its up matches brushNormal, keeping the grid's heading as
		// much as the shortest turn allows.
		brushBaseRotation = gridRotation * Quaternion.identity;
		brushBaseRotation = Quaternion.FromToRotation(MathfEx.QuaternionUp(brushBaseRotation), brushNormal) * brushBaseRotation;
		brushRotation = brushBaseRotation * brushCustomRotation;
		
		if(brushInstance) {
			brushInstance.transform.position  = Vector3.Lerp(brushInstance.transform.position, brushPosition,
				Mathf.Clamp01(dt * positionCatchSpeed));
			brushInstance.transform.rotation = Quaternion.Slerp(brushInstance.transform.rotation, brushRotation, 
				Mathf.Clamp01(dt * brushRotationCatchSpeed));
			brushInstance.active = true;
			brushScale = Mathf.Clamp(brushScale, 0.5f,
 			    (brushMapItem && brushMapItem.allowHugeScaling)? 11f : 3f);
			// Items that do not allow scaling are always shown at scale 1, whatever C has set.
			if(brushMapItem && !brushMapItem.AllowScaling) brushScale =  1f;
			float scale = Mathf.Lerp(brushInstance.transform.localScale.x, brushScale, 
				Mathf.Clamp01(dt * brushScaleSpeed));
			if(brushMapItem) {
				brushMapItem.Scale = scale;
			} else {
				brushInstance.transform.localScale = Vector3.one * scale;
				DebugEx.LogWarning("Brush instance doesn't have map item?");
			}
			brushInstance.transform.position = brushInstance.transform.position + cameraOffset;
		}
		
		selector.rotation = gridRotation;
		selector.position = Vector3.Lerp(selector.position, selectorPosition, Mathf.Clamp01(dt * positionCatchSpeed));
		selectionBundle.position = Vector3.Lerp(selectionBundle.position, brushPosition, 
			Mathf.Clamp01(dt * positionCatchSpeed));
		selectionBundle.rotation = Quaternion.Slerp(selectionBundle.rotation, brushRotation, 
			Mathf.Clamp01(dt * brushRotationCatchSpeed));		
		selectionBundle.position = selectionBundle.position + cameraOffset;
		
		if(!gridCustomPosition) {
			gridRotation = MathfEx.ToAxis(gridRotation);
			grid.transform.rotation = Quaternion.Slerp(grid.transform.rotation, gridRotation, 
				Mathf.Clamp01(dt * brushRotationCatchSpeed));
			if(gridInstantMove) grid.transform.rotation = gridRotation;
			// Grid height along the normal is floor times CellSize plus steady and custom height.
			// For example, floor 3 with CellSize 1 and heights 0.1 and 0 puts it 3.1 along
			// GridNormal from Map.center.
			gridPosition = GridNormal * (Map.CellSize * floorCentered + gridSteadyHeight + gridCustomHeight);
			gridPosition += Map.center;			
			grid.transform.position = Vector3.Lerp(grid.transform.position, gridPosition, 
				Mathf.Clamp01(dt * positionCatchSpeed));
			if(gridInstantMove) grid.transform.position = gridPosition;
			gridInstantMove = false;
		}
		
		// multifloor moving platforms must maintain camera position
		cameraTarget.transform.position -= Vector3.Project(cameraTarget.transform.position - gridPosition, GridNormal);
		cameraTarget.transform.position += GridNormal * (Map.CellSize * 0.5f);// cells are centered

		// MoveGridTo's hold lasts only one frame, so it must be called every frame to keep the
		// grid there.
		gridCustomPosition = false;
		
		if (selectionVisible) {
			Transform selTr = selectionVisible.transform;
			// The visible box is pulled ten times further towards the camera than the brush, so it
			// draws over the cells it encloses.
			selTr.position = Vector3.Lerp(selTr.position, selection.position + cameraOffset * 10f, Mathf.Clamp01(dt * positionCatchSpeed));
			selTr.rotation = selection.rotation;
			var v = selection.localScale;
			selTr.localScale = Vector3.Lerp(selTr.localScale, v, Mathf.Clamp01(dt * positionCatchSpeed));
			if(gridInstantMove) {
				selTr.position = selection.position;
				selTr.rotation = selection.rotation;
				selTr.localScale = selection.localScale;
			}
		}
	}

	/// <summary>
	/// Sets the grid transform directly to the axis-snapped normal and the floor at the position,
	/// without touching the target fields. gridCustomPosition keeps the next UpdateTransforms from
	/// easing it back.
	/// </summary>
	public void MoveGridTo(Vector3 position, Vector3 normal)
	{
		normal = MathfEx.ToAxis(normal);
		grid.transform.rotation = MathfEx.ToAxis(Quaternion.FromToRotation(MathfEx.QuaternionUp(grid.transform.rotation), normal) * grid.transform.rotation);
		Vector3 up = MathfEx.QuaternionUp(grid.transform.rotation);
		grid.transform.position = up * (Map.CellSize * GetFloorAt(position, up) + gridSteadyHeight);
		gridCustomPosition = true;
		gridInstantMove = true;
	}
	
	/// <summary>
	/// Rounds each Euler angle to the nearest multiple of 90. For example, 93, 178 and 320 become
	/// 90, 180 and 360.
	/// </summary>
	public void ClampBrushRotation()
	{
		Vector3 eular = brushCustomRotation.eulerAngles;
		eular.x = Mathf.Round(eular.x / 90f) * 90f;
		eular.y = Mathf.Round(eular.y / 90f) * 90f;
		eular.z = Mathf.Round(eular.z / 90f) * 90f;
		brushCustomRotation = Quaternion.Euler(eular);
	}

	public void RotateBrush(bool clockwise, Vector3 axis)
	{
		float degrees = 90f * (clockwise? 1 : -1);
		// Turns about the axis in the brush's own frame, then snaps, so repeated steps do not
		// drift from right angles.
		brushCustomRotation = Quaternion.AngleAxis(degrees, brushCustomRotation * axis) * brushCustomRotation;
		ClampBrushRotation();
	}
	
	/// <summary>
	/// Opens only when some prop on the item has editable fields, and never while a properties
	/// popup already exists. It uses a saved area once, after a pick; otherwise a 500×85 rect at
	/// half the cursor offset, clamped to the screen.
	/// </summary>
	public void ShowPropertiesDialog(MapItem source)
	{
		if(source) propertiesSource = source;
		else {
			propertiesSource = LastSelectedMapItem;
		}
		if(propertiesSource) {
			bool show = false;
			foreach (BaseProp bp in propertiesSource.GetComponentsInChildren<BaseProp>(true)) {
				if(BaseProp.FieldValues(bp, false, true).Length > 0) {
					show=true;
					break;
				}
			}
			if(show) {
				BaseProp.currentEditingHint = string.Empty;
				if(propertiesPopup == null) {
					Rect rect = new Rect(Mathf.Clamp((Cursor.Position.x-500)/2, 0, Screen.width-500), Mathf.Clamp((Cursor.Position.y-85)/2, 0, Screen.height-85), 500, 85);
					if(lastPropertiesArea.width > 0 && lastPropertiesArea.height > 0) {
						rect = lastPropertiesArea;
						lastPropertiesArea.width = lastPropertiesArea.height = -1f;
					}
					propertiesPopup = Popup.Create(this, PropertiesDialog, rect, DialogBehaviour.AutoResizes|DialogBehaviour.focusParentMessages|DialogBehaviour.additionalMouseFocus);
					propertiesPopup.minMaxArea = new Rect(500, 85, 500, (Ingame.CurrentViewport.height)*0.9f);
				}
			}
		}
	}

	/// <summary>
	/// Lays out the item's props in an area off the screen during Repaint and returns the height
	/// they take. It returns zero on other events or without a source.
	/// </summary>
	int MapItemPropertiesDialogSize()
	{
		if(propertiesSource == null) return 0;
		int pickWidth = 0;
		GUILayout.BeginArea(new Rect(Screen.width, Screen.height, Screen.width, Screen.height));
		GUILayout.BeginVertical();
		GUILayout.Label(string.Empty);
		if(Event.current.type == EventType.Repaint) {
			pickWidth = (int) (GUILayoutUtility.GetLastRect().y + GUILayoutUtility.GetLastRect().height);
		}
		foreach (BaseProp bp in propertiesSource.gameObject.GetSortedComponentsInChildren(typeof(BaseProp))) {
			if(bp.ShowProperties()) BaseProp.DoGUI(bp, true);
		}
		GUILayout.EndVertical();
		if(Event.current.type == EventType.Repaint) {
			pickWidth = (int) (GUILayoutUtility.GetLastRect().y + GUILayoutUtility.GetLastRect().height) - pickWidth;
		}				
		GUILayout.EndArea();
		return pickWidth;
	}

	/// <summary>
	/// Closes itself when the source is gone. On Repaint in a pick or cameraWaypoint mode it saves
	/// the source and its own area, opens the picker popup and returns Close, so only one of the
	/// two is shown at a time.
	/// </summary>
	public DialogAction PropertiesDialog(Popup popup)
	{
		if(propertiesSource == null){
			openingPickDialog = false;
			return DialogAction.Close;
		}
		DialogAction action = DialogAction.None;
		// re-open the pick popup if the popup was restarted fx. on distance property change
		if(Event.current.type == EventType.Repaint && !openingPickDialog) {
			if(BrushSetMode==BrushMode.pickArea	|| BrushSetMode==BrushMode.pickObject
			   || BrushSetMode==BrushMode.pickCell || BrushSetMode==BrushMode.cameraWaypoint )
			{
				openingPickDialog  = true;
				lastPropertiesSource = propertiesSource;
				lastPropertiesArea = popup.area;
				pickerPopup = Popup.Create(this, AreaCellObjectPiker, RectEx.Zero, DialogBehaviour.focusParentMessages|DialogBehaviour.alignMiddleCenterOnParent|DialogBehaviour.AutoResizes);
				action = DialogAction.Close;
			}
		}
		
		string propertiesSourceName = String.Empty;
		// Without a title, the name is used with underscores as spaces, its last seven characters
		// cut off and "mi " removed.
		if(propertiesSource.title == String.Empty) {
			propertiesSourceName = propertiesSource.name;
			propertiesSourceName = propertiesSourceName.Replace("_", " ");
			propertiesSourceName = propertiesSourceName.Remove(propertiesSourceName.Length - 7);
			propertiesSourceName = propertiesSourceName.Replace("mi ", String.Empty);
		} else {
			propertiesSourceName = propertiesSource.title;
		}
		
		string title = propertiesSourceName + "'s Properties";
		
		GUILayoutEx.DrawTitle(popup.area, title);
		GUILayoutEx.BeginDialog(popup.area);
		scrollViewPos = GUILayout.BeginScrollView(scrollViewPos, false, true);
		GUILayout.BeginVertical(GUILayout.Width(popup.area.width - 60f));
		foreach (BaseProp bp in propertiesSource.gameObject.GetSortedComponentsInChildren(typeof(BaseProp))) {
			if(bp.ShowProperties()) BaseProp.DoGUI(bp, true);
			
			// having no references or public conditions here. you can still put them if needed.
			if(Event.current.type == EventType.Repaint) {
				// Runs on Repaint only, so each prop's conditions and trigger references are
				// checked once per drawn frame, not on every GUI event.
				bp.CheckPublicConditionsAndRemoveReferencesFromTriggers();
			}
		}
		GUILayout.EndVertical();
		GUILayout.Space(5);
		GUILayout.EndScrollView();
		GUILayoutEx.EndDialog(false);
		Tooltip.DrawTooltip();
		return action;
	}
	
	/// <summary>
	/// Docks a small panel at the top right for the current mode. In pickArea, a left mouse-up
	/// writes the area box into the field being edited, as world Bounds or as LocalBounds relative
	/// to the owning prop. In cameraWaypoint, its button places linked waypoints at the camera.
	/// </summary>
	public DialogAction AreaCellObjectPiker(Popup popup)
	{
		DialogAction action = DialogAction.None;
		
		string title = String.Empty;
		if(BrushSetMode == BrushMode.pickArea) {
			title = "Draw Area";
			popup.area = new Rect(Screen.width-180, 0, 180, 125);
		}
		else if(BrushSetMode == BrushMode.pickCell) {
			title = "Pick Cell";
			popup.area = new Rect(Screen.width-180, 0, 180, 125);
		}
		else if(BrushSetMode == BrushMode.pickObject) {
			title = "Pick Object";
			popup.area = new Rect(Screen.width-180, 0, 180, 125);
		}
		else if(BrushSetMode == BrushMode.cameraWaypoint) {
			title = "Set Waypoints";
			popup.area = new Rect(Screen.width-200, 0, 220, 150);
		}
		GUILayoutEx.DrawTitle(popup.area, title);
		GUILayoutEx.BeginDialog(popup.area);
		
		if(BrushSetMode == BrushMode.pickArea) {
			if(EventEx.currentRawType == EventType.MouseUp && Event.current.button == 0 
			&& BaseProp.currentEditingFieldOwner != null && BaseProp.currentEditingField != null) {
				BaseProp source = (BaseProp) BaseProp.currentEditingFieldOwner;
				if(source) {
					
					PropertyInfo property = BaseProp.currentEditingField as PropertyInfo;
					FieldInfo field = BaseProp.currentEditingField as FieldInfo;
					
					//note this is just a type
					Type type = null;
					if(field != null) type = field.FieldType;
					else if(property != null) type = property.PropertyType;

					Bounds bigBounds = new Bounds(selection.position, selection.localScale);
					object converted = null;
					// Other field types only log a warning, and the field keeps its value.
					if(type == typeof(Bounds)) {
						converted = bigBounds;
					} else if(type == typeof(LocalBounds)) {
						LocalBounds localBounds = new LocalBounds();
						localBounds.SetWorldBounds(source.transform, bigBounds);
						converted = localBounds;
					} else {
						DebugEx.LogWarning("unknown type: " + type);
					}
					if(converted != null) {
						FieldValue val = new FieldValue(BaseProp.currentEditingField, converted);
						source.SetFieldValue(val);
					}
				}
			}
		} else if(BrushSetMode == BrushMode.cameraWaypoint) {
			if(GUILayoutEx.Button("ADD WAYPOINT", ButtonSound.yes))	{
				GameObject waypointPrefab = AtmoResources.Get("mi_waypoint_rotation");
				if(waypointPrefab) {
					MapItem waypoint = waypointPrefab.GetComponent<MapItem>();
					if(waypoint) {
						Transform camTransform = Camera.main.transform;
						// Refuses a second waypoint at the camera's position and rotation on the
						// waypoint layer.
						MapItem currentWaypoint = Map.Get(camTransform.position, camTransform.rotation, waypoint.layer);
						if(currentWaypoint) {
							DebugEx.LogWarning("there is already a waypoint on this position");
						} else {
							Map.Set(waypointPrefab, camTransform.position, camTransform.rotation, 1.0f, "");
							MapItem newWaypoint = Map.Get(camTransform.position, camTransform.rotation, waypoint.layer);
							// The previous waypoint's Waypoint (held in newWpt) gains the new one
							// (held in lastWpt), so each button press extends the chain by one.
							if(lastSetMapItem) {
								Waypoint lastWpt = newWaypoint.GetComponent<Waypoint>();
								Waypoint newWpt = lastSetMapItem.GetComponent<Waypoint>();
								if(newWpt && lastWpt) {
									newWpt.Add(lastWpt);
									newWpt.UpdateHistory();
								}
							}
							lastSetMapItem = newWaypoint;
						}
					}
				}
			}
		}
		
		if(BrushSetMode == BrushMode.pickArea || BrushSetMode == BrushMode.pickCell 
		|| BrushSetMode == BrushMode.pickObject || BrushSetMode == BrushMode.cameraWaypoint) {
			if(GUILayoutEx.Button("CLOSE", ButtonSound.no))	{
				ClosePickerPopup();
			}
		}
		GUILayoutEx.EndDialog(false);
		return action;
	}

	/// <summary>
	/// Ending a pick returns to normal mode, reselects the item saved when the picker opened and
	/// reopens its properties, then disables both pick popups. Ending a pickArea also clears the
	/// area box.
	/// </summary>
	void ClosePickerPopup()
	{
		if(BrushSetMode == BrushMode.pickArea) ClearSelection();
		openingPickDialog  = false;
		BrushSetMode = BrushMode.normal;
		LastSelectedMapItem = lastPropertiesSource;
		ShowPropertiesDialog(lastPropertiesSource);
		if(pickerPopup) pickerPopup.enabled = false;
		if(conditionsPopup) conditionsPopup.enabled = false;
	}
	
	private Popup propertiesPopup;
	private Popup conditionsPopup;
	private Popup pickerPopup;
	/// <summary>
	/// Callback of the conditions popup; the stored conditions and their public flag are cleared
	/// when it closes.
	/// </summary>
	private void ConditionsDialogClosed()
	{
		objectConditions = null;
		objectConditionsArePublic = false;
	}
	/// <summary>
	/// One row per stored condition. The plus button adds it to the trigger being edited and ends
	/// the pick. Only the first Condition attribute of each member gives the label and tooltip.
	/// </summary>
	private DialogAction ConditionsDialog(Popup popup)
	{
		Popup.BringToFront(popup);
		int index = 0;
		DialogAction action = DialogAction.None;
		
		GUILayoutEx.DrawTitle(popup.area, "Conditions");
		GUILayoutEx.BeginDialog(popup.area);
		GUILayout.BeginVertical();
		foreach(FieldInstance condition in objectConditions) {
			++index;
			
			GUILayout.BeginHorizontal();
			object[] attributes = condition.memberInfo.GetCustomAttributes(typeof(Condition), false);
		
			if(GUILayoutEx.Button(String.Empty, Skins.InGameSkin.BPIPlus, ButtonSound.yes)) {
	 			BaseProp.AddConditionToCurrentTrigger(condition);
				ClosePickerPopup();
			}
			GUILayout.Space(5);
			foreach(Condition a in (Condition[]) attributes) {
				GUILayout.Button(new GUIContent(a.title, StringUtils.ParseGameContent(a.description)), Skins.AtmoSkin.HintLabel);
				break;
			}
			GUILayout.EndHorizontal();
			GUILayout.Space(5);
		}
		GUILayout.EndVertical();
		GUILayoutEx.EndDialog();
		Tooltip.DrawTooltip();
		return action;
	}
	
	/// <summary>
	/// Set with objectConditions from the picked item's HasPublicConditions and cleared when the
	/// conditions popup closes.
	/// </summary>
	static public bool objectConditionsArePublic;
	
	/// <summary>
	/// Coroutine that paints the brush over a 100×100 cell square starting at the world origin, at
	/// the current floor's height. It works one bundle-sized block per frame; for example, with a
	/// bundle size of 10 that is 100 frames of 100 sets each.
	/// </summary>
	public IEnumerator FillCurrentFloor()
	{
		int bsizeh = Map.BundleSizeH;
		for(int x3=0; x3<100; x3+=bsizeh) 
		for(int z3=0; z3<100; z3+=bsizeh) {
			int y2 = floorCentered;
			for(int x2=0; x2<bsizeh; ++x2)
			for(int z2=0; z2<bsizeh; ++z2)
			{	
				Vector3 position = new Vector3((x3+x2) 
				                               * Map.CellSize, y2 * Map.CellSize, (z3+z2) * Map.CellSize);
				// Each cell uses identity rotation and scale 1, whatever the brush's current
				// rotation or scale.
				Map.Set(brushPrefab, position, Quaternion.Euler(0, 0, 0), 1f, "");
			}		
			yield return new WaitForEndOfFrame();	
		}
	}
}
