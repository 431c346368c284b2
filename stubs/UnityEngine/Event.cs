// Stand-in for UnityEngine's Event and EventType: the GUI event being processed by OnGUI (null outside OnGUI).
// The events come from the host's input, see GUIFrame.
namespace UnityEngine
{
	public enum EventType
	{
		MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8,
		DragUpdated = 9, DragPerform = 10, Ignore = 11, Used = 12, ValidateCommand = 13, ExecuteCommand = 14, DragExited = 15, ContextClick = 16,
		// Unity 3's obsolete lower-case names that src still uses.
		mouseDown = 0, keyDown = 4, keyUp = 5, repaint = 7, used = 12,
	}

	public sealed class Event
	{
		EventType m_Type;

		public static Event current { get; set; }

		public EventType type { get { return m_Type; } set { m_Type = value; rawType = value; } }
		public EventType rawType { get; private set; }
		public Vector2 mousePosition { get; set; }
		public Vector2 delta { get; set; }
		public int button { get; set; }
		public int clickCount { get; set; }
		public KeyCode keyCode { get; set; }
		public char character { get; set; }

		public bool isKey { get { return m_Type == EventType.KeyDown || m_Type == EventType.KeyUp; } }
		public bool isMouse { get { return m_Type == EventType.MouseDown || m_Type == EventType.MouseUp || m_Type == EventType.MouseMove || m_Type == EventType.MouseDrag; } }

		public void Use() { m_Type = EventType.Used; }

		public override string ToString() { return "Event:" + m_Type; }
	}
}
