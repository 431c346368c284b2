/*
 * Supplies the configured start hitpoints to HitableBase and serializes that value after the base
 * class's network data.
 */
using UnityEngine;

[AddComponentMenu("AtmoGameplay/Hitable")]
public class Hitable : HitableBase {
  [Hint("Health", "Hit points. -1 means that can't receive damage.", "-1:9000:1")]
  public float startHitpoints = 100f;
  protected override float GetStartHitpoints() { return startHitpoints; }

  public override void OnSerializeNetworkViewEx(BitStreamEx stream, NetworkMessageInfoEx info) {
    base.OnSerializeNetworkViewEx(stream, info);
    stream.Serialize(ref startHitpoints);
  }
}
