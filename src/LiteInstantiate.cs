/*
 * Holds a NetInstance link and reports its view ID, or unassigned when none is set.
 */
using UnityEngine;

[AddComponentMenu("Net/Lite Instantiate")]
public class LiteInstantiate : MonoBehaviour
{
	[HideInInspector]
	public NetInstance lite;
	public NetworkViewIDEx liteID {
		get {
			return lite ? lite.viewID : NetworkViewIDEx.unassigned;
		}
	}
}
