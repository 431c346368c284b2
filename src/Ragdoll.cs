using UnityEngine;

/// <summary>
/// Sits on the root bone of a character and lets the skeleton fall as a ragdoll when the character
/// is killed (CharacterUserInput.OnKilled) or when an animation asks for it (the StartRagdoll
/// animation event). The animations of the character stop and every bone from here down gets a
/// rigidbody joined to its parent's (GameObjectEx.CreateRagdoll). It happens once.
/// </summary>
public class Ragdoll : MonoBehaviour
{
	private bool started = false;

	public void StartRagdoll()
	{
		if (started)
		{
			return;
		}
		started = true;
		foreach (Animation anim in transform.root.GetComponentsInChildren<Animation>())
		{
			anim.Stop();
			anim.enabled = false;
		}
		GameObjectEx.CreateRagdoll(transform);
	}

	void OnStartRagdoll(AnimationEvent ae)
	{
		StartRagdoll();
	}
}
