/*
 * Keeps the emitters on this object, and on its children when affectChildren is set, disabled from
 * Awake until time seconds have passed, then enables them all once and turns itself off.
 */
using UnityEngine;

[AddComponentMenu("Effects/TimedParticle")]
public class TimedParticle : MonoBehaviour
{
	public float time = 0;
	private float currentTime = 0;
	ParticleEmitter[] pes;
	public bool affectChildren = true;
	void Awake ()
	{
		if (affectChildren)
			pes = GetComponentsInChildren<ParticleEmitter> (true); // Finds inactive emitters too
		else
			pes = GetComponents<ParticleEmitter> ();
		foreach (ParticleEmitter pe in pes) {
			pe.enabled = false;
		}
	}
	void Update ()
	{
		float prev = currentTime;
		currentTime += Time.deltaTime;
		if (prev <= time && currentTime > time)
		{
			foreach (ParticleEmitter pe in pes) {
				pe.enabled = true;
			}
			enabled = false;
		}
	}
}
