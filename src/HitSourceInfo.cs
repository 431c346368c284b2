/*
 * Carry a hit's input and its outcome; Flags packs killed as bit 1 and blocked as bit 2, so both
 * together give 3.
 */
using UnityEngine;

public struct HitSourceInfo {
  public Vector3 position;
  public float damage;
  public float impulse;
  public string data;
  public MonoBehaviour sender;

  /// <summary>
  /// Null when the sender is missing or of another type.
  /// </summary>
  public NetInstance senderNI { get { return sender == null ? null : sender as NetInstance; } }
  public MapItem senderMI { get { return sender == null ? null : sender as MapItem; } }
}

public struct HitResultInfo {
  public float damage;
  public float impulse;
  public bool killed;
  public bool blocked;
  public int score;
  public int Flags {
    get { return (killed ? 1 : 0) + (blocked ? 2 : 0); }
    set {
      killed = (value & 1) != 0;
      blocked = (value & 2) != 0;
    }
  }
}
