// Stand-in for UnityEngine's Event, EventType and EventModifiers: the GUI event being processed by OnGUI
// (null outside OnGUI). The events come from the host's input, see GUIFrame.
namespace UnityEngine
{
	public enum EventType
	{
		MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8,
		DragUpdated = 9, DragPerform = 10, Ignore = 11, Used = 12, ValidateCommand = 13, ExecuteCommand = 14, DragExited = 15, ContextClick = 16,
		mouseDown = 0, mouseUp = 1, mouseMove = 2, mouseDrag = 3, keyDown = 4, keyUp = 5, scrollWheel = 6, repaint = 7, layout = 8, used = 12,
	}

	[System.Flags]
	public enum EventModifiers { None = 0, Shift = 1, Control = 2, Alt = 4, Command = 8, Numeric = 16, CapsLock = 32, FunctionKey = 64 }

	public sealed class Event
	{
		EventType m_Type;

		public Event() { }
		public Event(Event other)
		{
			m_Type = other.m_Type; rawType = other.rawType; mousePosition = other.mousePosition; delta = other.delta;
			button = other.button; clickCount = other.clickCount; modifiers = other.modifiers; keyCode = other.keyCode; character = other.character;
		}

		public static Event current { get; set; }

		public EventType type { get { return m_Type; } set { m_Type = value; rawType = value; } }
		public EventType rawType { get; private set; }
		public Vector2 mousePosition { get; set; }
		public Vector2 delta { get; set; }
		public int button { get; set; }
		public int clickCount { get; set; }
		public EventModifiers modifiers { get; set; }
		public KeyCode keyCode { get; set; }
		public char character { get; set; }

		public bool shift { get { return (modifiers & EventModifiers.Shift) != 0; } }
		public bool control { get { return (modifiers & EventModifiers.Control) != 0; } }
		public bool alt { get { return (modifiers & EventModifiers.Alt) != 0; } }
		public bool command { get { return (modifiers & EventModifiers.Command) != 0; } }
		public bool isKey { get { return m_Type == EventType.KeyDown || m_Type == EventType.KeyUp; } }
		public bool isMouse { get { return m_Type == EventType.MouseDown || m_Type == EventType.MouseUp || m_Type == EventType.MouseMove || m_Type == EventType.MouseDrag; } }

		public void Use() { m_Type = EventType.Used; }

		public override string ToString() { return "Event:" + m_Type; }
	}
}
