/*
 * Pulses localScale along scaleVector between minValue and maxValue; the PingPong input grows by
 * l/2 every frequency seconds, so one full min-max-min cycle takes 4 × frequency seconds.
 */
using UnityEngine;

[AddComponentMenu("Effects/Scale Effect")]
public class ScaleEffect : MonoBehaviour
{
	public float frequency = 10.0f;
	public float minValue = 0.5f, maxValue = 1.0f;
	public Vector3 scaleVector = Vector3.one;
	public float startOffset = 0;

	float time = 0;

	void Update ()
	{
		time += Time.deltaTime;
		float l = maxValue - minValue;
		float value = minValue + Mathf.PingPong ((time / frequency + startOffset) * l * 0.5f, l);
		transform.localScale = scaleVector * value;
	}
}
