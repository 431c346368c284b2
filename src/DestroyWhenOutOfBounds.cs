/*
 * On the owning side, times how long the object stays outside the map bounds and destroys it over
 * the network once that passes two seconds. The timer resets whenever the object is back in bounds
 * or restored, and non-owners disable the component at Start.
 */
using UnityEngine;

[AddComponentMenu("TaldevioGameplay/Destroy When Out Of Bounds")]
public class DestroyWhenOutOfBounds : MonoBehaviour {
	
	float outOfBoundsTimer = 0;
	bool destroyedByOutOfBounds = false;
	
	public bool IsOutOfBounds {
		get {
			return outOfBoundsTimer > 0;
		}
	}

	public bool DestroyedByOutOfBounds {
		get {
			return destroyedByOutOfBounds;
		}
	}

	void Restore(){
		outOfBoundsTimer = 0;
	}

	void Start(){
		if (!Net.IsMine(gameObject)){
			enabled = false;
			return;
		}
	}
	
	void Update(){
		Vector3 pos = transform.position;
		if (Map.IsOutOfBounds(pos)){
			// A zero timer marks the first out-of-bounds frame, so fall and flying shutdown run
			// once per excursion.
			if (outOfBoundsTimer==0){
				CharacterBehaviour cb = GetComponent<CharacterBehaviour>();
				if (cb){
					cb.PlayFall();
					cb.DisableFlying();
				}
			}
			outOfBoundsTimer += Time.deltaTime;
			// At 60 fps this fires after about 121 frames out of bounds.
			if (outOfBoundsTimer > 2){
				destroyedByOutOfBounds=true;
				Net.Destroy(gameObject);	
			}
		} else {
			outOfBoundsTimer = 0;
		}
	}

}
