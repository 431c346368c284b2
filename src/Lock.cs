using UnityEngine;

public class Lock : MonoBehaviour, RendererVisibilityHandler
{
	public Door door;

	#region Implementation of RendererVisibilityHandler

	/// <summary>
	/// Determines whether this instance can be visible.
	/// </summary>
	/// <returns>
	/// <c>true</c> if this instance can be visible; otherwise, <c>false</c>.
	/// </returns>
	public bool CanBeVisible()
	{
		// Hidden when no door is assigned, and whenever the assigned door is unlocked.
		return door && door.Locked;
	}

	#endregion
}
