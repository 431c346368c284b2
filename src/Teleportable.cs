/*
 * Handles the Teleport remote message on the owning instance: moves the rigidbody to the encoded
 * world position with an effect at both ends, invalidates DataSync and confirms back to the
 * sender.
 */
using UnityEngine;

[AddComponentMenu("AtmoGameplay/Teleportable")]
public class Teleportable : MonoBehaviour {

	[HideInInspector]
	public float nextTeleportTime = 0;
	
	void Restore()
	{
		nextTeleportTime = 0;		
	}
	
	
	void Teleport(Net.RemoteData rd)
	{
		if(!Net.IsMine(gameObject)) return;
		
		Vector3 pos = FieldBase.ParseVector3(rd.data);

		Rigidbody rb = rigidbody;
		if(rb)
		{
			Net.Instantiate("p_teleported", rb.transform.position, rb.transform.rotation);

				DontGoThroughThings.IgnoreFrame(gameObject);
				rb.transform.position = pos;

			Net.Instantiate("p_teleported", rb.transform.position, rb.transform.rotation);
            Net.PlaySound(audio, Sounds.Ingame.sfx.teleport);

		}

		// signal for DataSync the position was modified
		DataSync ds = GetComponent<DataSync>();
		if(ds)
		{
			ds.Invalidate();
		}
		
		// Sent even without a rigidbody, so the teleporter always gets its pending entry cleared.
		Net.BroadcastRemoteMessage(gameObject, rd.sender, "TeleportConfirmed", string.Empty);
	}
	
}
