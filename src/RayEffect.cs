/*
 * Draws a one-off beam from this object along its forward axis to the first non-trigger hit, or to
 * the full distance on a miss, and places the begin and end objects at its ends. Each frame it
 * tints the line through the colors array, and the object is destroyed after duration seconds when
 * autoDestroy is set.
 */
using UnityEngine;

[AddComponentMenu("Effects/RayEffect")]
public class RayEffect : MonoBehaviour
{
	public GameObject begin;
	public GameObject end;
	public AudioClip clipEnd;
	public float distance = 1000.0f;
	public float duration = 0.2f;
	public bool autoDestroy = true;
	LineRenderer lr;
	float timeStart;

	void Start ()
	{
		timeStart = Time.time;
		lr = (LineRenderer)GetComponent(typeof(LineRenderer));
		if (lr)
		{
			Vector3 origin = transform.position;
			Vector3 direction = transform.forward;
			lr.SetPosition(0, origin);
			if (begin)
				begin.transform.position = origin;
			RaycastHit hit;
			if (RaycastHitEx.RaycastNonTrigger(origin, direction, out hit, distance))
			{
				lr.SetPosition(1, hit.point);
				if (end)
				{
					end.transform.position = hit.point;
					Quaternion look = Quaternion.LookRotation(hit.normal, transform.up);
					MathfEx.SanityCheck(ref look, "RayEffect");
					end.transform.rotation = look;
					if (clipEnd != null && end.audio != null)
						AudioEx.PlayOneShot(end.audio, clipEnd);
				}
			} else
			{
				lr.SetPosition(1, origin + direction * Mathf.Min(distance, this.distance));
				if (end)
					Destroy(end);
			}
		}
		if (duration > 0.0f && autoDestroy)
			Destroy(gameObject, duration);
	}
	void Update()
	{
		if (lr)
		{
			Color c = ArrayedColor (colors, Time.time - timeStart, duration);
			lr.SetColors (c, c);
		}
	}
	/// <summary>
	/// Blends between evenly spaced keys: with three colors and duration 0.2, keys sit at 0, 0.1
	/// and 0.2; at t 0.15, i0 is 1 and norm is 0.5, an even mix of colors 1 and 2.
	/// </summary>
	public static Color ArrayedColor (Color[] array, float t, float duration)
	{
		if (array == null || array.Length == 0)
			return Color.white;
		if (array.Length == 1 || duration <= 0.0f)
			return array[0];
		float its = duration / (array.Length - 1);
		int i0 = (int)(t / its);
		int i1 = i0 + 1;
		// Once t reaches the final key, the last two keys are used.
		if (i1 >= array.Length)
		{
			i0 = array.Length - 2;
			i1 = array.Length - 1;
		}
		float t0 = i0 * its;
		float t1 = i1 * its;
		float norm = (t - t0) / (t1 - t0);
		Color c0 = array[i0];
		Color c1 = array[i1];
		Color color = c0 * (1 - norm) + c1 * norm;
		return color;
	}
	public bool animateColor;
	public Color[] colors;
}
