// Stand-in for UnityEngine's GUISkin and GUISettings: a named set of styles. The built-in default skin (GUI.skin when
// none is set) has the usual named styles; a skin the scene supplies brings its own styles and customStyles.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	[Serializable]
	public sealed class GUISettings
	{
		public Color cursorColor { get; set; }
	}

	/// <summary>
	/// GUISkin derives from Object in this stub; in Unity it is a ScriptableObject.
	/// </summary>
	[Serializable]
	public sealed class GUISkin : Object
	{
		static readonly HashSet<string> s_Warned = new HashSet<string>();

		public GUISkin()
		{
			box = Style("box", 4, 4, 6, 6); label = Style("label", 3, 3, 4, 4); textField = Style("textfield", 3, 3, 4, 4);
			textArea = Style("textarea", 3, 3, 4, 4); button = Style("button", 6, 3, 4, 4); toggle = Style("toggle", 15, 3, 4, 4);
			scrollView = Style("scrollview", 0, 0, 0, 0);
			horizontalSlider = Style("horizontalslider", 0, 0, 4, 4); horizontalSliderThumb = Style("horizontalsliderthumb", 7, 0, 0, 0);
			box.alignment = button.alignment = TextAnchor.MiddleCenter;
			textArea.wordWrap = true;
			horizontalSlider.fixedHeight = 12f; horizontalSliderThumb.fixedWidth = 10f; horizontalSliderThumb.fixedHeight = 12f;
			customStyles = new GUIStyle[0];
			settings = new GUISettings { cursorColor = Color.white };
		}

		static GUIStyle Style(string name, int padX, int padY, int marginX, int marginY)
		{
			GUIStyle s = new GUIStyle { name = name };
			s.padding = new RectOffset(padX, padX, padY, padY);
			s.margin = new RectOffset(marginX, marginX, marginY, marginY);
			s.normal.textColor = Color.white;
			return s;
		}

		public GUIStyle box { get; set; }
		public GUIStyle label { get; set; }
		public GUIStyle textField { get; set; }
		public GUIStyle textArea { get; set; }
		public GUIStyle button { get; set; }
		public GUIStyle toggle { get; set; }
		public GUIStyle horizontalSlider { get; set; }
		public GUIStyle horizontalSliderThumb { get; set; }
		public GUIStyle scrollView { get; set; }
		public GUIStyle[] customStyles { get; set; }
		public GUISettings settings { get; private set; }

		public GUIStyle FindStyle(string styleName)
		{
			foreach (GUIStyle s in new GUIStyle[] { box, label, textField, textArea, button, toggle, horizontalSlider, horizontalSliderThumb, scrollView })
				if (s != null && string.Equals(s.name, styleName, StringComparison.OrdinalIgnoreCase)) return s;
			if (customStyles != null)
				foreach (GUIStyle s in customStyles)
					if (s != null && string.Equals(s.name, styleName, StringComparison.OrdinalIgnoreCase)) return s;
			return null;
		}

		public GUIStyle GetStyle(string styleName)
		{
			GUIStyle s = FindStyle(styleName);
			if (s != null) return s;
			if (s_Warned.Add(name + "/" + styleName))
				Debug.LogWarning("Unable to find style '" + styleName + "' in skin '" + name + "' " + (Event.current != null ? Event.current.type.ToString() : "<called outside OnGUI>"));
			return GUIStyle.none;
		}
	}
}
