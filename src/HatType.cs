/*
 * Two appearance enums: HairType, where normal is 0 and none is 1, and HatType, numbered 0 to 7.
 */
using UnityEngine;

public enum HairType
{
	normal = 0,
	none = 1,
	closed = 2,
	open = 3,
}


public enum HatType
{
	normal = 0,
	cap = 1,
	hat = 2,
	hood = 3,
	turban = 4,
	full = 5,
	viking = 6,
	football = 7,
}
