/*
 * Billboard orientation modes, with copyCameraRotation as the default 0.
 */
using UnityEngine;


public enum BillboardType
{
	copyCameraRotation = 0,
	lookRotation = 1,
	lookRotationInverse = 2,
}
