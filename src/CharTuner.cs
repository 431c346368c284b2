/*
 * Per-character movement and collider tuning values set in the inspector. The two multipliers
 * default to 1, which leaves speeds unchanged.
 */
using UnityEngine;

[AddComponentMenu("Char/CharTuner")]
public class CharTuner : MonoBehaviour {
	public float runSpeedMultiplier = 1.0f;
	public float jumpSpeedMultiplier = 1.0f;
	public float hangRayHeight = 1.7f;
	public float climbUpTime = 0.15f;
	public float climbDownTime = 0.4f;
	public float height = 1.7f;
	public Vector3 center = Vector3.up * 0.2f;
	public float hangHeightFix = -0.2f;
}
