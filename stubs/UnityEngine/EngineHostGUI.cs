// Stand-in for the Unity player's screen and input, GUI part of the host API (see /work/tools/CONTRACT.md).
//
// What the core loop (EngineHost.Frame, in EngineHost.cs) calls, all public statics of UnityEngine.GUIFrame:
//   GUIFrame.BeginFrame();                  first thing in a frame, before FixedUpdate/Update (sets this frame's Input)
//   GUIFrame.RunOnGUI(behaviours, invoke);  where Unity calls OnGUI (after LateUpdate). behaviours: IList<MonoBehaviour>,
//                                           the enabled MonoBehaviours that have an OnGUI method, on active objects, in
//                                           creation order; invoke: Action<MonoBehaviour> calling mb.OnGUI() (logging an
//                                           exception the Unity way) and skipping mb if it was disabled/destroyed meanwhile.
//                                           It runs the Layout pass, the host's input events (ScrollWheel for a wheel
//                                           turn, MouseDown+MouseUp for a click, KeyDown/KeyUp), then Repaint, ordering
//                                           by each script's GUI.depth.
//   GUIFrame.Reset();                       from EngineHost.Reset()
// Event.current is set during RunOnGUI only (null elsewhere, as in Unity).
using System.Collections.Generic;

namespace UnityEngine
{
	public static partial class EngineHost
	{
		/// Texts of every control drawn in the last completed frame's Repaint pass (labels, buttons, boxes, fields,
		/// toggles, grid entries, texts drawn by GUIStyle.Draw), back to front, skipping empty and invisible ones.
		public static List<string> ScreenText { get { return GUIFrame.s_ScreenText; } }

		/// The same texts, each with the screen (GUI) rect it was drawn at.
		public static List<KeyValuePair<string, Rect>> ScreenPlaces { get { return GUIFrame.ScreenPlaces(); } }

		/// Clicks the control showing `text`: chosen at the start of the next frame from the last frame's screen
		/// (front-most first; equal text before containing text (case-insensitive); a button/toggle/grid entry before a
		/// drawn text). That frame the mouse goes to the control's centre, Input reports mouse button 0 down, and OnGUI
		/// gets MouseDown then MouseUp: that Button/Toggle/SelectionGrid entry returns pressed/changed once; custom
		/// widgets see the mouse events at that point. Stays pending (ClickPending) while nothing on screen matches, or
		/// while the best match's centre lies off the screen or outside its scroll view (a user scrolls to it first).
		public static void Click(string text) { GUIFrame.s_ClickText = text; }

		/// True while a Click is waiting for its control to appear.
		public static bool ClickPending { get { return GUIFrame.s_ClickText != null || GUIFrame.s_ClickAtPoint; } }

		/// Clicks at a GUI-space point (y down) on the next frame: controls whose rect holds the point get it.
		public static void MouseClickAt(Vector2 guiPosition) { GUIFrame.s_ClickPoint = guiPosition; GUIFrame.s_ClickAtPoint = true; }

		/// Moves the mouse to a GUI-space point (y down) without a click: Input's "Mouse X"/"Mouse Y" give the move on the
		/// next frame, with the buttons that key steps (KeyCode.Mouse0..2) hold on it (a drag).
		public static void MoveMouse(Vector2 guiPosition) { Input.s_GuiMouse = guiPosition; }

		/// Turns the mouse wheel by `notches` (up: away from the user) on the next frame: "Mouse ScrollWheel" gives 0.1 a notch,
		/// and OnGUI gets a ScrollWheel event at the mouse (Event.delta.y -3 a notch), which scrolls a GUILayout scroll view under it.
		public static void TurnWheel(float notches) { GUIFrame.s_Wheel += notches; }

		/// Replaces the text of the next TextField/TextArea drawn (from the next frame on), which also gets keyboard focus.
		public static void TypeText(string text) { GUIFrame.s_Typed.Add(new KeyValuePair<string, string>(null, text)); }

		/// Same, for the next field whose control name (GUI.SetNextControlName) equals `controlNameOrLabel`, or whose
		/// preceding label in the same OnGUI contains it (case-insensitive).
		public static void TypeText(string controlNameOrLabel, string text) { GUIFrame.s_Typed.Add(new KeyValuePair<string, string>(controlNameOrLabel, text)); }

		/// Presses a key for one frame (queued keys take one frame each): Input.GetKeyDown/GetKey that frame, an OnGUI
		/// KeyDown event (with its character; typed into the focused text field), then GetKeyUp and KeyUp the frame after.
		public static void PressKey(KeyCode key) { GUIFrame.s_Keys.Enqueue(key); }
	}
}
