/*
 * Moves the mover transform toward onTransform or offTransform, whichever togglerTrigger currently
 * selects; that trigger's default expression ORs the colliding and togglerActive fields. Physics
 * callbacks record the time of the latest qualifying contact. Update turns that time into the
 * colliding flag, reads the trigger into togglerActive, and then eases the mover toward the chosen
 * target. Restore resets this state and arms a one-frame snap.
 */
using UnityEngine;

[AddComponentMenu( "AtmoGameplay/Toggler" )]
public class Toggler : BaseProp
{
    public Transform onTransform;
    public Transform offTransform;
    public Transform mover;
    public float transitionSpeed = 4;
    [HideInInspector]
    [Condition( "Active", "Is it activated?" )]
    public bool togglerActive;
    [HintTitled( "Players Only", "If this check is on, only the players can activate this. Otherwise, enemies and interactive items can activate it." )]
    public bool toggledOnlyByPlayers;
    [HideInInspector]
    [Condition( "Colliding","It this item colliding with something that may activate it?" )]
    public bool colliding;
    public Vector3 collisionDirection = Vector3.zero;
    /// <summary>
    /// World time of the last accepted contact; 0 means there has been none since Restore.
    /// </summary>
    private float lastCollidingTime;
    private bool immediateMove;
    private bool lastActive;

    // Toggle
    [HintTitled( "Toggle", "When this is active, the item will toggle. Otherwise, it will remain still." )]
    [DefaultCondition( "colliding|togglerActive" )]
    [HideInInspector]
    public Trigger togglerTrigger = new Trigger();

    void Restore()
    {
        colliding = false;
        togglerActive = false;
        lastActive = false;
        UpdateMover( 0 );
        // UpdateMover(0) leaves the mover where it is, so this flag makes the next Update use k =
        // 1 and snap it onto offTransform.
        immediateMove = true;
        lastCollidingTime = 0;
    }

    void Update()
    {
        // A contact keeps colliding true for 0.2 seconds: a contact stamped at 10.0 reads true
        // until world time 10.2.
        colliding = lastCollidingTime != 0 && Map.WorldTime < lastCollidingTime + 0.2f;
        togglerActive = togglerTrigger.On;
        if( togglerActive != lastActive && !immediateMove )
        { }
        // Exponential easing: with transitionSpeed 4 and a 0.0167 s frame, k is about 0.067, so
        // each frame closes about 6.7% of the remaining gap.
        UpdateMover( immediateMove ? 1 : TimeEx.UpdateDeltaTime * transitionSpeed );
        immediateMove = false;
        lastActive = togglerActive;
    }

    void UpdateMover( float k )
    {
        Transform target = togglerActive ? onTransform : offTransform;
        mover.position = Vector3.Lerp( mover.position, target.position, k );
        mover.rotation = Quaternion.Lerp( mover.rotation, target.rotation, k );
    }

    public override void OnSerializeNetworkViewEx( BitStreamEx stream, NetworkMessageInfoEx info )
    { }

    void OnCollisionStay( Collision collision )
    {
        bool valid = true;
        if( collisionDirection != Vector3.zero )
        {
            valid = false;
            // A contact counts only if its normal points nearly opposite this world-space
            // direction (dot below -0.9, within about 26 degrees).
            Vector3 dir = transform.TransformDirection( collisionDirection );
            foreach( ContactPoint cp in collision.contacts )
            {
                float dot = Vector3.Dot( cp.normal, dir );
                if( dot < -0.9f )
                {
                    valid = true;
                    break;
                }
            }
        }
        if( valid )
            HandleCollision( collision.collider );
    }

    void OnTriggerStay( Collider c )
    {
        HandleCollision( c );
    }

    void HandleCollision( Collider c )
    {
        if( c.isTrigger )
        {
            // A trigger collider is excluded from further collisions with this object and never
            // counts as a contact.
            gameObject.IgnoreCollision( c );
            return;
        }
        // In players-only mode, only colliders with a Collector on themselves or their children
        // are accepted.
        if( toggledOnlyByPlayers && !c.GetComponentInChildren<Collector>() )
            return;
        lastCollidingTime = Map.WorldTime;
    }
}
