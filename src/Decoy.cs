/*
 * Registers itself as an AI target every frame. The owner destroys it once world time passes a
 * nonzero timeToDestroy.
 */
using UnityEngine;

public class Decoy : MonoBehaviourEx 
{
	public float timeToDestroy = 0f;
	public float priorityMultiplier = 100f;
		
	
	void Update ()
	{
		CharacterAI.RegisterTargetable(this);
		
		if (isMine && timeToDestroy != 0f && Map.WorldTime > timeToDestroy)
		{
			Net.Destroy(gameObject);
			timeToDestroy = 0f;							
		}
	}
}
