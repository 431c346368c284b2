/*
 * Follows a target character, aligning to its centre and up axis. Every frame it re-applies an
 * Untargetable component on the target with a 0.2 duration and auto-aim set. The owner destroys
 * the effect after duration, or when the target is missing or dead. Only the target reference is
 * serialized.
 */
using UnityEngine;

public class Disruptor : MonoBehaviourEx, RegistrableInstance
{
	[HideInInspector] public NetInstance targetInstance;
	public float duration = 30f;
	HitableBase hitable;
	
	float startTime;

	void Awake()
	{
		Net.EnsureObserverdByReliable(this);
	}
	
	public NetInstance GetInstance() 
	{ 
		return targetInstance; 
	}
	
	void Start()
	{
		startTime = Map.WorldTime;
		
		if (targetInstance)
			hitable = targetInstance.GetComponent<HitableBase>();
	}

	void LateUpdate()
	{
		if (targetInstance)
		{
			// Align to target
			transform.position = GameObjectEx.Center(targetInstance.gameObject);
			transform.rotation = Quaternion.FromToRotation( transform.rotation.QuaternionUp(), targetInstance.transform.rotation.QuaternionUp()) * transform.rotation;
			
			Untargetable ut = Untargetable.EnsureOn(targetInstance.gameObject);
            ut.duration = 0.2f;
            ut.affectAutoAim = true;
		}
		
		if (isMine)
		{
			if (Map.WorldTime > startTime + duration || targetInstance == null || (hitable && !hitable.Alive))
				Net.Destroy(gameObject);
		}			
	}
	
	public override void OnSerializeNetworkViewEx (BitStreamEx stream, NetworkMessageInfoEx info)
	{
		stream.Serialize(ref targetInstance);
	}
	
}
