/*
 * Scales legacy particle settings by the scale of the nearest parent MapItem. Awake stores the
 * emitter, renderer and animator values once as unscaled originals. It can also add this component
 * to child particle renderers. Restore writes each original multiplied by the current scale, so
 * calling Restore more than once never compounds the scaling.
 */
using UnityEngine;

public class ParticlesUpdater : MonoBehaviour
{
	private float originalMinSize;

	private float originalMaxSize;

	private float originalMaxParticleSize;

	public bool addOnChildren;

	private ParticleEmitter pe;

	private ParticleRenderer pr;

	private ParticleAnimator pa;

	private MapItem mi;

	private Vector3 originalLocalVelocity;

	private Vector3 originalRndVelocity;

	private Vector3 originalRndForce;

	private void Awake()
	{
		// mi is null when no MapItem sits above this object, and Restore then changes nothing.
		mi = MapItem.FindInParents(base.gameObject);
		pr = GetComponent<ParticleRenderer>();
		pa = GetComponent<ParticleAnimator>();
		pe = base.particleEmitter;
		if ((bool)pr)
		{
			originalMaxParticleSize = pr.maxParticleSize;
		}
		if ((bool)pe)
		{
			originalMinSize = pe.minSize;
			originalMaxSize = pe.maxSize;
			originalLocalVelocity = pe.localVelocity;
			originalRndVelocity = pe.rndVelocity;
		}
		if ((bool)pa)
		{
			originalRndForce = pa.rndForce;
		}
		if (!addOnChildren)
		{
			return;
		}
		// Children that already have a ParticlesUpdater are skipped, so there are no duplicates.
		// Each added copy runs its own Awake with addOnChildren at its default of false, so copies
		// do not spread further.
		ParticleRenderer[] componentsInChildren = GetComponentsInChildren<ParticleRenderer>(includeInactive: true);
		foreach (ParticleRenderer particleRenderer in componentsInChildren)
		{
			if (particleRenderer.gameObject != base.gameObject && particleRenderer.gameObject.GetComponent<ParticlesUpdater>() == null)
			{
				particleRenderer.gameObject.AddComponent<ParticlesUpdater>();
			}
		}
	}

	private void Restore()
	{
		if ((bool)mi)
		{
			// Example: with a scale of 2 and an original maxSize of 0.5, maxSize becomes 1, and it
			// stays 1 on the next Restore at the same scale.
			float scale = mi.Scale;
			if ((bool)pe)
			{
				pe.minSize = originalMinSize * scale;
				pe.maxSize = originalMaxSize * scale;
				pe.localVelocity = originalLocalVelocity * scale;
				pe.rndVelocity = originalRndVelocity * scale;
			}
			if ((bool)pr)
			{
				pr.maxParticleSize = originalMaxParticleSize * scale;
			}
			if ((bool)pa)
			{
				pa.rndForce = originalRndForce * scale;
			}
		}
	}
}
