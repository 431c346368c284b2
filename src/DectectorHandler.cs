/*
 * Declares DamageHandler, a callback that takes a damage amount and a pain flag.
 */
using UnityEngine;


public delegate void DamageHandler(float damage, bool pain);
