/*
 * Maps points like its base class but then applies a stored matrix.
 */
using UnityEngine;

// DrawArea that allows for rotation
public class DrawArea3D : DrawArea
{
	public Matrix4x4 matrix;

	public DrawArea3D (Vector3 min, Vector3 max, Matrix4x4 matrix) : base (min, max)
	{
		this.matrix = matrix;
	}

	public override Vector3 Point (Vector3 p)
	{
		// Normalizes x and y to 0–1 across the canvas, scales by max−min and offsets by min before
		// the matrix; e.g. a 0–100 canvas, p.x 25 and a 2–6 box give 3.
		return matrix.MultiplyPoint3x4 (Vector3.Scale (new Vector3 ((p.x - canvasMin.x) / (canvasMax.x - canvasMin.x), (p.y - canvasMin.y) / (canvasMax.y - canvasMin.y), p.z), max - min) + min);
	}
}
