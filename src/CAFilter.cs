/*
 * Attribute naming a bool filter field; CFilter reads these names and values by reflection.
 */
using System;

[AttributeUsage(AttributeTargets.Field, AllowMultiple = false, Inherited = true)]
public class CAFilter : Attribute
{
	public string name;
	public CAFilter(string p_name)
	{
		name = p_name;
	}
}
