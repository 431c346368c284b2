/*
 * Spawns a named resource effect at the object's centre once, when it is killed or destroyed, as
 * chosen by the two flags. Killed arrives from a sibling Hitable event, and OnDestroyEx is public
 * for outside callers. effectDone blocks repeats until Restore clears it, and Ignore presets it
 * across a hierarchy so no effect appears there.
 */
using UnityEngine;

[AddComponentMenu("TaldevioGameplay/DestroyedEffect")]
public class DestroyedEffect : MonoBehaviour {
	public bool onKilled = false;
	public bool onDestroy = true;
	public string resourceName;
	public bool useGravityUp = true;

	bool effectDone = false;

	Hitable hitable;

	void Awake(){
		hitable = GetComponent<Hitable>();
		if (hitable){
			hitable.Killed+=new KillHandler(OnKilled);
		}
	}

	void Restore(){
		effectDone=false;
	}
	
	public void OnKilled(){
		if (onKilled){
			Effect();
		}
	}
	
	public void OnDestroyEx(){
		if (onDestroy){
			Effect();
		}
	}
	
	public void Effect(){
		if (effectDone){
			return;
		}
		// The flag is set before the lookup, so a missing resource still uses up the single shot
		// and the warning logs once.
		effectDone=true;
		
		if (!string.IsNullOrEmpty(resourceName)){
			GameObject go = AtmoResources.Get(resourceName);
			if (go){
				Quaternion q = transform.rotation;
				if (useGravityUp){
					// Tilts the rotation by the shortest arc so the effect's up axis points
					// against the gravity this object uses.
					q = Quaternion.FromToRotation(MathfEx.QuaternionUp(q),-Gravitable.GetUsedGravity(gameObject).normalized)*q;
				}
				GameObject effect = (GameObject)Instantiate(go,GameObjectEx.Center(gameObject),q);
				effect.UpdateIsMine();
				Particles.Add(effect);
			} else {
				DebugEx.LogWarning("Trying to instantiate a resource that was not loaded yet: "+resourceName);
			}
		}
	}

	public static void Ignore(GameObject go){
		foreach(DestroyedEffect de in go.GetComponentsInChildren<DestroyedEffect>(true)){
			de.effectDone = true;
		}
	}
}
