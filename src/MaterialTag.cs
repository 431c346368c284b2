/*
 * Declares the material categories a surface can carry, each with a fixed numeric value.
 */
using UnityEngine;

/// <summary>
/// The values are explicit, so reordering members keeps their numbers; none is zero.
/// </summary>
public enum MaterialTag
{
	none = 0,

	stone = 10,
	grass = 20,
	sand = 30,
	mud = 40,

	color = 50,
	mud_color = 55,
	water = 70,
	glass = 80,

	low_slippery_surface = 90,
	gravity = 100,
	instant_kill = 110,

	medium_damage = 120,
	low_damage = 130,
	high_slippery_surface = 140,
}
