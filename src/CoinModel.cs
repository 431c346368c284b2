/*
 * Shows this coin model only while the parent Scoreable's custom points lie in [minPoints,
 * maxPoints), so each points range picks its own model.
 */
using UnityEngine;

public class CoinModel : MonoBehaviour, RendererVisibilityHandler
{
	public float minPoints;
	public float maxPoints;

	Scoreable scoreable;
	void Awake()
	{
		scoreable = gameObject.FindInParents<Scoreable>();
		if (scoreable == null)
		{
			DebugEx.LogWarning("CoinModel must have a Scoreable parent", this);
		}
	}

	public bool CanBeVisible()
	{
		return scoreable && scoreable.pointsCustom >= minPoints && scoreable.pointsCustom < maxPoints;
	}
}
