// Stand-in for UnityEngine's GUIStyle and GUIStyleState: how a control looks (states, offsets, font size,
// alignment, fixed sizes). Nothing is drawn; sizes come from a simple text measure (about half the font size
// per character, 1.25 font sizes per line, default font size 13).
using System;

namespace UnityEngine
{
	[Serializable]
	public class GUIStyleState
	{
		public Texture2D background { get; set; }
		public Color textColor { get; set; }

		internal GUIStyleState Copy() { return new GUIStyleState { background = background, textColor = textColor }; }
	}

	[Serializable]
	public class GUIStyle
	{
		public GUIStyle()
		{
			name = string.Empty;
			normal = new GUIStyleState(); hover = new GUIStyleState(); active = new GUIStyleState(); focused = new GUIStyleState();
			onNormal = new GUIStyleState(); onHover = new GUIStyleState();
			border = new RectOffset(); margin = new RectOffset(); padding = new RectOffset();
			stretchWidth = true;
		}
		public GUIStyle(GUIStyle other)
		{
			if (other == null) other = none;
			name = other.name;
			normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy(); focused = other.focused.Copy();
			onNormal = other.onNormal.Copy(); onHover = other.onHover.Copy();
			border = other.border.Copy(); margin = other.margin.Copy(); padding = other.padding.Copy();
			imagePosition = other.imagePosition; alignment = other.alignment; wordWrap = other.wordWrap;
			fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight;
			stretchWidth = other.stretchWidth; fontSize = other.fontSize; fontStyle = other.fontStyle;
		}

		public static GUIStyle none { get { return new GUIStyle { name = "none", stretchWidth = false }; } }
		public static implicit operator GUIStyle(string str) { return GUI.skin.GetStyle(str); }

		public string name { get; set; }
		public GUIStyleState normal { get; set; }
		public GUIStyleState hover { get; set; }
		public GUIStyleState active { get; set; }
		public GUIStyleState focused { get; set; }
		public GUIStyleState onNormal { get; set; }
		public GUIStyleState onHover { get; set; }
		public RectOffset border { get; set; }
		public RectOffset margin { get; set; }
		public RectOffset padding { get; set; }
		public ImagePosition imagePosition { get; set; }
		public TextAnchor alignment { get; set; }
		public bool wordWrap { get; set; }
		public float fixedWidth { get; set; }
		public float fixedHeight { get; set; }
		public bool stretchWidth { get; set; }
		public int fontSize { get; set; }
		public FontStyle fontStyle { get; set; }

		float FontPx { get { return fontSize > 0 ? fontSize : 13f; } }
		float LineHeight { get { return Mathf.Round(FontPx * 1.25f); } }
		float CharWidth { get { return FontPx * (fontStyle == FontStyle.Bold || fontStyle == FontStyle.BoldAndItalic ? 0.55f : 0.5f); } }

		// Size of the text and image without padding.
		Vector2 ContentSize(GUIContent content, float wrapWidth)
		{
			string text = content == null ? string.Empty : content.text;
			float w = 0f, h = 0f;
			if (imagePosition != ImagePosition.ImageOnly && text.Length > 0)
			{
				int lines = 0;
				foreach (string line in text.Split('\n'))
				{
					float lw = line.Length * CharWidth;
					if (wrapWidth > 0f && lw > wrapWidth) { lines += Mathf.CeilToInt(lw / wrapWidth); lw = wrapWidth; }
					else lines++;
					w = Math.Max(w, lw);
				}
				h = lines * LineHeight;
			}
			Texture image = content == null ? null : content.image;
			if (image != null && imagePosition != ImagePosition.TextOnly)
			{
				if (imagePosition == ImagePosition.ImageAbove) { w = Math.Max(w, image.width); h += image.height; }
				else { w += image.width; h = Math.Max(h, image.height); }
			}
			if (h == 0f && imagePosition != ImagePosition.ImageOnly) h = LineHeight;
			return new Vector2(w, h);
		}

		/// <summary>
		/// Sizes here are estimated from a fixed width per character and a fixed line height,
		/// unlike Unity, which measures the text with the style's font, so CalcSize, CalcHeight and
		/// CalcMinMaxWidth give only approximate numbers.
		/// </summary>
		public Vector2 CalcSize(GUIContent content)
		{
			Vector2 s = ContentSize(content, 0f);
			return new Vector2(fixedWidth != 0f ? fixedWidth : s.x + padding.horizontal, fixedHeight != 0f ? fixedHeight : s.y + padding.vertical);
		}
		public float CalcHeight(GUIContent content, float width)
		{
			if (fixedHeight != 0f) return fixedHeight;
			return ContentSize(content, wordWrap ? Math.Max(1f, width - padding.horizontal) : 0f).y + padding.vertical;
		}
		public void CalcMinMaxWidth(GUIContent content, out float minWidth, out float maxWidth)
		{
			if (fixedWidth != 0f) { minWidth = maxWidth = fixedWidth; return; }
			maxWidth = CalcSize(content).x;
			minWidth = wordWrap ? Math.Min(maxWidth, CharWidth * 4f + padding.horizontal) : maxWidth;
		}

		// Drawing only reports the text to the screen record (on Repaint, as Unity draws only then).
		public void Draw(Rect position, string text, bool isHover, bool isActive, bool on, bool hasKeyboardFocus) { GUIFrame.Drawn(position, text); }
		public void Draw(Rect position, GUIContent content, bool isHover, bool isActive, bool on, bool hasKeyboardFocus) { GUIFrame.Drawn(position, content == null ? null : content.text); }

		public override string ToString() { return string.Format("GUIStyle '{0}'", name); }
	}
}
