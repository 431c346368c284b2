/*
 * Instantiates five particle prefabs from AtmoResources as children of this object on Start and
 * wraps every ParticleEmitter found in a ParticlesData. Emitters already emitting in a prefab
 * become continuous effects, whose strength the Set methods scale by remaining time. Emitters not
 * emitting become one-shot bursts, fired on each footstep animation event. The arrays stay null
 * until Start, and null arrays are skipped, so earlier calls do nothing.
 */
using UnityEngine;

[AddComponentMenu("Char/FlyParticlesRoot")]
public class FlyParticlesRoot : MonoBehaviour
{
	/// <summary>
	/// Remaining time at or above which emission stays at full strength; below it both emission
	/// bounds shrink linearly to zero.
	/// </summary>
	static float TIME_TO_START_FADING_EMISSION = 15.0f;

	public class ParticlesData
	{
		ParticleEmitter pe;
		float minEmission;
		float maxEmission;
		bool isOneShot;
		Transform root;

		public ParticlesData(ParticleEmitter pe)
		{
			this.pe = pe;
			minEmission = pe.minEmission;
			maxEmission = pe.maxEmission;
			// The prefab's emit flag decides the kind: already emitting means continuous,
			// otherwise one-shot; emission then stays off until SetValue turns it on.
			isOneShot = !pe.emit;
			pe.emit = false;
			if (isOneShot)
			{
				root = pe.transform;
				// Stops at the nearest ancestor with a CharacterBehaviour, or at the top of the
				// hierarchy, and bursts copy that object's rotation.
				while (root.parent != null && !root.GetComponent<CharacterBehaviour>())
				{
					root = root.parent;
				}
			}
		}
		public void SetValue(float timeLeft)
		{
			// For example, timeLeft 7.5 gives s 0.5 and halves both bounds, while zero or negative
			// time gives 0 and stops emission; one-shot bounds are scaled too.
			float s = Mathf.Clamp01(timeLeft / TIME_TO_START_FADING_EMISSION);
			float newMinEmission = s * minEmission;
			float newMaxEmission = s * maxEmission;
			pe.maxEmission = newMaxEmission;
			pe.minEmission = newMinEmission;
			pe.emit = !isOneShot && s > 0.0f;
		}

		public void EmitOneShot()
		{
			if (isOneShot)
			{
				if (root)
				{
					pe.transform.rotation = root.rotation;
				}
				// Uses the current, possibly scaled, bounds, so after SetValue with no time left a
				// burst emits nothing; the random float is truncated toward zero.
				pe.Emit ((int)UnityEngine.Random.Range(pe.minEmission, pe.maxEmission));
			}
		}
	}

	private ParticlesData[] flyParticles;
	private ParticlesData[] runParticles;
	private ParticlesData[] jumpParticles;
	private ParticlesData[] jumpCountParticles;
	private ParticlesData[] stickyParticles;

	ParticlesData[] Create(string resourceName)
	{
		GameObject prefab = AtmoResources.Get(resourceName);
		if (prefab)
		{
			GameObject go = (GameObject)Instantiate(prefab, transform.position, transform.rotation);
			if (go)
			{
				go.transform.parent = transform;
				// Passing true also collects emitters on inactive children.
				Component[] comps = go.GetComponentsInChildren<ParticleEmitter>(true);
				ParticlesData[] datas = new ParticlesData[comps.Length];

				for (int i = 0; i < comps.Length; ++i)
				{
					datas[i] = new ParticlesData((ParticleEmitter)comps[i]);
				}

				return datas;
			}
		}
		// Null when the resource or instance is missing; SetParticlesValues and EmitOneShot skip
		// null arrays.
		return null;
	}

	public void Start ()
	{
		flyParticles = Create("p_bonus_fly");
		runParticles = Create("p_bonus_run");
		jumpParticles = Create("p_bonus_jump");
		jumpCountParticles = Create("p_bonus_jump_count");
		stickyParticles = Create("p_bonus_sticky");
	}

	public void OnFootstepTime (AnimationEvent ae)
	{
		if (gameObject)
		{
			EmitOneShot();
		}
	}

	void SetParticlesValues(ParticlesData[] particles, float timeLeft)
	{
		if (particles == null)
			return;
		
		foreach(ParticlesData pd in particles)
		{
			pd.SetValue(timeLeft);
		}
	}

	void EmitOneShot()
	{
		// Reading every private instance field of type ParticlesData[] covers all five arrays, so
		// another such field is fired on footsteps with no change here.
		foreach (System.Reflection.FieldInfo fld in GetType().GetFields(System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance))
		{
			if (fld.FieldType == typeof(ParticlesData[]))
			{
				ParticlesData[] particles = (ParticlesData[])fld.GetValue (this);
				if (particles != null)
				{
					foreach(ParticlesData pd in particles)
					{
						pd.EmitOneShot();
					}
				}
			}
		}
	}

	public void SetJump(float timeLeft)
	{
		SetParticlesValues(jumpParticles, timeLeft);
	}

	public void SetJumpCount(float timeLeft)
	{
		SetParticlesValues(jumpCountParticles, timeLeft);
	}

	public void SetRun(float timeLeft)
	{
		SetParticlesValues(runParticles, timeLeft);
	}

	public void SetFly(float timeLeft)
	{
		SetParticlesValues(flyParticles, timeLeft);
	}

	public void SetSticky(float timeLeft)
	{
		SetParticlesValues(stickyParticles, timeLeft);
	}
}
