/*
 * An EnemyShooter with no behaviour of its own.
 */
using UnityEngine;

public class FlyingBot : EnemyShooter {

	
}
