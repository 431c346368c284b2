/*
 * Hides child particle renderers when the object is scaled down almost to nothing, and keeps child
 * emitters off until a parent ActivableItem reports ready. Only the owning copy polls that
 * readiness, and it reaches other copies through the customizer byte.
 */
using System.IO;
using UnityEngine;

[AddComponentMenu("Effects/Particles Scaler")]
public class ParticlesScaler : MonoBehaviour, CustomizerSerializable
{
	ParticleRenderer[] prs = null;
	ParticleEmitter[] pes = null;
	bool activableReady = false;
	Customizer customizer = null;
	void Start ()
	{
		prs = GetComponentsInChildren<ParticleRenderer>(true); // Finds inactive renderers too
		pes = GetComponentsInChildren<ParticleEmitter>(true); // Finds inactive emitters too
		activableItem = gameObject.FindInParents<ActivableItem>();
		isMine = Net.IsMine(gameObject);
	}
	void Update ()
	{
		// The squared lossyScale length is compared with 0.1, so a uniform scale under about 0.18
		// per axis hides particles, since 3 × 0.18² ≈ 0.1.
		float squaredScale = transform.lossyScale.sqrMagnitude;
		foreach (ParticleRenderer pr in prs)
		{
			if (pr)
				pr.enabled = squaredScale > 0.1f;
		}
		foreach (ParticleEmitter pe in pes)
		{
			if (pe)
				pe.emit = activableReady || activableItem == null;
		}
		if (isMine && activableItem && customizer)
		{
			activableReady = activableItem.IsReadyForActivation(customizer) == 1;
		}
	}
	void OnPreCustomized (Customizer c)
	{
		customizer = c;
	}
	bool isMine = false;
	ActivableItem activableItem = null;

	#region CustomizerSerializable implementation

	public void OnSerializeCustomizer (MemoryStream stream, bool write)
	{
		if (write)
		{
			stream.WriteByte((byte)(activableReady ? 1 : 0));
		}
		else
		{
			activableReady = stream.ReadByte() != 0;
		}
	}
	#endregion
}
