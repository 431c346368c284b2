// Stand-in for UnityEngine's Input: keys and mouse buttons as the host presses them (EngineHost.PressKey/Click),
// held for one frame (or as long as the same key is pressed on consecutive frames); axes from the arrow/WASD keys,
// mouse axes from the mouse's move since the last frame and the wheel's turn (EngineHost.MoveMouse/TurnWheel).
using System.Collections.Generic;

namespace UnityEngine
{
	public sealed class Input
	{
		internal static readonly HashSet<KeyCode> s_Down = new HashSet<KeyCode>();
		internal static readonly HashSet<KeyCode> s_Held = new HashSet<KeyCode>();
		internal static readonly HashSet<KeyCode> s_Up = new HashSet<KeyCode>();
		// Mouse position in GUI space (y down); starts off screen so nothing is hovered.
		internal static Vector2 s_GuiMouse = new Vector2(-100f, -100f);
		// This frame's move of the mouse in GUI space, and the wheel's turn in notches (up: away from the user).
		internal static Vector2 s_MouseDelta;
		internal static float s_Wheel;

		public static bool GetKey(KeyCode key) { return s_Held.Contains(key); }
		public static bool GetKeyDown(KeyCode key) { return s_Down.Contains(key); }
		public static bool GetKeyUp(KeyCode key) { return s_Up.Contains(key); }
		public static bool GetKeyDown(string name) { return GetKeyDown(KeyFromName(name)); }
		public static bool GetMouseButton(int button) { return GetKey(KeyCode.Mouse0 + button); }
		public static bool GetMouseButtonDown(int button) { return GetKeyDown(KeyCode.Mouse0 + button); }
		public static bool GetMouseButtonUp(int button) { return GetKeyUp(KeyCode.Mouse0 + button); }
		public static bool anyKey { get { return s_Held.Count > 0; } }
		public static bool anyKeyDown { get { return s_Down.Count > 0; } }
		public static Vector3 mousePosition { get { return new Vector3(s_GuiMouse.x, Screen.height - s_GuiMouse.y, 0f); } }

		public static float GetAxis(string axisName)
		{
			switch (axisName)
			{
				case "Horizontal": return Axis(KeyCode.RightArrow, KeyCode.D, KeyCode.LeftArrow, KeyCode.A);
				case "Vertical": return Axis(KeyCode.UpArrow, KeyCode.W, KeyCode.DownArrow, KeyCode.S);
				// The default Input Manager's mouse axes: sensitivity 0.1 per pixel (Mouse Y up) and per wheel notch.
				case "Mouse X": return s_MouseDelta.x * 0.1f;
				case "Mouse Y": return -s_MouseDelta.y * 0.1f;
				case "Mouse ScrollWheel": return s_Wheel * 0.1f;
				default: return 0f;
			}
		}
		static float Axis(KeyCode pos, KeyCode altPos, KeyCode neg, KeyCode altNeg)
		{
			return (GetKey(pos) || GetKey(altPos) ? 1f : 0f) - (GetKey(neg) || GetKey(altNeg) ? 1f : 0f);
		}

		// Unity's key names: "a", "1", "[1]" (keypad), "space", "left shift", "f1", "mouse 0", "up", ...
		static KeyCode KeyFromName(string name)
		{
			string n = (name ?? string.Empty).ToLowerInvariant();
			if (n.Length == 1 && n[0] >= ' ' && n[0] < 'A' || n.Length == 1 && n[0] >= '[' && n[0] <= 'z') return (KeyCode)n[0];
			if (n.Length == 3 && n[0] == '[' && n[2] == ']' && char.IsDigit(n[1])) return KeyCode.Keypad0 + (n[1] - '0');
			if (n.StartsWith("mouse ") && n.Length == 7 && char.IsDigit(n[6])) return KeyCode.Mouse0 + (n[6] - '0');
			int f;
			if (n.StartsWith("f") && int.TryParse(n.Substring(1), out f) && f >= 1 && f <= 15) return KeyCode.F1 + (f - 1);
			switch (n)
			{
				case "backspace": return KeyCode.Backspace; case "tab": return KeyCode.Tab; case "return": return KeyCode.Return;
				case "escape": return KeyCode.Escape; case "space": return KeyCode.Space; case "delete": return KeyCode.Delete;
				case "enter": return KeyCode.KeypadEnter; case "[+]": return KeyCode.KeypadPlus; case "[-]": return KeyCode.KeypadMinus;
				case "up": return KeyCode.UpArrow; case "down": return KeyCode.DownArrow; case "right": return KeyCode.RightArrow; case "left": return KeyCode.LeftArrow;
				case "insert": return KeyCode.Insert; case "home": return KeyCode.Home; case "end": return KeyCode.End;
				case "page up": return KeyCode.PageUp; case "page down": return KeyCode.PageDown;
				case "right shift": return KeyCode.RightShift; case "left shift": return KeyCode.LeftShift;
				case "right ctrl": return KeyCode.RightControl; case "left ctrl": return KeyCode.LeftControl;
				case "right alt": return KeyCode.RightAlt; case "left alt": return KeyCode.LeftAlt;
			}
			throw new System.ArgumentException("Input Key named: " + name + " is unknown");
		}

		public static void ResetInputAxes() { s_Down.Clear(); s_Held.Clear(); s_Up.Clear(); s_MouseDelta = Vector2.zero; s_Wheel = 0f; }
	}
}
