/*
 * Pulses the local scale along scaleVector between minValue and maxValue while the owning map item
 * is in the map, or always when there is none. Disabling the component puts back the scale
 * captured in Start.
 */
using UnityEngine;

public class PropScale : MonoBehaviour
{
	public float minValue;

	private MapItem mi;

	private Vector3 originalScale;

	public Vector3 scaleVector;

	public float scaleSpeed = 10f;

	public float maxValue = 1f;

	private void Start()
	{
		mi = MapItem.FindInParents(base.gameObject);
		originalScale = base.transform.localScale;
	}

	private void Update()
	{
		if (mi == null || mi.IsInMap)
		{
			// Example: with min 0, max 1 and speed 10, world time 0.15 gives PingPong(1.5, 1) =
			// 0.5, so the scale becomes scaleVector × 0.5.
			float num = minValue + Mathf.PingPong(Map.WorldTime * scaleSpeed, maxValue - minValue);
			base.transform.localScale = scaleVector * num;
		}
	}

	private void OnDisable()
	{
		base.transform.localScale = originalScale;
	}
}
