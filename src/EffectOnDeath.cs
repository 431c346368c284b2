/*
 * When Killed fires, swaps one material on the first child skinned mesh. Every frame it feeds the
 * shader _CurrTime, the fraction of effectLength that has passed since death.
 */
using UnityEngine;

public class EffectOnDeath : MonoBehaviour {
	
	public Material[] materials;
	float startTime;
	
	public float effectLength;
	
	// Use this for initialization
	void Start () {
		HitableBase hitBase = GetComponent<HitableBase>();
		// The event needs a HitableBase on this object; nothing else is null-checked here.
		hitBase.Killed+=new KillHandler(onKilled);
	}
	
	public void onKilled(){
		
		Debug.Log("ON KILLEDDDDD");
		
		startTime = Time.time;
		
		SkinnedMeshRenderer skinRend = GetComponentInChildren<SkinnedMeshRenderer>();
		
		if(skinRend != null){
			
			Debug.Log("Skinned Mesh renderer...");
			
			// Picks the first index that has a non-null replacement, but assigns it through
			// material, which is the renderer's first slot, and then stops.
			for(int i=0;i < skinRend.materials.Length; i++){
				
				if(i >= materials.Length || materials[i] == null){
					continue;
				}
				
				Debug.Log("swapping: "+skinRend.materials[i].name + " with "+materials[i].name);
				
				skinRend.material = materials[i];
				break;
			}
		}
	}
	
	// Update is called once per frame
	void Update () {
		
		SkinnedMeshRenderer skinRend = GetComponentInChildren<SkinnedMeshRenderer>();
		
		if(skinRend != null){
			
			// Before any kill startTime is 0, so the value is Time.time / effectLength.
			skinRend.material.SetFloat("_CurrTime", ( Time.time - startTime ) / effectLength );
		}
	}
}
