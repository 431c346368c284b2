/*
 * Copies itself onto every collider below its object, including inactive ones. After the first
 * contact between two objects that both carry it, physics collisions between that pair are
 * switched off. While C is held, the object's animation runs in the physics step.
 */
using UnityEngine;

[AddComponentMenu("Taldevio/Collision Ignorer")]
public class CollisionIgnorer : MonoBehaviour {
	public bool addInChildren = false;

	void Awake(){
		Collider[] cols = GetComponentsInChildren<Collider>(true);
		foreach(Collider col in cols){
			if (!col.GetComponent<CollisionIgnorer>()){
				col.gameObject.AddComponent<CollisionIgnorer>();
			}
		}
	}
	
	void OnCollisionEnter(Collision collision) {
		// The first contact still happens; only later contacts between the pair are ignored.
		if (collision.collider.GetComponent<CollisionIgnorer>()){
			Physics.IgnoreCollision(collider,collision.collider,true);
		}
	}

	void Update(){
		Animation anim = animation;
		if (anim){
			anim.animatePhysics = Input.GetKey(KeyCode.C);
		}
	}
}
