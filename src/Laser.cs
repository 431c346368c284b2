/*
 * Adds no members; Projectile turns objects carrying this type along their velocity.
 */
using UnityEngine;

public class Laser : Projectile
{
}
