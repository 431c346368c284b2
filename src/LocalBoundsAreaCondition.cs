using UnityEngine;

/// <summary>
/// An area given as a box of the item, so it moves and turns with it. The item's collider is kept
/// a trigger box of the same size, for the OnTriggerStay of force and gravity areas; the editor's
/// rays pass through it (RaycastHitEx.RaycastDesign).
/// </summary>
public class LocalBoundsAreaCondition : AreaCondition
{
	[HintTitled("Area", "The space this area covers.")]
	public LocalBounds area = new LocalBounds(Vector3.zero, Vector3.one);

	private BoxCollider box;

	protected override void Awake()
	{
		base.Awake();
		box = collider as BoxCollider;
		if (!collider)
		{
			box = gameObject.AddComponent<BoxCollider>();
		}
		UpdateCollider();
	}

	protected override void Update()
	{
		// The area may have been changed in the editor or by a map load since the last frame.
		UpdateCollider();
		base.Update();
	}

	void UpdateCollider()
	{
		if (box)
		{
			box.isTrigger = true;
			box.center = area.bounds.center;
			box.size = area.bounds.size;
		}
	}

	/// <summary>
	/// The area as a box of the world.
	/// </summary>
	public Bounds GetBounds()
	{
		Vector3 size = transform.TransformDirection(Vector3.Scale(area.bounds.size, transform.lossyScale));
		return new Bounds(transform.TransformPoint(area.bounds.center), new Vector3(Mathf.Abs(size.x), Mathf.Abs(size.y), Mathf.Abs(size.z)));
	}

	public override bool Contains(Vector3 point)
	{
		return area.bounds.Contains(transform.InverseTransformPoint(point));
	}

	public override Vector3 Size
	{
		get { return GetBounds().size; }
	}
}
