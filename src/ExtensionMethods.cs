/*
 * Gives Unity code a few small helpers. GUIEx and EventEx wrap Unity's immediate-mode GUI and
 * event calls, and Ex is an empty MonoBehaviour. ExtensionMethods lets GameObjects, colliders,
 * animations, audio sources, textures and strings call static helpers as if they were their own
 * methods. Each extension method adds no logic: it hands its arguments, in the same order, to a
 * static helper and returns that helper's result.
 */
using UnityEngine;
using System.Security.Cryptography;

public class GUIEx
{
	
  /// <summary>
  /// Passes the call straight to Unity's GUI, so the result is whatever name Unity holds for the
  /// control that currently has keyboard focus.
  /// </summary>
  public static string GetNameOfFocusedControl()
  {
    return GUI.GetNameOfFocusedControl();
  }

  /// <summary>
  /// Cuts the text after the GUI has drawn and edited it. The user can still type past maxLength,
  /// but the extra characters are dropped from the returned value. With maxLength 5, "abcdefg"
  /// becomes "abcde". A negative maxLength makes Substring throw ArgumentOutOfRangeException once
  /// the text is non-empty.
  /// </summary>
  public static string TextField(Rect position, string text, int maxLength, GUIStyle style)
  {
    string result = GUI.TextField(position, text, style);
    // The caller must store this result and pass it back as text on the next frame, or the limit
    // is never applied.
    return result.Length > maxLength?result.Substring(0, maxLength):result;
  }
}

public class EventEx
{
  /// <summary>
  /// Reads rawType instead of type, so the event's underlying kind is reported even when Unity has
  /// filtered the event for the current control. Event.current is only set while Unity is
  /// dispatching OnGUI, so this must be read from GUI code.
  /// </summary>
  public static EventType currentRawType
  {
    get
    {
      return Event.current.rawType;
    }
  }
}

/// <summary>
/// Declares no members of its own, so as a component it has only what MonoBehaviour inherits.
/// </summary>
public class Ex : MonoBehaviour
{
}

/// <summary>
/// The extension forms (go.Center(), s.ParseFloat(), ...) of the plain static helpers, which stay
/// in their own classes.
/// </summary>
public static class ExtensionMethods
{
  public static Vector3 Center(this GameObject go) { return GameObjectEx.Center(go); }
  public static Vector3 Center(this Collider c) { return GameObjectEx.Center(c); }
  public static MapItem FindInParents(this GameObject go) { return MapItem.FindInParents(go); }
  public static Component FindInParents(this GameObject go, System.Type type) { return ComponentEx.FindInParents(go, type); }
  public static T FindInParents<T>(this GameObject go) where T : Component { return ComponentEx.FindInParents<T>(go); }
  public static Component[] GetSortedComponentsInChildren(this GameObject go, System.Type t) { return GameObjectEx.GetSortedComponentsInChildren(go, t); }
  public static T[] GetSortedComponentsInChildren<T>(this GameObject go, bool forHash) where T : Component { return ComponentEx.GetSortedComponentsInChildren<T>(go, forHash); }
  public static NetworkViewEx[] GetSortedNetworkViews(this GameObject go) { return GameObjectEx.GetSortedNetworkViews(go); }
  public static Transform FindInChildren(this Transform root, string name) { return GameObjectEx.FindInChildren(root, name); }
  /// <summary>
  /// The default of true is filled in at this call site before the value is forwarded, so
  /// go.IgnoreCollision(c) passes true to the helper.
  /// </summary>
  public static void IgnoreCollision(this GameObject go, Collider c, bool value = true) { GameObjectEx.IgnoreCollision(go, c, value); }
  public static string GetHintsData(this GameObject go) { return GameObjectEx.GetHintsData(go); }
  public static string GetHintsData(this GameObject go, bool fixTriggers) { return GameObjectEx.GetHintsData(go, fixTriggers); }
  public static void SetHintsData(this GameObject go, string hints) { GameObjectEx.SetHintsData(go, hints); }
  public static void SetText(this GameObject go, string text) { GameObjectEx.SetText(go, text); }
  public static void SetText(this GameObject go, string text, Vector3 position) { GameObjectEx.SetText(go, text, position); }
  public static void AddText(this GameObject go, string text) { GameObjectEx.AddText(go, text); }
  public static void SetTextPosition(this GameObject go, Vector3 localPosition) { GameObjectEx.SetTextPosition(go, localPosition); }
  public static void SetTextSize(this GameObject go, float size) { GameObjectEx.SetTextSize(go, size); }
  public static void PrintLn(this GameObject go, string text) { GameObjectEx.PrintLn(go, text); }
  public static void LogAnimations(this GameObject go) { GameObjectEx.LogAnimations(go); }
  public static void Destroy(this GameObject go) { GameObjectEx.Destroy(go); }
  /// <summary>
  /// Extends a Collider array rather than a single object. All eight arguments are forwarded in the
  /// same order.
  /// </summary>
  public static Collider GetBestCBInColliders(this Collider[] colliders, CharacterBehaviour cb, Vector3 myPosition, Vector3 forward, float angleMax, float dotPriority, Collider prioritizeThisCollider, float withThisValue) { return GameObjectEx.GetBestCBInColliders(colliders, cb, myPosition, forward, angleMax, dotPriority, prioritizeThisCollider, withThisValue); }
  public static void UpdateIsMine(this GameObject go) { MonoBehaviourEx.UpdateIsMine(go); }
  public static Vector3 GetUsedGravity(this GameObject go) { return Gravitable.GetUsedGravity(go); }
  public static NetworkViewEx EnsureObserverdByReliable(this Component c) { return Net.EnsureObserverdByReliable(c); }
  public static string GetStringParameter(this AnimationEvent ae) { return AnimationEventEx.GetStringParameter(ae); }
  /// <summary>
  /// negate defaults to false here and is forwarded as given.
  /// </summary>
  public static string FindAnimation(this Animation animation, string text, bool negate = false) { return AnimationEx.FindAnimation(animation, text, negate); }
  public static AnimationState GetPlayingAnim(this Animation animation, int layer) { return AnimationEx.GetPlayingAnim(animation, layer); }
  public static void PlayRequest(this AudioSource src, AudioClip aclip) { AudioEx.PlayRequest(src, aclip); }
  public static bool IsPlaying(this AudioSource audioSource, AudioClip audioClip) { return AudioEx.IsPlaying(audioSource, audioClip); }
  public static void DestroySafely(this Texture2D tex) { Texture2DEx.DestroySafely(tex); }
  public static string RemoveUglyNames(this string s) { return StringUtils.RemoveUglyNames(s); }
  public static string CamelToTitleCase(this string s) { return StringUtils.CamelToTitleCase(s); }
  public static string ProfanityReplace(this string message) { return StringUtils.ProfanityReplace(message); }
  public static string ScapeChars(this string text) { return StringUtils.ScapeChars(text); }
  public static string UnScapeChars(this string text) { return StringUtils.UnScapeChars(text); }
  /// <summary>
  /// Any parse failure or exception comes from the helper, since the string is passed on unchanged.
  /// </summary>
  public static float ParseFloat(this string s) { return FieldBase.ParseFloat(s); }
  public static int ParseInt(this string s) { return FieldBase.ParseInt(s); }
  /// <summary>
  /// The out parameter is passed straight through, so the helper writes the parsed value directly
  /// into the caller's variable.
  /// </summary>
  public static bool TryParseFloat(this string s, out float f) { return FieldBase.TryParseFloat(s, out f); }
  public static bool TryParseInt(this string s, out int i) { return FieldBase.TryParseInt(s, out i); }
}
