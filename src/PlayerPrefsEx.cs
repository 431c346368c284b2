/*
 * Wraps PlayerPrefs so that every key is stored per account. ComposeKey adds the login id and "#"
 * when live login is on and the user is logged in, and adds "offline#" in every other case. If
 * LoginId is 42, "volume" is stored as "42#volume". Values saved while offline are not read back
 * after logging in, because the prefix differs.
 */
using UnityEngine;
using ICSharpCode.SharpZipLib.Zip;


public class PlayerPrefsEx
{
  /// <summary>
  /// Each public getter, setter and HasKey passes its key through here, so reads and writes made in
  /// the same login state match.
  /// </summary>
  static string ComposeKey(string key)
  {
    string realKey = key;
    if (Game.LiveLogin)
    {
      if (Net.LoggedIn)
      {
        realKey = Net.LoginId + "#" + key;
      }
      else
      {
        realKey = "offline#" + key;
      }
    }
    else
    {
      realKey = "offline#" + key;
    }

    return realKey;
  }

  static public bool HasKey(string key)
  {
    return PlayerPrefs.HasKey(ComposeKey(key));
  }


  //SETs
  static public void SetInt(string key, int value)
  {
    PlayerPrefs.SetInt(ComposeKey(key), value);
  }

  static public void SetFloat(string key, float value)
  {
    PlayerPrefs.SetFloat(ComposeKey(key), value);
  }

  static public void SetString(string key, string value)
  {
    PlayerPrefs.SetString(ComposeKey(key), value);
  }

  //GETs
  static public int GetInt(string key)
  {
    return PlayerPrefs.GetInt(ComposeKey(key));
  }

  static public int GetInt(string key, int defaultValue)
  {
    return PlayerPrefs.GetInt(ComposeKey(key), defaultValue);
  }

  static public float GetFloat(string key)
  {
    return PlayerPrefs.GetFloat(ComposeKey(key));
  }

  static public float GetFloat(string key, float defaultValue)
  {
    return PlayerPrefs.GetFloat(ComposeKey(key), defaultValue);
  }

  static public string GetString(string key)
  {
    return PlayerPrefs.GetString(ComposeKey(key));

  }

  static public string GetString(string key, string defaultValue)
  {
    return PlayerPrefs.GetString(ComposeKey(key), defaultValue);

  }
}
