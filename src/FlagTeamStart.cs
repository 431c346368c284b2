/*
 * Flag that holds a team name string and otherwise keeps the base Flag behaviour.
 */
using UnityEngine;

public class FlagTeamStart : Flag
{
	public string team;
}
