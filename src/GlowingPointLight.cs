/*
 * Pulses the attached light's intensity linearly up and down between minIntensity and
 * maxIntensity, at intensityIncrement units per second, starting from the minimum.
 */
using UnityEngine;

public class GlowingPointLight : MonoBehaviour 
{
	public float minIntensity = 0.0f;
	public float maxIntensity = 8.0f;
	public float intensityIncrement = 2.0f;
	
	void Start()
	{
		if(light)
			light.intensity = minIntensity;
	}
	
	void Update()
	{
		if(light)
			light.intensity = minIntensity + Mathf.PingPong(Time.time * intensityIncrement, maxIntensity - minIntensity);
	}
}
