/*
 * Keeps its object at zero scale every late update, pinned to target when one is set.
 */
using UnityEngine;

public class DismemberPart : MonoBehaviour {

	public Transform target;

	void LateUpdate(){
		transform.localScale = Vector3.zero;
		if (target){
			transform.position = target.position;
		}
	}

}
