/*
 * Wakes this object's rigidbody every frame, disabling itself unless a CharacterUserInput is
 * present.
 */
using UnityEngine;

public class AutoWakeUp : MonoBehaviour 
{
	Rigidbody rb;
	
	void Start()
	{
		if (GetComponent<CharacterUserInput>() == null)
		{
			enabled = false;
		}
		
		this.rb = rigidbody;
	}
	
	void Update()
	{
		if (rb)
		{
			rb.WakeUp();
		}
	}
}
