using System;
using UnityEngine;

[Serializable]
public class TimedParticleData
{
	public GameObject prefab; // Use this or resourceName, NEVER BOTH
	public string resourceName; // Use this or prefab, NEVER BOTH
	public float time = 0;
	public Vector3 position = Vector3.zero;
	public float angleX = 0;
	public float angleY = 0;
}

[AddComponentMenu("Effects/TimedParticles")]
public class TimedParticles : MonoBehaviour
{
	public TimedParticleData[] particles = null;
	float time = 0;
	public bool autoDestruct = true;
	void Update ()
	{
		float prev = time;
		time += Time.deltaTime;
		int still = 0;
		if (particles != null)
		{
			foreach (TimedParticleData pd in particles)
			{
				// Each entry spawns once, on the frame the timer crosses its time. An entry with
				// negative time never spawns and is never counted as waiting.
				if (prev <= pd.time && time > pd.time)
				{
					// The Euler angles rotate in world axes, on top of the object's own rotation.
					Quaternion rotation = Quaternion.Euler (pd.angleX, pd.angleY, 0.0f) * transform.rotation;
					Vector3 position = transform.TransformPoint (pd.position);
					// prefab takes precedence over resourceName when both are set.
					GameObject prefab = (pd.prefab) ? pd.prefab : AtmoResources.Get (pd.resourceName);
					if (prefab == null)
					{
						DebugEx.LogError ("Timed Particles: resource not found: " + pd.resourceName, this);
						// A missing resource is skipped and not counted as waiting, so it does not
						// delay destruction.
						continue;
					}
					GameObject particleGO = (GameObject)Instantiate(prefab, position, rotation);
					if (particleGO)
						Particles.Add (particleGO); // This is for managing the amount of death particles
				}
				else if (time < pd.time)
					still ++;
			}
		}
		// With a null or empty array the object is destroyed on the first Update.
		if (still == 0 && autoDestruct) // No prefab is still waiting to be spawned
			Net.Destroy (gameObject);
	}

}
