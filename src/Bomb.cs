/*
 * Adds nothing to Projectile beyond a distinct component type.
 */
using UnityEngine;

public class Bomb : Projectile
{
}
