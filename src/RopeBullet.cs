/*
 * Grappling rope. While moving, the end flies until DontGoThroughThings reports a hit or a trigger
 * overlaps, and then the owning peer anchors it, storing the hit body and the point in that body's
 * space. LateUpdate keeps the anchored end on that point on every peer. Update draws the line to
 * the owner. On the owning peer it also holds the owner with a one-sided spring and handles
 * release and retract input. It destroys the rope when something blocks the line or the owner is
 * gone.
 */
using UnityEngine;

public class RopeBullet : Projectile
{
	public NetInstance owner;
	public float springK = 1f;
	public float springDamp = 1f;
	public float retractSpeed = 1f;
	public float minDistance = 1.5f;
	public float startRetractDistance = 0.5f;
	public float autoRetractDistance = 0.5f;
    public float raycastExtraDistance = 0.5f;
    /// <summary>
    /// True until the end anchors; it is synced so remote copies also stop and follow the anchor.
    /// </summary>
    bool moving = true;
    DontGoThroughThings dgtt = null;
    LineRenderer lr;
    Collider myCollider;
    SpringJoint spring;
    Color color = Color.white;
    TimedDestructor td;
    /// <summary>
    /// Rope rest length, set on the first anchored frame; zero means unset.
    /// </summary>
    float startDistance = 0f;
    MapItem connectedBodyMI;
    NetInstance connectedBodyNI;
    Rigidbody connectedBody;
    /// <summary>
    /// Anchor point in the connected body's local space.
    /// </summary>
    Vector3 connectedPosition;
    public bool autoSwitchWeapon = false;
    public bool autoDestroyPrevious = false;
    public bool debugBreak = false;
    public bool manualRetractAlwaysEnabled = false;
    public bool autoRetractAlwaysEnabled = false;
    /// <summary>
    /// False on the floor and true once airborne with jump released, so a jump held from the ground
    /// does not retract at once.
    /// </summary>
    bool canManuallyRetract = false;
    bool autoDestroyProcessed = false;
    bool wasMoving = false;
    Vector3 lastPosition;
    
    CharacterBehaviour ownerCB;
    CharacterUserInput cui;
    Customizer customizer;

	protected override void Awake()
	{
		base.Awake();
		dgtt = GetComponent<DontGoThroughThings>();
        // Requires a DontGoThroughThings component; its hits anchor the rope.
        dgtt.Collided += OnCollided;
        lr = GetComponent<LineRenderer>();
        td = GetComponent<TimedDestructor>();
		myCollider = collider;
		Net.EnsureObserverdByReliable(this);
	}
    
	public override void OnInstantiate(bool mine)
	{
		base.OnInstantiate(mine);

		if(!isMine)
		{
			// Remote copies never time out by themselves.
			td.enabled = false;
		}
	}
	
    public override void OnSerializeNetworkViewEx (BitStreamEx stream, NetworkMessageInfoEx info)
	{
		stream.Serialize(ref owner);
		stream.Serialize(ref moving);
        stream.Serialize(ref connectedBodyNI);
        stream.Serialize(ref connectedBodyMI);
        stream.Serialize(ref connectedPosition);
	}
    void OnDestroyEx()
    {
    }
    void OnTriggerStay(Collider c)
    {
        HandleCollision(c);
    }
    
    void OnCollided(RaycastHit hit, Vector3 collisionVelocity)
    {
		DebugEx.DrawPoint(hit.point, 1f, Color.cyan);
        transform.position = hit.point;
        HandleCollision(hit.collider);
    }
    
    void HandleCollision(Collider c)
    {
        // Only the owning peer anchors, and only once; the owner's own colliders are passed
        // through.
        if(!isMine || !moving)
            return;
        
        if(NetInstance.FindInParents(c.gameObject) == owner && owner != null)
        {
            return;
        }
        
        DebugEx.DropText(gameObject, "*** END ***");
        
        connectedBody = c.rigidbody;
        // Without a rigidbody, or with one lacking both NetInstance and MapItem, the end stays
        // fixed in world space.
        if(connectedBody)
        {
            connectedBodyNI = NetInstance.FindInParents(connectedBody.gameObject);
            connectedBodyMI = MapItem.FindInParents(connectedBody.gameObject);
            if(connectedBodyMI == null && connectedBodyNI == null)
            {
                DebugEx.LogError("Rope could not attach to collided body");
                connectedBody = null;
            }
            else
            {
                connectedPosition = connectedBody.transform.InverseTransformPoint(transform.position);
            }
        }
        
        moving = false;
        // Once anchored, the rope no longer expires on a timer.
        td.enabled = false;
        
        rigidbody.velocity = Vector3.zero;
        rigidbody.position = transform.position;
    }

    void Start()
    {
        if(owner)
        {
            ownerCB = owner.GetComponent<CharacterBehaviour>();
            cui = owner.GetComponent<CharacterUserInput>();
            customizer = owner.GetComponent<Customizer>();
        }
        lastPosition = transform.position;
    }
    
    void LateUpdate()
    {
        if(!moving)
        {
            // The anchored end becomes a trigger so it does not push against the body it sits on.
            myCollider.isTrigger = true;
            rigidbody.velocity = Vector3.zero;
            
            // Remote copies rebuild the body from the synced NetInstance or MapItem, since the
            // rigidbody itself is not serialized.
            if(connectedBody == null)
            {
                if(connectedBodyNI != null)
                {
                    connectedBody = connectedBodyNI.GetComponentInChildren<Rigidbody>();
                }
                else if(connectedBodyMI != null)
                {
                    connectedBody = connectedBodyMI.GetComponentInChildren<Rigidbody>();
                }
            }
            
            if(connectedBody != null)
            {
                transform.position = connectedBody.transform.TransformPoint(connectedPosition);
            }
        }
    }

    protected override void Update()
    {
		base.Update();
        
        // The line runs from last frame's end position to the owner.
        var endPoint = lastPosition;
        var otherPoint = lastPosition;
		
		if(owner)
		{
			otherPoint = owner.transform.position;
		}
        
        if(lr)
        {
            lr.SetPosition(0, endPoint);
            lr.SetPosition(1, otherPoint);
            // Colors are set before this frame's color is chosen, so they show last frame's state:
            // gray can retract, cyan cannot, white is stretched, yellow is retracting.
            lr.SetColors(color, color);
        }
        
        if(isMine)
        {
            color = canManuallyRetract ? Color.gray : Color.cyan;
            bool shouldDestroy = false;
            if(owner)
            {
                var diff = otherPoint - endPoint;
                float diffMag = diff.magnitude;
                var norm = Vector3.zero;
                if(diffMag > 0.01f)
                {
                    norm = diff / diffMag;
                }
                bool retract = false;
                if(moving)
                {
                    if(autoDestroyPrevious && !autoDestroyProcessed && cui)
                    {
                        cui.inputRope = 2;
                        autoDestroyProcessed = true;
                    }
                }
                else
                {
                    if(ownerCB)
                    {
						// Every anchored frame blocks jumping until the owner falls.
						ownerCB.DisableJumpUntilFall();
                        if(cui && cui.handleInput)
                        {
                            if(ownerCB.IsOnFloor)
                            {
                                canManuallyRetract = false;
                            }
                            else if(cui && !cui.inputJump)
                            {
                                canManuallyRetract = true;
                            }
                            
                            // Any rope input while anchored releases the rope.
                            if(cui.inputRope > 0)
                            {
                                shouldDestroy = true;
                                cui.mustReleaseBlock = true;
                            }
                            
                            if(canManuallyRetract || manualRetractAlwaysEnabled)
                            {
                                if(cui.inputJump)
                                {
                                    retract = true;
                                }
                            }
                        }
                        
                        // On the first anchored frame, an owner still holding a weapon whose name
                        // contains rope_launcher has hands unequipped and use input cleared.
                        if(wasMoving && autoSwitchWeapon && customizer && customizer.CurrentWeaponNoHandsName.Contains("rope_launcher"))
                        {
                            customizer.UnequipHands();
                            if(cui)
                            {
                                cui.inputUse = false;
                                cui.mustReleaseUse = true;
                            }
                        }
                    }
                    
                    var g = owner.GetComponent<Gravitable>();
                    if(g)
                    {
                        var rb = g.rigidbody;
                        if(rb)
                        {
                            if(startDistance == 0f)
                            {
                                // The initial length is the current distance minus
                                // startRetractDistance, at least minDistance: anchored 10 away
                                // with 0.5 and 1.5 gives 9.5.
                                startDistance = Mathf.Max(diffMag - startRetractDistance, minDistance);
                            }
                            else
                            {
								if(norm != Vector3.zero)
								{
									// Negative when the owner is beyond the rope length, which
									// stretches the spring; positive means slack.
									var diffDistance = startDistance - diffMag;
									if(diffDistance < 0f)
									{ // spring force
										color = Color.white;
										// The value is outward speed plus stretch times springK,
										// and if positive, damping adds against it. With length
										// 9.5, distance 10, springK 1, springDamp 1 and outward
										// speed 2: force is -0.5, d is 2.5, and the total is -3,
										// applied as -3 times deltaTime along the rope toward the
										// anchor.
										var d = Vector3.Dot(rb.velocity, norm);
										var force = diffDistance * springK;
										d -= force;
										if(d > 0f) // damp force
										{
											force += -d * springDamp;
										}
										rb.AddForce(force * Time.deltaTime * norm, ForceMode.VelocityChange);
									}
									
									// Slack larger than autoRetractDistance shortens the rope when
									// retracting is allowed.
									if(diffDistance > autoRetractDistance)
									{
                                       if(canManuallyRetract || autoRetractAlwaysEnabled)
                                       {
                                            retract = true;
                                        }
									}
								}
								
								if(retract)
								{
									var change = retractSpeed * Time.deltaTime;
									// Retracting shortens the rest length by retractSpeed per
									// second, never below minDistance.
									startDistance = Mathf.Max(startDistance - change, minDistance);
									color = Color.yellow;
								}
                            }
                        }
                    }
                }
				
				
				// Line of sight is checked in both directions, with the ray from the owner
				// shortened by raycastExtraDistance. Any non-trigger hit destroys the rope;
				// debugBreak marks the points and pauses the editor.
				if(norm != Vector3.zero && diffMag > 0.1f)
				{
                    RaycastHit hit = new RaycastHit();
                    if(RaycastHitEx.RaycastNonTrigger(
                            endPoint,
                            norm,
                            out hit,
                            diffMag,
                            owner.collider))
					{
                        if(debugBreak)
                        {
                            DebugEx.DrawPoint(endPoint, 0.2f, Color.green);
                            DebugEx.DrawPoint(otherPoint, 0.2f, Color.red);
                            DebugEx.DrawPoint(hit.point, 0.5f, Color.yellow);
                            Debug.Break();
                        }
						shouldDestroy = true;
					}
                    
                    if(RaycastHitEx.RaycastNonTrigger(
                            otherPoint,
                            -norm,
                            out hit,
                            diffMag - raycastExtraDistance,
                            owner.collider))
					{
                        if(debugBreak)
                        {
                            DebugEx.DrawPoint(endPoint, 0.2f, Color.green);
                            DebugEx.DrawPoint(otherPoint, 0.2f, Color.red);
                            DebugEx.DrawPoint(hit.point, 0.5f, Color.cyan);
                            Debug.Break();
                        }
						shouldDestroy = true;
					}
				}
            }
            else
            {
                // With no owner, the rope is destroyed.
                shouldDestroy = true;
            }
            
            if(shouldDestroy)
            {
            	Net.Destroy(gameObject);
            }
        }
        
        lastPosition = transform.position;
        // Remembered so the first anchored frame can be detected.
        wasMoving = moving;
    }
}
