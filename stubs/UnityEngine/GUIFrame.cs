// Stand-in for UnityEngine's native GUI machinery: runs the OnGUI passes of a frame (Layout, the host's input
// events, Repaint), keeps a plain layout (controls stacked in their groups, sized by GUIStyle.CalcSize), records
// what each control shows, and applies the host's clicks, typed text, keys, mouse moves and wheel (see EngineHostGUI.cs).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	public static class GUIFrame
	{
		// One control or drawn text of a pass. Rects are in screen (GUI) coordinates.
		internal sealed class Record
		{
			public string text;
			public Rect rect;
			public bool clickable, visible;
			public float clipTop, clipBottom;
			public MonoBehaviour script;
			public int occurrence, depth;
			public bool clipped { get { return rect.yMax <= clipTop || rect.y >= clipBottom; } }
			public bool shown { get { return visible && !clipped && !string.IsNullOrEmpty(text); } }
			public Vector2 centre { get { return new Vector2(rect.x + rect.width / 2f, rect.y + rect.height / 2f); } }
		}

		// The click delivered this frame: a control (script + text + occurrence) and/or a point.
		sealed class Target
		{
			public MonoBehaviour script;
			public string text;
			public int occurrence;
			public bool pointOnly, downReceived;
		}

		sealed class Group
		{
			public enum Kind { Root, Horizontal, Vertical, Area, ScrollView }
			public Kind kind;
			public float x, y, cx, cy, availWidth = -1f, contentW, contentH;
			public float fixedW = -1f, fixedH = -1f, minW, maxW = float.MaxValue, minH, maxH = float.MaxValue;
			public bool stretchW;
			public Vector2 mouse, scroll;
			public int id;
			public float clipTop, clipBottom;
			public List<View> views;
			public RectOffset pad = new RectOffset();
			public bool vertical { get { return kind != Kind.Horizontal; } }
		}

		// A scroll view laid out in a group: its id, the group's content height when it ended, and what its
		// enclosing groups laid out below it so far.
		sealed class View
		{
			public int id;
			public float mark, below;
		}

		// Host input (EngineHost).
		internal static string s_ClickText;
		internal static bool s_ClickAtPoint;
		internal static Vector2 s_ClickPoint;
		internal static float s_Wheel;
		internal static readonly Queue<KeyCode> s_Keys = new Queue<KeyCode>();
		internal static readonly List<KeyValuePair<string, string>> s_Typed = new List<KeyValuePair<string, string>>();
		internal static List<string> s_ScreenText = new List<string>();

		// Frame state.
		static Target s_Target;
		static KeyCode s_KeyDown, s_KeyUp;
		static bool s_MouseUpNext;
		static Vector2 s_LastMouse = new Vector2(-100f, -100f);
		static List<Record> s_LastRepaint = new List<Record>();
		static List<Record> s_Records;
		// Per script: GUI.depth of its last OnGUI, and the serial that makes its control IDs unique.
		static Dictionary<MonoBehaviour, int> s_Depths = new Dictionary<MonoBehaviour, int>(ReferenceEqualityComparer.Instance);
		static Dictionary<MonoBehaviour, int> s_Serials = new Dictionary<MonoBehaviour, int>(ReferenceEqualityComparer.Instance);
		static int s_LastSerial;

		// Script (one OnGUI call) state.
		static MonoBehaviour s_Script;
		static int s_Serial, s_ControlCount;
		static readonly Dictionary<string, int> s_ClickCounts = new Dictionary<string, int>();
		static readonly List<Group> s_Groups = new List<Group>();
		static readonly List<Vector2> s_Origins = new List<Vector2>();
		static Vector2 s_Origin;
		static Rect s_LastRect = new Rect(0f, 0f, 1f, 1f);
		// Screen y of the scroll views' clip: what lies wholly outside is not shown.
		static float s_ClipTop, s_ClipBottom;
		internal static string s_NextControlName, s_FocusName, s_LastLabel;
		internal static int s_KeyboardControl;

		// ---- Hooks for the core loop (EngineHost.Frame) ----

		/// Start of a frame, before FixedUpdate/Update: this frame's Input (a pressed key, the click's mouse button).
		public static void BeginFrame()
		{
			Input.s_Down.Clear(); Input.s_Held.Clear(); Input.s_Up.Clear();
			s_Target = null;
			if (s_KeyDown != KeyCode.None) Input.s_Up.Add(s_KeyDown);
			s_KeyUp = s_KeyDown;
			s_KeyDown = s_Keys.Count > 0 ? s_Keys.Dequeue() : KeyCode.None;
			if (s_KeyDown != KeyCode.None) { Input.s_Down.Add(s_KeyDown); Input.s_Held.Add(s_KeyDown); }
			// The same key on consecutive frames is held: down on the first, up after the last (a drag with key:Mouse0)
			if (s_KeyDown != KeyCode.None && s_KeyDown == s_KeyUp) { Input.s_Down.Remove(s_KeyDown); Input.s_Up.Remove(s_KeyDown); }
			if (s_MouseUpNext) { Input.s_Up.Add(KeyCode.Mouse0); s_MouseUpNext = false; }

			if (s_ClickAtPoint)
			{
				s_Target = new Target { pointOnly = true };
				Input.s_GuiMouse = s_ClickPoint;
				s_ClickAtPoint = false;
			}
			else if (s_ClickText != null)
			{
				Record r = FindTarget(s_ClickText);
				if (r != null)
				{
					s_Target = new Target { script = r.script, text = r.text, occurrence = r.clickable ? r.occurrence : -1 };
					Input.s_GuiMouse = r.centre;
					s_ClickText = null;
				}
			}
			if (s_Target != null) { Input.s_Down.Add(KeyCode.Mouse0); Input.s_Held.Add(KeyCode.Mouse0); s_MouseUpNext = true; }
			// The mouse axes: how far the mouse moved since the last frame, and the wheel's turn of this frame.
			Input.s_MouseDelta = Input.s_GuiMouse - s_LastMouse;
			s_LastMouse = Input.s_GuiMouse;
			Input.s_Wheel = s_Wheel;
			s_Wheel = 0f;
		}

		/// After LateUpdate: every OnGUI pass of the frame. `behaviours` are the enabled MonoBehaviours with an OnGUI on
		/// active objects; `invoke(mb)` calls mb's OnGUI (logging its exception) and should skip one no longer enabled.
		public static void RunOnGUI(IList<MonoBehaviour> behaviours, Action<MonoBehaviour> invoke)
		{
			List<MonoBehaviour> backToFront = new List<MonoBehaviour>(behaviours);
			Dictionary<MonoBehaviour, int> depths = new Dictionary<MonoBehaviour, int>(ReferenceEqualityComparer.Instance);
			Dictionary<MonoBehaviour, int> serials = new Dictionary<MonoBehaviour, int>(ReferenceEqualityComparer.Instance);
			foreach (MonoBehaviour mb in backToFront)
			{
				int v;
				if (s_Depths.TryGetValue(mb, out v)) depths[mb] = v;
				serials[mb] = s_Serials.TryGetValue(mb, out v) ? v : ++s_LastSerial;
			}
			s_Depths = depths;
			s_Serials = serials;
			// Stable sort: higher depth first (drawn behind); input events go the other way round.
			List<KeyValuePair<int, MonoBehaviour>> keyed = new List<KeyValuePair<int, MonoBehaviour>>();
			for (int i = 0; i < backToFront.Count; i++) keyed.Add(new KeyValuePair<int, MonoBehaviour>(i, backToFront[i]));
			keyed.Sort((a, b) => { int c = DepthOf(b.Value).CompareTo(DepthOf(a.Value)); return c != 0 ? c : a.Key.CompareTo(b.Key); });
			backToFront = keyed.ConvertAll(k => k.Value);
			List<MonoBehaviour> frontToBack = new List<MonoBehaviour>(backToFront);
			frontToBack.Reverse();

			try
			{
				Pass(new Event { type = EventType.Layout }, backToFront, invoke);
				// Unity's ScrollWheel event: delta.y 3 a notch, positive down (the wheel turned towards the user).
				if (Input.s_Wheel != 0f)
					Pass(new Event { type = EventType.ScrollWheel, delta = new Vector2(0f, -3f * Input.s_Wheel) }, frontToBack, invoke);
				if (s_Target != null)
				{
					Pass(new Event { type = EventType.MouseDown, button = 0, clickCount = 1 }, frontToBack, invoke);
					Pass(new Event { type = EventType.MouseUp, button = 0, clickCount = 1 }, frontToBack, invoke);
				}
				if (s_KeyDown != KeyCode.None)
					Pass(new Event { type = EventType.KeyDown, keyCode = s_KeyDown, character = CharOf(s_KeyDown) }, frontToBack, invoke);
				if (s_KeyUp != KeyCode.None)
					Pass(new Event { type = EventType.KeyUp, keyCode = s_KeyUp }, frontToBack, invoke);
				s_Records = new List<Record>();
				Pass(new Event { type = EventType.Repaint }, backToFront, invoke);
				s_LastRepaint = s_Records;
				List<string> text = new List<string>();
				foreach (Record r in s_Records) if (r.shown) text.Add(r.text);
				s_ScreenText = text;
			}
			finally
			{
				s_Records = null;
				s_Script = null;
				Event.current = null;
			}
		}

		/// The last frame's screen texts (as s_ScreenText), each with its screen rect.
		internal static List<KeyValuePair<string, Rect>> ScreenPlaces()
		{
			List<KeyValuePair<string, Rect>> places = new List<KeyValuePair<string, Rect>>();
			foreach (Record r in s_LastRepaint) if (r.shown) places.Add(new KeyValuePair<string, Rect>(r.text, r.rect));
			return places;
		}

		/// Forget all GUI state and pending input (EngineHost.Reset).
		public static void Reset()
		{
			s_ClickText = null; s_ClickAtPoint = false; s_Keys.Clear(); s_Typed.Clear(); s_ScreenText = new List<string>();
			s_Target = null; s_KeyDown = s_KeyUp = KeyCode.None; s_MouseUpNext = false; s_LastRepaint = new List<Record>();
			s_Depths.Clear(); s_Serials.Clear(); s_Scrolled.Clear(); s_ScrollMax.Clear(); s_ScrollBelow.Clear(); s_FocusName = null; s_KeyboardControl = 0;
			Input.ResetInputAxes(); Input.s_GuiMouse = s_LastMouse = new Vector2(-100f, -100f); s_Wheel = 0f;
			GUI.skin = null;
		}

		// ---- Passes ----

		static int DepthOf(MonoBehaviour mb) { int d; return s_Depths.TryGetValue(mb, out d) ? d : 0; }

		static void Pass(Event ev, List<MonoBehaviour> order, Action<MonoBehaviour> invoke)
		{
			Event.current = ev;
			bool input = ev.type != EventType.Layout && ev.type != EventType.Repaint;
			foreach (MonoBehaviour mb in order)
			{
				if (input && ev.type == EventType.Used) break;
				BeginScript(mb);
				try { invoke(mb); }
				finally { s_Depths[mb] = GUI.depth; }
				if (s_Groups.Count > 0 && s_Groups[0].kind == Group.Kind.Root) SettleViews(s_Groups[0]);
			}
		}

		static void BeginScript(MonoBehaviour mb)
		{
			s_Script = mb;
			s_Serial = s_Serials[mb];
			s_ControlCount = 0;
			s_ClickCounts.Clear();
			s_Groups.Clear(); s_Origins.Clear(); s_Origin = Vector2.zero;
			s_LastRect = new Rect(0f, 0f, 1f, 1f);
			s_ClipTop = float.MinValue; s_ClipBottom = float.MaxValue;
			s_NextControlName = null; s_LastLabel = null;
			Event.current.mousePosition = Input.s_GuiMouse;
			GUI.ResetState(DepthOf(mb));
		}

		static char CharOf(KeyCode k)
		{
			if (k >= KeyCode.A && k <= KeyCode.Z) return (char)k;
			if (k >= KeyCode.Space && k <= KeyCode.BackQuote) return (char)k;
			if (k >= KeyCode.Keypad0 && k <= KeyCode.Keypad9) return (char)('0' + (k - KeyCode.Keypad0));
			if (k == KeyCode.Return || k == KeyCode.KeypadEnter) return '\n';
			return '\0';
		}

		// The control a click by text goes to, from the last Repaint: front-most first; an equal text before a
		// containing one; a clickable control before a drawn text. As a user, only where the control's centre lies
		// on the screen and within its scroll view: while the best matches lie elsewhere, the click waits.
		static Record FindTarget(string text)
		{
			List<Record> byFront = new List<Record>(s_LastRepaint);
			List<KeyValuePair<int, Record>> keyed = new List<KeyValuePair<int, Record>>();
			for (int i = 0; i < byFront.Count; i++) keyed.Add(new KeyValuePair<int, Record>(i, byFront[i]));
			keyed.Sort((a, b) => { int c = a.Value.depth.CompareTo(b.Value.depth); return c != 0 ? c : a.Key.CompareTo(b.Key); });
			for (int tier = 0; tier < 4; tier++)
			{
				bool matched = false;
				foreach (KeyValuePair<int, Record> k in keyed)
				{
					Record r = k.Value;
					if (!r.visible || string.IsNullOrEmpty(r.text) || (tier % 2 == 0 && !r.clickable)) continue;
					if (!(tier < 2 ? r.text == text : r.text.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0)) continue;
					matched = true;
					Vector2 c = r.centre;
					if (c.x >= 0f && c.x <= Screen.width && c.y >= Math.Max(0f, r.clipTop) && c.y <= Math.Min(Screen.height, r.clipBottom)) return r;
				}
				if (matched) return null;
			}
			return null;
		}

		// ---- Control support (GUI, GUILayout, GUIStyle) ----

		internal static Event Current
		{
			get
			{
				CheckInOnGUI();
				return Event.current;
			}
		}
		static void CheckInOnGUI()
		{
			if (Event.current == null || s_Script == null) throw new ArgumentException("You can only call GUI functions from inside OnGUI.");
		}

		internal static int NextControlID() { return s_Serial * 100000 + ++s_ControlCount; }

		internal static string TakeControlName()
		{
			string n = s_NextControlName;
			s_NextControlName = null;
			return n;
		}

		// Records a control's text; returns the record (its occurrence among this script's clickables of that text).
		internal static Record Rec(Rect local, GUIContent content, bool clickable)
		{
			Event ev = Current;
			string text = content == null ? string.Empty : content.text;
			Record r = new Record { text = text, rect = ToScreen(local), clickable = clickable, script = s_Script, depth = GUI.depth, clipTop = s_ClipTop, clipBottom = s_ClipBottom };
			r.visible = GUI.color.a > 0f && GUI.contentColor.a > 0f;
			if (clickable)
			{
				int n;
				s_ClickCounts.TryGetValue(text, out n);
				r.occurrence = n;
				s_ClickCounts[text] = n + 1;
			}
			else if (text.Length > 0) s_LastLabel = text;
			if (content != null && content.tooltip.Length > 0 && local.Contains(ev.mousePosition)) GUI.tooltip = content.tooltip;
			if (s_Records != null && ev.type == EventType.Repaint) s_Records.Add(r);
			return r;
		}

		// A GUIStyle.Draw call: recorded on Repaint only, as a drawn (not clickable) text.
		internal static void Drawn(Rect position, string text)
		{
			if (Event.current == null || Event.current.type != EventType.Repaint || s_Script == null || string.IsNullOrEmpty(text)) return;
			Rec(position, new GUIContent(text), false);
		}

		// A click on a built-in control: MouseDown marks it hot, MouseUp reports the click (once).
		internal static bool Clicked(Record r, Rect local)
		{
			Event ev = Current;
			if (s_Target == null || (ev.type != EventType.MouseDown && ev.type != EventType.MouseUp)) return false;
			bool isTarget = s_Target.pointOnly ? local.Contains(ev.mousePosition)
				: ReferenceEquals(s_Target.script, r.script) && r.clickable && s_Target.occurrence == r.occurrence && s_Target.text == r.text;
			if (!isTarget) return false;
			if (ev.type == EventType.MouseDown) { s_Target.downReceived = true; ev.Use(); return false; }
			if (!s_Target.downReceived) return false;
			s_Target.downReceived = false;
			ev.Use();
			GUI.changed = true;
			return true;
		}

		// Text field input: the host's typed text, then keys while it has keyboard focus.
		internal static string EditText(string text, int id, string controlName, bool multiline)
		{
			Event ev = Current;
			if (text == null) text = string.Empty;
			if (s_FocusName != null && s_KeyboardControl == GUI.PendingFocus && controlName == s_FocusName) s_KeyboardControl = id;
			if (s_Typed.Count > 0)
			{
				string key = s_Typed[0].Key;
				bool match = key == null || key == controlName
					|| (s_LastLabel != null && s_LastLabel.IndexOf(key, StringComparison.OrdinalIgnoreCase) >= 0);
				if (match)
				{
					text = s_Typed[0].Value;
					s_Typed.RemoveAt(0);
					s_KeyboardControl = id;
					s_FocusName = controlName ?? string.Empty;
					GUI.changed = true;
				}
			}
			if (ev.type == EventType.KeyDown && s_KeyboardControl == id)
			{
				if (ev.keyCode == KeyCode.Backspace) { if (text.Length > 0) text = text.Substring(0, text.Length - 1); ev.Use(); GUI.changed = true; }
				else if (ev.character == '\n') { if (multiline) { text += "\n"; ev.Use(); GUI.changed = true; } }
				else if (ev.character >= ' ') { text += ev.character; ev.Use(); GUI.changed = true; }
			}
			return text;
		}

		internal static Vector2 ToScreen(Vector2 local) { return local + s_Origin; }
		static Rect ToScreen(Rect local) { return new Rect(local.x + s_Origin.x, local.y + s_Origin.y, local.width, local.height); }

		internal static void PushOrigin(Vector2 offset)
		{
			s_Origins.Add(s_Origin);
			s_Origin += offset;
			Event.current.mousePosition -= offset;
		}
		internal static void PopOrigin()
		{
			if (s_Origins.Count == 0) return;
			Vector2 prev = s_Origins[s_Origins.Count - 1];
			s_Origins.RemoveAt(s_Origins.Count - 1);
			Event.current.mousePosition += s_Origin - prev;
			s_Origin = prev;
		}

		// ---- Layout ----

		internal static Rect LastRect { get { return s_LastRect; } }

		static Group Top
		{
			get
			{
				CheckInOnGUI();
				if (s_Groups.Count == 0) s_Groups.Add(new Group { kind = Group.Kind.Root, availWidth = Screen.width, stretchW = true });
				return s_Groups[s_Groups.Count - 1];
			}
		}

		static void ApplyOptions(Group g, GUILayoutOption[] options)
		{
			if (options == null) return;
			foreach (GUILayoutOption o in options)
			{
				if (o == null) continue;
				switch (o.type)
				{
					case GUILayoutOption.Type.fixedWidth: g.fixedW = o.value; break;
					case GUILayoutOption.Type.fixedHeight: g.fixedH = o.value; break;
					case GUILayoutOption.Type.minWidth: g.minW = o.value; break;
					case GUILayoutOption.Type.maxWidth: g.maxW = o.value; break;
					case GUILayoutOption.Type.minHeight: g.minH = o.value; break;
					case GUILayoutOption.Type.maxHeight: g.maxH = o.value; break;
					case GUILayoutOption.Type.stretchWidth: g.stretchW = o.value != 0f; break;
				}
			}
		}

		// Width a child may stretch to inside g (unknown: -1).
		static float Avail(Group g) { return g.vertical && g.availWidth > 0f ? g.availWidth - g.pad.horizontal : -1f; }

		// Reserves a rect of the given natural size in the current layout group.
		internal static Rect Place(float width, float height, GUIStyle style, GUILayoutOption[] options)
		{
			Group g = Top;
			Group o = new Group { stretchW = style != null && style.stretchWidth };
			if (style != null && style.fixedWidth != 0f) { width = style.fixedWidth; o.stretchW = false; }
			if (style != null && style.fixedHeight != 0f) height = style.fixedHeight;
			ApplyOptions(o, options);
			RectOffset m = style != null ? style.margin : new RectOffset();
			float avail = Avail(g);
			if (o.fixedW >= 0f) width = o.fixedW;
			else if (o.stretchW && avail > 0f) width = Math.Max(width, avail - m.horizontal);
			if (o.fixedH >= 0f) height = o.fixedH;
			width = Mathf.Clamp(width, o.minW, Math.Max(o.minW, o.maxW));
			height = Mathf.Clamp(height, o.minH, Math.Max(o.minH, o.maxH));
			Rect r = new Rect(g.cx + m.left, g.cy + m.top, width, height);
			Advance(g, r, m);
			s_LastRect = r;
			return r;
		}

		static void Advance(Group g, Rect r, RectOffset m)
		{
			if (g.vertical) g.cy = r.yMax + m.bottom; else g.cx = r.xMax + m.right;
			g.contentW = Math.Max(g.contentW, r.xMax + m.right - g.x);
			g.contentH = Math.Max(g.contentH, r.yMax + m.bottom - g.y);
		}

		internal static void Space(float pixels)
		{
			Group g = Top;
			if (g.vertical) g.cy += pixels; else g.cx += pixels;
			g.contentW = Math.Max(g.contentW, g.cx - g.x);
			g.contentH = Math.Max(g.contentH, g.cy - g.y);
		}

		internal static void BeginGroup(bool vertical, GUIStyle style, GUILayoutOption[] options)
		{
			Group parent = Top;
			Group g = new Group { kind = vertical ? Group.Kind.Vertical : Group.Kind.Horizontal, x = parent.cx, y = parent.cy, stretchW = parent.vertical };
			if (style != null) { g.pad = style.padding; if (style.fixedWidth != 0f) g.fixedW = style.fixedWidth; if (style.fixedHeight != 0f) g.fixedH = style.fixedHeight; }
			ApplyOptions(g, options);
			g.availWidth = g.fixedW >= 0f ? g.fixedW : g.stretchW ? Avail(parent) : -1f;
			g.cx = g.x + g.pad.left; g.cy = g.y + g.pad.top;
			s_Groups.Add(g);
		}

		internal static Rect EndGroup()
		{
			if (s_Groups.Count == 0) return s_LastRect;
			Group g = s_Groups[s_Groups.Count - 1];
			if (g.kind == Group.Kind.Root || g.kind == Group.Kind.Area) return s_LastRect;
			s_Groups.RemoveAt(s_Groups.Count - 1);
			float w = g.fixedW >= 0f ? g.fixedW : g.stretchW && g.availWidth > 0f ? g.availWidth : g.contentW + g.pad.right;
			float h = g.fixedH >= 0f ? g.fixedH : g.contentH + g.pad.bottom;
			Rect r = new Rect(g.x, g.y, Mathf.Clamp(w, g.minW, Math.Max(g.minW, g.maxW)), Mathf.Clamp(h, g.minH, Math.Max(g.minH, g.maxH)));
			if (s_Groups.Count > 0)
			{
				Group parent = s_Groups[s_Groups.Count - 1];
				Advance(parent, r, new RectOffset());
				// a scroll view's neighbours below it in this group are below it in the parent's too
				if (g.views != null)
					foreach (View v in g.views) AddView(parent, v.id, v.below + (g.vertical ? g.contentH + g.pad.bottom - v.mark : 0f));
			}
			s_LastRect = r;
			return r;
		}

		internal static void BeginArea(Rect screenRect)
		{
			CheckInOnGUI();
			PushOrigin(new Vector2(screenRect.x, screenRect.y));
			Group g = new Group { kind = Group.Kind.Area, availWidth = screenRect.width, fixedW = screenRect.width, fixedH = screenRect.height, stretchW = true };
			s_Groups.Add(g);
		}

		internal static void EndArea()
		{
			if (!s_Groups.Exists(g => g.kind == Group.Kind.Area)) return;
			while (s_Groups[s_Groups.Count - 1].kind != Group.Kind.Area) s_Groups.RemoveAt(s_Groups.Count - 1);
			SettleViews(s_Groups[s_Groups.Count - 1]);
			s_Groups.RemoveAt(s_Groups.Count - 1);
			PopOrigin();
		}

		// A scroll view is a vertical group in its parent holding an inner content group in its own clip space,
		// shifted by the scroll position. As in Unity, the mouse is off the content where it is outside the view's
		// height, what lies wholly outside it is not shown, and a ScrollWheel event over the view moves the position
		// by 20 pixels a unit of its delta, within the content's height; the view's next BeginScrollView (by control
		// id) returns the new position.
		// As Unity does, BeginScrollView clamps the position it is given to the content's height less the view's,
		// as that view's last layout found it, after the frame's Layout pass (a script's Mathf.Infinity scrolls to the
		// bottom of what the frame lays out).
		// A view with no fixed height is no taller than its area (GUILayout.BeginArea, or the screen) leaves it: its
		// top, its height and what the area laid out below it in its last layout stay within the area.
		static readonly Dictionary<int, Vector2> s_Scrolled = new Dictionary<int, Vector2>();
		static readonly Dictionary<int, float> s_ScrollMax = new Dictionary<int, float>();
		static readonly Dictionary<int, float> s_ScrollBelow = new Dictionary<int, float>();

		internal static Vector2 BeginScrollView(int id, Vector2 scroll, GUIStyle style, GUILayoutOption[] options)
		{
			Vector2 moved;
			if (s_Scrolled.Remove(id, out moved)) scroll = moved;
			float max;
			if (Event.current.type != EventType.Layout && s_ScrollMax.TryGetValue(id, out max)) scroll.y = Mathf.Clamp(scroll.y, 0f, max);
			BeginGroup(true, style, options);
			Group outer = s_Groups[s_Groups.Count - 1];
			outer.kind = Group.Kind.ScrollView;
			outer.mouse = Event.current.mousePosition;
			outer.id = id;
			outer.scroll = scroll;
			if (outer.fixedH < 0f) outer.maxH = Math.Max(outer.minH, Math.Min(outer.maxH, Math.Max(0f, Room(outer))));
			Rect view = new Rect(outer.x, outer.y, outer.availWidth > 0f ? outer.availWidth : float.MaxValue, outer.fixedH >= 0f ? outer.fixedH : outer.maxH);
			outer.clipTop = s_ClipTop; outer.clipBottom = s_ClipBottom;
			s_ClipTop = Math.Max(s_ClipTop, view.y + s_Origin.y);
			s_ClipBottom = Math.Min(s_ClipBottom, view.y + s_Origin.y + view.height);
			PushOrigin(new Vector2(outer.cx, outer.cy) - scroll);
			if (!view.Contains(outer.mouse)) Event.current.mousePosition = new Vector2(-10000f, -10000f);
			s_Groups.Add(new Group { kind = Group.Kind.Vertical, availWidth = Avail(outer), stretchW = true });
			return scroll;
		}

		// The height that the view's area leaves it; none (MaxValue) inside another scroll view.
		static float Room(Group view)
		{
			for (int i = s_Groups.Count - 2; i >= 0; i--)
			{
				Group g = s_Groups[i];
				if (g.kind == Group.Kind.ScrollView) break;
				if (g.kind != Group.Kind.Area && g.kind != Group.Kind.Root) continue;
				float below;
				s_ScrollBelow.TryGetValue(view.id, out below);
				return (g.kind == Group.Kind.Area ? g.fixedH : Screen.height - s_Origin.y) - view.y - below;
			}
			return float.MaxValue;
		}

		static void AddView(Group g, int id, float below)
		{
			if (g.views == null) g.views = new List<View>();
			g.views.Add(new View { id = id, mark = g.contentH, below = below });
		}

		// At the end of an area (or of a script's root layout): what it laid out below each of its scroll views.
		static void SettleViews(Group area)
		{
			if (area.views == null) return;
			foreach (View v in area.views) s_ScrollBelow[v.id] = v.below + Math.Max(0f, area.contentH - v.mark);
			area.views = null;
		}

		internal static void EndScrollView()
		{
			if (s_Groups.Count < 2) return;
			Group inner = s_Groups[s_Groups.Count - 1];
			s_Groups.RemoveAt(s_Groups.Count - 1);
			PopOrigin();
			Group outer = s_Groups[s_Groups.Count - 1];
			Event.current.mousePosition = outer.mouse;
			s_ClipTop = outer.clipTop; s_ClipBottom = outer.clipBottom;
			outer.contentW = Math.Max(outer.contentW, inner.contentW + outer.pad.left);
			outer.contentH = Math.Max(outer.contentH, inner.contentH + outer.pad.top);
			Rect view = EndGroup();
			if (s_Groups.Count > 0) AddView(s_Groups[s_Groups.Count - 1], outer.id, 0f);
			Event ev = Event.current;
			s_ScrollMax[outer.id] = Math.Max(0f, outer.contentH + outer.pad.bottom - view.height);
			if (ev.type == EventType.ScrollWheel && view.Contains(ev.mousePosition))
			{
				// the next BeginScrollView clamps it to the content, as it does any position
				s_Scrolled[outer.id] = new Vector2(outer.scroll.x, outer.scroll.y + ev.delta.y * 20f);
				ev.Use();
			}
		}
	}
}
