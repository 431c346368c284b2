/*
 * Declares a projectile type that adds no members to Projectile.
 */
using UnityEngine;

public class Acid : Projectile
{
}
