// Stand-in for UnityEngine's GUILayout: the auto-layout controls, groups, areas and scroll views, and the layout
// options. Controls are placed by GUIFrame's plain layout; nothing is drawn.
namespace UnityEngine
{
	public class GUILayout
	{
		static Rect Place(GUIContent content, GUIStyle style, GUILayoutOption[] options)
		{
			style = GUI.S(style);
			Vector2 size = style.CalcSize(content);
			return GUIFrame.Place(size.x, size.y, style, options);
		}

		public static void Label(Texture image, params GUILayoutOption[] options) { Label(GUIContent.Temp(image), GUI.skin.label, options); }
		public static void Label(string text, params GUILayoutOption[] options) { Label(GUIContent.Temp(text), GUI.skin.label, options); }
		public static void Label(GUIContent content, params GUILayoutOption[] options) { Label(content, GUI.skin.label, options); }
		public static void Label(Texture image, GUIStyle style, params GUILayoutOption[] options) { Label(GUIContent.Temp(image), style, options); }
		public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) { Label(GUIContent.Temp(text), style, options); }
		public static void Label(GUIContent content, GUIStyle style, params GUILayoutOption[] options) { GUI.Label(Place(content, style, options), content, style); }

		public static void Box(string text, GUIStyle style, params GUILayoutOption[] options) { Box(GUIContent.Temp(text), style, options); }
		public static void Box(GUIContent content, GUIStyle style, params GUILayoutOption[] options) { GUIFrame.Rec(Place(content, style, options), content, false); }

		public static bool Button(string text, params GUILayoutOption[] options) { return Button(GUIContent.Temp(text), GUI.skin.button, options); }
		public static bool Button(Texture image, GUIStyle style, params GUILayoutOption[] options) { return Button(GUIContent.Temp(image), style, options); }
		public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) { return Button(GUIContent.Temp(text), style, options); }
		public static bool Button(GUIContent content, GUIStyle style, params GUILayoutOption[] options) { return GUI.Button(Place(content, style, options), content, style); }

		public static bool Toggle(bool value, string text, params GUILayoutOption[] options) { return Toggle(value, GUIContent.Temp(text), GUI.skin.toggle, options); }
		public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options) { return Toggle(value, GUIContent.Temp(text), style, options); }
		static bool Toggle(bool value, GUIContent content, GUIStyle style, params GUILayoutOption[] options) { return GUI.Toggle(Place(content, style, options), value, content, style); }

		public static string TextField(string text, params GUILayoutOption[] options) { return DoTextField(text, -1, false, GUI.skin.textField, options); }
		public static string TextField(string text, int maxLength, params GUILayoutOption[] options) { return DoTextField(text, maxLength, false, GUI.skin.textField, options); }
		public static string TextField(string text, GUIStyle style, params GUILayoutOption[] options) { return DoTextField(text, -1, false, style, options); }
		public static string TextField(string text, int maxLength, GUIStyle style, params GUILayoutOption[] options) { return DoTextField(text, maxLength, false, style, options); }
		public static string TextArea(string text, params GUILayoutOption[] options) { return DoTextField(text, -1, true, GUI.skin.textArea, options); }
		static string DoTextField(string text, int maxLength, bool multiline, GUIStyle style, GUILayoutOption[] options)
		{
			return GUI.DoTextField(Place(GUIContent.Temp(text), style, options), text, maxLength, multiline);
		}

		/// <summary>
		/// The value comes back unchanged, because this slider only reserves space and a control id
		/// and never moves; in Unity, dragging it returns a new value between leftValue and
		/// rightValue.
		/// </summary>
		public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options)
		{
			Place(GUIContent.none, GUI.skin.horizontalSlider, options);
			GUIFrame.NextControlID();
			return value;
		}

		public static int SelectionGrid(int selected, string[] texts, int xCount, GUIStyle style, params GUILayoutOption[] options) { return SelectionGrid(selected, Contents(texts), xCount, style, options); }
		static int SelectionGrid(int selected, GUIContent[] contents, int xCount, GUIStyle style, GUILayoutOption[] options)
		{
			style = GUI.S(style);
			xCount = System.Math.Max(1, xCount);
			int rows = (contents.Length + xCount - 1) / xCount;
			Vector2 cell = Vector2.zero;
			foreach (GUIContent c in contents) cell = Vector2.Max(cell, style.CalcSize(c));
			Rect all = GUIFrame.Place(cell.x * xCount, cell.y * rows, style, options);
			float w = all.width / xCount, h = rows > 0 ? all.height / rows : 0f;
			int result = selected;
			for (int i = 0; i < contents.Length; i++)
			{
				Rect r = new Rect(all.x + (i % xCount) * w, all.y + (i / xCount) * h, w, h);
				GUIFrame.NextControlID();
				if (GUIFrame.Clicked(GUIFrame.Rec(r, contents[i], true), r)) result = i;
			}
			return result;
		}
		static GUIContent[] Contents(string[] texts)
		{
			GUIContent[] c = new GUIContent[texts.Length];
			for (int i = 0; i < texts.Length; i++) c[i] = new GUIContent(texts[i]);
			return c;
		}

		public static void Space(float pixels) { GUIFrame.Space(pixels); }
		/// <summary>
		/// In Unity FlexibleSpace takes up all the free room in its group; here it is handed on as
		/// a space of 0 pixels.
		/// </summary>
		public static void FlexibleSpace() { GUIFrame.Space(0f); }

		public static void BeginHorizontal(params GUILayoutOption[] options) { BeginHorizontal(GUIStyle.none, options); }
		public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) { GUIFrame.BeginGroup(false, GUI.S(style), options); }
		public static void EndHorizontal() { GUIFrame.EndGroup(); }

		public static void BeginVertical(params GUILayoutOption[] options) { BeginVertical(GUIStyle.none, options); }
		public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) { GUIFrame.BeginGroup(true, GUI.S(style), options); }
		public static void EndVertical() { GUIFrame.EndGroup(); }


		public static void BeginArea(Rect screenRect) { BeginArea(screenRect, GUIContent.none, GUIStyle.none); }
		public static void BeginArea(Rect screenRect, string text) { BeginArea(screenRect, GUIContent.Temp(text), GUIStyle.none); }
		public static void BeginArea(Rect screenRect, GUIStyle style) { BeginArea(screenRect, GUIContent.none, style); }
		static void BeginArea(Rect screenRect, GUIContent content, GUIStyle style)
		{
			GUI.Box(screenRect, content, style);
			GUIFrame.BeginArea(screenRect);
		}
		public static void EndArea() { GUIFrame.EndArea(); }

		public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) { return DoScrollView(scrollPosition, GUI.skin.scrollView, options); }
		/// <summary>
		/// alwaysShowHorizontal and alwaysShowVertical are ignored here, while Unity shows those
		/// scrollbars even when the content fits.
		/// </summary>
		public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical, params GUILayoutOption[] options) { return DoScrollView(scrollPosition, GUI.skin.scrollView, options); }
		static Vector2 DoScrollView(Vector2 scrollPosition, GUIStyle background, GUILayoutOption[] options)
		{
			return GUIFrame.BeginScrollView(GUIFrame.NextControlID(), Vector2.Max(scrollPosition, Vector2.zero), GUI.S(background), options);
		}
		public static void EndScrollView() { GUIFrame.EndScrollView(); }

		public static GUILayoutOption Width(float width) { return new GUILayoutOption(GUILayoutOption.Type.fixedWidth, width); }
		public static GUILayoutOption Height(float height) { return new GUILayoutOption(GUILayoutOption.Type.fixedHeight, height); }
		public static GUILayoutOption MinWidth(float minWidth) { return new GUILayoutOption(GUILayoutOption.Type.minWidth, minWidth); }
		public static GUILayoutOption MaxWidth(float maxWidth) { return new GUILayoutOption(GUILayoutOption.Type.maxWidth, maxWidth); }
		public static GUILayoutOption MinHeight(float minHeight) { return new GUILayoutOption(GUILayoutOption.Type.minHeight, minHeight); }
		public static GUILayoutOption MaxHeight(float maxHeight) { return new GUILayoutOption(GUILayoutOption.Type.maxHeight, maxHeight); }
		public static GUILayoutOption ExpandWidth(bool expand) { return new GUILayoutOption(GUILayoutOption.Type.stretchWidth, expand ? 1f : 0f); }
		public static GUILayoutOption ExpandHeight(bool expand) { return new GUILayoutOption(GUILayoutOption.Type.stretchHeight, expand ? 1f : 0f); }
	}
}
