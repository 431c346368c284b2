/*
 * Animates a Light's color and intensity from a color array across duration, optionally looping or
 * ping-ponging, and can destroy the object after one duration.
 */
using UnityEngine;
[AddComponentMenu("Effects/LightEffect")]
public class LightEffect : MonoBehaviour{
	public float duration = 0.2f;
	public float maxIntensity = 1;
	float timeStart;
	[HideInInspector]
	public float intensity = 1;
	public bool autoDestroy;
	public bool loop;
	public bool pingPong;
	
	public Color[] colors;
	
	Light myLight;
	
	void Awake () {
		myLight = light;
		timeStart = Time.time;
		UpdateLight();
	}
	
	public void Start(){
		if(duration > 0 && autoDestroy)
			Destroy(gameObject, duration);
	}
	
	/// <summary>
	/// Restarts the color timeline from the current time.
	/// </summary>
	void Restore(){
		timeStart = Time.time;
	}
	
	public void Update(){
		UpdateLight();
	}
	
	void UpdateLight(){
		if(!myLight)
			return;
		float t = Time.time - timeStart;
		if(loop)
			t = Mathf.Repeat(t, duration);
		if(pingPong)
			t = Mathf.PingPong(t, duration);
		myLight.color = RayEffect.ArrayedColor(colors, t, duration);
		// The sampled color's alpha scales intensity, and the light is turned off below 0.01.
		myLight.intensity = myLight.color.a * maxIntensity * intensity;
		myLight.enabled = myLight.intensity > 0.01f;
	}
}
