/*
 * Destination platform state for teleporters: the owning instance keeps occupied true unless
 * SetClear was called within the last 0.2 seconds of world time, and a SelectedAsDestination call
 * shows up as teleportReceived for exactly one Update. Occupied is sent over the network and
 * decides which of the two renderers is shown when visibility is refreshed.
 */
using UnityEngine;

public class TeleportReceiver : BaseProp
{
	public Renderer occupiedRenderer;
	public Renderer clearRenderer;
	private float lastClearTime = 0;
	
	[Condition("Occupied", "Is this item occupied?")]
	[HideInInspector]
	public bool occupied = false;
	
	[Condition("Something Teleported", "Has something been teleported to this platform?")]
	[HideInInspector]
	public bool teleportReceived = false;
	private bool teleportReceivedRequest = false;
	
	private MapItem mi = null;

	private bool wasOccupied = false;

	public void SetClear()
	{
		if(isMine) lastClearTime = Map.WorldTime;
	}

	protected override void Awake ()
	{
		base.Awake ();
		mi = MapItem.FindInParents(gameObject);
		Net.EnsureObserverdByReliable(this);
		
		if(clearRenderer) clearRenderer.enabled = false;
		if(occupiedRenderer) occupiedRenderer.enabled = true;
	}

	void Restore()
	{
		lastClearTime = -1f;
		occupied = true;
		teleportReceived = false;
		teleportReceivedRequest = false;
	}
	
	void Update()
	{
		// Teleporter calls SetClear about every 0.1 s while the cell is empty, so once those calls
		// stop this turns occupied after 0.2 s.
		if(isMine) occupied = Map.WorldTime > lastClearTime + 0.2f;
		if(wasOccupied != occupied) mi.UpdateVisibility();
		wasOccupied = occupied;
		
		teleportReceived = teleportReceivedRequest;
		teleportReceivedRequest = false;
	}
	
	void OnVisibilityUpdated(Renderer r)
	{
		if(!r.enabled) return;
		
		if(r==clearRenderer)
		{
			r.enabled = !occupied;
		}
		else if(r==occupiedRenderer)
		{
			r.enabled = occupied;
		}
		
	}
	
	public override void OnSerializeNetworkViewEx (BitStreamEx stream, NetworkMessageInfoEx info)
	{
		stream.Serialize(ref occupied);
	}
	
	public void SelectedAsDestination()
	{
		teleportReceivedRequest = true;
	}

}
