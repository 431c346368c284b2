/*
 * Map operations, with None as the default 0.
 */
using UnityEngine;


public enum MapOperation
{
	None,
	Delete,
	ResetLeaderboard,
	Convert,
	Report,
}
