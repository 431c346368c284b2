/*
 * When the object is destroyed, detaches it from its parent and registers it with Particles if it
 * has emitters. From then on Update fades it out: over fadeOutTime a factor k falls from 1 to 0
 * and scales emission, light intensity and local scale. The object is destroyed over the network
 * once k reaches zero and no particles remain.
 */
using System.Collections.Generic;
using UnityEngine;

[AddComponentMenu("AtmoGameplay/UnparentOnDestroy")]
public class UnparentOnDestroy : MonoBehaviourEx
{
	public float fadeOutTime = 0.2f;
	private bool destroy = true;
	private float startTime = 0.0f;
	ParticleEmitter[] pes = null;
	LightEffect[] les = null;
	List<ParticleEmitterData> peds = new List<ParticleEmitterData>();
	private Vector3 startScale;
	private bool destroyed = false;

	private void OnDestroyEx()
	{
		transform.parent = null;

		if(pes != null && pes.Length > 0)
		{
			Particles.Add(this.gameObject);
		}

		destroyed = true;
		// Restarts the fade clock at the moment of destruction, replacing the time set in Start.
		startTime = Time.time;
	}

	#region Unity Lifecycle

	private void Start()
	{
		pes = GetComponentsInChildren<ParticleEmitter>(true);
		les = GetComponentsInChildren<LightEffect>(true);

		foreach(ParticleEmitter pe in pes)
		{
			peds.Add(new ParticleEmitterData(pe));
		}

		startTime = Time.time;
		startScale = transform.localScale;
	}

	private void Update()
	{
		DebugEx.Log(this.gameObject, string.Format("destroyed: {0}", destroyed));
		if(!destroyed)
		{
			return;
		}

		// Example: with fadeOutTime 0.2, 0.05 seconds after destruction k is 1 - 0.25 = 0.75.
		float k = fadeOutTime > 0.0f ? (1.0f - Mathf.Clamp01((Time.time - startTime)/fadeOutTime)) : 1.0f;

		DebugEx.Log(this.gameObject, string.Format("k: {0:0.00}", k));

		int particleCount = 0;

		foreach(ParticleEmitterData ped in peds)
		{
			ped.Update(k);

			if(ped.pe)
			{
				particleCount += ped.pe.particleCount;
			}
		}

		if(les != null)
		{
			foreach(LightEffect le in les)
			{
				if(le)
				{
					le.intensity = k;
				}
			}
		}

		transform.localScale = startScale * k;

		if(destroy && particleCount == 0 && k <= 0.0f)
		{
			Net.Destroy(gameObject);
		}
	}
	#endregion

	/// <summary>
	/// Keeps each emitter's emission rates from Start, so every frame scales the original rates
	/// rather than the already faded ones.
	/// </summary>
	public struct ParticleEmitterData
	{
		public float minEmission;
		public float maxEmission;
		public ParticleEmitter pe;
		
		public ParticleEmitterData(ParticleEmitter pe)
		{
			this.pe = pe;
			this.minEmission = pe.minEmission;
			this.maxEmission = pe.maxEmission;
		}

		public void Update(float k)
		{
			if(pe)
			{
				pe.minEmission = minEmission * k;
				pe.maxEmission = maxEmission * k;
			}
		}
	}
}
