using UnityEngine;
using System.Text;
using System.Collections.Generic;


/// <summary>
/// Runs a pickup that players collect by touching it, with collection decided on the owner and
/// synced to other peers. A touch records a candidate collector; the next Update raises Collected
/// and, outside clients, broadcasts a "Collect" message carrying the item's data. That data is a
/// list of entries joined by semicolons. OnCollected marks the item collected and spawns particles
/// and a sound. Visibility follows the visible trigger and is cleared while collected. Respawn and
/// Restore undo collection, and hidden items draw a pulsing gizmo cube.
/// </summary>
[AddComponentMenu("Atmo/Collectable")]
[RequireComponent(typeof(Volumer))]
public class Collectable : BaseProp, VisibilityHandler
{
	[HintPrivate]
	public float pointsFixed;

	public event CollectedHandler Collected;
	public event CollectDataHandler DataCollector;
	public GameObject customParticles;
	public string customParticlesName;

	[Protected]
	[Condition("Always", "Always")]
	[HideInInspector]
	public bool always = true;

	[DefaultCondition("always")]
	[HintTitled("Visible Trigger", "While this is active, the collectable is visible and can be collected.")]
	public Trigger visibleTrigger = new Trigger();

	public CollectFilter Filter;

	[Condition("Collected", "Has this collectable been collected?")]
	[HideInInspector]
	public bool collected;

	[Condition("Visible", "Is this collectable visible?")]
	[HideInInspector]
	public bool visible;
	Respawn respawn;

	/// <summary>
	/// Controls whether each BaseProp's type name and field values are added to the collection
	/// data.
	/// </summary>
	static bool collectPropertiesForData = true;
	static bool collectComponentsForData = true;
	static string collectedParticles = "p_collected";

	public bool CanBeVisible()
	{
		return visible;
	}

	protected override void Awake()
	{
		base.Awake();

		Net.EnsureObserverdByReliable(this);

		Collected += OnCollected;
		respawn = GetComponent<Respawn>();
		if (respawn)
		{
			respawn.Respawned += OnRespawn;
		}
	}

	Vector3 gizmoCenter;
	void Start()
	{
		gizmoCenter = collider.Center();
	}

	public void Restore()
	{
		if (Collected != null)
		{
			// Collected(false) is raised only if the item was collected, resetting its handlers.
			if (collected)
			{
				Collected(false, null);
			}
		}

		bool oldVisible = visible;
		visible = false;
		if (oldVisible)
		{
			MapItem.UpdateVisibility(gameObject);
		}

		// Forces the next Update to refresh map visibility.
		lastCanBeVisible = false;
	}

	void OnTriggerStay(Collider collision)
	{
		if (!isMine)
		{
			return;
		}
		Collector collector = collision.gameObject.GetComponentInChildren<Collector>();
		RequestColletor(collector);
	}

	Collector lastCollector;
	public void RequestColletor(Collector collector)
	{
		// Only the owner accepts a collector, and only while the item is visible, uncollected and
		// allowed by Filter when one is set.
		if (isMine && collector && visible && !collected && (Filter == null || Filter(collector)))
		{
			// The collector is only stored here; Update applies it on the next frame.
			lastCollector = collector;
		}
	}

	void Update()
	{
		if(lastCollector != null)
		{
			if(Collected != null)
			{
				// OnCollected runs through this event while lastCollector is still set, so
				// following particles can target this collector.
				Collected(true, lastCollector);
			}

			if(!NetworkEx.isClient)
			{
				StringBuilder sb = new StringBuilder();
				bool isFirstElement = true;
				foreach(var str in Data)
				{
					// An entry containing the separator is dropped so it cannot split the message.
					// Entries "ammo=2=5" and "Coin" join as "ammo=2=5;Coin".
					if(str.Contains(";"))
					{
						DebugEx.LogWarning("Separator found while generating data string: " + str, this);
						continue;
					}
						
					if(isFirstElement)
					{
						isFirstElement = false;
					}
					else {
						sb.Append(";");
					}
					sb.Append(str);
				}
				string messageData = sb.ToString();
				Net.BroadcastRemoteMessage(lastCollector.gameObject, "Collect", messageData, false);
			}
			lastCollector = null;
		}

		// A collected item is never visible, whatever the trigger says.
		visible = visibleTrigger.On && !collected;
		bool canBeVisible = CanBeVisible();
		if(canBeVisible != lastCanBeVisible)
		{
			MapItem.UpdateVisibility(gameObject);
		}
		lastCanBeVisible = canBeVisible;
	}

	string[] Data
	{
		get
		{
			List<string> retStr = new List<string>();

			// Handlers such as Ammo add their entries first, ahead of the resource name.
			if (DataCollector != null)
			{
				DataCollector(retStr);
			}

			retStr.Add(AtmoResources.GetResourceName(gameObject));

			if (collectPropertiesForData || collectComponentsForData)
			{
				foreach (BaseProp baseProp in GetComponentsInChildren<BaseProp>(true))
				{
					// save script name
					if (collectComponentsForData)
					{
						retStr.Add(baseProp.GetType().Name);
					}

					// save property names and values
					if (collectPropertiesForData)
					{
						foreach (FieldValue value in BaseProp.FieldValues(baseProp, true, true))
						{
							retStr.Add(value.ToString());
						}
					}
				}
			}
			return retStr.ToArray();
		}
	}

	public void OnCollected(bool pCollected, Collector collector)
	{
		this.collected = pCollected;

		if (collected)
		{
			GameObject customParticles = this.customParticles;
			// Particle choice: the assigned prefab, else a resource looked up by name, else the
			// default collected effect.
			if (this.customParticles) {
				customParticles = this.customParticles;
			}
			else if (!string.IsNullOrEmpty(customParticlesName)) {
				customParticles = AtmoResources.Get(customParticlesName);
				if(customParticles == null)
				{
					DebugEx.LogWarning("Collected particles: " + customParticlesName + " on: " + this.name);
				}
			}
			else {
				customParticles = AtmoResources.Get(collectedParticles);
			}

			if (customParticles)
			{
				bool follow = customParticles.GetComponentsInChildren<FollowParticles>(true).Length != 0;
				Vector3 center = gameObject.Center();
				MapItem mapItem = MapItem.FindInParents(gameObject);
				NetInstance chest = NetInstance.FindInParents(gameObject);
				Quaternion rot = gameObject.transform.rotation;
				// Rotation comes from the map item if present, else the parent net instance, else
				// this object.
				if (mapItem)
				{
					rot = mapItem.transform.rotation;
				}
				else {
					if(chest)
					{
						rot = chest.transform.rotation;
					}
				}

				// Particles that follow are network-spawned by the owner only and aimed at the
				// collector's instance; other particles are spawned locally on each peer and
				// destroy themselves.
				if (follow)
				{
					if (isMine)
					{
						GameObject obj = Net.Instantiate(customParticles.name, center, rot);
						NetInstance netInstance = (lastCollector == null) ? null : NetInstance.FindInParents(lastCollector.gameObject);
						foreach (FollowParticles followParticles in obj.GetComponentsInChildren<FollowParticles>(true))
						{
							followParticles.target = netInstance;
						}
					}
				}
				else {
					GameObject obj = (GameObject)Instantiate(customParticles, center, rot);
					Particles.Add(obj);
					ParticleAnimator particleAnimator = obj.GetComponent<ParticleAnimator>();
					if (particleAnimator)
					{
						particleAnimator.autodestruct = true;
					}
				}

				// A prefab name containing "powerup" selects the power-up sound.
				bool isPowerupParticle = customParticles.name.Contains("powerup");

				var sounds = Sounds.Ingame;
				if (sounds != null)
				{
					AudioEx.Play(audio, isPowerupParticle ? sounds.sfx.collected_powerup : sounds.sfx.collected);
				}
			}
		}
	}

	public void OnRespawn()
	{
		if (Collected != null)
		{
			if (collected)
			{
				Collected(false, null);
			}
		}
	}

	public override void OnSerializeNetworkViewEx(BitStreamEx stream, NetworkMessageInfoEx info)
	{
		bool oldCollected = collected;
		stream.Serialize(ref collected);
		// Remote peers raise Collected only on a real change, with no collector.
		if (Collected != null && collected != oldCollected)
		{
			Collected(collected, null);
		}
	}

	bool lastCanBeVisible;

	public void OnRenderObject()
	{
		if (CanBeVisible())
		{
			return;
		}

		if(Camera.current != Camera.main)
		{
			return;
		}

		if (!Rulebook.CanShowGizmos(true))
		{
			return;
		}

		// The cube edge pulses between 0.28 and 0.32 around the collider's centre.
		Bounds bounds = new Bounds(gizmoCenter, (Vector3.one * (0.3f + 0.02f * Mathf.Sin(Time.realtimeSinceStartup * 5f))));
		Vector3[] cube = MathfEx.Cube(bounds, 0f);
		if (cube == null)
			return;

		AreaCondition.DrawCube(collected, cube);
	}
}
