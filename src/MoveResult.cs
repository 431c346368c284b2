/*
 * Result of a movement query: offsets, directions, height, distance, angle and a MoveState outcome
 * code.
 */
using UnityEngine;

public enum MoveState
{
	stuck,
	pathBlocked,
	floorNotFound,
	moving,
	aiming,
	arrived,
	passed
}

public struct MoveResult
{
	public Vector3 relativePosition;
	public Vector3 spaceDirection;
	public Vector3 planarDirection;
	public float height;
	public float distance;
	public float angle;
	public MoveState state;
}
