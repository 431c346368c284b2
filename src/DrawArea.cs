using UnityEngine;

/// <summary>
/// A box of the world (min to max) that a flat drawing is mapped into: a point of the canvas
/// (canvasMin to canvasMax on x and y) goes to the same fraction of the box on x and y, and its z
/// is the fraction of the box's depth. The canvas is 0..1 unless set. DrawArea3D adds a rotation.
/// </summary>
public class DrawArea
{
	public Vector3 min;
	public Vector3 max;
	public Vector2 canvasMin = Vector2.zero;
	public Vector2 canvasMax = new Vector2(1f, 1f);

	public DrawArea(Vector3 min, Vector3 max)
	{
		this.min = min;
		this.max = max;
	}

	public virtual Vector3 Point(Vector3 p)
	{
		return Vector3.Scale(new Vector3((p.x - canvasMin.x) / (canvasMax.x - canvasMin.x), (p.y - canvasMin.y) / (canvasMax.y - canvasMin.y), p.z), max - min) + min;
	}
}
