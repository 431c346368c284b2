/*
 * Session outcomes WON, LOST and ABANDONED, plus ANY as a fourth value, 3.
 */
using UnityEngine;

public enum LevelSessionState
{
	WON = 0,
	LOST  = 1,
	ABANDONED = 2,
	ANY = 3
}
