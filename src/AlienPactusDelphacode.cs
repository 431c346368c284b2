/*
 * EnemyShooter subtype with no members of its own; all behaviour is inherited.
 */
using UnityEngine;

public class AlienPactusDelphacode : EnemyShooter 
{
}
