/*
 * Runs each non-null handler in list order on the same data, so later handlers see earlier
 * changes.
 */
using System.Collections.Generic;

public class HitModifier : MonoBehaviourEx {
  public List<HitModifierHandler> Modifiers = new List<HitModifierHandler>();
  public void Apply(ref HitModifierData data) {
    foreach (var m in Modifiers)
      if (m != null)
        m(ref data);
  }
}
