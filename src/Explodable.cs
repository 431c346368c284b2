/*
 * Deals a network sphere-damage blast when the object is killed or destroyed, as the flags choose,
 * optionally after a random delay in map world time. exploded lets the blast happen once until
 * Restore, and Ignore presets it so a hierarchy never explodes. Only the owning side spawns
 * instantiateName and applies damage. Credit goes to the spawned object's NetInstance if one is
 * created, otherwise to owner or the nearest parent NetInstance.
 */
using UnityEngine;
using System.Collections;

[AddComponentMenu("TaldevioGameplay/Explodable")]
public class Explodable : MonoBehaviour {
	public bool onKilled = false;
	public bool onDestroy = true;
	public float damage = 20;
	public float radius = 3;
	public float impulse = 500;
	public SphereDamageType damageType = SphereDamageType.allRadialDamage;
	public string instantiateName = "";
	public string damageData = "";
	public MinMaxRange delayRange;
	[HideInInspector]
	public NetInstance owner;
	bool exploded = false;
	Hitable hitable;
	
	/// <summary>
	/// A forced position moves only the impulse origin; the damage sphere stays centred on the
	/// transform.
	/// </summary>
	bool forceExplodePosition = false;
	Vector3 forcedExplodePosition;
	bool exploding = false;

	void Awake(){
		hitable = GetComponent<Hitable>();
		if (hitable){
			hitable.Killed+=new KillHandler(OnKilled);
		}
	}

	void Restore(){
		exploded = false;
		exploding = false;
		// Cancels a pending delayed blast so the restored object starts clean.
		StopAllCoroutines();
	}
	
	public void OnKilled(){
		if (onKilled){
			Explode();
		}
	}
	
	public void OnDestroyEx(){
		if (onDestroy){
			Explode();
		}
	}

	public void ForceExplodePosition(Vector3 position){
		forceExplodePosition = true;
		forcedExplodePosition = position;
	}

	public void Explode(){
		if (delayRange.IsZero){
			ExplodeNow();
		} else {
			StartCoroutine(DelayedExplode(delayRange.Rnd));
		}
	}
	
	public IEnumerator DelayedExplode(float delay){
		// Blocks a second delay coroutine while one is waiting.
		if (exploding){
			yield break;
		}
		exploding=true;

		float explodeTime = Map.WorldTime+delay;
		// Polls at each end of frame; with delay 1.5 at world time 10, it fires on the first frame
		// at or after 11.5.
		while(Map.WorldTime<explodeTime){
			yield return new WaitForEndOfFrame();
		}
		
		ExplodeNow();
	}

	public void ExplodeNow(){
		if (exploded){
			return;
		}
		exploded = true;
		
		if (Net.IsMine(gameObject)){
			NetInstance firstOwner = owner != null ? owner : NetInstance.FindInParents(gameObject);
			if (!string.IsNullOrEmpty(instantiateName)){
				GameObject instantiated = Net.Instantiate(instantiateName,transform.position,transform.rotation);
				if (instantiated){
					firstOwner = NetInstance.FindInParents(instantiated);
				}
			}
			Vector3 forcePos = forceExplodePosition ? forcedExplodePosition : transform.position;
			// An empty damageData is sent as "explosion".
			NetHit.SphereDamage(transform.position,damage,string.IsNullOrEmpty(damageData)?"explosion":damageData, forcePos, impulse, radius, damageType,firstOwner,"");
		}
	}

	public static void Ignore(GameObject go){
		foreach(Explodable explodable in go.GetComponentsInChildren<Explodable>(true)){
			explodable.exploded = true;
		}
	}
}
