/*
 * BaseProp that carries a resource name, marked with HintPrivate instead of a visible hint.
 */
using UnityEngine;

public class VehicleCollectable : BaseProp
{
	[HintPrivate]
	public string spawnResourceName;
} 
