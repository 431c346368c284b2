// Stand-in for UnityEngine's GUILayoutUtility: reserving rects in the current layout group and the last control's rect.
namespace UnityEngine
{
	public class GUILayoutUtility
	{
		public static Rect GetRect(GUIContent content, GUIStyle style, params GUILayoutOption[] options)
		{
			style = GUI.S(style);
			Vector2 size = style.CalcSize(content);
			return GUIFrame.Place(size.x, size.y, style, options);
		}
		public static Rect GetRect(float width, float height, params GUILayoutOption[] options) { return GUIFrame.Place(width, height, null, options); }
		public static Rect GetRect(float width, float height, GUIStyle style, params GUILayoutOption[] options) { return GUIFrame.Place(width, height, GUI.S(style), options); }
		/// <summary>
		/// maxWidth and maxHeight are ignored here, and the rect is placed at the minimum size,
		/// while Unity lets it grow up to them.
		/// </summary>
		public static Rect GetRect(float minWidth, float maxWidth, float minHeight, float maxHeight, params GUILayoutOption[] options) { return GUIFrame.Place(minWidth, minHeight, null, options); }
		public static Rect GetLastRect() { return GUIFrame.LastRect; }
	}
}
