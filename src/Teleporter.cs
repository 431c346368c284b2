/*
 * A teleporter pad: on the owning instance, OnTriggerStay picks the nearest eligible Teleportable
 * on it, and Update charges for teleportChargeTime seconds before sending that object a Teleport
 * remote message with a clear destination cell's world centre. Destinations are rechecked every
 * 0.1 s of real time for non-trigger colliders, and empty ones notify their TeleportReceiver; in
 * sequenced mode only the next cell in order can be used. Each target stays in alreadyTeleported
 * until its TeleportConfirmed reply arrives, and teleportActivatedTime drives the cooldown read by
 * IsReady. The charge start time and flags are serialized so non-owners drive the same particle
 * and light effects.
 */
using UnityEngine;
using System.Collections.Generic;

[AddComponentMenu("AtmoGameplay/Teleporter")]
public class Teleporter : BaseProp
{
	[Hint("Cooldown Time", "Time it takes to recharge the batteries to teleport again", "0:60:0.25")]
    public float teleportCooldownTime = 0.0f;
    
    [HintTitled("Destinations", "Positions on the level where you can be teleported.")]
    public List<Vector3> destinationCells = new List<Vector3>();
    [HintTitled("Sequenced Destinations", "If enabled, it will use the destinations in sequence. Otherwise it will teleport to a random destination. Note: the destination cell must be empty to allow the teleport.")]
    public bool sequencedDestinations = true;
    [Hint("Charge Time", "Time it takes since you step on the teleporter until it actually teleports you", "0:10:0.25")]
    public float teleportChargeTime = 1.0f;
    [HintTitled("Players Only", "If this check is on, only the players can activate the teleport. Otherwise, enemies and interactive items can activate it.")]
    public bool teleportPlayersOnly = false;
    
    /// <summary>
    /// Largest distance from the pad to a candidate's centre that still counts as standing on it.
    /// </summary>
    private float maxDistance = 1.0f;
    /// <summary>
    /// Radius of the overlap tests for destination cells and for repulsion.
    /// </summary>
    private float occupiedCheckRadius = 0.4f;
    
	/// <summary>
	/// Objects sent a Teleport and not yet confirmed; they cannot be chosen again until
	/// TeleportConfirmed removes them.
	/// </summary>
	private List<Teleportable> alreadyTeleported = new List<Teleportable>();
    private bool teleportRepulsion = false;
    private float repulsionForce = 10;
    private float repulsionFrequency = 1;

    /// <summary>
    /// Current candidate, written by OnTriggerStay and consumed in Update; teleportStartTime is -1
    /// while nothing is charging.
    /// </summary>
    private Teleportable teleportTeleportable = null;
    private float teleportTeleportableDistance = 0;
    private float teleportStartTime = 0;
    /// <summary>
    /// World time of the last teleport; 0 means never, which IsReady treats as ready.
    /// </summary>
    private float teleportActivatedTime = 0;
    private int nextDestination = 0;

    private float repulsionLastTime = 0;

    /// <summary>
    /// Cells found empty on the last scan, limited to nextDestination in sequenced mode.
    /// </summary>
    private List<Vector3> clearDestinations = new List<Vector3>();
    private float clearDestinationsLastTimeCheck = 0;
    private float clearDestinationsFrequency = 0.1f;

    [HideInInspector] [Condition("Allow Teleport", "Are all destinations clear and the teleport is enabled?")]
    public bool allowTeleport = false;
    
    [HideInInspector] [Condition("Teleported", "Has something just been teleported?")]
    public bool teleported = false;
    private bool nextTeleported = false;

	[Condition("Charging", "Is this teleporter being charged?")]
	[HideInInspector]
	public bool charging = false;

    [HintTitled("Enable Teleport Trigger", "This allows the teleport to work.")]
    [HideInInspector][DefaultCondition("always")]
    public Trigger enableTrigger = new Trigger();
    

    [Condition("Always", "Always")]
    [HideInInspector]
    [Protected]
    public bool always = true;

    public Renderer clearRenderer;
    public Renderer occupiedRenderer;
    
    private ParticleEmitter[] chargingParticles;
    
    /// <summary>
    /// Original maxEmission per emitter, kept because Update overwrites maxEmission with a scaled
    /// value.
    /// </summary>
    private Dictionary<ParticleEmitter, float> chargingParticlesMaxEmission = new Dictionary<ParticleEmitter, float>();
    
    private MapItem mi = null;
    private LightEffect[] les;
    
    private bool lastAllowTeleport = false;


	protected override void Awake ()
	{
		base.Awake ();
		mi = MapItem.FindInParents(gameObject);
		Net.EnsureObserverdByReliable(this);
		
		if(clearRenderer) clearRenderer.enabled = false;
		if(occupiedRenderer) occupiedRenderer.enabled = true;
		
		// Effects come from the whole parent MapItem and start off and unlit until charging
		// begins.
		chargingParticles = mi.GetComponentsInChildren<ParticleEmitter>(true);
        foreach(ParticleEmitter pe in chargingParticles)
        {
        	pe.emit = false;
        }
        
        
        les = mi.GetComponentsInChildren<LightEffect>(true);
        foreach(LightEffect le in les)
        {
        	le.intensity = 0.0f;
        }
	}

    void Start()
    {
        // just to be sure, cache the maximun emission of the particles
        foreach (ParticleEmitter pe in chargingParticles)
        {
            if (!chargingParticlesMaxEmission.ContainsKey(pe))
            {
                chargingParticlesMaxEmission.Add(pe, pe.maxEmission);
            }
        }
    }

	void Restore()
	{
		teleportTeleportable = null;
        teleportActivatedTime = 0.0f;
        teleportStartTime = -1.0f;
        repulsionLastTime = 0.0f;
		allowTeleport = false;
		// The opposite of allowTeleport, so the next Update refreshes visibility.
		lastAllowTeleport = !allowTeleport;
        clearDestinations.Clear();
        teleported = false;
        nextTeleported = false;
		charging = false;
		allowTeleport = false;
        nextDestination = 0;
        alreadyTeleported.Clear();
	}

    bool IsReady
    {
        get
        {
            // Needs at least one destination and either no teleport yet or teleportCooldownTime of
            // world time since the last; with cooldown 2 and a teleport at 10, it is ready again
            // after 12.
            return destinationCells != null && destinationCells.Count > 0 && (teleportActivatedTime == 0 || Map.WorldTime - teleportActivatedTime > teleportCooldownTime);
        }
    }
	
	void OnTriggerStay (Collider otherCollider)
	{
	    if (!isMine) return;

        if (!IsReady) return;
        if (!allowTeleport) return;

        Teleportable teleportable = otherCollider.GetComponent<Teleportable>();
        if (teleportable == null || otherCollider.isTrigger || otherCollider.rigidbody == null)
        {
	        // Collisions between this pad and anything that cannot be teleported are turned off.
	        Physics.IgnoreCollision(collider, otherCollider, true);
	        return;
        }
        // Update sets nextTeleportTime one second after each send, blocking immediate re-entry.
        if (Map.WorldTime < teleportable.nextTeleportTime) return;

        if (teleportPlayersOnly && otherCollider.GetComponent<CharacterUserInput>() == null) return;

        float otherDistance = Vector3.Distance(otherCollider.gameObject.Center(), transform.position);

        // is it too far?
        if (otherDistance > maxDistance) return;

        // we have something closer?
        if (teleportTeleportable != null && teleportTeleportable != teleportable && otherDistance > teleportTeleportableDistance) return;

        // avoid multiple collisions with the same (maybe it does not leave immediately)
        if (alreadyTeleported.Contains(teleportable)) return;

        DataSync ds = otherCollider.GetComponentInChildren<DataSync>();
        if (ds && !ds.Valid) return;

        if(teleportTeleportable!=teleportable) teleportStartTime = Map.WorldTime; // restart counter if it changed
        teleportTeleportable = teleportable;
        teleportTeleportableDistance = otherDistance;
	}
    
    public override void OnSerializeNetworkViewEx (BitStreamEx stream, NetworkMessageInfoEx info)
	{
		// Non-owners receive these, so their Update shows charge effects and the right renderer.
		stream.Serialize(ref allowTeleport);
		stream.Serialize(ref teleportStartTime);
		stream.Serialize(ref teleportActivatedTime);
		stream.Serialize (ref charging);
	}

	void Update()
	{
		// make visible when allow teleport
    	if(lastAllowTeleport != allowTeleport)
    	{
    		// Refreshing visibility reaches OnVisibilityUpdated, which swaps the renderers.
    		mi.UpdateVisibility();
    		lastAllowTeleport = allowTeleport;
    	}
    	
	    // repulsion
	    if (teleportRepulsion && Time.realtimeSinceStartup - repulsionLastTime > repulsionFrequency && !Map.IsPaused)
	    {
	        // At most once per repulsionFrequency real seconds, and not while paused, each owned
	        // non-trigger rigidbody within occupiedCheckRadius is pushed away from the pad.
	        repulsionLastTime = Time.realtimeSinceStartup;

	        Collider[] cs = Physics.OverlapSphere(transform.position, occupiedCheckRadius);
	        foreach (Collider c in cs)
	        {
	            if (c.isTrigger) continue;
	
	            Rigidbody r = c.rigidbody;
	            
	            if (!r) continue;
	            if(!Net.IsMine(c.gameObject)) continue;
	
	            Vector3 direction = r.transform.position - transform.position;
	            // A body almost at the pad's position gets a random direction so normalizing
	            // cannot yield zero.
	            if (direction.sqrMagnitude < 0.01f) direction = Random.onUnitSphere;
	            Vector3 f = direction.normalized * repulsionForce;
	
	            r.AddForce(f, ForceMode.VelocityChange);
	        }
	    }
  		
  		// charging effects 
  		float charge = (teleportStartTime!=-1.0f && teleportChargeTime!=0)?Mathf.Clamp01((Map.WorldTime - teleportStartTime) / teleportChargeTime):0;
        // charge is the elapsed fraction of teleportChargeTime, 0 when not charging or when the
        // charge time is 0; with teleportChargeTime 2 and one second elapsed it is 0.5, giving
        // half the cached maxEmission and light intensity 0.5.
        foreach(ParticleEmitter pe in chargingParticles)
        {
        	if(charge!=0)
        	{
        		float pmax = 100.0f;
	            if (chargingParticlesMaxEmission.ContainsKey(pe))
	            {
	                pmax = chargingParticlesMaxEmission[pe];
	            }
	            pe.emit = true;
        		pe.maxEmission = charge * pmax;
        	}
        	else
        	{
        		pe.emit = false;
        	}
        }
        
        foreach(LightEffect le in les)
        {
        	le.intensity = charge;
        }

	    // teleported reflects a send from the previous Update only.
	    teleported = nextTeleported;
	    nextTeleported = false;

        // is not mine
        if (!isMine) return;

		// Cleared each frame and set again below only while a candidate is charging.
		charging = false;   

	    // Destinations are rescanned every clearDestinationsFrequency real seconds; the zero check
	    // forces a scan on the first frame.
	    if (clearDestinationsLastTimeCheck == 0 || Time.realtimeSinceStartup - clearDestinationsLastTimeCheck > clearDestinationsFrequency)
	    {
            clearDestinationsLastTimeCheck = Time.realtimeSinceStartup;

	        clearDestinations.Clear();
	        if (destinationCells != null)
	        {
	            for (int i = 0; i < destinationCells.Count; ++i)
	            {
	                Vector3 b = destinationCells[i];
	                Vector3 spawnWorldPos = Map.CellToWorldCenterPosition(b);
	                bool isempty = true;
	                // A cell is empty when no non-trigger collider lies within occupiedCheckRadius
	                // of its world centre.
	                Collider[] cs = Physics.OverlapSphere(spawnWorldPos, occupiedCheckRadius);
	                foreach (Collider c in cs)
	                {
	                    if (c.isTrigger) continue;
	                    isempty = false;
	                    break;
	                }
	                if(isempty)
	                {
	                    // Sequenced mode admits only the cell at nextDestination, even when others
	                    // are empty.
	                    if (!sequencedDestinations || i == nextDestination) clearDestinations.Add(b);
	                    
	                    MapItem m = Map.GetAtCell(b, MapLayer.prop);
	                    if(m) 
	                    {
	                    	TeleportReceiver tr = m.GetComponent<TeleportReceiver>();
	                    	// Every empty cell's receiver is told it is clear, whether or not that
	                    	// cell is usable this turn.
	                    	if(tr) tr.SetClear();
	                    }
	                }
	            }
	        }
            // Only updated on a scan, so a change of enableTrigger takes effect at the next one.
            allowTeleport = clearDestinations.Count > 0 && enableTrigger.On;
        }

        if (teleportTeleportable != null && allowTeleport  && !nextTeleported)
        {
            float otherDistance = Vector3.Distance(teleportTeleportable.gameObject.Center(), transform.position);

            // is it too far?
            if (otherDistance > maxDistance || !IsReady)
            {
                // Dropping the candidate once it moved off or the cooldown is running lets
                // OnTriggerStay choose again.
                teleportTeleportable = null;
            }
            else
            {
                charging = true;

                float chargingTime = Map.WorldTime -  teleportStartTime;
                // Fires once the candidate has charged longer than teleportChargeTime since
                // teleportStartTime.
                bool mustTeleport = (chargingTime > teleportChargeTime);

                if (mustTeleport && allowTeleport)
                {
                    // Random among clear cells; in sequenced mode there is only one.
                    Vector3 b = clearDestinations[Random.Range(0, clearDestinations.Count)];
                    MapItem m = Map.GetAtCell(b, MapLayer.prop);
                    if(m) 
                    {
                    	TeleportReceiver tr = m.GetComponent<TeleportReceiver>();
                    	if(tr) tr.SelectedAsDestination();
                    }
                    
                    teleportTeleportable.nextTeleportTime = Map.WorldTime + 1;
                    Vector3 spawnWorldPos = Map.CellToWorldCenterPosition(b);
                    string param = FieldBase.ToStringVector3(spawnWorldPos);
                    if(!alreadyTeleported.Contains(teleportTeleportable)) alreadyTeleported.Add(teleportTeleportable);
                    else DebugEx.LogError("Sending Teleport to an already teleported! " + teleportTeleportable.name);
                    
                    DebugEx.Log("sending teleport to: " + teleportTeleportable.gameObject.name); 
                    // The target's Teleportable moves itself on receipt and answers with
                    // TeleportConfirmed.
                    Net.BroadcastRemoteMessage(gameObject, teleportTeleportable.gameObject, "Teleport", param);
                    
                    // remove for the next
                    teleportTeleportable = null;
                    
                    teleportActivatedTime = Map.WorldTime;
                    
                    Net.PlaySound(audio, Sounds.Ingame.sfx.teleport);
                        
                    // next state for triggers
                    nextTeleported = true;

                    // Advances and wraps: with three destinations, index 2 goes back to 0.
                    if (sequencedDestinations) nextDestination = (nextDestination + 1) % destinationCells.Count;
                }
            }
        }
        else
        {
            // Without a candidate or an allowed teleport, the charge resets so effects fall to
            // zero.
            teleportStartTime = -1;
            teleportTeleportable = null;
        }
	}
	
    public void OnRenderObject()
    {
        // Draws destination links only for the main camera and only when gizmos may be shown.
        if (Camera.current != Camera.main || !Rulebook.CanShowGizmos() || destinationCells == null) return;

        Materials.LineMaterialWhite.SetPass(0);
        foreach (Vector3 b in destinationCells)
        {
            Waypoint.RenderConnection(transform.position, Map.CellToWorldCenterPosition(b));
        }
    }
    
    void OnVisibilityUpdated(Renderer r)
    {
    	// Only renderers already enabled are switched: clearRenderer shows while teleport is
    	// allowed, occupiedRenderer otherwise.
    	if(!r.enabled) return;
    	
    	if(r==clearRenderer)
    	{
    		r.enabled = allowTeleport;
    	}
    	else if(r==occupiedRenderer)
    	{
    		r.enabled = !allowTeleport;
    	}
    }

	void TeleportConfirmed(Net.RemoteData rd)
	{
		if(!isMine) return;
		
		if(rd.sender==null) return;
		
		Teleportable tb = rd.sender.GetComponentInChildren<Teleportable>();
		if(tb == null) 
		{
			DebugEx.LogWarning("TeleportConfirmed received from something without Teleportable: " + rd.sender.name);
			return;
		}

		// Removing the entry lets this object be teleported by this pad again.
		if(alreadyTeleported.Contains(tb)) 
		{
			alreadyTeleported.Remove(tb);
		}
		else
		{
			DebugEx.LogWarning("TeleportConfirmed received its not on the teleported list: " + tb.name);
		}
	}

}
