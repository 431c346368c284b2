// Stand-in for UnityEngine's GUI: the fixed-position immediate-mode controls and the GUI state. Nothing is drawn;
// controls record their text and answer the host's clicks and typed text (GUIFrame).
namespace UnityEngine
{
	public class GUI
	{
		static GUISkin s_Skin, s_DefaultSkin;
		static readonly GUIStyle s_None = GUIStyle.none;

		static GUI() { ResetState(0); }

		public static GUISkin skin
		{
			get { return s_Skin != null ? s_Skin : s_DefaultSkin ?? (s_DefaultSkin = new GUISkin { name = "GameSkin" }); }
			set { s_Skin = value; }
		}
		public static Color color { get; set; }
		public static Color backgroundColor { get; set; }
		public static Color contentColor { get; set; }
		public static bool changed { get; set; }
		public static int depth { get; set; }
		public static Matrix4x4 matrix { get; set; }
		public static string tooltip { get; set; }

		// Unity resets the GUI state for every OnGUI call.
		internal static void ResetState(int scriptDepth)
		{
			s_Skin = null;
			color = backgroundColor = contentColor = Color.white;
			changed = false;
			depth = scriptDepth;
			matrix = Matrix4x4.identity;
			tooltip = string.Empty;
		}

		internal static GUIStyle S(GUIStyle style) { return style ?? s_None; }

		public static void Label(Rect position, string text) { Label(position, GUIContent.Temp(text), skin.label); }
		public static void Label(Rect position, Texture image) { Label(position, GUIContent.Temp(image), skin.label); }
		public static void Label(Rect position, GUIContent content) { Label(position, content, skin.label); }
		public static void Label(Rect position, string text, GUIStyle style) { Label(position, GUIContent.Temp(text), style); }
		public static void Label(Rect position, GUIContent content, GUIStyle style) { GUIFrame.Rec(position, content, false); }

		public static void Box(Rect position, string text) { Box(position, GUIContent.Temp(text), skin.box); }
		public static void Box(Rect position, string text, GUIStyle style) { Box(position, GUIContent.Temp(text), style); }
		public static void Box(Rect position, Texture image, GUIStyle style) { Box(position, GUIContent.Temp(image), style); }
		public static void Box(Rect position, GUIContent content, GUIStyle style) { GUIFrame.Rec(position, content, false); }

		public static bool Button(Rect position, string text) { return Button(position, GUIContent.Temp(text), skin.button); }
		public static bool Button(Rect position, string text, GUIStyle style) { return Button(position, GUIContent.Temp(text), style); }
		public static bool Button(Rect position, GUIContent content, GUIStyle style)
		{
			GUIFrame.NextControlID();
			return GUIFrame.Clicked(GUIFrame.Rec(position, content, true), position);
		}

		/// <summary>
		/// This is internal here but public in Unity, so scripts can reach it only through
		/// GUILayout.Toggle.
		/// </summary>
		internal static bool Toggle(Rect position, bool value, GUIContent content, GUIStyle style)
		{
			GUIFrame.NextControlID();
			return GUIFrame.Clicked(GUIFrame.Rec(position, content, true), position) ? !value : value;
		}

		public static void DrawTexture(Rect position, Texture image) { }
		public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) { }
		public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { }

		public static string TextField(Rect position, string text, GUIStyle style) { return TextField(position, text, -1, style); }
		public static string TextField(Rect position, string text, int maxLength, GUIStyle style) { return DoTextField(position, text, maxLength, false); }

		internal static string DoTextField(Rect position, string text, int maxLength, bool multiline)
		{
			int id = GUIFrame.NextControlID();
			text = GUIFrame.EditText(text, id, GUIFrame.TakeControlName(), multiline);
			if (maxLength >= 0 && text.Length > maxLength) text = text.Substring(0, maxLength);
			GUIFrame.Rec(position, GUIContent.Temp(text), false);
			return text;
		}

		public static void BeginGroup(Rect position) { GUIFrame.PushOrigin(new Vector2(position.x, position.y)); }
		public static void EndGroup() { GUIFrame.PopOrigin(); }

		public static void EndScrollView() { GUIFrame.EndScrollView(); }

		public static void SetNextControlName(string name) { GUIFrame.s_NextControlName = name; }
		public static string GetNameOfFocusedControl() { return GUIFrame.s_KeyboardControl != 0 && GUIFrame.s_FocusName != null ? GUIFrame.s_FocusName : string.Empty; }
		// keyboardControl until the named control is drawn: no control id, and not -1, which scripts use for "no control"
		internal const int PendingFocus = int.MinValue;
		public static void FocusControl(string name) { GUIFrame.s_FocusName = name; GUIFrame.s_KeyboardControl = PendingFocus; }
	}
}
