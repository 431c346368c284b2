/*
 * Keeps a blob shadow under the object: each late update it creates the shadow from the resource
 * prefab if needed, casts a ray from the object's center along its gravity, and lays the shadow
 * flat on the hit surface, scaled to radius.
 */
using UnityEngine;

[AddComponentMenu("Effects/Shadow")]
public class Shadow : MonoBehaviour
{
	public static float FLOOR_SEPARATION = 0.01f;
	private GameObject shadowGO;
	public float radius = 1.0f;
	
	// Internal flag. Do not set.
	[HideInInspector]
	public bool show = true;
	public void LateUpdate()
	{
		if (!shadowGO)
			CreateShadowGO();
		if (shadowGO)
		{
			// The blob is hidden when Options.ShadowsEnabled is true, when show is off, when the
			// rigidbody sleeps, or when nothing lies within 100 units along gravity.
			if(Options.ShadowsEnabled || !show)
			{
				shadowGO.renderer.enabled = false;
				return;
			}
			
			if(rigidbody && rigidbody.IsSleeping())
			{
				shadowGO.renderer.enabled = false;
				return;
			}
			
			shadowGO.transform.position = gameObject.Center();
			RaycastHit hit;
			Vector3 dir = Gravitable.GetUsedGravity(gameObject).normalized;
			if (!RaycastHitEx.RaycastNonTrigger (shadowGO.transform.position, dir, out hit, 100.0f, 255, gameObject.collider))
			{
				shadowGO.renderer.enabled = false;
				return;
			}
			// Lifting it back against gravity by FLOOR_SEPARATION keeps it off the surface.
			shadowGO.transform.position = hit.point - dir * FLOOR_SEPARATION;
			shadowGO.transform.up = hit.normal;
			Vector3 localScale = shadowGO.transform.localScale;
			localScale.x = radius;
			localScale.z = radius;
			shadowGO.transform.localScale = localScale;
			shadowGO.renderer.enabled = true;
		}
	}

	void CreateShadowGO()
	{
		// Create lod/low scale/shadow
		GameObject shadowPrefab = AtmoResources.Get("shadow");
		if (shadowPrefab == null)
		{
			DebugEx.LogWarning("Trying to create a shadow, but the shadow was not loaded yet", this);
			return;
		}
			
		shadowGO = (GameObject)Instantiate(shadowPrefab);
		shadowGO.name = "shadow";
		shadowGO.transform.parent = transform;
		shadowGO.transform.position = gameObject.Center();
		shadowGO.transform.rotation = transform.rotation;
	}
}
