/*
 * Base prop holding the damage it deals; its hint treats -1 as an instant kill.
 */
using UnityEngine;

public class Hazard : BaseProp
{
	[Hint("Damage", "How much damage inflicts. -1 means instant kill", "-1:200:1")]
	public float damage = -1.0f;	
}
