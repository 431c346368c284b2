/*
 * Registers itself with Net for reliable observation on Awake, and holds a target NetInstance,
 * bone name and bone Transform.
 */
using UnityEngine;

public class StickyObject : MonoBehaviourEx
{
	public NetInstance target;
	public string boneName;
	public Transform bone;

	private void Awake()
	{
		Net.EnsureObserverdByReliable(this);
	}

	private void Update()
	{
	}

	public override void OnSerializeNetworkViewEx(BitStreamEx stream, NetworkMessageInfoEx info)
	{
	}
}
