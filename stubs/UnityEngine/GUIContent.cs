// Stand-in for UnityEngine's GUIContent: the text, image and tooltip a GUI control shows.
using System;

namespace UnityEngine
{
	[Serializable]
	public class GUIContent
	{
		string m_Text = string.Empty, m_Tooltip = string.Empty;

		public GUIContent(string text) { this.text = text; }
		public GUIContent(Texture image) { this.image = image; }
		public GUIContent(string text, Texture image) { this.text = text; this.image = image; }
		public GUIContent(string text, string tooltip) { this.text = text; this.tooltip = tooltip; }
		public GUIContent(Texture image, string tooltip) { this.image = image; this.tooltip = tooltip; }


		public string text { get { return m_Text; } set { m_Text = value ?? string.Empty; } }
		public Texture image { get; set; }
		public string tooltip { get { return m_Tooltip; } set { m_Tooltip = value ?? string.Empty; } }

		/// <summary>
		/// Unity's none is one public shared instance; here it is internal and a new one is made on
		/// every call.
		/// </summary>
		internal static GUIContent none { get { return new GUIContent(string.Empty); } }
		internal static GUIContent Temp(string text) { return new GUIContent(text); }
		internal static GUIContent Temp(Texture image) { return new GUIContent(image); }
	}
}
