/*
 * A Waypoint that also stores a speed value, which its hint allows to be edited from 0 to 10.
 */
using UnityEngine;

public class WaypointSpeed : Waypoint
{
	[Hint("Speed", "The speed the moving platform will acquire when it passes on this waypoint. 0 means it will preserve its speed.", "0:10:0.1")]
	public float waypointSpeed;
}
