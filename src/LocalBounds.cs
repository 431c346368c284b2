using System;
using UnityEngine;

/// <summary>
/// A box given in the local space of an item's transform, so that it moves and turns with the
/// item. It is a class, not a struct like Bounds, because the editor passes it by reference and
/// boxed (BaseProp.DoGUILocalBounds, FieldValue).
/// </summary>
[Serializable]
public class LocalBounds
{
	public Bounds bounds = new Bounds(Vector3.zero, Vector3.one);

	public LocalBounds()
	{
	}

	public LocalBounds(Vector3 center, Vector3 size)
	{
		bounds = new Bounds(center, size);
	}

	/// <summary>
	/// Takes a box of the world (the area the designer picked) into the transform's space. Items
	/// turn in steps of 90 degrees, so the box keeps its shape.
	/// </summary>
	public void SetWorldBounds(Transform t, Bounds worldBounds)
	{
		Vector3 size = t.InverseTransformDirection(worldBounds.size);
		Vector3 scale = t.lossyScale;
		size = new Vector3(Mathf.Abs(size.x / scale.x), Mathf.Abs(size.y / scale.y), Mathf.Abs(size.z / scale.z));
		bounds = new Bounds(t.InverseTransformPoint(worldBounds.center), size);
	}
}
