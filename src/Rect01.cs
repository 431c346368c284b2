using UnityEngine;

/// <summary>
/// A screen rectangle kept in fractions of the screen (0..1), so it follows the resolution. x, y,
/// width and height read and write pixels of the current screen: on a 1000-wide screen, 0.1 of
/// width reads as 100.
/// </summary>
[System.Serializable]
public class Rect01
{
	public Rect rect01;

	public Rect01(float x, float y, float width, float height)
	{
		rect01 = new Rect(x, y, width, height);
	}

	/// <summary>The rectangle in screen pixels.</summary>
	public Rect Rect
	{
		get { return new Rect(x, y, width, height); }
	}

	public float x
	{
		get { return rect01.x * Screen.width; }
		set { rect01.x = value / Screen.width; }
	}

	public float y
	{
		get { return rect01.y * Screen.height; }
		set { rect01.y = value / Screen.height; }
	}

	public float width
	{
		get { return rect01.width * Screen.width; }
	}

	public float height
	{
		get { return rect01.height * Screen.height; }
	}
}
