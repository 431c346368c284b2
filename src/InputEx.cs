/*
 * Maps each game action to a primary and an alternate CKey binding and answers action and axis
 * queries from static state, so callers use the class without holding a reference. The boolean
 * properties OR the two bindings, and GetAxis blends digital keys, joystick and mouse axes named
 * in Options, and, when UseTouch holds, on-screen touch pads. Awake registers the instance that
 * UseTouch reads. Each frame Update lays out the touch rectangles and clears the movement-release
 * flag, and OnGUI records the GUI mouse delta and, on touch setups, draws the pads with labels.
 */
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

public class InputEx : MonoBehaviour
{
	/// <summary>
	/// Null until Awake runs; UseTouch checks for that before reading forceUseTouch.
	/// </summary>
	private static InputEx instance;

	/// <summary>
	/// Each action has a primary field and an Alt field, and the properties below read them with
	/// OR; KeyCode.None marks an alternate with no default key.
	/// </summary>
	public static CKey jump = new CKey(KeyCode.Space);

	public static CKey jumpAlt = new CKey(KeyCode.Mouse0);

	public static CKey forward = new CKey(KeyCode.W);

	public static CKey forwardAlt = new CKey(KeyCode.UpArrow);

	public static CKey backward = new CKey(KeyCode.S);

	public static CKey backwardAlt = new CKey(KeyCode.DownArrow);

	public static CKey strafeLeft = new CKey(KeyCode.A);

	public static CKey strafeLeftAlt = new CKey(KeyCode.LeftArrow);

	public static CKey strafeRight = new CKey(KeyCode.D);

	public static CKey strafeRightAlt = new CKey(KeyCode.RightArrow);

	public static CKey use = new CKey(KeyCode.LeftControl);

	public static CKey useAlt = new CKey(KeyCode.Mouse1);

	public static CKey equip = new CKey(KeyCode.E);

	public static CKey equipAlt = new CKey(KeyCode.None);

	public static CKey previousElement = new CKey(KeyCode.Mouse5);

	public static CKey previousElementAlt = new CKey(KeyCode.None);

	public static CKey nextElement = new CKey(KeyCode.Mouse6);

	public static CKey nextElementAlt = new CKey(KeyCode.None);

	public static CKey reload = new CKey(KeyCode.R);

	public static CKey reloadAlt = new CKey(KeyCode.None);

	public static CKey secondUse = new CKey(KeyCode.LeftControl);

	public static CKey secondUseAlt = new CKey(KeyCode.RightControl);

	public static CKey turnLeft = new CKey(KeyCode.None);

	public static CKey turnLeftAlt = new CKey(KeyCode.None);

	public static CKey turnRight = new CKey(KeyCode.None);

	public static CKey turnRightAlt = new CKey(KeyCode.None);

	public static CKey zoomIn = new CKey(KeyCode.I);

	public static CKey zoomInAlt = new CKey(KeyCode.None);

	public static CKey zoomOut = new CKey(KeyCode.O);

	public static CKey zoomOutAlt = new CKey(KeyCode.None);

	public static CKey toggleFPS = new CKey(KeyCode.V);

	public static CKey toggleFPSAlt = new CKey(KeyCode.None);

	public static CKey pause = new CKey(KeyCode.P);

	public static CKey pauseAlt = new CKey(KeyCode.None);

	public static CKey resetCamera = new CKey(KeyCode.C);

	public static CKey resetCameraAlt = new CKey(KeyCode.None);

	/// <summary>
	/// Turns on the touch path even when Game.isIPad is false; it only takes effect through the
	/// registered instance.
	/// </summary>
	public bool forceUseTouch;

	public static InputEx Instance
	{
		get
		{
			return instance;
		}
	}

	private static bool keysCacheValid = false;

	private static FieldInfo[] keysCache;

	/// <summary>
	/// Built once by reflection and then reused, so it lists the CKey fields declared here and not
	/// any added later at runtime.
	/// </summary>
	public static FieldInfo[] keys
	{
		get
		{
			if (!keysCacheValid)
			{
				List<FieldInfo> lst = new List<FieldInfo>();
				// DeclaredOnly, Static and Public together skip inherited MonoBehaviour members,
				// private statics and the instance field forceUseTouch.
				FieldInfo[] fields = typeof(InputEx).GetFields(BindingFlags.DeclaredOnly | BindingFlags.Static | BindingFlags.Public);
				foreach (FieldInfo field in fields)
				{
					if (field.FieldType == typeof(CKey))
					{
						lst.Add(field);
					}
				}
				keysCache = lst.ToArray();
				keysCacheValid = true;
			}
			return keysCache;
		}
	}

	public static bool Jump
	{
		get
		{
			return jump.IsPressed || jumpAlt.IsPressed;
		}
	}

	public static bool StrafeLeft
	{
		get
		{
			return strafeLeft.IsPressed || strafeLeftAlt.IsPressed;
		}
	}

	public static bool StrafeRight
	{
		get
		{
			return strafeRight.IsPressed || strafeRightAlt.IsPressed;
		}
	}

	public static bool Backward
	{
		get
		{
			return backward.IsPressed || backwardAlt.IsPressed;
		}
	}

	public static bool Forward
	{
		get
		{
			return forward.IsPressed || forwardAlt.IsPressed;
		}
	}

	public static bool Use
	{
		get
		{
			return use.IsPressed || useAlt.IsPressed;
		}
	}

	/// <summary>
	/// The Down variants read IsDown on both bindings, while the plain properties read IsPressed.
	/// </summary>
	public static bool UseDown
	{
		get
		{
			return use.IsDown || useAlt.IsDown;
		}
	}

	public static bool Equip
	{
		get
		{
			return equip.IsPressed || equipAlt.IsPressed;
		}
	}

	public static bool EquipDown
	{
		get
		{
			return equip.IsDown || equipAlt.IsDown;
		}
	}

	public static bool PreviousElement
	{
		get
		{
			return previousElement.IsPressed || previousElementAlt.IsPressed;
		}
	}

	public static bool PreviousElementDown
	{
		get
		{
			return previousElement.IsDown || previousElementAlt.IsDown;
		}
	}

	public static bool NextElement
	{
		get
		{
			return nextElement.IsPressed || nextElementAlt.IsPressed;
		}
	}

	public static bool NextElementDown
	{
		get
		{
			return nextElement.IsDown || nextElementAlt.IsDown;
		}
	}

	public static bool Reload
	{
		get
		{
			return reload.IsPressed || reloadAlt.IsPressed;
		}
	}

	public static bool ReloadDown
	{
		get
		{
			return reload.IsDown || reloadAlt.IsDown;
		}
	}

	public static bool AlternateUse
	{
		get
		{
			return secondUse.IsPressed || secondUseAlt.IsPressed;
		}
	}

	/// <summary>
	/// Reads the same secondUse pair as AlternateUse, but through IsDown.
	/// </summary>
	public static bool BlockDown
	{
		get
		{
			return secondUse.IsDown || secondUseAlt.IsDown;
		}
	}

	public static bool TurnLeft
	{
		get
		{
			return turnLeft.IsPressed || turnLeftAlt.IsPressed;
		}
	}

	public static bool TurnRight
	{
		get
		{
			return turnRight.IsPressed || turnRightAlt.IsPressed;
		}
	}

	public static bool ZoomIn
	{
		get
		{
			// While Chat.IsWritting or LevelComments.IsPosting, the zoom keys are ignored so typed
			// letters don't also zoom the view.
			return (zoomIn.IsPressed || zoomInAlt.IsPressed) && !Chat.IsWritting && !LevelComments.IsPosting;
		}
	}

	public static bool ZoomOut
	{
		get
		{
			return (zoomOut.IsPressed || zoomOutAlt.IsPressed) && !Chat.IsWritting && !LevelComments.IsPosting;
		}
	}

	public static bool ToggleFPS
	{
		get
		{
			return toggleFPS.IsPressed || toggleFPSAlt.IsPressed;
		}
	}

	public static bool ToggleFPSDown
	{
		get
		{
			return toggleFPS.IsDown || toggleFPSAlt.IsDown;
		}
	}

	private static Rect keysAxis;

	private static Rect mouseAxis;

	private static Rect scrollAxis;

	/// <summary>
	/// While set, Horizontal and Vertical return 0 (with clampRelease) until Update sees both raw
	/// axes back at exactly 0.
	/// </summary>
	private static bool mustReleaseAxis = false;

	public static void MustReleaseAxis()
	{
		mustReleaseAxis = true;
	}

	/// <summary>
	/// Defaults clampRelease to true, so ordinary callers obey MustReleaseAxis.
	/// </summary>
	public static float GetAxis(string axis)
	{
		return GetAxis(axis, true);
	}

	public static float GetAxis(string axis, bool clampRelease)
	{
		// Sums key steps (-1 or +1) and the joystick value, which a touch on the movement pad
		// replaces. The result is not clamped: A plus a stick at -1 gives -2, and A with D and a
		// stick at 0.5 gives 0.5. Inversion flips only the analog or touch part.
		if (axis == "Horizontal")
		{
			if (clampRelease && mustReleaseAxis)
			{
				return 0f;
			}
			float value = Input.GetAxis(Options.JMovHorizontalAxis);
			Vector2 pos;
			if (UseTouch && IsTouchingRect01(keysAxis, out pos))
			{
				value = pos.x;
			}
			return (StrafeLeft ? (-1) : 0) + (StrafeRight ? 1 : 0) + ((!Options.InvertMovementX) ? value : (0f - value));
		}
		if (axis == "Vertical")
		{
			if (clampRelease && mustReleaseAxis)
			{
				return 0f;
			}
			float value2 = Input.GetAxis(Options.JMovVerticalAxis);
			Vector2 pos2;
			if (UseTouch && IsTouchingRect01(keysAxis, out pos2))
			{
				value2 = pos2.y;
			}
			return (Backward ? (-1) : 0) + (Forward ? 1 : 0) + ((!Options.InvertMovementY) ? value2 : (0f - value2));
		}
		if (axis == "Mouse X" || axis == "Mouse Y")
		{
			// Mouse and camera-stick input are each scaled by MouseSensitivity and added together.
			// Under touch both are dropped: the value comes from the look pad, unscaled, or is 0
			// when it isn't touched.
			string axis2 = ((axis == "Mouse X") ? Options.JCamHorizontalAxis : Options.JCamVerticalAxis);
			float num = Input.GetAxis(axis) * Options.MouseSensitivity + Input.GetAxis(axis2) * Options.MouseSensitivity;
			if (UseTouch)
			{
				Vector2 pos3;
				if (IsTouchingRect01(mouseAxis, out pos3))
				{
					num = ((axis == "Mouse X") ? pos3.x : pos3.y);
				}
				else
				{
					num = 0f;
				}
			}
			return (float)(((Options.InvertMouseX && axis == "Mouse X") || (Options.InvertMouseY && axis == "Mouse Y")) ? (-1) : 1) * num;
		}
		if (axis == "Mouse ScrollWheel")
		{
			// ZoomIn counts -1 and ZoomOut +1, added to the wheel. A touch near the top of the
			// scroll strip gives pos.y = 1 and so -1, which matches ZoomIn.
			float num2 = (ZoomIn ? (-1) : 0) + (ZoomOut ? 1 : 0) + Input.GetAxis(axis);
			Vector2 pos4;
			if (UseTouch && IsTouchingRect01(scrollAxis, out pos4))
			{
				num2 = 0f - pos4.y;
			}
			return num2;
		}
		// Any other axis name yields 0.
		return 0f;
	}

	public static bool IsTouchingRect(Rect r)
	{
		Vector2 pos;
		return IsTouchingRect(r, out pos);
	}

	/// <summary>
	/// The first touch inside r wins. Touch y counts up from the bottom and is flipped to GUI
	/// coordinates, which count down. pos is measured from r's top-left and is (0,0) when nothing
	/// touches.
	/// </summary>
	public static bool IsTouchingRect(Rect r, out Vector2 pos)
	{
		pos.x = 0f;
		pos.y = 0f;
		iPhoneTouch[] touches = iPhoneInput.touches;
		foreach (iPhoneTouch iPhoneTouch in touches)
		{
			Vector2 point = iPhoneTouch.position;
			point.y = (float)Screen.height - point.y;
			if (r.Contains(point))
			{
				pos.x = point.x - r.x;
				pos.y = point.y - r.y;
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// With 1.35 the outer band of each pad saturates: the value reaches ±1 once the touch is
	/// within about 13% of an edge, since 0.5 - 0.5/1.35 ≈ 0.13.
	/// </summary>
	private static float scale01 = 1.35f;

	public static bool IsTouchingRect01(Rect r, out Vector2 pos)
	{
		if (IsTouchingRect(r, out pos))
		{
			// Maps 0..width to -1..1. On a 200-wide pad, x = 150 gives (0.75 - 0.5) * 2 * 1.35 =
			// 0.675.
			pos.x = Mathf.Clamp((pos.x / r.width - 0.5f) * 2f * scale01, -1f, 1f);
			// Negated so that touching above the centre gives a positive y.
			pos.y = 0f - Mathf.Clamp((pos.y / r.height - 0.5f) * 2f * scale01, -1f, 1f);
			return true;
		}
		return false;
	}

	/// <summary>
	/// True only for a touch in the Began phase inside r; IsTouchingRectUp below does the same for
	/// Ended.
	/// </summary>
	public static bool IsTouchingRectDown(Rect r)
	{
		iPhoneTouch[] touches = iPhoneInput.touches;
		foreach (iPhoneTouch iPhoneTouch in touches)
		{
			Vector2 p_point = iPhoneTouch.position;
			p_point.y = (float)Screen.height - p_point.y;
			if (r.Contains(p_point) && iPhoneTouch.phase == iPhoneTouchPhase.Began)
			{
				return true;
			}
		}
		return false;
	}

	public static bool IsTouchingRectUp(Rect r)
	{
		iPhoneTouch[] touches = iPhoneInput.touches;
		foreach (iPhoneTouch iPhoneTouch in touches)
		{
			Vector2 p_point = iPhoneTouch.position;
			p_point.y = (float)Screen.height - p_point.y;
			if (r.Contains(p_point) && iPhoneTouch.phase == iPhoneTouchPhase.Ended)
			{
				return true;
			}
		}
		return false;
	}

	public static bool UseTouch
	{
		get
		{
			return Game.isIPad || (instance != null && instance.forceUseTouch);
		}
	}

	/// <summary>
	/// Every Awake overwrites instance, so the last one to run is the one used.
	/// </summary>
	private void Awake()
	{
		instance = this;
	}

	/// <summary>
	/// Sizes are GUI pixels with a 5 px margin. On a 1024x768 screen the movement pad is
	/// (5,563,200,200), the look pad is (819,563,200,200) and the scroll strip is
	/// (969,140.4,50,300), its top set at 30% of the free height. Only primary keys get a
	/// touchRect.
	/// </summary>
	private void UpdateTouchRects()
	{
		float num = 5f;
		float num2 = 200f;
		keysAxis = new Rect(num, (float)Screen.height - num - num2, num2, num2);
		mouseAxis = new Rect((float)Screen.width - num2 - num, (float)Screen.height - num - num2, num2, num2);
		float num3 = 50f;
		float height = 300f;
		scrollAxis = new Rect((float)Screen.width - num - num3, ((float)Screen.height - height) * 0.3f, num3, height);
		// Left, back and right sit in a row of three 66.7 px buttons above the movement pad, with
		// forward above back, like an arrow-key cluster.
		float num4 = keysAxis.width / 3f;
		float num5 = 50f;
		strafeLeft.touchRect = new Rect(keysAxis.x, keysAxis.y - num5, num4, num5);
		backward.touchRect = new Rect(keysAxis.x + num4, keysAxis.y - num5, num4, num5);
		strafeRight.touchRect = new Rect(keysAxis.x + num4 * 2f, keysAxis.y - num5, num4, num5);
		forward.touchRect = new Rect(backward.touchRect.x, backward.touchRect.y - num5, num4, num5);
		float num6 = 50f;
		float num7 = mouseAxis.height / 2f;
		// Zoom in and zoom out stack as halves of a 50 px strip right of the look pad. Use and
		// jump share the row above it, equip runs down its left side and pause sits in the
		// top-right corner.
		zoomIn.touchRect = new Rect(mouseAxis.xMax, mouseAxis.y, num6, num7);
		zoomOut.touchRect = new Rect(mouseAxis.xMax, mouseAxis.y + num7, num6, num7);
		float num8 = mouseAxis.width / 2f;
		float height2 = 50f;
		use.touchRect = new Rect(mouseAxis.x, mouseAxis.y - height2, num8, height2);
		jump.touchRect = new Rect(mouseAxis.x + num8, mouseAxis.y - height2, num8, height2);
		float num9 = 50f;
		equip.touchRect = new Rect(mouseAxis.x - num9, mouseAxis.y, num9, mouseAxis.height);
		float num10 = 50f;
		float height3 = 50f;
		pause.touchRect = new Rect((float)Screen.width - num10 - num, num, num10, height3);
	}

	public Texture2D touchImage;

	/// <summary>
	/// Updated only on Layout events, so EventCurrentDelta is the mouse movement between two
	/// consecutive Layout passes.
	/// </summary>
	private static Vector2 lastMousePosition3;

	private static Vector2 lastMouseDelta3;

	public static Vector2 EventCurrentDelta
	{
		get
		{
			return lastMouseDelta3;
		}
	}

	private void Update()
	{
		// Called each frame before the touch rectangles are rebuilt and the movement axes are
		// checked.
		iPhoneInput.Update();
		if (UseTouch)
		{
			UpdateTouchRects();
		}
		// Passes clampRelease false so the check sees real input rather than the forced 0.
		if (mustReleaseAxis && GetAxis("Horizontal", false) == 0f && GetAxis("Vertical", false) == 0f)
		{
			mustReleaseAxis = false;
		}
	}

	private static bool DEBUG_TOUCHES = false;

	private void OnGUI()
	{
		if (Event.current.type == EventType.Layout)
		{
			lastMouseDelta3 = Event.current.mousePosition - lastMousePosition3;
			lastMousePosition3 = Event.current.mousePosition;
		}
		if (!UseTouch)
		{
			return;
		}
		// A lower depth draws over other OnGUI scripts, which keeps the pads on top.
		GUI.depth = -11000;
		if (DEBUG_TOUCHES)
		{
			float width = 16f;
			float height = 26f;
			iPhoneTouch[] touches = iPhoneInput.touches;
			foreach (iPhoneTouch iPhoneTouch in touches)
			{
				float x = iPhoneTouch.position.x;
				float y = (float)Screen.height - iPhoneTouch.position.y;
				Rect position = new Rect(x, y, width, width);
				GUI.DrawTexture(position, Instance.touchImage);
				Rect position2 = new Rect(x, y, 128f, height);
				GUI.Label(position2, "phase: " + iPhoneTouch.phase);
				position2.y += height;
				GUI.Label(position2, "id: " + iPhoneTouch.fingerId);
				position2.y += height;
				GUI.Label(position2, "pos: " + iPhoneTouch.position);
				position2.y += height;
				GUI.Label(position2, "tap: " + iPhoneTouch.tapCount);
			}
			if (iPhoneInput.touches.Length > 0)
			{
				GUI.Label(new Rect(50f, 10f, 200f, 20f), "orientation: " + iPhoneInput.orientation);
			}
		}
		// Overlays show only while Ingame.IsActive and Cursor.Lock both hold.
		if (Ingame.IsActive && Cursor.Lock)
		{
			FieldInfo[] array = keys;
			foreach (FieldInfo fieldInfo in array)
			{
				if (fieldInfo.FieldType == typeof(CKey))
				{
					// The argument is ignored for static fields. The label is the field name, such
					// as "strafeLeft".
					CKey cKey = (CKey)fieldInfo.GetValue(this);
					if (cKey.HasValidRect)
					{
						DrawTouchableRect(cKey.touchRect, fieldInfo.Name);
					}
				}
			}
			DrawTouchableRect(keysAxis, "movement");
			DrawTouchableRect(mouseAxis, "mouse");
			DrawTouchableRect(scrollAxis, "scroll");
		}
	}

	/// <summary>
	/// Fills the rect and labels it with its name. While the rect is touched, the label shows the
	/// normalized position instead, so a touch at 0.675, -1 reads "0.7 -1.0".
	/// </summary>
	public static void DrawTouchableRect(Rect rect, string name)
	{
		GUILayoutEx.FillRect(rect, Color.black, 1);
		float num = 5f;
		Rect rect2 = rect;
		rect2.x += num;
		rect2.y += num;
		rect2.width -= num * 2f;
		rect2.height -= num * 2f;
		GUILayoutEx.FillRect(rect, Color.black, 1);
		Vector2 pos;
		if (IsTouchingRect01(rect, out pos))
		{
			name = string.Empty + $"{pos.x:F1}" + " " + $"{pos.y:F1}";
		}
		GUI.Label(rect, name);
	}
}
