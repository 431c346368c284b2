/*
 * Base flag behaviour: decides visibility from the game mode and the gizmo setting. While in game,
 * it fades this flag toward translucent once the local player's last spawn point has stayed within
 * 2 units of it for 0.75 seconds, and drives the particle emitters on the enclosing map item.
 * Awake captures the renderers' shared materials so RestoreMaterials can put them back when design
 * mode is active, because fading writes to per-renderer material instances.
 */
using UnityEngine;
using System.Collections.Generic;

public class Flag : BaseProp, VisibilityHandler
{
	public bool visibleInCTF;
	public bool visibleInCoop = true;
	
	public virtual bool CanBeVisible()
	{
		if(visibleInCoop)
		{
			if(Rulebook.GameMode == GameMode.Test || Rulebook.GameMode == GameMode.Solo || Rulebook.GameMode == GameMode.Coop)
				return true;
		}
		if(visibleInCTF)
		{
			if(Rulebook.GameMode == GameMode.Test || Rulebook.GameMode == GameMode.CTF)
				return true;
		}
		return Rulebook.CanShowGizmos(true);
	}
	
	protected MapItem mi;
	
	Material[][] sharedMaterials;
	
	Renderer[] rederers;
	
	protected override void Awake()
	{
		base.Awake();
		mi = MapItem.FindInParents(gameObject);
		if(mi != null)
		{
			List<Material[]> materials = new List<Material[]>();
			Component[] c = (Component[])(gameObject.GetComponents(typeof(Renderer)));
			foreach(Renderer r in c)
				materials.Add(r.sharedMaterials);
			sharedMaterials = materials.ToArray();
		}
		rederers = GetComponents<Renderer> ();
	}
	
	protected virtual void Restore ()
	{
	}
	
	float timeGetNearFlag;
	
	bool usingInstantiatedMaterial = false;
	
	protected virtual void Update()
	{
		if(Ingame.IsActive)
		{
			// Set because reading r.materials below creates per-renderer copies, which tells the
			// design branch that the captured shared materials must be put back.
			usingInstantiatedMaterial = true;
			
			NetPlayer me = NetPlayer.Me;
			
			EmitParticles(me != null && me.SpawnFlag == this);

			if(me != null && me.LastSpawn != null && Vector3.Distance(me.LastSpawn.transform.position, transform.position) < 2.0f)
			{
				// Accumulates time spent near the spawn point; any frame farther away resets it to
				// zero.
				timeGetNearFlag += TimeEx.UpdateDeltaTime;
			}else
			{
				timeGetNearFlag = 0.0f;
			}

			if(timeGetNearFlag >= 0.75f)
			{
				EmitParticles(false);
				foreach(Renderer r in rederers) foreach(Material m in r.materials){
					float a = m.color.a;
					if(a > 0.1f)
					{
						// Eases alpha toward 0 but clamps it at 0.1, so a faded flag stays faintly
						// visible; alphas already at or below 0.1 are left as they are.
						a = Mathf.Lerp(a,0.0f, TimeEx.UpdateDeltaTimeSmooth*10.0f);
						a = Mathf.Clamp(a,0.1f,1.0f);
						m.color = new Color(m.color.r,m.color.g,m.color.b,a);
					}
				}
			}else
			{
				foreach(Renderer r in rederers) foreach(Material m in r.materials){
					float a = m.color.a;
					if(a < 1.0f)
					{
						// Lerps toward 1.1 rather than 1 so the clamped result actually reaches 1
						// after a few frames instead of only approaching it.
						a = Mathf.Lerp(a,1.1f, TimeEx.UpdateDeltaTimeSmooth*10.0f);
						a = Mathf.Clamp01(a);
						m.color = new Color(m.color.r,m.color.g,m.color.b,a);
					}
				}
			}
		}
		else if(Design.IsActive)
			RestoreMaterials();
	}
	
	protected void RestoreMaterials()
	{
		if(usingInstantiatedMaterial && sharedMaterials != null)
		{
			// Assumes the renderer list and order match those captured in Awake, since
			// sharedMaterials is indexed by position. A flag outside a map item has none captured
			// and keeps its materials.
			int j = 0;
			Component[] c = (Component[])(gameObject.GetComponents(typeof(Renderer)));
			foreach(Renderer r in c)
				r.materials = sharedMaterials[j++];
			usingInstantiatedMaterial = false;
		}
	}
	
	protected void EmitParticles(bool value)
	{
		if(mi != null)
		{
			ParticleEmitter[] pes = mi.GetComponentsInChildren<ParticleEmitter>(true);
			foreach(ParticleEmitter pe in pes)
				pe.emit = pe.renderer && pe.renderer.enabled && value;
		}
	}
}
