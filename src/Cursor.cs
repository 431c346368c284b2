/*
 * Draws a software mouse cursor whose look is picked each frame by priority. Callers call Show
 * during a frame; the highest priority request wins, with ties going to the later call. Update
 * promotes that request to currentType, resets the priority to 0 and falls back to normal, except
 * that none and normal stay until replaced. OnGUI draws the texture field named after currentType
 * at the position Update last recorded, which also feeds the stillness checks.
 */
using UnityEngine;
using System.Reflection;

public class Cursor : MonoBehaviour
{
  private const int CURSOR_DEPTH = -10000;

  public Texture2D normal;
  public Texture2D select;
  public Texture2D orbit;
  public Texture2D pan;
  public Texture2D zoom;
  public Texture2D weblink;
  public Texture2D grid;
  public Texture2D pickArea;
  public Texture2D pickCell;
  public int cursorWidth = 32;
  public int cursorHeight = 32;

  private static int nextPriority = 0;
  private static Vector2 lastPosition;
  private static float lastMovedTime;
  private static int lastMovedFrame;

  private static int lockedFrameCount;

  private static CursorType currentType = CursorType.normal;
  private static CursorType nextType = CursorType.normal;

  void Awake()
  {
  }

  void Update()
  {
    if (Lock)
    {
      lockedFrameCount++;
    }
    else
    {
      lockedFrameCount = 0;
    }

    if (!Game.IsEditor)
      Screen.showCursor = LoadingScreen.IsShown || (Game.DevMode && DebugEx.ShowDebugGUI);

    currentType = nextType;
    nextPriority = 0;
    if (nextType != CursorType.normal && nextType != CursorType.none)
      nextType = CursorType.normal;

    Vector2 position = Position;
    if (lastPosition != position)
    {
      lastMovedTime = Time.realtimeSinceStartup;
      lastMovedFrame = Time.frameCount;
      lastPosition = position;
    }
  }

  public static bool IsStill
  {
    // This needs both more than 1 second and more than 10 frames since the last move, so a single
    // long frame does not count as still.
    get { return Time.realtimeSinceStartup > lastMovedTime + 1 && Time.frameCount > lastMovedFrame + 10; }
  }

  public static bool IsVeryStill
  {
    get { return Time.realtimeSinceStartup > lastMovedTime + 5 && Time.frameCount > lastMovedFrame + 10; }
  }

  Texture2D Texture
  {
    get
    {
      // The field is looked up by the enum value's name, so every CursorType drawn here needs a
      // Texture2D field with exactly that name.
      System.Reflection.FieldInfo fi = GetType().GetField(currentType.ToString());
      return (Texture2D)fi.GetValue(this);
    }
  }

  void OnGUI()
  {
    if (!Lock && currentType != CursorType.none && !Screen.showCursor)
    {
      // lastPosition is taken in Update, where Event.current is null and Input.mousePosition
      // counts from the screen bottom, so y is flipped for GUI drawing.
      Rect pos = new Rect(lastPosition.x, Screen.height - lastPosition.y, cursorWidth, cursorHeight);
      GUI.depth = CURSOR_DEPTH;
      GUI.Label(pos, Texture);
    }
  }

  public static bool Lock
  {
    get { return Screen.lockCursor || (DebugEx.Instance != null && DebugEx.Instance.debugCursorForceLock); }
    set
    {
      // Under touch input the lock is the debug flag instead of the real cursor lock, and the
      // getter reads both.
      if (InputEx.UseTouch)
      {
        DebugEx.Instance.debugCursorForceLock = value;
      }
      else
      {
        Screen.lockCursor = value;
      }
    }
  }

  public static bool LockForSomeFrames
  {
    get
    {
      // True once Update has seen the lock for three or more frames in a row.
      return lockedFrameCount > 2;
    }
  }

  public static Vector2 Position
  {
    get { return Event.current == null ? (Vector2)Input.mousePosition : Event.current.mousePosition; }
  }

  public static Vector2 GUIPosition
  {
    get { return Event.current == null ? new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y) : Event.current.mousePosition; }
  }

  public static void Show(CursorType type, int priority)
  {
    if (priority >= nextPriority)
    {
      nextType = type;
      nextPriority = priority;
    }
  }

  public static void Hide()
  {
    // Hide passes the current priority, so it overrides earlier requests of equal priority, and
    // none then persists past Update.
    Show(CursorType.none, nextPriority);
  }

  public static void Show(CursorType type)
  {
    Show(type, nextPriority);
  }

  public static CursorType CurrentType { get { return currentType; } }
}
