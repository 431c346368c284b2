/*
 * Runs a destructible block that flies apart when its explode trigger fires, fades its pieces out,
 * then rebuilds itself on respawn. Awake records each piece's original materials and tags the
 * pieces; Update drives a small state machine. On the owner, Update latches the exploded flag from
 * the trigger, while every peer reacts to changes of that flag by calling Explode or Restore.
 * After an explosion the pieces fade over one second, colliders are removed and the Respawn
 * countdown starts. The respawn request is held until no rigidbody sits inside the trigger
 * collider.
 */
using System.Collections.Generic;
using UnityEngine;

public class BreakableBlock : BaseProp, VisibilityHandler
{
	[HintTitled("Explode", "When this is active, the block will explode.")]
	[DefaultCondition("zeroHitpoints")]
	[HideInInspector]
	public Trigger explodeTrigger = new Trigger();

	const float disappearingTime = 1f;
	float disappearTimer;

	Respawn respawn;
	MaterialInfo[] originalMaterialInfo;
	[Condition("Zero Hitpoints", "Does this block has zero hitpoints?")]
	[HideInInspector]
	public bool zeroHitpoints;

	[HideInInspector]
	[Condition("Exploded", "Has this block been destroyed?")]
	public bool exploded;
	bool wasExploded;

	BundleableLids lids;

	Hitable hitable;

	bool respawnRequest;
	/// <summary>
	/// Counts Update calls during which the owner ignores the explode trigger after Awake or
	/// Restore.
	/// </summary>
	int ignoreExplodeTriggerFrames = 5;
	bool visible = true;
	/// <summary>
	/// Set by OnTriggerStay and cleared at the end of every Update, so it only reflects the latest
	/// physics contacts.
	/// </summary>
	bool somethingInside;

	public bool CanBeVisible()
	{
		return visible;
	}

	[Condition("Unexploded", "Is it in a solid state?")]
	[HideInInspector]
	public bool unexploded
	{
		get { return !exploded; }
	}

	public bool HasLids
	{
		get { return lids != null; }
	}

	public bool Exploded
	{
		get { return exploded; }
	}

	static bool PartsEnabled
	{
		// Pieces are animated when no DebugEx instance exists or its breakable-part flag is on.
		get { return DebugEx.Instance == null || DebugEx.Instance.debugBreakableBlockParts; }
	}

	protected override void Awake()
	{
		base.Awake();

		hitable = GetComponent<Hitable>();
		hitable.Filters.Add(Filter);
		hitable.Killed += OnKilled;

		respawn = GetComponent<Respawn>();
		respawn.Respawned += OnRespawn;

		lids = GetComponentInChildren<BundleableLids>();
		// The lids object draws the intact block, so it is tagged as the whole-block part.
		if (lids && lids.GetComponent<BreakableBlockPart>() == null)
		{
			BreakableBlockPart bbp = lids.gameObject.AddComponent<BreakableBlockPart>();
			bbp.isEntire = true;
		}

		List<MaterialInfo> materialInfoList = new List<MaterialInfo>();
		// Records shader name and colour for every shared material of every piece, including
		// inactive ones, in traversal order.
		foreach (RestoreTransform ht in GetComponentsInChildren(typeof(RestoreTransform), true))
		{
			Renderer renderer = ht.renderer;
			foreach (Material mat in renderer.sharedMaterials)
			{
				MaterialInfo materialInfo;
				materialInfo.shader = mat.shader.name;
				materialInfo.color = mat.color;
				materialInfoList.Add(materialInfo);
			}

			if (ht.GetComponent<BreakableBlockPart>() == null)
			{
				ht.gameObject.AddComponent<BreakableBlockPart>();
			}

			if (lids != null)
			{
				// With lids present, the separate pieces stay hidden until an explosion shows
				// them.
				renderer.enabled = false;
			}
		}

		originalMaterialInfo = materialInfoList.ToArray();

		Net.EnsureObserverdByReliable(this);
	}

	public override void OnSerializeNetworkViewEx(BitStreamEx stream, NetworkMessageInfoEx info)
	{
		// Only the exploded flag is synced, and Update turns changes of it into Explode or Restore
		// on remote peers.
		stream.Serialize(ref exploded);
	}

	public void Restore()
	{
		respawnRequest = false;
		zeroHitpoints = false;
		exploded = false;
		ignoreExplodeTriggerFrames = 5;
		visible = true;
		disappearTimer = 0f;

		collider.isTrigger = false;
		gameObject.layer = 0;
		RemoveColliders();
		// With lids, only the lids are shown; without lids, the pieces themselves form the block.
		ShowLids(true);
		ShowPieces(lids == null);
		RestoreChildren();

		Hitable hitable = (Hitable)GetComponent(typeof(Hitable));
		if (hitable)
		{
			hitable.Restore();
		}

		MapItem.UpdateVisibility(gameObject);
	}

	void RestoreChildren()
	{
		foreach (RestoreTransform ht in GetComponentsInChildren(typeof(RestoreTransform), true))
		{
			ht.Restore();
		}
	}

	public struct MaterialInfo
	{
		public string shader;
		public Color color;
	}

	enum BlockState
	{
		idle,
		explode,
		exploded
	}

	void ShowLids(bool value)
	{
		if (lids == null)
		{
			return;
		}

		// Skips the bundle invalidation when the state is unchanged.
		if (lids.on == value)
		{
			return;
		}

		lids.on = value;

		MapItem mapItem = MapItem.FindInParents(gameObject);

		if (mapItem)
		{
			mapItem.InvalidateBundle();
		}

		if (value)
		{
			visible = true;
		}
	}

	void Update()
	{
		if (isMine)
		{
			// The owner delays rebuilding while a rigidbody is inside the block, which is a
			// trigger while exploded.
			if (respawnRequest)
			{
				if (!somethingInside)
				{
					Restore();
				}
			}
		}

		zeroHitpoints = !hitable.Alive;

		if (isMine)
		{
			if (ignoreExplodeTriggerFrames > 0)
			{
				ignoreExplodeTriggerFrames--;
			}
			else {
				// The OR latches the flag, so once set only Restore clears it.
				exploded |= explodeTrigger.On;
			}
		}

		// This runs on all peers, so remote copies follow the owner's synced flag.
		if (wasExploded != exploded)
		{
			if (exploded)
			{
				Explode();
			}
			else
			{
				Restore();
			}
		}

		if (exploded)
		{
			// The timer holds the end time, so this is the elapsed fraction of one second. At
			// 0.875 s, globalFade is 0.875, (0.125 / 0.25) gives 0.5 and finalFade is 0.5; before
			// 0.75 s it stays 1.
			float timeLeft = disappearTimer - Map.WorldTime;
			float globalFade = 1f - timeLeft / disappearingTime;
			float fadeMin = 0.75f;
			float finalFade = 1f - Mathf.Clamp((globalFade - fadeMin) / (1f - fadeMin), 0f, 1f);

			if (finalFade > 0f)
			{
				if (PartsEnabled)
				{
					foreach (RestoreTransform ht in gameObject.GetComponentsInChildren<RestoreTransform>(true))
					{
						Renderer renderer = ht.renderer;
						for (int i = 0, l = renderer.materials.Length; i < l; i++)
						{
							renderer.materials[i].color = new Color(	originalMaterialInfo[i].color.r,
																		originalMaterialInfo[i].color.g,
																		originalMaterialInfo[i].color.b,
																		finalFade);
						}
					}
				}
			}
			else if (visible)
			{
				visible = false;
				RemoveColliders();
				ShowPieces(false);

				respawn.StartRespawnCount();
				MapItem.UpdateVisibility(gameObject);
			}
		}

		wasExploded = exploded;
		somethingInside = false;
	}

	bool Filter(ref HitSourceInfo info, ref bool shouldBlock, ref bool doDamageEffects)
	{
		// Returns false for hits whose data mentions explosion and true for the rest.
		if (info.data.Contains("explosion"))
		{
			return false;
		}
		return true;
	}

	void OnKilled()
	{
		if (isMine)
		{
		}
	}

	void OnRespawn()
	{
		if (isMine)
		{
			respawnRequest = true;
		}
	}

	void Explode()
	{
		// A trigger collider no longer blocks bodies but still reports them to OnTriggerStay,
		// which holds back the respawn.
		collider.isTrigger = true;
		gameObject.layer = 1;

		disappearTimer = Map.WorldTime + disappearingTime;
		ShowLids(false);

		if (lids != null)
		{
			ShowPieces(true);

			MapItem.UpdateVisibility(gameObject);
		}

		if (PartsEnabled)
		{
			foreach (RestoreTransform ht in gameObject.GetComponentsInChildren<RestoreTransform>(true))
			{
				// Each piece becomes a physics body with mass 10, pushed by a force of 1000 from
				// the block's centre.
				ht.gameObject.AddComponent(typeof(BoxCollider));
				Rigidbody rigidbody = (Rigidbody)ht.gameObject.AddComponent(typeof(Rigidbody));
				rigidbody.mass = 10f;
				rigidbody.angularDrag = 0f;
				rigidbody.AddExplosionForce(1000f, transform.position, 1000f);

				foreach (Collector collector in Net.PlayerCharacters.GetComponentsInChildren<Collector>(true))
				{
					// Pieces do not collide with any player's collector colliders.
					Physics.IgnoreCollision(rigidbody.collider, collector.collider);
				}
			}
		}
	}

	void RemoveColliders()
	{
		if (PartsEnabled)
		{
			foreach (RestoreTransform ht in GetComponentsInChildren(typeof(RestoreTransform), true))
			{
				// Removes the collider and rigidbody that Explode added to each piece.
				Destroy(ht.gameObject.collider);
				Destroy(ht.gameObject.rigidbody);
			}
		}
	}

	void ShowPieces(bool show)
	{
		foreach (RestoreTransform ht in gameObject.GetComponentsInChildren<RestoreTransform>(true))
		{
			Renderer renderer = ht.renderer;
			if (show && renderer && PartsEnabled)
			{
				for (int i = 0, l = renderer.materials.Length; i < l; i++)
				{
					Shader shader = show ? Shader.Find("Transparent/Bumped Diffuse") : Shader.Find(originalMaterialInfo[i].shader);
					Color color = originalMaterialInfo[i].color;

					// Pieces whose renderer name ends with "_08" get the recorded materials in
					// reverse slot order.
					if (renderer.name.EndsWith("_08"))
					{
						renderer.materials[l - i - 1].shader = shader;
						renderer.materials[l - i - 1].color = color;
					}
					else {
						renderer.materials[i].shader = shader;
						renderer.materials[i].color = color;
					}
				}
			}
		}

		if (show)
		{
			visible = true;
		}
	}

	void OnTriggerStay(Collider other)
	{
		if (other.attachedRigidbody)
		{
			somethingInside = true;
		}
	}
}
