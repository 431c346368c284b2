using UnityEngine;
using System.Security.Cryptography;

public class GUIEx
{
	
  public static string GetNameOfFocusedControl()
  {
    return GUI.GetNameOfFocusedControl();
  }

  public static string TextField(Rect position, string text, int maxLength, GUIStyle style)
  {
    string result = GUI.TextField(position, text, style);
    // Truncation happens after GUI.TextField returns, so the box can show one extra typed
    // character before the next call trims it.
    return result.Length > maxLength?result.Substring(0, maxLength):result;
  }
}

public class EventEx
{
  /// <summary>
  /// rawType is read even for events marked used, unlike type.
  /// </summary>
  public static EventType currentRawType
  {
    get
    {
      return Event.current.rawType;
    }
  }
}

public class Ex : MonoBehaviour
{
}
