/*
 * Turns a group of child particle emitters and light effects on or off from a trigger. Awake
 * collects the children and turns off autodestruct. For torches and campfires it may also add a
 * LODItem child. Update reads the trigger every frame, but only acts when the state changes or a
 * fade is still running. It then sets emission and moves each light's intensity toward fully on or
 * off.
 */
using UnityEngine;

public class PropLight : BaseProp
{
	private ParticleEmitter[] pes;

	private LightEffect[] lights;

	[HideInInspector]
	[Protected]
	[Condition("Always", "Always")]
	public bool always = true;

	[HideInInspector]
	[Condition("Lights Active", "Is the light on?")]
	public bool lightOn;

	private bool wasLightOn;

	[HideInInspector]
	[HintTitled("Light", "When this is active, the torch light will be active.")]
	[DefaultCondition("always")]
	public Trigger lightTrigger = new Trigger();

	private bool forceRefresh = true;

	private LODItem lodItem;

	private static float FADE_SPEED = 1f;

	protected override void Awake()
	{
		base.Awake();
		pes = GetComponentsInChildren<ParticleEmitter>();
		lights = GetComponentsInChildren<LightEffect>();
		ParticleEmitter[] array = pes;
		foreach (ParticleEmitter particleEmitter in array)
		{
			ParticleAnimator component = particleEmitter.GetComponent<ParticleAnimator>();
			if ((bool)component && component.autodestruct)
			{
				// Autodestruct could destroy an emitter's object once its particles run out, which
				// would leave a dead entry in pes.
				DebugEx.LogError("Particles inside PropLight must not be autodestroyed! " + base.name, component);
				component.autodestruct = false;
			}
			if ((bool)particleEmitter)
			{
				particleEmitter.emit = lightOn;
			}
		}
		// The LODItem is chosen by object name: only names containing "torch" or "campfire" get
		// one, and only when LOD items are in use.
		if (DebugEx.UseLODItems && (base.name.Contains("torch") || base.name.Contains("campfire")))
		{
			GameObject gameObject = new GameObject("LODItem");
			if ((bool)gameObject)
			{
				gameObject.transform.parent = base.transform;
				gameObject.transform.localPosition = Vector3.zero;
				gameObject.transform.localScale = Vector3.one;
				gameObject.transform.localRotation = Quaternion.identity;
				lodItem = gameObject.AddComponent<LODItem>();
			}
		}
	}

	/// <summary>
	/// Setting forceRefresh makes the next Update apply the state again, even though lightOn and
	/// wasLightOn then match.
	/// </summary>
	private void Restore()
	{
		lightOn = false;
		wasLightOn = false;
		forceRefresh = true;
	}

	private void Update()
	{
		lightOn = lightTrigger.On;
		if (wasLightOn != lightOn || forceRefresh)
		{
			forceRefresh = false;
			ParticleEmitter[] array = pes;
			foreach (ParticleEmitter particleEmitter in array)
			{
				if ((bool)particleEmitter)
				{
					// When a LODItem exists, emission also needs it to be active. Without one,
					// emission follows lightOn alone.
					particleEmitter.emit = lightOn && (!lodItem || lodItem.isActive);
				}
			}
			float b = ((!lightOn) ? 0f : 1f);
			// b is the resting intensity. b2 aims 0.2 past it, so Lerp followed by Clamp01 lands
			// exactly on 0 or 1 in a finite number of frames instead of only approaching it.
			// Example: intensity 0.99, turning on, t 0.1 gives 0.99 + 0.1 × 0.21 = 1.011, which
			// clamps to 1.
			float b2 = (lightOn ? 1.2f : (-0.2f));
			float t = FADE_SPEED * Time.deltaTime;
			LightEffect[] array2 = lights;
			foreach (LightEffect lightEffect in array2)
			{
				lightEffect.intensity = Mathf.Clamp01(Mathf.Lerp(lightEffect.intensity, b2, t));
				// forceRefresh stays set until every light has reached b, so the fade keeps
				// running on later frames even though the trigger has not changed.
				forceRefresh |= lightEffect.intensity != b;
			}
		}
		wasLightOn = lightOn;
	}
}
