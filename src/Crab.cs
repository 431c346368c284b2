/*
 * An Enemy with no behaviour of its own that requires Hitable and CharacterAI components.
 */
using UnityEngine;

[RequireComponent (typeof (Hitable)), RequireComponent (typeof (CharacterAI))]
public class Crab : Enemy {
}
