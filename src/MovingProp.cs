/*
 * Moves a map prop along a chain of path cells that hold Waypoint or MovePath components, in one
 * of two modes picked by DebugEx.Instance.debugNewMovingPlatformMethod. In step mode, ComputeSteps
 * walks the path once into a linked timeline of Step records. FixedUpdateNew then places the prop
 * from MoveTime, which every peer derives from the synced activatedTime and zeroTime plus
 * Map.WorldTime. In steering mode, FixedUpdateOld chases one target cell at a time, accelerating
 * and braking, while OnTargetSync sends speed and target cell through DataSync. In both modes only
 * the owner turns the move and direction triggers into the moving, forwardDirection and hasArrived
 * flags, and Update caches canUpdate for FixedUpdate.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Move a path with this script.
/// You may position two Waypoint to indicate the way.
/// </summary>
public class MovingProp : BaseProp 
{
    /// <summary>
    /// Set once a step walk or step search passes SAFETY_MAX_LOOP; after that ComputeSteps refuses
    /// to build and FixedUpdateNew holds the prop on its map item.
    /// </summary>
    private bool broken;

    /// <summary>
    /// Base speed for both modes; Restore also derives the steering acceleration from it.
    /// </summary>
    [Hint("Speed", "The initial speed of the moving platform.", "0.1:10:0.1")]
    public float maxSpeed = 2;

    [HintTitled("Auto Start", "Does it starts moving when the round starts?")]
    public bool autoStart = true;

    [HintTitled("Invert Start Direction", "The start moving direction must be inverted?")]
    public bool invertStartDirection = false;

    /// <summary>
    /// Degrees of constant spin about the vertical axis per unit of Map.WorldTime, applied only in
    /// step mode.
    /// </summary>
    [Hint("Rotation Speed", "A constant rotation speed.", "-360:360:1")]
    [ShowOnDevModeOnly]
    public float rotationSpeed = 0;

    /// <summary>
    /// Map.WorldTime at which the current run of movement began, or -1 while stopped; together with
    /// zeroTime it defines MoveTime and is sent to peers, so a change to either field re-bases the
    /// timeline.
    /// </summary>
    private float activatedTime = -1;
    /// <summary>
    /// Timeline position, in seconds, held when activatedTime was last set; MoveTime adds or
    /// subtracts the time elapsed since then.
    /// </summary>
    private float zeroTime;

    protected bool IsActivated { get { return activatedTime != -1; } }


    /// <summary>
    /// Starts as autoStart in Restore and is synced to peers; in steering mode it also lets a prop
    /// with no target look for one.
    /// </summary>
    [Condition("Default Start Condition", "Will be active if auto start is enabled or if the moving platform has been touched.")]
    [HideInInspector]
    public bool defaultStartCondition;

    /// <summary>
    /// UpdateInternal copies its On value into moving each owner frame, before the end-of-path
    /// checks can clear it again.
    /// </summary>
    [HintTitled("Move", "When this is active, it will move. Otherwise, it will remain still.")]
    [DefaultCondition("defaultStartCondition")]
    [HideInInspector]
    public Trigger moveTrigger = new Trigger();

    [Condition("Moving", "Is it moving?")]
    [HideInInspector]
    public bool moving;

    [Condition ("Always", "Always")]
    [HideInInspector]
    [Protected]
    public bool always = true;


    [Condition("Forward Direction", "Is it moving in forward direction?")]
    [HideInInspector]
    public bool forwardDirection;

    /// <summary>
    /// UpdateInternal copies its On value into forwardDirection; a flip re-bases zeroTime so
    /// MoveTime runs the other way from the same point.
    /// </summary>
    [HintTitled("Forward Direction", "When this is active, it will move forward. Otherwise, it will move backwards. Note that backward moving only works if the path is simple closed.")]
    [DefaultCondition("always")]
    [HideInInspector]
    public Trigger directionTrigger = new Trigger();


    /// <summary>
    /// Cleared each owner frame and set again only while a forward run is held at the end of a
    /// non-looping path, so it stays true as long as the move trigger keeps asking to move there.
    /// </summary>
    [Condition("Has Arrived", "Has it arrived to a stop?")]
    [HideInInspector]
    public bool hasArrived;

    protected MapItem mi;
    protected MeshFilter mf;


    private float currentSpeed;
    /// <summary>
    /// Speed cap for steering mode; it starts as maxSpeed and is replaced by any non-zero
    /// WaypointSpeed the prop heads for.
    /// </summary>
    public float currentMaxSpeed;
    /// <summary>
    /// Speed the steering mode aims to have on reaching currentTarget; 0 means brake to a stop
    /// there.
    /// </summary>
    private float targetSpeed;
    private char targetSpeedByte;
    private Transform currentTarget;
    private Vector3 currentDirection;
    private float acceleration = 1;

    /// <summary>
    /// The mesh's own local rotation; Rotation strips it off on read and reapplies it on write, so
    /// path rotations are expressed without it.
    /// </summary>
    private Quaternion localRotation;
    private Quaternion localRotationInv;
    /// <summary>
    /// Orientation at the start of the current steering leg and the one to reach at its target;
    /// FixedUpdateOld blends between them by distance covered.
    /// </summary>
    private Quaternion startRotation, endRotation;
    private float totalDistance;
    private bool updateRotation;
    /// <summary>
    /// Vector from the prop to the centre of its assigned cell, kept in the prop's Rotation frame
    /// so AssignedPosition keeps pointing at the occupied cell as the prop turns.
    /// </summary>
    private Vector3 toCellCenter;
    private DataSync dataSync;
    protected Rigidbody rb;
    private bool canUpdate = true;
    /// <summary>
    /// Shared by all instances; StaticUpdate picks it and Update compares each instance against it.
    /// </summary>
    private static MovingProp showStartDirectionProp;

    protected override void Awake()
    {
        base.Awake();
        mi = MapItem.FindInParents(gameObject);
        if (!mi)
        {
            DebugEx.LogError("MovingPlatform must have a MapItem", this);
        }
        mf = GetComponent<MeshFilter>();
        // Captured before Rotation is first read below, since Rotation multiplies by
        // localRotationInv; rb is still unset here, so Rotation reads transform.rotation.
        localRotation = transform.localRotation;
        localRotationInv = Quaternion.Inverse(localRotation);
        toCellCenter = Map.ClampWorldCenterPosition(mi.AssignedPosition) - transform.position;
        // Turning the offset into the local frame lets AssignedPosition rotate it back with the
        // current Rotation.
        toCellCenter = Quaternion.Inverse(Rotation) * toCellCenter;

        // In step mode every peer derives the pose from synced time, so the unreliable
        // NetworkViewEx streams and the DataSync on this object are turned off.
        if (DebugEx.Instance.debugNewMovingPlatformMethod)
        {
            var synchronizers = new List<Behaviour>();

            foreach (NetworkViewEx view in GetComponentsInChildren<NetworkViewEx>(true))
            {
                if (view.stateSynchronization == NetworkStateSynchronization.Unreliable)
                {
                    synchronizers.Add(view);
                }
            }

            DataSync dataSync = GetComponent<DataSync>();
            if (dataSync)
            {
                synchronizers.Add(dataSync);
            }

            foreach (var synchronizer in synchronizers)
            {
                synchronizer.enabled = false;
            }
        }
        else
        {
            // Steering mode sends speed and target through DataSync, so its custom handler is
            // hooked to OnTargetSync.
            dataSync = GetComponent<DataSync>();
            if (!dataSync)
            {
                DebugEx.LogError("MovingPlatform must have a DataSync", this);
            }
            dataSync.customDataHandler = OnTargetSync;
        }

        // Stops the prop's main collider from colliding with every other collider under it,
        // inactive ones included; the main collider is skipped because it also appears in the
        // list.
        foreach (Collider col in GetComponentsInChildren<Collider>(true))
        {
            if (collider != col)
            {
                Physics.IgnoreCollision(collider, col);
            }
        }

        Net.EnsureObserverdByReliable(this);
    }

    void Start()
    {
        // rb is read here, after Awake, so Rotation and Position only go through the Rigidbody
        // from now on.
        rb = GetComponent<Rigidbody>();
        if (rb)
        {
            rb.centerOfMass = transform.localPosition;
        }
        Restore();
    }


    /// <summary>
    /// Forward of the map item tilted upward by half its up vector, not normalized; with forward
    /// (0,0,1) and up (0,1,0) it is (0,0.5,1), or (0,-0.5,-1) when inverted. It seeds both the
    /// steering direction and the step walk.
    /// </summary>
    public Vector3 StartDirection
    {
        get
        {
            Vector3 dir = (mi.transform.forward + mi.transform.up * 0.5f);
            return invertStartDirection ? -dir : dir;
        }
    }

    /// <summary>
    /// Called from Start; puts the steering state, the trigger flags and the timeline fields back
    /// to their starting values, leaving the step list itself untouched.
    /// </summary>
    protected virtual void Restore()
    {
        currentDirection = StartDirection;
        currentTarget = null;
        currentMaxSpeed = maxSpeed;
        // An auto-started prop begins at full speed instead of accelerating from rest.
        currentSpeed = autoStart ? currentMaxSpeed : 0;
        targetSpeed = currentMaxSpeed;
        defaultStartCondition = autoStart;
        activatedTime = -1;
        zeroTime = 0;
        moving = false;
        hasArrived = false;
        forwardDirection = true;
        totalDistance = 0;
        startRotation = Rotation;
        endRotation = startRotation;
        updateRotation = false;
        // Rate that reaches maxSpeed from rest over half a cell: v²/(2d) with d = CellSize/2 gives
        // maxSpeed²/CellSize, so maxSpeed 2 and CellSize 1 give 4.
        acceleration = 0.5f * maxSpeed * maxSpeed / (Map.CellSize * 0.5f);
        lastStep = null;
        lastUsedStep = null;
    }
    #region Get the path
    
    /// <summary>
    /// Orientation of the prop with its own local rotation removed; writes go through MoveRotation
    /// when a Rigidbody exists, otherwise they set the transform.
    /// </summary>
    private Quaternion Rotation
    {
        get
        {
            return (rb ? rb.rotation : transform.rotation) * localRotationInv;
        }
        set
        {
            if (rb)
            {
                rb.MoveRotation(value * localRotation);
            }
            else
            {
                transform.rotation = value * localRotation;
            }
        }
    }
    /// <summary>
    /// With a Rigidbody, writes use MovePosition, except while skipRigidBodyMove is set, when
    /// rb.position teleports the body instead.
    /// </summary>
    private Vector3 Position
    {
        get
        {
            return rb ? rb.position : transform.position;
        }
        set
        {
            if (rb)
            {
                if (skipRigidBodyMove)
                {
                    rb.position = value;
                }
                else
                {
                    rb.MovePosition(value);    
                }
            }
            else
            {
                transform.position = value;
            }
        }
    }
    /// <summary>
    /// World point of the cell the prop occupies, used to look up the path items under it.
    /// </summary>
    private Vector3 AssignedPosition { get { return Position + Rotation * toCellCenter; } }

    private MovePath CurrentMovePath
    {
        get 
        {
            MapItem item = Map.Get(AssignedPosition, Vector3.zero, MapLayer.path);
            if (item)
            {
                return item.GetComponent<MovePath>();
            }
            else
            {
                return null;
            }
        }
    }
    /// <summary>
    /// Same lookup as CurrentMovePath but returning the Waypoint; either may be null.
    /// </summary>
    private Waypoint CurrentWaypoint
    {
        get 
        {
            MapItem item = Map.Get(AssignedPosition, Vector3.zero, MapLayer.path);
            if (item)
            {
                return item.GetComponent<Waypoint>();
            }
            else
            {
                return null;
            }
        }
    }
    /// <summary>
    /// Looks up the path item at a cell and returns its Waypoint if it has one, otherwise its
    /// MovePath, otherwise null; ComputeSteps and UpdateNew use it to find where the path starts.
    /// </summary>
    private Component GetWaypointAt(Vector3 cellPosition)
    {
        MapItem item = Map.GetAtCell(cellPosition, MapLayer.path);
        if (item == null)
        {
            return null;
        }
        Waypoint w = item.GetComponent<Waypoint>();
        if (w)
        {
            return w;
        }
        else
        {
            MovePath m = item.GetComponent<MovePath>();
            if (m)
            {
                return m;
            }
            else
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Picks the next steering target from the occupied cell, trying its MovePath first and then
    /// its Waypoint; a stop cell or no onward direction clears the target and sets targetSpeed to
    /// 0, so the prop coasts to rest.
    /// </summary>
    private void UpdateNextTarget()
    {
        // Kept because NextDirection overwrites currentDirection through its out parameter while
        // SetNextTarget needs the arrival direction; a MovePath lookup that finds nothing has
        // still written currentDirection before the Waypoint lookup runs.
        Vector3 direction = currentDirection;

        MovePath mp = CurrentMovePath;
        if (mp && !mp.stop)
        {
            MovePath next = mp.NextDirection(currentDirection, out currentDirection);
            if (next)
            {
                // has MovePath
                SetNextTarget(next, direction);
                return;
            }
        }

        Waypoint wp = CurrentWaypoint;
        if (wp && !wp.stop)
        {
            Waypoint next = wp.NextDirection(currentDirection, out currentDirection);
            if (next)
            {
                // has Waypoint
                SetNextTarget(next);
                return;
            }
        }
        
        currentTarget = null;
        targetSpeed = 0;
    }

    /// <summary>
    /// Aims at a MovePath cell and decides whether to brake there: targetSpeed becomes 0 when the
    /// cell is a stop, when it has no exit along the arrival direction (checked only if there was
    /// one), or when its onward direction reverses the arrival; otherwise currentMaxSpeed. Rotation
    /// is left as it is.
    /// </summary>
    private void SetNextTarget(MovePath nextMP, Vector3 oldDirection)
    {
        currentTarget = nextMP.transform;
        currentDirection = (currentTarget.transform.position - Position).normalized;
        bool speed = nextMP.stop;
        speed = speed || (oldDirection != Vector3.zero && !nextMP.HasDirection(currentDirection));
        if (!speed)
        {
            Vector3 nextDirection;
            nextMP.NextDirection(currentDirection, out nextDirection);
            // A distance under 0.01 between the onward direction and the negated arrival direction
            // means a U-turn, e.g. arriving along (1,0,0) and leaving along (-1,0,0).
            speed = Vector3.Distance(nextDirection, -currentDirection) < 0.01f;
        }

        totalDistance = Vector3.Distance(Position, currentTarget.transform.position);
        targetSpeed = speed ? 0 : currentMaxSpeed;
        startRotation = Rotation;
        endRotation = startRotation;
        updateRotation = false;
    }
    
    /// <summary>
    /// Aims at a Waypoint cell: a non-zero WaypointSpeed replaces currentMaxSpeed, a stop sets
    /// targetSpeed to 0, and the acceleration is chosen so the larger of currentMaxSpeed and
    /// currentSpeed can be shed over the leg.
    /// </summary>
    private void SetNextTarget(Waypoint nextWP)
    {
        currentTarget = nextWP.transform;
        currentDirection = (currentTarget.transform.position - Position).normalized;
        bool speed = nextWP.stop;
        if (!speed)
        {
            Vector3 nextDirection;
            nextWP.NextDirection(currentDirection, out nextDirection);
        }
        WaypointSpeed wps = nextWP as WaypointSpeed;
        if (wps && wps.waypointSpeed != 0)
        {
            currentMaxSpeed = wps.waypointSpeed;
        }
        totalDistance = Vector3.Distance(Position, currentTarget.transform.position);
        targetSpeed = speed ? 0 : currentMaxSpeed;
        float speedSq = Mathf.Max(currentMaxSpeed, currentSpeed);
        // a = v²/(2d) with the larger speed as v; e.g. currentMaxSpeed 2, currentSpeed 1 and a
        // 2-unit leg give 0.5·4/2 = 1. A zero-length leg gets 0, avoiding a division by zero.
        acceleration = Mathf.Approximately(totalDistance, 0f) ? 0f : 0.5f * speedSq * speedSq / totalDistance;
        startRotation = Rotation;
        // A rotating waypoint hands over its full orientation; otherwise only the up axis is
        // turned to match the target's, keeping the current heading.
        if (nextWP.rotates)
        {
            endRotation = currentTarget.rotation;
        }
        else
        {
            Vector3 self = MathfEx.QuaternionUp(startRotation);
            Vector3 target = MathfEx.QuaternionUp(currentTarget.rotation);

            endRotation = Quaternion.FromToRotation(self, target) * startRotation;
        }
        
        // Blending is done only when the two ends differ.
        updateRotation = startRotation != endRotation;
    }

    public bool OnStop
    {
        get
        {
            return CurrentMovePath.stop;
        }
    }

    #endregion
    
    /// <summary>
    /// Shows the start-direction arrow while the item is not placed in the map or is the one
    /// selected in design mode, then caches CanUpdate for FixedUpdate, which reuses the result.
    /// </summary>
    protected void Update()
    {
        showStartDirection = mi.IsInMap == false || this == showStartDirectionProp;
        
        canUpdate = CanUpdate();
        
        if (canUpdate)
        {
            UpdateInternal();
        }
    }

    /// <summary>
    /// Clears the shared selection on each call and, while Design is active, sets it to the first
    /// MovingProp under the last selected map item.
    /// </summary>
    public static void StaticUpdate()
    {
        showStartDirectionProp = null;

        if (Design.IsActive)
        {
            MapItem mapItem = GridMouse.LastSelectedMapItem;
            if (mapItem)
            {
                showStartDirectionProp = mapItem.GetComponentInChildren<MovingProp>();
            }
        }
    }

    /// <summary>
    /// Movement runs only while the item is placed in the map; subclasses can narrow this.
    /// </summary>
    protected virtual bool CanUpdate()
    {
        return mi.IsInMap;
    }


    /// <summary>
    /// On the owner only, turns the triggers into the moving, forwardDirection and hasArrived flags
    /// and re-bases the timeline whenever moving or direction changes; every peer then runs the
    /// per-mode update.
    /// </summary>
    protected virtual void UpdateInternal()
    {
        if (isMine)
        {
            // Read before any flag changes, so a direction flip re-bases from the position reached
            // so far. E.g. started at WorldTime 10 with zeroTime 0, a flip at 13 sets zeroTime 3
            // and activatedTime 13, so at 14 MoveTime is 3 - 1 = 2.
            float time = MoveTime;
            //Flags logic
            bool wasForward = forwardDirection;
            forwardDirection = directionTrigger.On;
            if (forwardDirection != wasForward)
            {
                zeroTime = time;
                activatedTime = moving ? Map.WorldTime : -1;
            }
            bool wasMoving = moving;
            moving = moveTrigger.On;
            hasArrived = false;
            if (moving)
            {
                if (forwardDirection)
                {
                    // Going forward on a path with no loop ends at firstLoopTime, where the stop
                    // or end is reached.
                    if (loopStep == null && time >= firstLoopTime)
                    {
                        moving = false;
                        hasArrived = true;
                    }
                }
                else
                {
                    // Backward motion stops at time 0 unless the whole path is one closed cycle
                    // that can wrap.
                    if (!CanLoopBackwards && time <= 0f)
                    {
                        moving = false;
                    }
                }
            }
            // MoveTime is read again here using the direction and activatedTime already updated
            // above, so a start or stop freezes the current position into zeroTime.
            if (moving != wasMoving)
            {
                zeroTime = MoveTime;
                activatedTime = moving ? Map.WorldTime : -1f;
            }
        }
        
        if (DebugEx.Instance.debugNewMovingPlatformMethod)
        {
            UpdateNew();
        }
        else
        {
            UpdateOld();
        }
    }

    /// <summary>
    /// Only draws the owner's steering direction as a debug ray.
    /// </summary>
    private void UpdateOld()
    {
        if (!isMine)
        {
            return;
        }
        Debug.DrawRay(transform.position, currentDirection, Color.white);
    }

    /// <summary>
    /// Uses the canUpdate value cached by the last Update.
    /// </summary>
    void FixedUpdate()
    {
        if (!canUpdate)
        {
            return;
        }
        
        if (DebugEx.Instance.debugNewMovingPlatformMethod)
        {
            FixedUpdateNew();
        }
        else
        {
            FixedUpdateOld();
        }
    }


    /// <summary>
    /// Steering step: with a target it adjusts speed, blends rotation by distance covered, moves
    /// along currentDirection and switches to the next target on arrival; with no target it slows
    /// at the stored acceleration and, if defaultStartCondition is set, looks for a target.
    /// </summary>
    private void FixedUpdateOld()
    {
        if (currentTarget)
        {
            Vector3 targetDirection = currentTarget.position - Position;
            float dist = targetDirection.magnitude;
            // Within half a cell of the target the last direction is kept instead of re-aiming at
            // the target point.
            if (dist > Map.CellSize * 0.5f)
            {
                currentDirection = Mathf.Approximately(dist, 0f) ? transform.up : targetDirection / dist;
            }

            // Predicts the speed left after braking for the time the rest of the leg takes at
            // current speed; at or below targetSpeed there is room to speed up. E.g. dist 0.8,
            // speed 2, acceleration 4: 0.4 s, 2 - 1.6 = 0.4 > 0, so with targetSpeed 0 it brakes.
            float remainingTime = dist / currentSpeed;
            float nextSpeed = currentSpeed - acceleration * remainingTime;
            if (nextSpeed <= targetSpeed && currentSpeed <= currentMaxSpeed)//accelerating
            {
                currentSpeed += acceleration * Time.deltaTime;
                if (currentSpeed > currentMaxSpeed)
                {
                    currentSpeed = currentMaxSpeed;
                }
            }
            else//decelerating
            {
                currentSpeed -= acceleration * Time.deltaTime;
                if (currentSpeed < 0f)
                {
                    currentSpeed = 0f;
                }
            }

            if (updateRotation)
            {
                // Share of the leg covered, 1 - dist/totalDistance clamped to 0..1, or 1 for a
                // zero-length leg.
                float progress = Mathf.Approximately(totalDistance, 0f) ? 1f : 1f - Mathf.Clamp01(dist / totalDistance);
                Rotation = Quaternion.Lerp(startRotation, endRotation, progress);
            }

            if (currentDirection != Vector3.zero)
            {
                Vector3 candidate = Position + currentDirection * currentSpeed * Time.deltaTime;
                // Arrival is being within 0.01 or a step that would not bring the prop closer,
                // which covers overshooting and also a zero speed that leaves the distance
                // unchanged.
                if (dist < 0.01f || Vector3.Distance(currentTarget.position, candidate) >= Vector3.Distance(currentTarget.position, Position))
                {
                    if (targetSpeed == 0)
                    {
                        // A braking arrival snaps onto the target; otherwise the overshooting
                        // candidate is kept so the motion carries on.
                        candidate = currentTarget.position;
                    }
                    if (updateRotation)
                    {
                        Rotation = endRotation;
                    }
                    // The speed jumps to targetSpeed before UpdateNextTarget picks the next leg.
                    currentSpeed = targetSpeed;
                    UpdateNextTarget();
                    
                }
                Position = candidate;
            }
            else
            {
                DebugEx.LogWarning("MovingPlatform has target, but has not current direction");
            }
        }
        else
        {
            // No target: coast to rest at the stored acceleration, never below 0.
            currentSpeed = Mathf.Max(currentSpeed - acceleration * Time.deltaTime, 0f);
            if (defaultStartCondition)
            {
                UpdateNextTarget();
            }
        }
    }



    #region Compute the steps of the movement

    /// <summary>
    /// Timeline built by ComputeSteps, one Step per leg in travel order; null means it must be
    /// rebuilt, an empty list means no start waypoint was found.
    /// </summary>
    private List<Step> steps;
    /// <summary>
    /// Last step added before the walk first revisits any item; LastUsedStep exposes it.
    /// </summary>
    private Step lastUsedStep;
    public List<Step> Steps { get { return steps; } }
    //looping
    private Step loopStep;
    private static int SAFETY_MAX_LOOP = 999999;
    /// <summary>
    /// Time at which the first pass reaches loopStep again or arrives at the stop; MoveTime and
    /// FixedUpdateNew change behaviour there.
    /// </summary>
    private float firstLoopTime;
    /// <summary>
    /// Length in seconds of one pass around the cycle.
    /// </summary>
    private float secondLoopTime;

    /// <summary>
    /// True when the cycle starts at time 0, so the first step is part of it; four 1 s legs round a
    /// closed loop give 4 and 4, while a 1 s lead-in before a 3 s cycle gives 4 and 3, which cannot
    /// wrap backwards.
    /// </summary>
    private bool CanLoopBackwards
    {
        get
        {
            return loopStep != null && firstLoopTime == secondLoopTime;
        }
    }

    public bool ComputeSteps()
    {
        return ComputeSteps(false);
    }
    /// <summary>
    /// Returns false when steps already exist and recompute is false, or when the map item, map,
    /// waypoints or this prop are not usable; returns true after (re)building the list, even when
    /// it stays empty.
    /// </summary>
    public bool ComputeSteps(bool recompute)
    {
        //we need steps
        if (steps != null && !recompute)
        {
            return false;
        }

        if (mi == null)
        {
            return false;
        }

        if (!Map.IsReady)
        {
            return false;
        }

        if (Waypoint.AreWaypointsInvalid)
        {
            return false;
        }

        if (broken)
        {
            return false;
        }

        if (recompute)
        {
            DebugEx.Log("Rebuilding steps...");
        }

        steps = new List<Step>();
        loopStep = null;
        lastUsedStep = null;
        firstLoopTime = 0;
        secondLoopTime = 0;

        // The walk starts at the path item under the prop's own cell.
        Component start = GetWaypointAt(mi.CellPosition);

        if (start == null)
        {
            if (recompute)
            {
                DebugEx.LogWarning("no start waypoint found");
            }
            return true;
        }
        
        // Walk state carried from leg to leg: heading, time and speed at the start of the leg, and
        // the planned orientation.
        Vector3 direction = StartDirection;
        float startTime = 0;
        float startSpeed = maxSpeed;
        Quaternion rotation = mi.transform.rotation;
        int loopCount = 0;
        Step previousStep = null;
        int debugCount = 0;
        // Stays true until any item is met a second time, so lastUsedStep tracks only the first
        // pass.
        bool used = true;

        while (true)
        {
            //current waypoint is a stop?
            bool stop = false;
        
            Component next = null;
            Waypoint wpStart = start as Waypoint;
            if (wpStart)
            {
                stop = wpStart.stop;
                // NextDirection returns the next item and, through the out parameter, the heading
                // to continue with.
                next = wpStart.NextDirection(direction, out direction);
            }
            else
            {
                MovePath mpStart = start as MovePath;
                if (mpStart)
                {
                    stop = mpStart.stop;
                    next = mpStart.NextDirection(direction, out direction);
                }
            }

            //is there a next point?
            if (next == null)
            {
                // Only a dead end after at least one leg is logged; a start cell with no exit is
                // silent.
                if (debugCount != 0)
                {
                    DebugEx.LogError("Next waypoint not found");
                }
                //this is the end
                Step finalStep = new Step(start);
                // The final step never ends and keeps its start speed with no acceleration, so the
                // prop rests on this item.
                finalStep.startTime = startTime;
                finalStep.endTime = float.PositiveInfinity;

                finalStep.startSpeed = startSpeed;
                finalStep.endSpeed = startSpeed;
                finalStep.aceleration = 0;

                finalStep.rotation = rotation;
                steps.Add(finalStep);
                lastUsedStep = finalStep;
                break;
            }

            //have we been here before?
            bool foundLoop = false;
            // Revisiting an item that heads for the same next item with the same speed and
            // rotation means every later leg repeats, so the walk stops and records a cycle
            // starting at that earlier step and lasting the time between the two visits.
            foreach (Step other in steps)
            {
                if (other.item == start)
                {
                    used = false;
                    if (other.next != null && other.next.item == next && Mathf.Approximately(other.startSpeed, startSpeed) && other.rotation == rotation)
                    {
                        foundLoop = true;
                        loopStep = other;
                        firstLoopTime = startTime;
                        secondLoopTime = startTime - other.startTime;
                        break;
                    }
                }
            }
            if (foundLoop)
            {
                break;
            }

            // End conditions of the leg default to unchanged speed and orientation; a Waypoint can
            // change both, while a MovePath resets the speed to maxSpeed.
            float endSpeed = startSpeed;
            Quaternion nextRotation = rotation;
            bool nextStop = false;

            Waypoint wpNext = next as Waypoint;
            if (wpNext)
            {
                nextStop = wpNext.stop;
                MapItem nextMi = MapItem.FindInParents(wpNext.gameObject);
                if (nextMi)
                {
                    if (wpNext.rotates)
                    {
                        nextRotation = nextMi.transform.rotation;
                    }
                    else
                    {
                        nextRotation = Quaternion.FromToRotation(MathfEx.QuaternionUp(rotation), MathfEx.QuaternionUp(nextMi.transform.rotation)) * rotation;
                    }
                    
                }

                WaypointSpeed wps = wpNext as WaypointSpeed;
                if (wps && wps.waypointSpeed != 0)
                {
                    endSpeed = wps.waypointSpeed;
                }
            }
            else
            {
                MovePath mpNext = next as MovePath;
                if (mpNext)
                {
                    endSpeed = maxSpeed;
                    nextStop = mpNext.stop;
                }
            }

            Vector3 pos = MapItem.FindInParents(start.gameObject).WorldPosition;
            Vector3 nextPos = MapItem.FindInParents(next.gameObject).WorldPosition;
            float totalDistance = (nextPos - pos).magnitude;
            float speedSq = nextStop ? 0 : endSpeed;
            // Constant acceleration that turns startSpeed into the end speed over the leg, a =
            // (v1² - v0²)/(2d); from 0 to 2 over 1 unit gives 2. A stop ahead makes the end speed
            // 0.
            float accelTemp = Mathf.Approximately(totalDistance, 0f) ? 0f : (speedSq * speedSq - startSpeed * startSpeed) / (2f * totalDistance);
            
            float endTime = 0;
            // Leg duration is d/v0 at constant speed and |(v1 - v0)/a| otherwise, so the example
            // above takes |2/2| = 1 s. With neither speed nor acceleration the leg gets 1 s,
            // reported unless it leaves a stop.
            if (Mathf.Approximately(accelTemp, 0f))
            {
                if (Mathf.Approximately(startSpeed, 0f))
                {
                    if (!stop)
                    {
                        DebugEx.LogWarning("Could not solve end time: a: " + accelTemp + " s: " + startSpeed + " d: " + totalDistance + " step: " + debugCount + " from: " + pos + " to: " + nextPos, this);
                    }
                    endTime = 1f;
                }
                else
                {
                    endTime = totalDistance / startSpeed;
                }
            }
            else
            {
                endTime = Mathf.Abs((speedSq - startSpeed) / accelTemp);
            }
            endTime += startTime;

            Step step = new Step(start);
            step.startTime = startTime;
            step.endTime = endTime;

            step.startSpeed = startSpeed;
            step.endSpeed = speedSq;
            step.aceleration = accelTemp;

            step.rotation = rotation;

            steps.Add(step);

            // The next leg starts where this one ended, with its end speed, time and orientation.
            rotation = nextRotation;
            startSpeed = speedSq;
            startTime = endTime;
            start = next;

            if (previousStep != null)
            {
                previousStep.next = step;
            }
            previousStep = step;

            if (used)
            {
                lastUsedStep = step;
            }

            // A stop ends the timeline: the prop rests there indefinitely and nothing loops.
            if (stop)
            {
                step.endTime = float.PositiveInfinity;
                loopStep = null;
                // This step begins at the stop, so its start time is the arrival time at the
                // stop.
                firstLoopTime = step.startTime;
                break;
            }

            // Guards against a walk that never closes; hitting the limit marks the prop broken, so
            // no further builds are tried.
            loopCount++;
            if (loopCount > SAFETY_MAX_LOOP)
            {
                DebugEx.LogError("To many steps calculating steps!");
                broken = true;
                DebugEx.DropText(gameObject, "BROKEN!");
                break;
            }

            debugCount++;
        }

        // Closes the cycle by linking the last step back to loopStep, or leaves it unlinked when
        // there is no loop.
        if (steps.Count > 1)
        {
            steps[steps.Count - 1].next = loopStep;
        }

        if (recompute)
        {
            DebugEx.LogWarning("recompute finished");
            if (lastUsedStep == null)
            {
                DebugEx.LogWarning("lastUsedStep is null");
            }
        }

        return true;
    }
    #endregion
    

    private float nextTextTime;

    /// <summary>
    /// Step-mode per-frame upkeep: builds the timeline if missing and drops it when a step's item
    /// is gone or invalid, or the start cell's item is invalid, so the next frame rebuilds it; in
    /// dev mode it labels the steps every 2 s of real time.
    /// </summary>
    private void UpdateNew()
    {
        ComputeSteps();

        if (steps != null)
        {
            bool erased = false;
            foreach (Step step in steps)
            {
                if (step.item == null || Waypoint.IsInvalid(step.item))
                {
                    erased = true;
                    break;
                }
            }

            if (mi)
            {
                Component wp = GetWaypointAt(mi.CellPosition);
                if (wp != null && Waypoint.IsInvalid(wp))
                {
                    erased = true;
                }
            }

            if (erased)
            {
                DebugEx.Log("A waypoint has been erased / modified. Rebuilding steps.");
                steps = null;
            }
        }

        if (Game.DevMode && DebugEx.Instance.debugMovingPlatformInfo)
        {
            if (Time.realtimeSinceStartup > nextTextTime)
            {
                nextTextTime = Time.realtimeSinceStartup + 2f;
                if (steps != null && steps.Count > 1)
                {
                    foreach (Step step in steps)
                    {
                        if (step.next != null)
                        {
                            Debug.DrawLine(step.Position, step.next.Position, Color.green);
                            if (step.item)
                            {
                                // Label shows start/end time, start/end speed and acceleration to
                                // two decimals.
                                DebugEx.DropText(step.item.gameObject, string.Format("{0:F2} / {1:F2}\n{2:F2} / {3:F2}\n{4:F2}", step.startTime, step.endTime, step.startSpeed, step.endSpeed, step.aceleration));
                            }
                        }
                    }
                }

                DebugEx.DropText(gameObject, steps == null ? "null" : "" + steps.Count);
            }
        }
    }

    /// <summary>
    /// Position on the timeline in seconds: zeroTime plus the time since activatedTime, or minus it
    /// while going backward. Without a loop it is capped at firstLoopTime; a closed cycle wraps
    /// negative values by whole periods (zeroTime 2, 5 s backward, period 4: -3 becomes 1);
    /// otherwise it is floored at 0.
    /// </summary>
    public float MoveTime
    {
        get
        {
            float deltaTime = activatedTime != -1 ? Map.WorldTime - activatedTime : 0;
            float time = zeroTime + (forwardDirection ? deltaTime : -deltaTime);
            if (loopStep == null && time > firstLoopTime)
            {
                return firstLoopTime;
            }
            if (CanLoopBackwards)
            {
                while (time < 0)
                {
                    time += secondLoopTime;
                }
                return time;
            }
            if (time < 0)
            {
                return 0;
            }
            return time;
        }
    }


    public Step LastUsedStep { get { return lastUsedStep; } }


    private float debugNextTime;

    /// <summary>
    /// Places the prop from MoveTime alone: finds the step being travelled, works out the distance
    /// from its start speed and acceleration, and blends position and rotation toward the next step
    /// before adding the constant spin.
    /// </summary>
    private void FixedUpdateNew()
    {
        // A change of zeroTime or activatedTime since the last tick means the timeline jumped, so
        // when the debug option allows it, Position teleports instead of sweeping the Rigidbody
        // across the gap.
        skipRigidBodyMove = (lastZeroTime != zeroTime || lastActivatedTime != activatedTime) && DebugEx.Instance && DebugEx.Instance.debugAvoidMovingJumps;
        lastZeroTime = zeroTime;
        lastActivatedTime = activatedTime;

        if (skipRigidBodyMove)
        {
            DebugEx.DropText(gameObject, "SKIP");
        }

        float time = MoveTime;
        // Spin about the vertical axis from world time: rotationSpeed 90 at WorldTime 2 gives 180
        // degrees.
        Quaternion rotSpeed = Quaternion.Euler(0, Map.WorldTime * rotationSpeed, 0);
        // With no usable timeline the prop sits on its map item; with spin enabled, Rotation is
        // set to the spin alone.
        if (steps == null || steps.Count == 0 || broken)
        {
            transform.position = mi.WorldPosition;
            if (rotationSpeed == 0)
            {
                transform.rotation = mi.WorldRotation * rotSpeed * localRotation;
            }
            else
            {
                Rotation = rotSpeed;
            }
            return;
        }
        // A single step means the path ends at the start item, so the prop stays there.
        if (steps.Count == 1)
        {
            Step step = steps[0];
            
            if (step.item == null || step.item.gameObject == null)
            {
                steps = null;
                DebugEx.LogWarning("Fixed update cancelled. A waypoint is invalid.");
                return;
            }
            transform.position = step.Position;
            if (rotationSpeed == 0)
            {
                transform.rotation = step.Rotation * rotSpeed * localRotation;
            }
            else
            {
                Rotation = rotSpeed;
            }
            return;
        }

        float lastStepTime = time;
        Step currentStep;
        // Chooses where the search starts: the first step before firstLoopTime; after it, the last
        // step when nothing loops, or loopStep with the time folded into the cycle.
        if (loopStep == null)
        {
            if (time < firstLoopTime)
            {
                currentStep = steps[0];
            }
            else
            {
                currentStep = steps[steps.Count - 1];
            }
        }
        else
        {
            if (lastStepTime < firstLoopTime)
            {
                currentStep = steps[0];
            }
            else
            {
                // E.g. firstLoopTime 4, period 3, loopStep starting at 1, time 9.5: 9.5 - 4 = 5.5,
                // repeated into 3 gives 2.5, plus 1 gives 3.5, searched from loopStep.
                lastStepTime = lastStepTime - firstLoopTime;
                lastStepTime = Mathf.Repeat(lastStepTime, secondLoopTime);
                lastStepTime = lastStepTime + loopStep.startTime;
                currentStep = loopStep;
            }
        }

        if (currentStep.item == null || currentStep.item.gameObject == null)
        {
            steps = null;
            DebugEx.LogWarning("Fixed update cancelled. A waypoint is invalid. This may happen if you erased a waypoint.");
            return;
        }

        //look which step are we performing
        int loop = 0;
        // Follows the links until the step whose end time covers lastStepTime; a null link means
        // the end or a stop.
        while (lastStepTime > currentStep.endTime)
        {
            if (currentStep.next == null)
            {
                break;
            }
            currentStep = currentStep.next;
            if (currentStep.item == null || currentStep.item.gameObject == null)
            {
                steps = null;
                DebugEx.LogWarning("Fixed update cancelled. A waypoint is invalid. This may happen if you erased a waypoint.");
                return;
            }

            loop ++;
            if (loop > SAFETY_MAX_LOOP)
            {
                DebugEx.LogError("Too many loops!");
                broken = true;
                DebugEx.DropText(gameObject, "BROKEN!");
                break;
            }
        }
        
        //compute next position
        if (currentStep != null && currentStep.next != null)
        {
            if (currentStep.next.item == null || currentStep.next.item.gameObject == null)
            {
                steps = null;
                DebugEx.LogWarning("Fixed update cancelled. A waypoint is invalid. This may happen if you erased a waypoint.");
                return;
            }
        }

        // A final or stop step holds the prop on its item with its planned rotation plus spin.
        if (currentStep.next == null)
        {
            Position = currentStep.Position;
            Rotation = currentStep.rotation * rotSpeed;
        }
        else
        {
            Vector3 vect = currentStep.next.Position - currentStep.Position;
            float dist = vect.magnitude;
            if (!Mathf.Approximately(dist, 0))
            {
                // Distance covered since the step began, s = v0·t + a·t²/2, as a clamped share of
                // the segment; v0 0, a 2 and 0.5 s give 0.25 of a 1-unit segment. A zero-length
                // segment leaves the pose unchanged.
                float deltaTime = lastStepTime - currentStep.startTime;
                float deltaSpace = currentStep.startSpeed * deltaTime + 0.5f * currentStep.aceleration * deltaTime * deltaTime;
                float progress = Mathf.Clamp01(deltaSpace / dist);
                Position = Vector3.Lerp(currentStep.Position, currentStep.next.Position, progress);
                Rotation = Quaternion.Lerp(currentStep.rotation, currentStep.next.rotation, progress) * rotSpeed;
            }
        }

        if (DebugEx.Instance.debugMovingPlatformInfo && Time.time > debugNextTime)
        {
            debugNextTime = Time.time + 2;
            DebugEx.DropText(gameObject, string.Format("{0:F2} / {1:F2} / {2}", time, lastStepTime, steps.IndexOf(currentStep)), true);
        }

        // Each time the current step changes, its Waypoint, if any, gets visitedRequest set; the
        // object casts make this a reference comparison.
        if ((object)currentStep != (object)lastStep && currentStep != null)
        {
            Waypoint w = currentStep.Waypoint;
            if (w)
            {
                w.visitedRequest = true;
            }
        }
        
        lastStep = currentStep;
    }

    /// <summary>
    /// Step from the previous tick, compared to spot newly entered waypoints.
    /// </summary>
    private Step lastStep;
    /// <summary>
    /// Set on each step-mode tick and read by the Position setter.
    /// </summary>
    private bool skipRigidBodyMove;
    /// <summary>
    /// zeroTime and activatedTime as of the previous tick, used to detect timeline jumps.
    /// </summary>
    private float lastZeroTime;
    private float lastActivatedTime;

    /// <summary>
    /// One leg of the timeline: it leaves item at startTime with startSpeed and rotation,
    /// accelerates at aceleration, and reaches next by endTime with endSpeed. Position and Rotation
    /// read the item's map item live, while rotation is the orientation planned by ComputeSteps.
    /// </summary>
    public class Step
    {
        public float startTime;
        public float endTime;

        public float startSpeed;
        public float endSpeed;
        public float aceleration;

        public Quaternion rotation;

        public Component item;
        /// <summary>
        /// Following leg, loopStep for the last leg of a cycle, or null at the end.
        /// </summary>
        public Step next;

        MapItem mi;

        public Step(Component item)
        {
            // The map item is resolved once here, so Position follows that map item for the step's
            // lifetime.
            mi = MapItem.FindInParents(item.gameObject);
            this.item = item;
        }

        public float DeltaTime { get { return endTime - startTime; } }

        public Waypoint Waypoint { get { return item as Waypoint; } }
        public MovePath MovePath { get { return item as MovePath; } }

        public Vector3 Position { get { return mi.WorldPosition; } }
        public Quaternion Rotation { get { return mi.WorldRotation; } }
    }

    /// <summary>
    /// Sends or receives the timeline and flag fields; given the same Map.WorldTime, every peer
    /// then computes the same MoveTime. Both sides must keep this field order.
    /// </summary>
    public override void OnSerializeNetworkViewEx(BitStreamEx stream, NetworkMessageInfoEx info)
    {
        stream.Serialize(ref activatedTime);
        stream.Serialize(ref zeroTime);
        stream.Serialize(ref moving);
        stream.Serialize(ref hasArrived);
        stream.Serialize(ref forwardDirection);
        stream.Serialize(ref defaultStartCondition);
    }

    /// <summary>
    /// Steering-mode sync: speed first, then the char '1' followed by the target's cell position,
    /// or '0' when there is no target or it has no map item. The reader looks up that cell and
    /// re-targets locally through SetNextTarget, preferring a MovePath over a Waypoint.
    /// </summary>
    private void OnTargetSync(BitStreamEx stream, NetworkMessageInfoEx info)
    {
        stream.Serialize(ref currentSpeed);
        if (stream.isWriting)
        {
            char empty = '0';
            if (currentTarget != null)
            {
                MapItem item = MapItem.FindInParents(currentTarget.gameObject);
                if (item)
                {
                    empty = '1';
                    stream.Serialize(ref empty);
                    Vector3 pos = item.CellPosition;
                    stream.Serialize(ref pos);
                }
                else
                {
                    stream.Serialize(ref empty);
                }
            }
            else
            {
                stream.Serialize(ref empty);
            }
        }
        else if (stream.isReading)
        {
            char empty = '0';
            stream.Serialize(ref empty);
            if (empty == '1')
            {
                Vector3 pos = Vector3.zero;
                stream.Serialize(ref pos);
                MapItem item  = Map.GetAtCell(pos, MapLayer.path);
                if (item)
                {
                    MovePath mp = item.GetComponentInChildren(typeof(MovePath)) as MovePath;
                    if (mp) {
                        SetNextTarget(mp, currentDirection);
                    }
                    else
                    {
                        Waypoint wp = item.GetComponentInChildren(typeof(Waypoint)) as Waypoint;
                        if (wp)
                        {
                            SetNextTarget(wp);
                        }
                    }
                }
            }
            else
            {
                // A '0' flag clears the target, so the receiver coasts.
                currentTarget = null;
            }
        }
    }


    private bool showStartDirection;


    /// <summary>
    /// Draws the start-direction mesh above the prop, once per material pass, while
    /// showStartDirection is set and directionArrowHeight is positive; the arrow is turned 180
    /// degrees about the vertical axis when the start is inverted, and its height scales with the
    /// map item.
    /// </summary>
    protected virtual void OnRenderObject()
    {
        if (showStartDirection && GridMouse.Instance != null && directionArrowHeight > 0f)
        {
            Material material = GridMouse.Instance.movingPlatformDirectionMaterial;
            if (material)
            {
                Quaternion q = Rotation;
                if (invertStartDirection)
                {
                    q *= Quaternion.Euler(0f, 180f, 0f);
                }
                MathfEx.QuaternionNormalize(ref q);
                float height = directionArrowHeight;
                Vector3 pos = Position + MathfEx.QuaternionUp(q) * height * (mi ? mi.Scale : 1f);
                for (int i = 0; i < material.passCount; i++)
                {
                    material.SetPass(i);
                    Graphics.DrawMeshNow(GridMouse.Instance.movingPlatformDirectionMesh, pos, q);
                }
            }
        }
    }

    public float directionArrowHeight = 0.5f;

    /// <summary>
    /// Steering-mode gizmos: a red cube when no MovePath is under the prop, spheres that grow with
    /// target and current speed and dim at zero speed, the centre of mass, and the actual versus
    /// assigned cell positions.
    /// </summary>
    void OnDrawGizmos()
    {
        if (DebugEx.Instance == null || DebugEx.Instance.debugNewMovingPlatformMethod)
        {
            return;
        }
        if (!CurrentMovePath)
        {
            Gizmos.color = Color.red;
            Gizmos.DrawWireCube(transform.position, Vector3.one);
        }
        if (currentTarget)
        {
            Gizmos.color = Color.red * (targetSpeed == 0 ? 0.5f : 1);
            Gizmos.DrawWireSphere(currentTarget.position, 0.2f + targetSpeed * 0.1f);
        }
        Gizmos.color = Color.green * (currentSpeed == 0 ? 0.5f : 1);
        Gizmos.DrawWireSphere(transform.position, 0.2f + currentSpeed * 0.1f);

        if (rb)
        {
            Gizmos.color = Color.yellow;
            Gizmos.DrawWireSphere(rb.worldCenterOfMass, 0.1f);
        }
        
        DebugEx.DrawPoint(Position, 0.2f, Color.gray);
        DebugEx.DrawPoint(AssignedPosition, 0.3f, Color.white);
    }

    /// <summary>
    /// Any field edit discards the timeline, so UpdateNew rebuilds it with the new settings.
    /// </summary>
    public override void OnFieldValueChanged(string fieldName)
    {
        base.OnFieldValueChanged(fieldName);

        if (steps != null)
        {
            steps.Clear();
            steps = null;
        }
    }



    /// <summary>
    /// Finds the nearest step point to target, then projects target onto the segment to that step's
    /// next and the segment from the step listed before it, keeping whichever point is nearest; the
    /// rotation blends between segment ends. With no steps it returns the current pose.
    /// </summary>
    public Vector3 FindClosestPointOnPath(Vector3 target, out Quaternion rot)
    {
        Step closest = null;
        Step last = null;
        Step previous = null;
        float shortest = 0;

        foreach (Step step in steps)
        {
            float dist = Vector3.Distance(step.Position, target);
            if (closest == null || dist < shortest)
            {
                closest = step;
                shortest = dist;
                // last is the step listed just before the nearest one, giving the incoming
                // segment.
                last = previous;
            }
            previous = step;
        }

        if (closest == null)
        {
            rot = Rotation;
            return Position;
        }

        Vector3 finalPos = closest.Position;
        Vector3 toTarget = target - closest.Position;
        rot = closest.Rotation;

        if (closest.next != null)
        {
            Vector3 dir = closest.next.Position - closest.Position;
            float len = dir.magnitude;
            Vector3 normDir = dir / len;
            float dot = Vector3.Dot(normDir, toTarget);
            // E.g. closest at (0,0,0), next at (2,0,0), target (1,1,0): the projected point
            // (1,0,0) at distance 1 beats 1.41, with the rotation halfway.
            Vector3 curPoint = normDir * Mathf.Clamp(dot, 0, len) + closest.Position;
            float curDist = Vector3.Distance(curPoint, target);
            
            if (curDist < shortest)
            {
                shortest = curDist;
                finalPos = curPoint;
                rot = Quaternion.Lerp(closest.Rotation, closest.next.Rotation, dot / len);
            }
        }

        if (last != null)
        {
            Vector3 dir = last.Position - closest.Position;
            float len = dir.magnitude;
            Vector3 normDir = dir / len;
            float dot = Vector3.Dot(normDir, toTarget);
            Vector3 curPoint = normDir * Mathf.Clamp(dot, 0, len) + closest.Position;
            float curDist = Vector3.Distance(curPoint, target);

            if (curDist < shortest)
            {
                shortest = curDist;
                finalPos = curPoint;
                rot = Quaternion.Lerp(closest.Rotation, last.Rotation, dot / len);
            }
        }

        return finalPos;
    }


    public bool HasSteps { get { return steps != null && steps.Count != 0; } }
}
