/*
 * Adds a 20-unit trigger sphere at start and raises Detected for each entering object that has a
 * CharacterUserInput on it or its children.
 */
using UnityEngine;


public class Detector : MonoBehaviour {
	
	public event DectectorHandler Detected;
	
	void Start () {
		SphereCollider collider = gameObject.AddComponent(typeof(SphereCollider)) as SphereCollider;
		collider.radius = 20f;
		collider.isTrigger = true;
		// Layer 2 is Unity's built-in Ignore Raycast layer.
		gameObject.layer = 2;
	}
	
	void OnTriggerEnter(Collider other) {
		Component c = other.gameObject.GetComponentInChildren(typeof(CharacterUserInput));
		if (c != null && Detected != null) {
			Detected(other.gameObject);
		}
	}

}
