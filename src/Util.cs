using UnityEngine;

/// <summary>
/// Vector helpers of the character animation.
/// </summary>
public static class Util
{
	/// <summary>
	/// The part of v that lies in the plane of the given normal: v less its projection on the
	/// normal.
	/// </summary>
	public static Vector3 ProjectOntoPlane(Vector3 v, Vector3 normal)
	{
		return v - Vector3.Project(v, normal);
	}
}
