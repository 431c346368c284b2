/*
 * Collision kinds: none (the default 0), physic or trigger.
 */
using UnityEngine;


public enum CollideableType
{
	none,
	physic,
	trigger,
}
