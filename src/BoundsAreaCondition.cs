using UnityEngine;

/// <summary>
/// An area given as a box of the world, which the designer picks over the level.
/// </summary>
public class BoundsAreaCondition : AreaCondition
{
	[HintTitled("Area", "The space this area covers.")]
	public Bounds area = new Bounds(Vector3.zero, Vector3.one);

	public override bool Contains(Vector3 point)
	{
		return area.Contains(point);
	}

	public override Vector3 Size
	{
		get { return area.size; }
	}
}
