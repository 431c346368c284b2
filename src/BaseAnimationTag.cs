/*
 * Base animation sets numbered 1 to 7, with none as 0.
 */
using UnityEngine;


public enum BaseAnimationTag
{
	none = 0,

	knight = 1,
	ninja = 2,
	anubis = 3,
	raider = 4,
	egipt = 5,
	berserk = 6,
	spacemarine = 7,
}
