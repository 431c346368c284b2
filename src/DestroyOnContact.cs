/*
 * Destroys its object over the network when it touches something, but only on the side that owns
 * it. Physics collisions, trigger entries (if collideWithTriggers) and sweep hits from child
 * DontGoThroughThings all go through OnCollision. OnCollision only sets a request flag, and
 * LateUpdate performs the single Net.Destroy.
 */
using UnityEngine;

[AddComponentMenu("TaldevioGameplay/ExplodeOnContact")]
public class DestroyOnContact : MonoBehaviour {
	public bool onlyWithHitables = true;
	public bool destroyWithFriendlys = true;
	public bool collideWithTriggers = false;
	public float destroyDelay = 0;
	public NetInstance owner;
	public NetHitHandler netHitHandler;

	bool isMine = false;
	bool destroyRequest = false;

	void Start(){
		isMine=Net.IsMine(gameObject);

		foreach(DontGoThroughThings dgtt in GetComponentsInChildren(typeof(DontGoThroughThings),true)){
			dgtt.Collided+=new DGTTHandler(OnDGTTCollision);
		}
	}

	void OnDGTTCollision(RaycastHit hit,Vector3 vel){
		OnCollision(hit.collider);
	}

	void OnTriggerEnter(Collider other){
		if (collideWithTriggers){
			OnCollision(other);
		}
	}

	void OnCollisionEnter(Collision collision) {
		OnCollision(collision.collider);
	}

	void OnCollision(Collider other){
		// Non-owners ignore contacts so that the destroy is issued once, by the owner.
		if (!isMine){
			return;
		}
		
		Hitable h = other.GetComponent<Hitable>();
		if (!onlyWithHitables || h){
			// A hit is skipped only when an owner and a Hitable both exist, destroyWithFriendlys
			// is off, the two are friendly and friendly fire is disabled.
			if (!owner || !h || destroyWithFriendlys || !Afiliable.AreFriendly(owner.gameObject,h.gameObject) || Rulebook.friendlyFireEnabled){
				// A sibling Explodable is pinned to the contact-time position and motion is halted
				// before the deferred destroy.
				if (rigidbody){	
					Explodable ex = GetComponent<Explodable>();
					if (ex){
						ex.ForceExplodePosition(rigidbody.position);
					}
					rigidbody.velocity = Vector3.zero;
					rigidbody.angularVelocity = Vector3.zero;
				}
				destroyRequest = true;
			}
		}
	}

	void LateUpdate(){
		if (destroyRequest){
			destroyRequest = false;
			Net.Destroy(gameObject);
		}
	}
}
