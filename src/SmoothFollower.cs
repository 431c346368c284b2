/*
 * Trails a moving target smoothly. Each Update estimates the target's velocity from its previous
 * position, eases the follower's velocity toward a point ahead of the target, and then moves the
 * follower. State carries over between calls, so the first plain Update measures the target's
 * velocity from the origin unless the reset overload is used first.
 */
using UnityEngine;

public class SmoothFollower
{
	private Vector3 targetPosition;
	private Vector3 position;
	private Vector3 velocity;

	private float smoothingTime;
	private float prediction;


	public SmoothFollower (float smoothingTime)
	{
		this.targetPosition = Vector3.zero;
		this.position = Vector3.zero;
		this.velocity = Vector3.zero;
		this.smoothingTime = smoothingTime;
		// A prediction of 1 aims at where the target would be after one time unit at its current
		// velocity.
		this.prediction = 1.0f;
	}


	public SmoothFollower (float smoothingTime, float prediction)
	{
		this.targetPosition = Vector3.zero;
		this.position = Vector3.zero;
		this.velocity = Vector3.zero;
		this.smoothingTime = smoothingTime;
		this.prediction = prediction;
	}


	public Vector3 Update (Vector3 targetPositionNew, float deltaTime)
	{
		// deltaTime must be nonzero, because the target's velocity is its displacement since the
		// last call divided by deltaTime.
		Vector3 targetVelocity = (targetPositionNew - targetPosition) / deltaTime;
		targetPosition = targetPositionNew;

		// The blend weight is deltaTime/smoothingTime, capped at 1; e.g. 0.02/0.1 gives 0.2, and
		// any deltaTime at or above smoothingTime replaces the velocity outright.
		float interpolation = Mathf.Min (1.0f, deltaTime / smoothingTime);
		// The goal is the predicted target point, expressed as an offset from the current
		// position.
		this.velocity = this.velocity * (1.0f - interpolation) + (targetPosition + targetVelocity * this.prediction - position) * interpolation;
		this.position += this.velocity * Time.deltaTime;

		return position;
	}

	public Vector3 Update (Vector3 targetPositionNew, float deltaTime, bool reset)
	{
		// Reset snaps all state to the new target with zero velocity, so a large jump is not read
		// as a high target velocity.
		if (reset)
		{
			targetPosition = targetPositionNew;
			position = targetPositionNew;
			velocity = Vector3.zero;
			return position;
		}
		return Update (targetPositionNew, deltaTime);
	}


	public Vector3 GetPosition ()
	{
		return this.position;
	}

	public Vector3 GetVelocity ()
	{
		return this.velocity;
	}
}
