/*
 * Contract for objects that receive a Unity Collision through OnCollisionStayReport calls.
 */
using UnityEngine;

public interface OnStayReportable
{
	void OnCollisionStayReport(Collision collision);
}
