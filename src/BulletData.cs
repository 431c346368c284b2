/*
 * One timed shot in a RangedObject firing sequence; zero or empty fields fall back to weapon
 * defaults.
 */
using UnityEngine;

[System.Serializable]
public class BulletData
{
	public float time = 0f;
	public Vector3 position;
	public float angleX = 0f;
	public float angleY = 0f;
	public float scale = 1f;
	public string resourceName = null;
	public float velocity = 0f;
	public int consumeAmmo = 0;
	public bool endsFiring = false;
}
