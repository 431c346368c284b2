/*
 * Provides a shared Rect at the origin with zero width and height.
 */
using UnityEngine;

public class RectEx
{
	/// <summary>
	/// Each access returns a new Rect value.
	/// </summary>
	public static Rect Zero
	{
		get
		{
			return new Rect(0f, 0f, 0f, 0f);
		}
	}
}
