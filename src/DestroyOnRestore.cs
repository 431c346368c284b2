/*
 * On Restore, the owning side suppresses explosions and destroyed effects on the whole hierarchy,
 * then destroys the object over the network.
 */
using UnityEngine;

[AddComponentMenu("TaldevioGameplay/Destroy On Restore")]
public class DestroyOnRestore : MonoBehaviour {

	/// <summary>
	/// Stays true unless OnInstantiate reports otherwise.
	/// </summary>
	bool isMine = true;

	void OnInstantiate(bool mine){
		isMine = mine;
	}

	void Restore(){
		if (isMine){
			Explodable.Ignore(gameObject);
			DestroyedEffect.Ignore(gameObject);
			Net.Destroy(gameObject);
		}
	}
}
