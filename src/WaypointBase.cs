/*
 * Marks the waypoint invalid whenever one of its fields is edited, so code that checks
 * Waypoint.IsInvalid sees the change.
 */
using UnityEngine;

public class WaypointBase : BaseProp
{
	public override void OnFieldValueChanged(string fieldName)
	{
		base.OnFieldValueChanged(fieldName);
		Waypoint.MarkAsInvalid(this);
	}
}
