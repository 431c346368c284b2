using UnityEngine;

/// <summary>
/// An area given by the item's own collider. Objects that are not seen by its trigger (a player's
/// soul) report themselves through CollideWith while they touch it.
/// </summary>
public class ColliderAreaCondition : AreaCondition
{
	public void CollideWith(Collider c)
	{
		Report(c);
	}

	public override bool Contains(Vector3 point)
	{
		return collider && collider.bounds.Contains(point);
	}

	public override Vector3 Size
	{
		get { return collider ? collider.bounds.size : Vector3.zero; }
	}
}
