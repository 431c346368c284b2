/*
 * An Enemy with no behaviour of its own that requires CharacterAI and Hitable components.
 */
using UnityEngine;

[RequireComponent (typeof (CharacterAI))]
[RequireComponent (typeof (Hitable))]
public class DeathSkull : Enemy {
}
