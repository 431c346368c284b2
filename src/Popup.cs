/*
 * Popup is a component added to an owner's GameObject that draws a GUI window each OnGUI by
 * calling a caller-supplied Draw delegate inside its area, then acts on the DialogAction it
 * returns. A static list of active popups sets the stacking: a popup's index gives its GUI.depth,
 * BringToFront moves it to the end, and Depth gives a value beneath every listed popup. Behaviour
 * flags decide fading, dragging, auto-resizing, modality and which clicks or keys close the
 * window. Closing disables the component, and OnDisable removes it from the list, runs the close
 * callback and destroys it. A static eventUsed flag, set by UseEvent and cleared in LateUpdate,
 * tells later GUI code that an input event was already consumed this frame.
 */
using LitJson;
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using UnityEngine;

public class Popup : MonoBehaviour
{
	/// <summary>
	/// Base GUI depth; in Unity a lower GUI.depth draws on top, so subtracting a popup's list index
	/// puts later popups above earlier ones.
	/// </summary>
	private readonly static int POPUP_DEPTH = -10;

	/// <summary>
	/// Called inside the popup's area on every OnGUI pass, and a second time, invisibly, on an
	/// auto-resize frame; Close closes the popup and Resize asks for a new measurement next frame.
	/// </summary>
	public delegate DialogAction Draw(Popup popup);
	public delegate void CloseCallback();

	public Draw draw;
	public MonoBehaviour ownerMB;
	public CloseCallback closeCB;
	public DialogBehaviour behaviour;
	public Rect area;

	/// <summary>
	/// Not a screen rectangle: x and y hold the minimum width and height and width and height hold
	/// the maximums, used by the auto-resize clamp in OnGUI.
	/// </summary>
	public Rect minMaxArea;
	
	// storage to pass auxiliary data to the popup
	public object data = null;

	public Color backgroundColor = Color.clear;
	Color tintColor = Color.white;

	/// <summary>
	/// Advanced by LateUpdate: FadingIn moves to Showing when alpha reaches 1, FadingOut disables
	/// the popup when alpha reaches 0.
	/// </summary>
	DialogState dialogState = DialogState.Showing;

	int popupDepth;
	
	//Name of the popup
	string popUpName;

	/// <summary>
	/// Event types this popup consumes with UseEvent whenever one reaches its OnGUI, wherever the
	/// mouse is.
	/// </summary>
	EventType[] absorvedEvents;

	/// <summary>
	/// Shared by all popups; stays true from UseEvent until LateUpdate or OnDisable clears it, so
	/// CanUseEvent fails for every popup once one has consumed an event.
	/// </summary>
	static bool eventUsed;
	
	public static bool EventUsed { get { return eventUsed; } }
	
	public string PopUpName { get { return popUpName; } }

	/// <summary>
	/// Order is draw order: the last entry has the lowest depth and is on top.
	/// </summary>
	static List<Popup>	activePopups	= new List<Popup>();

	//Animation variables
	Texture2D animTexture;
	Rect[] animPositions;
	Vector2[] animVelocity;
	float[] animRotationAngle;
	float[] animRotationSpeed;
	float[] animScale;
	float[] animScaleSpeed;
	float animLastTime;
	/// <summary>
	/// Writable from outside; when it differs from animMaxObjects, the next drawAnimatedBackground
	/// rebuilds every animation array through SetAnimation.
	/// </summary>
	public int newAnimMaxObjects;
	
	int animMaxObjects;
	public int animMinSize;
	public int animMaxSize;
	public int animMinSpeed;
	public int animMaxSpeed;
	public Vector2 animDirection;
	public float animMinRotationSpeed;
	public float animMaxRotationSpeed;
	public float animMinScale;
	public float animMaxScale;
	public float animMinScaleSpeed;
	public float animMaxScaleSpeed;
	
	//Window depth, decreases when new windows appear over it
	public static int Depth { get { return POPUP_DEPTH - activePopups.Count; } }

	/// <summary>
	/// Static, so only one popup drags at a time; set on MouseDown inside a draggable popup and
	/// cleared on any MouseUp.
	/// </summary>
	static int currentDraggingWindow = -1;	//Instance id of the window being dragged
	static bool draggingOnPopup = false;	//Ugly way to know if you are dragging something on a popup

	//Frame on which an autoresize is requested
	long requestResizeFrame;

	public static Popup Create(MonoBehaviour mb, Popup.Draw drawingFunc, params EventType[] events)
	{
		// Zero area with AutoResizes gives a minimum size of 0x0, so the measurement next frame
		// sets the size from the drawn content alone.
		return Create (mb, drawingFunc, new Rect(0, 0, 0, 0), DialogBehaviour.FadesIn | DialogBehaviour.AutoResizes | DialogBehaviour.CanBeDragged | DialogBehaviour.CloseOnKeyOutOfFocus | DialogBehaviour.ClosesOnLostFocus | DialogBehaviour.DisableEnsureOnScreen | DialogBehaviour.ESCClosesDialog | DialogBehaviour.FadesBackground, (CloseCallback)null, string.Empty, events);
	}

	public static Popup Create (MonoBehaviour mb, Popup.Draw drawingFunc, Rect area, DialogBehaviour behaviour = DialogBehaviour.standard, params EventType[] events) 
	{
		return Create(mb, drawingFunc, area, behaviour, (CloseCallback)null, string.Empty, events);
	}

	public static Popup Create (MonoBehaviour mb, Popup.Draw drawingFunc, Rect area, DialogBehaviour behaviour, CloseCallback close_cb, params EventType[] events)
	{
		return Create(mb, drawingFunc, area, behaviour, close_cb, string.Empty, events);
	}

	/// <summary>
	/// Logs and returns null when the owner or the draw delegate is null; otherwise the new
	/// component lives on the owner's GameObject and is registered and configured before Init.
	/// </summary>
	public static Popup Create (MonoBehaviour mb, Popup.Draw drawingFunc, Rect area, DialogBehaviour behaviour, CloseCallback close_cb, string popUpName, params EventType[] events)
	{
		if (mb == null) {
			DebugEx.LogError ("Cannot create a popup on a null MonoBehaviour");
			return null;
		}

		if (drawingFunc == null) {
			DebugEx.LogError ("Cannot create a popup with a null drawing function");
			return null;
		}
		
		var popup = (Popup)mb.gameObject.AddComponent (typeof(Popup));
		
		popup.ownerMB = mb;
		popup.draw = drawingFunc;
		popup.area = area;
		// Example: a 300x200 area on a 1920x1080 screen gives minimum 300x200 and maximum
		// 1824x1026.
		popup.minMaxArea = new Rect(area.width, area.height, Screen.width * 0.95f, Screen.height * 0.95f);
		popup.behaviour = behaviour;
		popup.popUpName = popUpName;
		popup.closeCB = close_cb;
		popup.absorvedEvents = events;
		popup.backgroundColor = LevelBrowser.blueBgColor;

		if(popup.AutoResizes)
		{
			//Request autoresize. This is delayed one frame because we won't have the window
			//position and thus won't be able to Resize the window
			popup.requestResizeFrame = Time.frameCount + 1;
		}

		if(popup.FadesIn)
		{
			popup.dialogState = DialogState.FadingIn;
			// Starts fully transparent; LateUpdate raises alpha by 3 per second, so the fade takes
			// about a third of a second.
			popup.tintColor = new Color(1, 1, 1, 0);
		}


		// Appended last, so a new popup opens on top of the existing ones.
		activePopups.Add(popup);

		if(popup.IsModal && popup.ClosesOnLostFocus)
			DebugEx.LogWarning("You shouldn't have a modal popup that closes when losses focus!!!", popup.gameObject);

		popup.Init ();

		return popup;
	}

	public void DisableFade()
	{
		// Clears only the flag: dialogState set by Create is left alone, so LateUpdate still ramps
		// tintColor, but OnGUI stops applying it unless FadesOut is set.
		behaviour &= ~DialogBehaviour.FadesIn;
	}

	/*
	 * Shortcuts to read the behaviour flags
	 */
	public bool FadesIn {
		get { return (behaviour & DialogBehaviour.FadesIn) != 0; }
	}

	public bool FadesOut {
		get { return (behaviour & DialogBehaviour.FadesOut) != 0; }
	}
	
	public bool FadesBackground {
		get { return (behaviour & DialogBehaviour.FadesBackground) != 0; }
	}

	public bool ClosesOnLostFocus
	{
		get { return (behaviour & DialogBehaviour.ClosesOnLostFocus) != 0; }
	}
	
	public bool ESCClosesDialog {
		get { return (behaviour & DialogBehaviour.ESCClosesDialog) != 0; }
	}
	
	public bool CloseOnKeyOutOfFocus
	{
		get { return (behaviour & DialogBehaviour.CloseOnKeyOutOfFocus) != 0; }
	}

	public bool CloseOnLostFocusDontUseEvent
	{
		get { return (behaviour & DialogBehaviour.CloseOnLostFocusDontUseEvent) != 0; }
	}

	public bool CanBeDragged
	{
		get { return (behaviour & DialogBehaviour.CanBeDragged) != 0; }
	}
	
	public bool DisableEnsureOnScreen
	{
		get { return (behaviour & DialogBehaviour.DisableEnsureOnScreen) != 0; }
	}
	
	public bool ChecksInsideScreen
	{
		// Screen clamping applies only to draggable or modal popups, and never when
		// DisableEnsureOnScreen is set.
		get { return !DisableEnsureOnScreen && (CanBeDragged || IsModal); }
	}
	
	public bool IsModal
	{
		get { return (behaviour & DialogBehaviour.IsModal) != 0; }
	}
	
	public bool AutoResizes
	{
		get { return (behaviour & DialogBehaviour.AutoResizes) != 0; }
	}

	public bool KeepsCursorLocked
	{
		get { return (behaviour & DialogBehaviour.KeepsCursorLocked) != 0; }
	}

	public bool HasCloseLabel
	{
		get { return (behaviour & DialogBehaviour.HasCloseLabel) != 0; }
	}

	public bool KillsLoadingScreen
	{
		get { return (behaviour & DialogBehaviour.KillsLoadingScreen) != 0; }
	}

	public bool CanUseEvent
	{
		get
		{
			// Outside OnGUI there is no Event.current, so Input.mousePosition is used and its y
			// flipped, since Input is bottom-up and GUI is top-down. Inside a GUI area (the draw
			// callback runs in BeginArea(area)) Event.current.mousePosition is relative to that
			// area, so it is turned back to screen space, where area is.
			Vector2 mouse = (Event.current == null) ? new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y) : GUIUtility.GUIToScreenPoint(Event.current.mousePosition);
			// True only while the mouse is inside area and no popup has consumed an event this
			// frame.
			return area.Contains(mouse) && !eventUsed;
		}
	}

	public void Close()
	{
		// Closes at once with no fade-out; OnDisable does the list removal, callback and
		// destruction.
		enabled = false;
	}
	
	/*
	 * True while the mouse is over any active popup or a drag started on one is in progress
	 */
	public static bool IsMouseOverPopup
	{
		get
		{
			// Once a press starts over a popup, this stays true until the button is released, so a
			// drag that leaves the popup still counts as over it.
			if(draggingOnPopup)
			{
				// The release itself still returns true; the flag is false only from the next
				// query on.
				draggingOnPopup = !Input.GetMouseButtonUp(0);
				return true;
			}
			
			foreach(Popup popup in activePopups)
			{
				if(popup.area.Contains(Cursor.GUIPosition))
				{
					// Remembers a press that starts here so later queries report the drag even
					// after the cursor leaves the popup.
					draggingOnPopup = Input.GetMouseButtonDown(0);
					return true;
				}
			}
			return false;
		}
	}

	public void Init()
	{
	}
	
	/// <summary>
	/// Reallocates every per-object array and scatters the objects at random screen positions;
	/// SetAnimationRotation and SetAnimationScale index these arrays, so they must be called after
	/// this.
	/// </summary>
	public void SetAnimation(Texture2D tex, int numObjs, int minSize, int maxSize,
	                         Vector2 dir, int minSpeed, int maxSpeed)
	{
		animTexture = tex;
		animMaxObjects = newAnimMaxObjects = numObjs;
		animMinSize = minSize;
		animMaxSize = maxSize;
		animDirection = dir;
		animMinSpeed = minSpeed;
		animMaxSpeed = maxSpeed;
		
		animPositions = new Rect[animMaxObjects];
		animScale = new float[animMaxObjects];
		animScaleSpeed = new float[animMaxObjects];
		animVelocity = new Vector2[animMaxObjects];
		animRotationAngle = new float[animMaxObjects];
		animRotationSpeed = new float[animMaxObjects];
		
		// Only the local copy is normalized for the velocities set below; animDirection keeps the
		// vector as passed and is what calculateAnimationParameters uses later.
		dir.Normalize();
		
		for(int i = 0; i < animMaxObjects; ++i)
		{
			int x = UnityEngine.Random.Range(0, Screen.width);
			int y = UnityEngine.Random.Range(0, Screen.height);
			// Integer Random.Range excludes its upper bound, so sizes run from animMinSize to
			// animMaxSize - 1.
			int size = UnityEngine.Random.Range(animMinSize, animMaxSize);
			
			animPositions[i] = new Rect(x, y, size, size);
			
			int speed = UnityEngine.Random.Range(animMinSpeed, animMaxSpeed);
			animVelocity[i] = dir * (float)speed;
			animScale[i] = 1;
			animScaleSpeed[i] = 0;
			
			animRotationAngle[i] = 0;
			animRotationSpeed[i] = 0;
		}
		
		// Baseline for the first frame's delta; real time keeps the motion independent of
		// Time.timeScale.
		animLastTime = Time.realtimeSinceStartup;
	}

	public void SetAnimationRotation(float minRotationSpeed, float maxRotationSpeed)
	{
		animMinRotationSpeed = minRotationSpeed;
		animMaxRotationSpeed = maxRotationSpeed;
		
		for(int i = 0; i < animMaxObjects; ++i)
		{
			// Integer overload, so the start angle is a whole number from 0 to 358.
			animRotationAngle[i] = UnityEngine.Random.Range(0, 359);
			animRotationSpeed[i] = UnityEngine.Random.Range(animMinRotationSpeed, animMaxRotationSpeed);
		}
	}
	
	public void SetAnimationScale(float minScale, float maxScale, float minScaleSpeed, float maxScaleSpeed)
	{
		animMinScale = minScale;
		animMaxScale = maxScale;
		animMinScaleSpeed = minScaleSpeed;
		animMaxScaleSpeed = maxScaleSpeed;

		for(int i = 0; i < animMaxObjects; ++i)
		{
			animScaleSpeed[i] = UnityEngine.Random.Range(animMinScaleSpeed, animMaxScaleSpeed);
		}
	}

	/// <summary>
	/// Only mouse, key and scroll events are passed to Event.Use, leaving Layout and Repaint alone,
	/// but eventUsed is set in every case so later CanUseEvent checks fail this frame.
	/// </summary>
	public static void UseEvent()
	{
		if(Event.current.isMouse || Event.current.isKey || Event.current.type == EventType.ScrollWheel)
			Event.current.Use();

		eventUsed = true;
	}
	
	//Brings a window to front
	public static void BringToFront(Popup popup)
	{
		// Remove then Add moves the popup to the end of the list, on top; a popup not yet listed
		// is simply added.
		activePopups.Remove(popup);
		activePopups.Add (popup);
	}


	//Notifies the gui system it must request one Autoresize during the next frame
	public static void RequestAutoResize(Popup popup)
	{
		// Unity's object truth test, false for null and for a destroyed popup.
		if(popup)
		{
			popup.requestResizeFrame = Time.frameCount + 1;
		}
	}

	/*
	 * Texture2D animation methods
	 */

	void calculateAnimationParameters(int i)
	{
		int speed = UnityEngine.Random.Range(animMinSpeed, animMaxSpeed);
		animVelocity[i] = animDirection * (float)speed;
		
		animRotationAngle[i] = UnityEngine.Random.Range(0, 359);
		animRotationSpeed[i] = UnityEngine.Random.Range(animMinRotationSpeed, animMaxRotationSpeed);
		
		animScaleSpeed[i] = UnityEngine.Random.Range(animMinScaleSpeed, animMaxScaleSpeed);
		animScale[i] = animMinScale;
	}
	
	void drawAnimatedBackground()
	{
		if(newAnimMaxObjects != animMaxObjects)
		{
			SetAnimation(animTexture, newAnimMaxObjects, animMinSize, animMaxSize, animDirection, animMinSpeed, animMaxSpeed);
		}

		float deltaTime = Time.realtimeSinceStartup - animLastTime;
		
		animLastTime = Time.realtimeSinceStartup;
		
		for(int i = 0; i < animMaxObjects; ++i)
		{
			animPositions[i].x += animVelocity[i].x * deltaTime;
			animPositions[i].y += animVelocity[i].y * deltaTime;
			
			// Example: an object moving right that passes Screen.width re-enters at x =
			// -animMaxSize, fully off-screen since its size is below animMaxSize, at a random
			// height.
			if(animVelocity[i].x > 0 && animPositions[i].x > Screen.width)
			{
				animPositions[i].x = 0 - animMaxSize;
				animPositions[i].y = UnityEngine.Random.Range(0, Screen.height);
				calculateAnimationParameters(i);
			}
			else if(animVelocity[i].x < 0 && animPositions[i].x < -animMaxSize)
			{
				animPositions[i].x = Screen.width + animMaxSize;
				animPositions[i].y = UnityEngine.Random.Range(0, Screen.height);
				calculateAnimationParameters(i);
			}

			if(animVelocity[i].y > 0 && animPositions[i].y > Screen.height)
			{
				animPositions[i].y = 0 - animMaxSize;
				animPositions[i].x = UnityEngine.Random.Range(0, Screen.width);
				calculateAnimationParameters(i);
			}
			else if(animVelocity[i].y < 0 && animPositions[i].y < -animMaxSize)
			{
				animPositions[i].y = Screen.height + animMaxSize;
				animPositions[i].x = UnityEngine.Random.Range(0, Screen.width);
				calculateAnimationParameters(i);
			}
			
			animRotationAngle[i] += animRotationSpeed[i] * deltaTime;
			
			animScale[i] += animScaleSpeed[i] * deltaTime;
			
			// Bounces the scale: the speed is reversed and the value clamped, so with range 0.5 to
			// 1.5 a value of 1.6 becomes 1.5 and starts shrinking.
			if(animScale[i] > animMaxScale || animScale[i] < animMinScale)
			{
				animScaleSpeed[i] = -animScaleSpeed[i];
				
				if(animScale[i] > animMaxScale)
				{
					animScale[i] = animMaxScale;
				}
				if(animScale[i] < animMinScale)
				{
					animScale[i] = animMinScale;
				}
			}
		}
		
		for(int i = 0; i < animMaxObjects; ++i)
		{
			// Width is used for both axes because every object is square.
			Vector2 pivotPoint = new Vector2(animPositions[i].x + animPositions[i].width / 2f, animPositions[i].y + animPositions[i].width / 2f);
			GUIUtility.RotateAroundPivot(animRotationAngle[i], pivotPoint);
			GUIUtility.ScaleAroundPivot (new Vector2 (animScale [i], animScale [i]), pivotPoint);
			GUI.DrawTexture(animPositions[i], animTexture);
			
			// Resets the matrix so one object's rotation and scale don't stack onto the next or
			// onto the window drawn afterwards.
			GUI.matrix = Matrix4x4.identity;
		}
	}

	/// <summary>
	/// Runs for each GUI event: tint, background fill and animation, then the window content, close
	/// label, auto-resize measurement, input handling, close or modal handling, and absorbed
	/// events, in that order.
	/// </summary>
	void OnGUI ()
	{

		GUI.skin = Interface.Skin;

		if(FadesIn || FadesOut)
		{
			// GUI.color affects everything drawn after it in this pass, including the background
			// fill and the window content.
			GUI.color = tintColor;
		}

		if(FadesBackground)
		{
			GUILayoutEx.FillScreen(backgroundColor);
		}

		//Draw animation if needed
		if(animTexture != null)
		{
			drawAnimatedBackground();
		}

		int myKey = GetInstanceID ();
		GUI.depth = POPUP_DEPTH - activePopups.IndexOf (this);
		DialogAction action = DialogAction.None;

		{
			GUILayout.BeginArea (area);
			GUILayout.BeginVertical ();
			
			//Call the window method
			action = draw (this);
			
			GUILayout.EndVertical ();
			GUILayout.EndArea ();
		}

		//Draw close label
		if(HasCloseLabel)
		{
		    // Drawn as a plain label 5 pixels under the window; a click on it falls outside area,
		    // so it is handled like any click outside the window.
		    GUILayout.BeginArea(new Rect(area.x, area.y + area.height + 5.0f, area.width, 50.0f));
		    GUILayout.BeginHorizontal();

		    GUILayout.FlexibleSpace();
			GUILayout.Label(string.Empty, Skins.LevelBrowserSkin.CloseCard);
		    GUILayout.FlexibleSpace();
		    GUILayout.EndHorizontal();
		    GUILayout.EndArea();
		}
		//Now calculates best size if we have requested one after calline the draw method
		if(AutoResizes)
		{
			// On the requested frame the content is drawn again in a plain vertical group with a
			// clear color, so nothing shows, and on Repaint its last layout rect gives the content
			// size.
			if(requestResizeFrame == Time.frameCount)
			{
				//Draw nothing but the window
				GUI.color = Color.clear;
				GUILayout.BeginVertical();
				draw(this);
				GUILayout.EndVertical();
				GUI.color = Color.white;
				if(Event.current.type == EventType.Repaint)
				{
					Rect lastRect = GUILayoutUtility.GetLastRect();
					Vector2 oldSize = new Vector2(area.width, area.height);
					// Example: old size 0x0 and a measured 400x300 with minimum 0x0 give area
					// 400x300 and delta (-200, -150), moving the origin up and left to keep the
					// centre, then clamped to a 5-pixel margin.
					area.width = Mathf.Clamp(lastRect.width, minMaxArea.x, minMaxArea.width);
					area.height = Mathf.Clamp(lastRect.height, minMaxArea.y, minMaxArea.height);

					//Move the window origin to keep it centered
					Vector2 delta = (oldSize - new Vector2(area.width, area.height)) * 0.5f;
					area.x = Mathf.Clamp(area.x + delta.x, 5.0f, Screen.width - area.width - 5.0f);
					area.y = Mathf.Clamp(area.y + delta.y, 5.0f, Screen.height - area.height - 5.0f);

				}
			}

			// Schedules another measurement for next frame, since the size can only be read after
			// a layout pass.
			if(action == DialogAction.Resize)
				requestResizeFrame = Time.frameCount + 1;
		}

		bool dontUseEvent = false;
	
		if(Event.current.type == EventType.MouseDown)
		{
			// A press inside the window starts a drag if allowed, raises the window and consumes
			// the click.
			if(CanUseEvent)
			{
				currentDraggingWindow = CanBeDragged ? myKey : -1;
				BringToFront(this);
				UseEvent(); //Behaviour: window eats  the click
			}
			else if(ClosesOnLostFocus && Time.frameCount > requestResizeFrame)
			{
				//The click is out of my window (and I close on lost focus)
				//Kill the window
				dontUseEvent = CloseOnLostFocusDontUseEvent;
				// A press outside closes the window only if ClosesOnLostFocus is set and the frame
				// count has passed requestResizeFrame.
				action = DialogAction.Close;
			}
			
		}
		else if(CanBeDragged && Event.current.type == EventType.MouseDrag && currentDraggingWindow == myKey)
		{
			//Move the window origin
			Vector2 delta = Vector2.zero;

			// Drag delta comes from the GUI event in the editor and from InputEx elsewhere.
			if(Game.IsEditor)
				delta = Event.current.delta;
			else
            	delta = InputEx.EventCurrentDelta;
			
			area.x += delta.x;
			area.y += delta.y;

			// Clamped after each drag step so the window can't be dragged off-screen.
			EnsureInsideScreen();
		}
		else if(Event.current.type == EventType.MouseUp)
		{
			currentDraggingWindow = -1;
		}
		else if(ESCClosesDialog && Event.current.keyCode == KeyCode.Escape && Event.current.type == EventType.KeyDown)
		{
			dontUseEvent = CloseOnLostFocusDontUseEvent;
			action = DialogAction.Close;
		}
		else if(CloseOnKeyOutOfFocus && Event.current.type == EventType.KeyDown)
		{
			dontUseEvent = CloseOnLostFocusDontUseEvent;
			action = DialogAction.Close;
		}
		
		// Also clamped on every repaint, which catches size changes and screen resizes.
		if(ChecksInsideScreen && Event.current.type == EventType.Repaint)
		{
		    EnsureInsideScreen();
		}
		
		if(action == DialogAction.Close)
		{
			// Without FadesOut the popup disables now; otherwise LateUpdate disables it when the
			// fade-out reaches zero alpha.
			if (!FadesOut)
			{
				enabled = false;
			}
			else
			{
				dialogState = DialogState.FadingOut;
			}
			// With CloseOnLostFocusDontUseEvent, the click or key that closed the popup is left
			// unconsumed so GUI underneath still receives it.
			if(!dontUseEvent)
			{
				if(Event.current.isKey || Event.current.isMouse)
					Event.current.Use();
			}
		}
		else if(IsModal)
		{
			//Modal windows absorb all events but not the ones its closing on when lost focus
			if(Event.current.isKey || Event.current.isMouse)
			{
				// Any key or mouse event raises a modal popup to the top and is consumed, so
				// nothing below reacts.
				BringToFront(this);
				UseEvent();
			}
		}
		
		// Explicitly absorbed event types are consumed whatever the mouse position or close state.
		foreach(EventType et in absorvedEvents)
		{
			if(et == Event.current.type)
				UseEvent();
		}
	}

	/// <summary>
	/// Example on a 1920-wide screen: a 300-wide window keeps x between 5 and 1615; a 2000-wide
	/// window is moved so x is at most 5 and its right edge at least 1915.
	/// </summary>
	void EnsureInsideScreen()
	{
		// clamp to screen size, don't go off screen, or 5 pixels inside screen if window is bigger than screen size
		float marginX = 5.0f;
		float sizeX = Screen.width - marginX * 2.0f;
		if(area.width < sizeX)
		{
			area.x = Mathf.Clamp(area.x, marginX, Screen.width - area.width - marginX);
		}
		else
		{
			if (area.x > marginX)
			{
				area.x = marginX;
			}
			if (area.xMax < Screen.width - marginX)
			{
				area.x = Screen.width - area.width - marginX;
			}
		}
		
		float marginY = 5.0f;
		float sizeY = Screen.height - marginY * 2.0f;
		if(area.height < sizeY)
		{
			area.y = Mathf.Clamp(area.y, marginY, Screen.height - area.height - marginY);
		}
		else
		{
			if (area.y > marginY)
			{
				area.y = marginY;
			}
			if (area.yMax < Screen.height - marginY)
			{
				area.y = Screen.height - area.height - marginY;
			}
		}
	}

	/// <summary>
	/// Every close path ends here: Close, the end of a fade-out, the loading screen, or any other
	/// disabling.
	/// </summary>
	void OnDisable()
	{
		activePopups.Remove (this);
		eventUsed = false;
		if(closeCB != null)
			closeCB();
		Destroy (this);
	}

	void LateUpdate()
	{
		// Ends the consumed-event flag for this frame so the next frame starts clear.
		eventUsed = false;

		if (dialogState == DialogState.FadingIn)
		{
			tintColor.a += 3.0f * TimeEx.UpdateDeltaTime;
			if (tintColor.a > 1.0f)
			{
				tintColor.a = 1.0f;
				dialogState = DialogState.Showing;
			}
		}
		else if (dialogState == DialogState.FadingOut)
		{
			tintColor.a -= 3.0f * TimeEx.UpdateDeltaTime;
			if (tintColor.a < 0.0f)
			{
				tintColor.a = 0.0f;
				enabled = false;
			}
		}
		
		// Popups draw above the loading screen (depth -10 and lower against its -9), so these
		// close once it is fully shown.
		if(KillsLoadingScreen && LoadingScreen.IsShown)
		{
			enabled = false;
		}

		// Unless KeepsCursorLocked is set, the cursor is unlocked every frame while the popup is
		// fading in or shown.
		if(!KeepsCursorLocked)
		{
			if(dialogState == DialogState.FadingIn || dialogState == DialogState.Showing)
			{
				Cursor.Lock = false;
			}
		}
	}

	/// <summary>
	/// Flag for checking if there is popup open with a given title.
	/// </summary>
	/// <returns><c>true</c> if this instance is popup open with a given title, <c>false</c> otherwise.</returns>
	/// <param name="title">Title.</param>
	public static bool IsPopupOpen(string title)
	{
		// Compares the name given at Create; overloads that take no name store an empty string.
		foreach(Popup popup in activePopups)
		{
			if(popup.PopUpName == title)
			{
				return true;
			}
		}

		return false;
	}

	public static bool IsDrawingPopup
	{
		get { return activePopups.Count > 0; }
	}
}
