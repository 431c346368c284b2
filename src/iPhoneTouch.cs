/*
 * Snapshot of one touch: finger id, position, movement delta, time delta, tap count and phase.
 */
using UnityEngine;

public struct iPhoneTouch
{
	public int fingerId;

	public Vector2 position;

	public Vector2 deltaPosition;

	public float deltaTime;

	public int tapCount;

	public iPhoneTouchPhase phase;
}
