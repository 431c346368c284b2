/*
 * Synchronizes a GameObject's Transform and Rigidbody state over the network using a compact,
 * bit-flagged update format. On the owner, OnSerializeNetworkViewEx decides on each call which
 * fields are due, based on the send intervals set in Awake, the sleeping state and value ranges.
 * It then writes a 16-bit flag word followed by each field in a fixed order, encoded as shorts,
 * bytes or full floats. Remote copies read the flags and fields back in the same order and either
 * apply them at once or store them with timing data from UpdateTimes, which LateUpdate blends
 * toward through GetK. Positions and linear velocity can be sent as offsets from a
 * CharacterBehaviour's relative transform. Invalidate clears validity and smoothing timers both
 * locally and, through the "Inv" message, on remote copies.
 */
using UnityEngine;

[AddComponentMenu("AtmoGameplay/Data Sync")]
public class DataSync : MonoBehaviourEx
{
    /// <summary>
    /// Low byte of the flag word: each bit marks a field present in this update, and SYNC_RELATIVE
    /// means positions and linear velocity are offsets and a relative code comes first.
    /// </summary>
    private const ushort SYNC_TR_POS = 0x0001;
    private const ushort SYNC_TR_ROT = 0x0002;
    private const ushort SYNC_RB_VEL = 0x0004;
    private const ushort SYNC_RB_AVEL = 0x0008;
    private const ushort SYNC_RB_POS = 0x0010;
    private const ushort SYNC_RB_ROT = 0x0020;
    private const ushort SYNC_CUSTOM = 0x0040;
    private const ushort SYNC_RELATIVE = 0x0080;

    /// <summary>
    /// High byte chooses the encoding. A PACKED bit means 16-bit fixed point for positions and
    /// rotations, or 8-bit values for velocities. The reader needs the same bits to read the same
    /// number of bytes.
    /// </summary>
    private const ushort TR_POS_PACKED = 0x0100;
    private const ushort TR_ROT_PACKED = 0x0200;
    private const ushort RB_VEL_PACKED = 0x0400;
    private const ushort RB_AVEL_PACKED = 0x0800;
    private const ushort RB_POS_PACKED = 0x1000;
    private const ushort RB_ROT_PACKED = 0x2000;
    /// <summary>
    /// For velocities, NOPACK means a full Vector3, and having neither PACKED nor NOPACK set means
    /// three shorts. For example, a velocity of (20, 0, 0) is under 128 but not under 16, so
    /// neither bit is set and shorts are sent.
    /// </summary>
    private const ushort RB_VEL_NOPACK = 0x4000;
    private const ushort RB_AVEL_NOPACK = 0x8000;

    /// <summary>
    /// Read only in Awake, where it picks the send intervals.
    /// </summary>
    public SyncTypeTag syncType = SyncTypeTag.Interactive;
    /// <summary>
    /// When false, or when the component is disabled, the owner still writes a flag word, but it is
    /// zero, so no fields follow it.
    /// </summary>
    public bool enableSync = true;
    public bool syncTransformPosition = false;
    public bool syncTransformRotation = false;
    public bool syncRigidbodyVelocity = false;
    public bool syncRigidbodyAngularVelocity = false;
    public bool syncRigidbodyPosition = false;
    public bool syncRigidbodyRotation = false;
    /// <summary>
    /// Relative sending also needs CharacterBehaviour.USE_STEPPED_MOVING to be on and a
    /// CharacterBehaviour on this object.
    /// </summary>
    public bool syncRelativeMode = false;
    public Transform observedTransform;
    public Rigidbody observedRigidbody;
    /// <summary>
    /// Invoked with the stream after all built-in fields on both the writing and the reading side,
    /// so it must read exactly what it writes.
    /// </summary>
    public CustomDataSyncHandler customDataHandler;

    /// <summary>
    /// Scratch values shared by the writing and reading branches. The short and byte versions hold
    /// the wire form of their float counterparts, and after a read they hold the last decoded
    /// values.
    /// </summary>
    private Vector3    tPosition;
    private ShortVector3     tPositionShort;
    private Quaternion tRotation;
    private ShortQuaternion  tRotationShort;
    private Vector3    rbVelocity;
    private ShortVector3     rbVelocityShort;
    private ByteVector3      rbVelocityByte;
    private Vector3    rbAngularVelocity;
    private ShortVector3     rbAngularVelocityShort;
    private ByteVector3      rbAngularVelocityByte;
    private Vector3    rbPosition;
    private ShortVector3     rbPositionShort;
    private Quaternion rbRotation;
    private ShortQuaternion  rbRotationShort;

    /// <summary>
    /// Flag word for the current update: rebuilt on every write and overwritten on every read.
    /// </summary>
    private ushort syncFlags = 0;
    /// <summary>
    /// Signed copy of syncFlags for the stream. The cast keeps the bit pattern, so 0x8008 is sent
    /// as -32760 and becomes 0x8008 again on read.
    /// </summary>
    private short  streamSyncFlags = 0;

    /// <summary>
    /// Counts write calls. A field is due when this count is a multiple of its interval, and
    /// because the count is incremented first, the first write uses 1.
    /// </summary>
    private ulong syncCallsCount = 0;
    /// <summary>
    /// Sleeping state as last sampled by any of the four rigidbody blocks. It is shared, so a later
    /// block in the same write sees what an earlier block sampled.
    /// </summary>
    bool rigidBodyWasSleeping = false;

    private CharacterBehaviour cb;
    /// <summary>
    /// Realtime of the last serialize call in either direction.
    /// </summary>
    private float lastTimeSerialized;

    /// <summary>
    /// Send intervals, measured in write calls. An interval of 1 sends every call, and 15 sends on
    /// calls 15, 30, 45 and so on.
    /// </summary>
    private float tPosInterval   = 1;
    private float tRotInterval   = 1;
    private float rbVelInterval  = 1;
    private float rbAngVelInterval = 1;
    private float rbPosInterval  = 1;
    private float rbRotInterval  = 1;
    private float customDataInterval = 1;

    /// <summary>
    /// Set by any serialize call and cleared by Invalidate; see Valid.
    /// </summary>
    private bool valid = false;

    /// <summary>
    /// Per-field smoothing state. Time is the realtime the last value arrived (0 means none, so
    /// LateUpdate leaves the field alone), Smooth is the blend duration, Value is the target and
    /// OldValue is the pose at arrival.
    /// </summary>
    float      transformPositionTime;
    float      transformPositionSmooth;
    Vector3    transformPositionValue;
    Vector3    transformPositionOldValue;
    float      transformRotationTime;
    float      transformRotationSmooth;
    Quaternion transformRotationValue;
    Quaternion transformRotationOldValue;
    float      rigidbodyPositionTime;
    float      rigidbodyPositionSmooth;
    Vector3    rigidbodyPositionValue;
    Vector3    rigidbodyPositionOldValue;
    float      rigidbodyRotationTime;
    float      rigidbodyRotationSmooth;
    Quaternion rigidbodyRotationValue;
    Quaternion rigidbodyRotationOldValue;
    float      rigidbodyVelocityTime;
    float      rigidbodyVelocitySmooth;
    Vector3    rigidbodyVelocityValue;
    Vector3    rigidbodyVelocityOldValue;
    float      rigidbodyAngularVelocityTime;
    float      rigidbodyAngularVelocitySmooth;
    Vector3    rigidbodyAngularVelocityValue;
    Vector3    rigidbodyAngularVelocityOldValue;

    /// <summary>
    /// Fixed in Awake to false for objects with a Projectile component; those objects always apply
    /// received values directly.
    /// </summary>
    bool shouldUseSmooth;

    /// <summary>
    /// Allocates the packed buffers and sets intervals for syncType. Any field a case does not set
    /// keeps 1; for example, Projectile leaves angular velocity and rotation at every call.
    /// </summary>
    void Awake()
    {
        Net.EnsureObserverdByUnreliable(this);
        tPositionShort   = new ShortVector3();
        tRotationShort   = new ShortQuaternion();
        rbPositionShort  = new ShortVector3();
        rbVelocityByte   = new ByteVector3();
        rbVelocityShort  = new ShortVector3();
        rbAngularVelocityByte  = new ByteVector3();
        rbAngularVelocityShort = new ShortVector3();
        rbPositionShort  = new ShortVector3();
        rbRotationShort  = new ShortQuaternion();

        switch(syncType)
        {
            case SyncTypeTag.Projectile:
                rbVelInterval  = 1;
                rbPosInterval  = 1;
                break;

            case SyncTypeTag.Enemy:
                rbVelInterval  = 2;
                rbAngVelInterval = 2;
                rbPosInterval  = 1;
                rbRotInterval  = 3;
                break;

            case SyncTypeTag.Character:
                rbVelInterval  = 1;
                rbAngVelInterval = 3;
                rbPosInterval  = 1;
                rbRotInterval  = 2;
                break;

            // Moving platforms send Transform pose and custom data at low rates: position and
            // rotation every 15th call, custom data every 10th.
            case SyncTypeTag.MovingPlatform:
                tPosInterval = 15;
                tRotInterval = 15;
                customDataInterval = 10;
                break;

            case SyncTypeTag.Interactive:
                rbVelInterval  = 2;
                rbAngVelInterval = 3;
                rbPosInterval  = 1;
                rbRotInterval  = 2;
                break;

            case SyncTypeTag.AccurateObject:
                rbVelInterval  = 1;
                rbAngVelInterval = 1;
                rbPosInterval  = 1;
                rbRotInterval  = 1;
                break;
        }

        shouldUseSmooth = GetComponent<Projectile>() == null;
    }

    /// <summary>
    /// Seeds the stored values from the observed objects. For each enabled field whose observed
    /// Transform or Rigidbody is missing, it logs an error but leaves the flag set.
    /// </summary>
    void Start()
    {
        // Used by relative mode on both sides. It may be null, in which case the serialize code
        // logs the problem.
        cb = GetComponent<CharacterBehaviour>();

        if(syncTransformPosition)
        {
            if(observedTransform)
                tPosition = observedTransform.position;
            else
                DebugEx.LogError("You cannot synchronize the Transform's position without an observed Transform!");
        }
        if(syncTransformRotation)
        {
            if(observedTransform)
                tRotation = observedTransform.rotation;
            else
                DebugEx.LogError("You cannot synchronize the Transform's rotation without an observed Transform!");
        }
        if(syncRigidbodyVelocity)
        {
            if(!observedRigidbody)
                DebugEx.LogError("You cannot synchronize the Rigidbody's velocity without an observed Rigidbody!");
        }
        if(syncRigidbodyAngularVelocity)
        {
            if(!observedRigidbody)
                DebugEx.LogError("You cannot synchronize the Rigidbody's angular velocity without an observed Rigidbody!");
        }
        if(syncRigidbodyPosition)
        {
            if(observedRigidbody)
                rbPosition = observedRigidbody.position;
            else
                DebugEx.LogError("You cannot synchronize the Rigidbody's position without an observed Rigidbody!");
        }
        if(syncRigidbodyRotation)
        {
            if(observedRigidbody)
                rbRotation = observedRigidbody.rotation;
            else
                DebugEx.LogError("You cannot synchronize the Rigidbody's rotation without an observed Rigidbody!");
        }   
    }

    /// <summary>
    /// Same reset as Invalidate, but it does not broadcast to remote copies.
    /// </summary>
    void Restore()
    {
        Invalidate(false);
    }

    public float LastTimeSerialized{ get{return lastTimeSerialized;} }

    /// <summary>
    /// Always true when NetworkEx.isClientOrServer is false. Otherwise it is true once a serialize
    /// call has run since the last Invalidate.
    /// </summary>
    public bool Valid{ get { return valid || !NetworkEx.isClientOrServer; } }
    public void Invalidate()
    {
        Invalidate(true);
    }

    /// <summary>
    /// Zeroing the per-field times stops LateUpdate from blending those fields. It also makes the
    /// next UpdateTimes start with zero smooth, so the first value after an invalidate is shown at
    /// once.
    /// </summary>
    void Invalidate(bool sendInvalidateMessage)
    {
        // Only the owner broadcasts. Remote copies handle it in Inv, which passes false, so the
        // message is not sent again.
        if(isMine && sendInvalidateMessage)
        {
            Net.BroadcastRemoteMessage(gameObject, "Inv", string.Empty, true);
        }

        valid = false;
        transformPositionTime     = 0;
        transformRotationTime     = 0;
        rigidbodyPositionTime     = 0;
        rigidbodyRotationTime     = 0;
        rigidbodyVelocityTime     = 0;
        rigidbodyAngularVelocityTime = 0;
    }

    /// <summary>
    /// Handler for the "Inv" remote message broadcast by the owner.
    /// </summary>
    public void Inv(Net.RemoteData rd)
    {
        Invalidate(false);
    }

    /// <summary>
    /// Smoothing needs both shouldUseSmooth and the debugDataSyncSmooth flag on an existing DebugEx
    /// instance. Without that instance, every received value is applied immediately.
    /// </summary>
    bool USE_SMOOTH{ get { return shouldUseSmooth && DebugEx.Instance && DebugEx.Instance.debugDataSyncSmooth; } }

    /// <summary>
    /// Weight of each new interval sample in UpdateTimes' running average; 0.02 moves the estimate
    /// 2% toward each new sample.
    /// </summary>
    [SerializeField] float newSmoothWeigth = 0.02f;
    float NEW_SMOOTH_WEIGHT { get { return newSmoothWeigth; } }

    /// <summary>
    /// True for 0.2 s after a relative update whose relative object has a Rigidbody. During that
    /// window, received positions are applied directly and LateUpdate skips position and velocity
    /// blending.
    /// </summary>
    bool USING_RELATIVE { get { return Time.realtimeSinceStartup < relativeEndTime; } }
    /// <summary>
    /// Both return false, so velocity smoothing and velocity zeroing never run, and received
    /// velocities are set directly.
    /// </summary>
    static bool USE_SMOOTH_VELOCITY{ get { return false; } }
    static bool ZERO_VELOCITY{ get { return false; } }

    /// <summary>
    /// Scales the measured packet spacing into the blend duration. With steady 0.1 s packets,
    /// smooth settles at 0.16 s, so GetK has reached 0.1 / 0.16 = 0.625 when the next packet
    /// restarts the blend.
    /// </summary>
    [SerializeField] float smoothTimeK = 1.6f;
    float SMOOTH_TIME_K{ get { return smoothTimeK; } }

    float skipSyncEndTime = 0f;
    /// <summary>
    /// While skipping, LateUpdate does not blend. Received values are still decoded and stored, and
    /// fields that are not smoothed are still applied.
    /// </summary>
    public void SkipSync(float delta) { skipSyncEndTime = Time.realtimeSinceStartup + delta; }
    public bool SkippingSync { get { return Time.realtimeSinceStartup < skipSyncEndTime; } }
    /// <summary>
    /// Uses the sender recorded by the most recent serialize call.
    /// </summary>
    public float ping { get { return Net.GetPing(sender); } }

    /// <summary>
    /// Handles both directions: the owner writes and remote copies read. The branches must handle
    /// flags, relative code, transform position, transform rotation, velocity, angular velocity,
    /// rigidbody position, rigidbody rotation and custom data in that order, with encodings chosen
    /// by the same bits.
    /// </summary>
    public override void OnSerializeNetworkViewEx(BitStreamEx stream, NetworkMessageInfoEx info)
    {   
        sender = info.sender;
        lastTimeSerialized = Time.realtimeSinceStartup;

        if (stream.isWriting)
        {
            // The owner counts as valid as soon as it has written once.
            valid = true;

            syncFlags = 0;
            syncCallsCount++;

            Transform       relT     = null;
            Rigidbody       relRb    = null;

            // The relative bit is set even when cb is null. In that case relT stays null, values
            // are sent as absolute, and a code of 0 is written.
            if(syncRelativeMode && CharacterBehaviour.USE_STEPPED_MOVING)
            {
                syncFlags |= SYNC_RELATIVE;

                if(cb != null)
                {
                    relT  = cb.RelativeTransform; 
                    relRb = relT != null ? relT.rigidbody : null;
                }
                else
                    DebugEx.LogError("Cannot sync relative, CB is null " + name, this);
            }

            // transform.position & rotation
            if(syncTransformPosition && syncCallsCount % tPosInterval == 0)
            {
                syncFlags |= SYNC_TR_POS;

                // The packing test uses the same relative value that is encoded later.
                Vector3 tp = relT ? observedTransform.position - relT.position : observedTransform.position;
                // Keeping every axis under 128 keeps the packed short in range: 127.9 * 256 =
                // 32742, below a short's 32767.
                if(Mathf.Abs(tp.x) < 128 &&
                   Mathf.Abs(tp.y) < 128 &&
                   Mathf.Abs(tp.z) < 128)
                    syncFlags |= TR_POS_PACKED;
            }
            if(syncTransformRotation && syncCallsCount % tRotInterval == 0)
            {
                syncFlags |= SYNC_TR_ROT;

                // Components of a normalized quaternion lie in [-1, 1], so normal rotations pass
                // this test and go as shorts. For example, w = 0.7071 encodes as 181 and decodes
                // as 0.70703125.
                if(Mathf.Abs(observedTransform.rotation.x) < 128 &&
                   Mathf.Abs(observedTransform.rotation.y) < 128 &&
                   Mathf.Abs(observedTransform.rotation.z) < 128 &&
                   Mathf.Abs(observedTransform.rotation.w) < 128)
                    syncFlags |= TR_ROT_PACKED;
            }

            if(syncRigidbodyVelocity && syncCallsCount % rbVelInterval == 0)
            {
                // Skipped when the body was asleep at the last sample. The sample is taken after
                // this check, so the update in which the body falls asleep is still sent, and
                // later ones are not until it wakes.
                if(!rigidBodyWasSleeping)
                {
                    syncFlags |= SYNC_RB_VEL;

                    // The relative body's velocity is subtracted only when relRb and its rigidbody
                    // are both non-null. The write below uses the same test, so the range check
                    // and the encoded value agree.
                    Vector3 rv = (relRb && relRb.rigidbody) ? observedRigidbody.velocity - relRb.velocity : observedRigidbody.velocity;
                    // Three tiers: every axis under 16 uses signed bytes at 1/8 resolution, every
                    // axis under 128 uses shorts at 1/256, and anything larger goes as a full
                    // Vector3.
                    if(Mathf.Abs(rv.x) < 128 &&
                       Mathf.Abs(rv.y) < 128 &&
                       Mathf.Abs(rv.z) < 128)
                    {
                        if(Mathf.Abs(rv.x) < 16 &&
                           Mathf.Abs(rv.y) < 16 &&
                           Mathf.Abs(rv.z) < 16)
                            syncFlags |= RB_VEL_PACKED;
                    }
                    else
                        syncFlags |= RB_VEL_NOPACK;
                }

                // Sampled even when the field was skipped, so a body that wakes up is sent again
                // at its next due field.
                rigidBodyWasSleeping = observedRigidbody.IsSleeping();
            }

            // Angular velocity is always absolute, even in relative mode, and uses the same three
            // tiers as linear velocity.
            if(syncRigidbodyAngularVelocity && syncCallsCount % rbAngVelInterval == 0)
            {
                if(!rigidBodyWasSleeping)
                {
                    syncFlags |= SYNC_RB_AVEL;

                    if(Mathf.Abs(observedRigidbody.angularVelocity.x) < 128 &&
                       Mathf.Abs(observedRigidbody.angularVelocity.y) < 128 &&
                       Mathf.Abs(observedRigidbody.angularVelocity.z) < 128)
                    {
                        if(Mathf.Abs(observedRigidbody.angularVelocity.x) < 16 &&
                           Mathf.Abs(observedRigidbody.angularVelocity.y) < 16 &&
                           Mathf.Abs(observedRigidbody.angularVelocity.z) < 16)
                            syncFlags |= RB_AVEL_PACKED;
                    }
                    else
                        syncFlags |= RB_AVEL_NOPACK;
                }
                
                rigidBodyWasSleeping = observedRigidbody.IsSleeping();
            }

            // Rigidbody position is made relative whenever relT exists, whether or not relT has a
            // Rigidbody.
            if(syncRigidbodyPosition && syncCallsCount % rbPosInterval == 0)
            {
                if(!rigidBodyWasSleeping)
                {
                    syncFlags |= SYNC_RB_POS;

                    Vector3 rp = relT ? observedRigidbody.position - relT.position : observedRigidbody.position;
                    if(Mathf.Abs(rp.x) < 128 &&
                       Mathf.Abs(rp.y) < 128 &&
                       Mathf.Abs(rp.z) < 128)
                        syncFlags |= RB_POS_PACKED;
                }

                rigidBodyWasSleeping = observedRigidbody.IsSleeping();
            }
            if(syncRigidbodyRotation && syncCallsCount % rbRotInterval == 0)
            {
                if(!rigidBodyWasSleeping)
                {
                    syncFlags |= SYNC_RB_ROT;

                    if(Mathf.Abs(observedRigidbody.rotation.x) < 128 &&
                       Mathf.Abs(observedRigidbody.rotation.y) < 128 &&
                       Mathf.Abs(observedRigidbody.rotation.z) < 128 &&
                       Mathf.Abs(observedRigidbody.rotation.w) < 128)
                        syncFlags |= RB_ROT_PACKED;
                }

                rigidBodyWasSleeping = observedRigidbody.IsSleeping();
            }
            // Custom data is sent on its interval regardless of the sleeping state.
            if(customDataHandler != null && syncCallsCount % customDataInterval == 0)
                syncFlags |= SYNC_CUSTOM;
            
            // Flags are cleared after they are computed, but the zero flag word is still written,
            // so the reader stays in step and applies nothing.
            if(!enabled || !enableSync)
                syncFlags = 0;

            streamSyncFlags = (short)syncFlags;
            stream.Serialize(ref streamSyncFlags);

            if(syncFlags != 0)
            {
                // If cb is null, 0 is written so the reader still finds a code at this point in
                // the stream.
                if((syncFlags & SYNC_RELATIVE) == SYNC_RELATIVE)
                {
                    byte relativeSyncCode = 0;
                    if(cb == null)
                        DebugEx.LogError("Cannot sync-relative a null CB: " + name, this);
                    else
                        relativeSyncCode = cb.RelativeSyncCode;

                    stream.Serialize(ref relativeSyncCode);
                }

                // TR
                if((syncFlags & SYNC_TR_POS) == SYNC_TR_POS)
                {
                    // Offset from relT's current position; the reader adds back the position of
                    // its own relT.
                    Vector3 p = observedTransform.position;
                    if(relT)
                    {
                        p -= relT.position;
                    }

                    if((syncFlags & TR_POS_PACKED) == TR_POS_PACKED)
                    {
                        tPositionShort.x = ConvertFloat2Short(p.x);
                        tPositionShort.y = ConvertFloat2Short(p.y);
                        tPositionShort.z = ConvertFloat2Short(p.z);
                        stream.Serialize(ref tPositionShort.x);
                        stream.Serialize(ref tPositionShort.y);
                        stream.Serialize(ref tPositionShort.z);
                    }
                    else
                    {
                        tPosition = p;
                        stream.Serialize(ref tPosition);
                    }
                }

                if((syncFlags & SYNC_TR_ROT) == SYNC_TR_ROT)
                {
                    if((syncFlags & TR_ROT_PACKED) == TR_ROT_PACKED)
                    {
                        // The order w, x, y, z must match the read side.
                        tRotationShort.w = ConvertFloat2Short(observedTransform.rotation.w);
                        tRotationShort.x = ConvertFloat2Short(observedTransform.rotation.x);
                        tRotationShort.y = ConvertFloat2Short(observedTransform.rotation.y);
                        tRotationShort.z = ConvertFloat2Short(observedTransform.rotation.z);
                        stream.Serialize(ref tRotationShort.w);
                        stream.Serialize(ref tRotationShort.x);
                        stream.Serialize(ref tRotationShort.y);
                        stream.Serialize(ref tRotationShort.z);
                    }
                    else
                    {
                        tRotation = observedTransform.rotation;
                        stream.Serialize(ref tRotation);
                    }
                }

                // RB
                if((syncFlags & SYNC_RB_VEL) == SYNC_RB_VEL)
                {
                    Vector3 v = observedRigidbody.velocity;
                    if(relRb && relRb.rigidbody)
                    {
                        v -= relRb.velocity;
                    }

                    if((syncFlags & RB_VEL_PACKED) == RB_VEL_PACKED)
                    {
                        // The signed byte passes through char to reach the ByteVector3 field, and
                        // the reader casts back to sbyte, which restores the sign (-3 becomes
                        // 0xFFFD, then -3 again). For example, 1.3 encodes as 10 and decodes as
                        // 1.25.
                        rbVelocityByte.x = (char)ConvertFloat2Byte(v.x);
                        rbVelocityByte.y = (char)ConvertFloat2Byte(v.y);
                        rbVelocityByte.z = (char)ConvertFloat2Byte(v.z);
                        stream.Serialize(ref rbVelocityByte.x);
                        stream.Serialize(ref rbVelocityByte.y);
                        stream.Serialize(ref rbVelocityByte.z);
                    }
                    else 
                    if((syncFlags & RB_VEL_NOPACK) != RB_VEL_NOPACK)
                    {
                        // Shorts tier: for example, 20.3 * 256 = 5196.8, which truncates to 5196
                        // and decodes as 20.296875.
                        rbVelocityShort.x = ConvertFloat2Short(v.x);
                        rbVelocityShort.y = ConvertFloat2Short(v.y);
                        rbVelocityShort.z = ConvertFloat2Short(v.z);
                        stream.Serialize(ref rbVelocityShort.x);
                        stream.Serialize(ref rbVelocityShort.y);
                        stream.Serialize(ref rbVelocityShort.z);
                    }
                    else
                    {
                        // NOPACK tier: the full float vector is sent.
                        rbVelocity = v;
                        stream.Serialize(ref rbVelocity);
                    }
                }

                if((syncFlags & SYNC_RB_AVEL) == SYNC_RB_AVEL)
                {
                    if((syncFlags & RB_AVEL_PACKED) == RB_AVEL_PACKED)
                    {
                        rbAngularVelocityByte.x = (char)ConvertFloat2Byte(observedRigidbody.angularVelocity.x);
                        rbAngularVelocityByte.y = (char)ConvertFloat2Byte(observedRigidbody.angularVelocity.y);
                        rbAngularVelocityByte.z = (char)ConvertFloat2Byte(observedRigidbody.angularVelocity.z);
                        stream.Serialize(ref rbAngularVelocityByte.x);
                        stream.Serialize(ref rbAngularVelocityByte.y);
                        stream.Serialize(ref rbAngularVelocityByte.z);
                    }
                    else
                    if((syncFlags & RB_AVEL_NOPACK) != RB_AVEL_NOPACK)
                    {
                        rbAngularVelocityShort.x = ConvertFloat2Short(observedRigidbody.angularVelocity.x);
                        rbAngularVelocityShort.y = ConvertFloat2Short(observedRigidbody.angularVelocity.y);
                        rbAngularVelocityShort.z = ConvertFloat2Short(observedRigidbody.angularVelocity.z);
                        stream.Serialize(ref rbAngularVelocityShort.x);
                        stream.Serialize(ref rbAngularVelocityShort.y);
                        stream.Serialize(ref rbAngularVelocityShort.z);
                    }
                    else
                    {
                        rbAngularVelocity = observedRigidbody.angularVelocity;
                        stream.Serialize(ref rbAngularVelocity);
                    }
                }

                if((syncFlags & SYNC_RB_POS) == SYNC_RB_POS)
                {
                    Vector3 p = observedRigidbody.position;
                    if(relT)
                    {
                        p -= relT.position;
                    }

                    if((syncFlags & RB_POS_PACKED) == RB_POS_PACKED)
                    {
                        rbPositionShort.x = ConvertFloat2Short(p.x);
                        rbPositionShort.y = ConvertFloat2Short(p.y);
                        rbPositionShort.z = ConvertFloat2Short(p.z);
                        stream.Serialize(ref rbPositionShort.x);
                        stream.Serialize(ref rbPositionShort.y);
                        stream.Serialize(ref rbPositionShort.z);
                    }
                    else
                    {
                        rbPosition = p;
                        stream.Serialize(ref rbPosition);
                    }
                }
                if((syncFlags & SYNC_RB_ROT) == SYNC_RB_ROT)
                {

                    if((syncFlags & RB_ROT_PACKED) == RB_ROT_PACKED)
                    {
                        rbRotationShort.w = ConvertFloat2Short(observedRigidbody.rotation.w);
                        rbRotationShort.x = ConvertFloat2Short(observedRigidbody.rotation.x);
                        rbRotationShort.y = ConvertFloat2Short(observedRigidbody.rotation.y);
                        rbRotationShort.z = ConvertFloat2Short(observedRigidbody.rotation.z);
                        stream.Serialize(ref rbRotationShort.w);
                        stream.Serialize(ref rbRotationShort.x);
                        stream.Serialize(ref rbRotationShort.y);
                        stream.Serialize(ref rbRotationShort.z);
                    }
                    else
                    {
                        rbRotation = observedRigidbody.rotation;
                        stream.Serialize(ref rbRotation);
                    }
                }

                if((syncFlags & SYNC_CUSTOM) == SYNC_CUSTOM)
                {
                    customDataHandler(stream, info);
                }
            }
        }
        else
        {
            // Older timestamps are only logged unless the static discardOldMessages is set. When
            // it is set, the method returns before reading anything from the stream.
            if(info.timestamp < lastTimeReceived)
            {
                DebugEx.DropText(gameObject, "DS: " + info.timestamp + "<" + lastTimeReceived);
                if(discardOldMessages)
                    return;
            }

            // Updated even for an older message that was not discarded, so the next comparison is
            // made against this older time.
            lastTimeReceived = info.timestamp;
            
            valid = true;
            stream.Serialize(ref streamSyncFlags);
            syncFlags = (ushort)streamSyncFlags;

            if(syncFlags != 0)
            {
                // These stay null unless the relative code matches, so after a mismatch nothing is
                // added back to the decoded values.
                Transform relT = null;
                Rigidbody relRb = null;
                // Guards transform position, rigidbody velocity and rigidbody position only.
                // Rotations, angular velocity and custom data are applied even when the code does
                // not match.
                bool relCorrect = true;

                if((syncFlags & SYNC_RELATIVE) == SYNC_RELATIVE)
                {
                    char relCode = '\0';
                    stream.Serialize(ref relCode);

                    if(cb == null)
                        DebugEx.LogWarning("Cannot receive sync-relative a null CB: " + name, this);
                    else
                    {
                        // Only a matching code resolves relT from cb. Otherwise relCorrect is
                        // cleared, and the relative fields below are decoded but not applied.
                        if(relCode == cb.RelativeSyncCode)
                        {
                            relT  = cb.RelativeTransform; 
                            relRb = relT != null ? relT.rigidbody : null;

                            // Opens the 0.2 s USING_RELATIVE window only when the relative object
                            // has a Rigidbody; otherwise the window closes at once.
                            relativeEndTime = relRb != null ? Time.realtimeSinceStartup + 0.2f : 0;
                        }
                        else
                            relCorrect = false;
                    }
                    DebugEx.Log(gameObject, "RTP: " + relCorrect + " " + (relT ? relT.name : "null"));
                }

                if((syncFlags & SYNC_TR_POS) == SYNC_TR_POS)
                {
                    if((syncFlags & TR_POS_PACKED) == TR_POS_PACKED)
                    {
                        stream.Serialize(ref tPositionShort.x);
                        stream.Serialize(ref tPositionShort.y);
                        stream.Serialize(ref tPositionShort.z);
                        tPosition.x = ConvertShort2Float(tPositionShort.x);
                        tPosition.y = ConvertShort2Float(tPositionShort.y);
                        tPosition.z = ConvertShort2Float(tPositionShort.z);
                    }
                    else
                        stream.Serialize(ref tPosition);

                    // Turns the offset back into a world position using the current position of
                    // this side's relT.
                    if(relT)
                        tPosition += relT.position;

                    if(relCorrect)
                    {
                        if(USE_SMOOTH)
                        {
                            transformPositionValue = tPosition;
                            // The blend starts from the current pose rather than the previous
                            // target, so each new value continues from wherever blending had
                            // reached.
                            transformPositionOldValue = observedTransform.position;
                            UpdateTimes(ref transformPositionTime, ref transformPositionSmooth);
                
                            // Inside the relative window, the target is also applied at once, and
                            // LateUpdate does not blend position.
                            if(USING_RELATIVE)
                                observedTransform.position = tPosition;
                        }
                        else
                            observedTransform.position = tPosition;
                    }
                }
                if((syncFlags & SYNC_TR_ROT) == SYNC_TR_ROT)
                {
                    if((syncFlags & TR_ROT_PACKED) == TR_ROT_PACKED)
                    {
                        stream.Serialize(ref tRotationShort.w);
                        stream.Serialize(ref tRotationShort.x);
                        stream.Serialize(ref tRotationShort.y);
                        stream.Serialize(ref tRotationShort.z);
                        tRotation.w = ConvertShort2Float(tRotationShort.w);
                        tRotation.x = ConvertShort2Float(tRotationShort.x);
                        tRotation.y = ConvertShort2Float(tRotationShort.y);
                        tRotation.z = ConvertShort2Float(tRotationShort.z);
                    }
                    else
                        stream.Serialize(ref tRotation);
                    
                    // Rotation blending has no relative-window check, so it keeps blending in
                    // LateUpdate during relative updates.
                    if(USE_SMOOTH)
                    {
                        transformRotationValue = tRotation;
                        transformRotationOldValue = observedTransform.rotation;
                        UpdateTimes(ref transformRotationTime, ref transformRotationSmooth);
                    }
                    else
                        observedTransform.rotation = tRotation;
                }
                if((syncFlags & SYNC_RB_VEL) == SYNC_RB_VEL)
                {
                    if((syncFlags & RB_VEL_PACKED) == RB_VEL_PACKED)
                    {
                        stream.Serialize(ref rbVelocityByte.x);
                        stream.Serialize(ref rbVelocityByte.y);
                        stream.Serialize(ref rbVelocityByte.z);
                        rbVelocity.x = ConvertByte2Float((sbyte)rbVelocityByte.x);
                        rbVelocity.y = ConvertByte2Float((sbyte)rbVelocityByte.y);
                        rbVelocity.z = ConvertByte2Float((sbyte)rbVelocityByte.z);
                    }
                    else 
                    if((syncFlags & RB_VEL_NOPACK) != RB_VEL_NOPACK)
                    {
                        stream.Serialize(ref rbVelocityShort.x);
                        stream.Serialize(ref rbVelocityShort.y);
                        stream.Serialize(ref rbVelocityShort.z);
                        rbVelocity.x = ConvertShort2Float(rbVelocityShort.x);
                        rbVelocity.y = ConvertShort2Float(rbVelocityShort.y);
                        rbVelocity.z = ConvertShort2Float(rbVelocityShort.z);
                    }
                    else
                        stream.Serialize(ref rbVelocity);

                    // relRb is only set when the code matched, so this adds the relative body's
                    // velocity back to the offset.
                    if(relRb)
                        rbVelocity += relRb.velocity;
                    
                    if(relCorrect)
                    {
                        // USE_SMOOTH_VELOCITY is false, so execution takes the else branch and the
                        // velocity is set directly.
                        if(USE_SMOOTH && USE_SMOOTH_VELOCITY)
                        {
                            rigidbodyVelocityValue = rbVelocity;
                            rigidbodyVelocityOldValue = observedRigidbody.velocity;
                            UpdateTimes(ref rigidbodyVelocityTime, ref rigidbodyVelocitySmooth);
                
                            if(USING_RELATIVE)
                                observedRigidbody.velocity = rbVelocity;
                        }
                        else
                            observedRigidbody.velocity = rbVelocity;
                    }
                }
                if((syncFlags & SYNC_RB_AVEL) == SYNC_RB_AVEL)
                {   
                    if((syncFlags & RB_AVEL_PACKED) == RB_AVEL_PACKED)
                    {
                        stream.Serialize(ref rbAngularVelocityByte.x);
                        stream.Serialize(ref rbAngularVelocityByte.y);
                        stream.Serialize(ref rbAngularVelocityByte.z);
                        rbAngularVelocity.x = ConvertByte2Float((sbyte)rbAngularVelocityByte.x);
                        rbAngularVelocity.y = ConvertByte2Float((sbyte)rbAngularVelocityByte.y);
                        rbAngularVelocity.z = ConvertByte2Float((sbyte)rbAngularVelocityByte.z);
                    }
                    else if((syncFlags & RB_AVEL_NOPACK) != RB_AVEL_NOPACK)
                    {
                        stream.Serialize(ref rbAngularVelocityShort.x);
                        stream.Serialize(ref rbAngularVelocityShort.y);
                        stream.Serialize(ref rbAngularVelocityShort.z);
                        rbAngularVelocity.x = ConvertShort2Float(rbAngularVelocityShort.x);
                        rbAngularVelocity.y = ConvertShort2Float(rbAngularVelocityShort.y);
                        rbAngularVelocity.z = ConvertShort2Float(rbAngularVelocityShort.z);
                    }
                    else
                        stream.Serialize(ref rbAngularVelocity);


                    // Not gated by relCorrect; with velocity smoothing off, angular velocity is
                    // always set directly.
                    if(USE_SMOOTH && USE_SMOOTH_VELOCITY)
                    {
                        rigidbodyAngularVelocityValue = rbAngularVelocity;
                        rigidbodyAngularVelocityOldValue = observedRigidbody.angularVelocity;
                        UpdateTimes(ref  rigidbodyAngularVelocityTime,   ref rigidbodyAngularVelocitySmooth);
                    }
                    else
                        observedRigidbody.angularVelocity = rbAngularVelocity;
                }
                if((syncFlags & SYNC_RB_POS) == SYNC_RB_POS)
                {
                    if((syncFlags & RB_POS_PACKED) == RB_POS_PACKED)
                    {
                        stream.Serialize(ref rbPositionShort.x);
                        stream.Serialize(ref rbPositionShort.y);
                        stream.Serialize(ref rbPositionShort.z);
                        rbPosition.x = ConvertShort2Float(rbPositionShort.x);
                        rbPosition.y = ConvertShort2Float(rbPositionShort.y);
                        rbPosition.z = ConvertShort2Float(rbPositionShort.z);
                    }
                    else
                        stream.Serialize(ref rbPosition);

                    if(relT)
                    {
                        rbPosition += relT.position;
                    }

                    if(relCorrect)
                    {
                        if(USE_SMOOTH)
                        {
                            rigidbodyPositionValue = rbPosition;
                            rigidbodyPositionOldValue = observedRigidbody.position;
                            UpdateTimes(ref rigidbodyPositionTime, ref rigidbodyPositionSmooth);
                    
                            // Applied through MovePosition, the same call LateUpdate uses when
                            // blending rigidbody position.
                            if(USING_RELATIVE)
                                observedRigidbody.MovePosition(rbPosition);
                        }
                        else
                            observedRigidbody.MovePosition(rbPosition);
                    }
                }
                if((syncFlags & SYNC_RB_ROT) == SYNC_RB_ROT)
                {
                    if((syncFlags & RB_ROT_PACKED) == RB_ROT_PACKED)
                    {
                        stream.Serialize(ref rbRotationShort.w);
                        stream.Serialize(ref rbRotationShort.x);
                        stream.Serialize(ref rbRotationShort.y);
                        stream.Serialize(ref rbRotationShort.z);
                        rbRotation.w = ConvertShort2Float(rbRotationShort.w);
                        rbRotation.x = ConvertShort2Float(rbRotationShort.x);
                        rbRotation.y = ConvertShort2Float(rbRotationShort.y);
                        rbRotation.z = ConvertShort2Float(rbRotationShort.z);
                    }
                    else
                        stream.Serialize(ref rbRotation);
                    
                    if(USE_SMOOTH)
                    {
                        rigidbodyRotationValue = rbRotation;
                        rigidbodyRotationOldValue = observedRigidbody.rotation;
                        UpdateTimes(ref rigidbodyRotationTime, ref rigidbodyRotationSmooth);
                    }
                    else
                        observedRigidbody.rotation = rbRotation;
                }

                if((syncFlags & SYNC_CUSTOM) == SYNC_CUSTOM)
                {
                    customDataHandler(stream, info);
                }
            }

            // With smoothing off, the rigidbody's pose is copied onto its Transform right after a
            // received position or rotation, so the Transform shows the received values too.
            if(observedRigidbody != null && !USE_SMOOTH)
            {
                if((syncFlags & SYNC_RB_POS) == SYNC_RB_POS)
                    observedRigidbody.transform.position = observedRigidbody.position;
                if((syncFlags & SYNC_RB_ROT) == SYNC_RB_ROT)
                    observedRigidbody.transform.rotation = observedRigidbody.rotation;
            }
        }
    }

    /// <summary>
    /// Measures time since this field's previous value and folds it into smooth. After a reset
    /// (time 0), smooth is 0 and the field snaps. A value 0.1 s later gives smooth 0.16. From 0.16,
    /// a new sample of 0.32 gives 0.16 * 0.98 + 0.32 * 0.02 = 0.1632.
    /// </summary>
    void UpdateTimes(ref float time, ref float smooth)
    {
        if(time == 0)
            smooth = 0;
        else
        {
            float s = (Time.realtimeSinceStartup - time) * SMOOTH_TIME_K;
                
            if(smooth == 0)
                smooth = s;
            else
                smooth = smooth * (1 - NEW_SMOOTH_WEIGHT) + s * NEW_SMOOTH_WEIGHT;
        }
        
        // Stamped after the interval is measured, so the next call measures from this arrival.
        time = Time.realtimeSinceStartup;
    }

    /// <summary>
    /// Runs only on remote copies with smoothing on and not skipping. Each field that has received
    /// a value is blended from OldValue to Value by GetK, and positions are left alone during the
    /// relative window.
    /// </summary>
    public void LateUpdate()
    {
        if(USE_SMOOTH && !isMine && !SkippingSync)
        {
            if(observedTransform)
            {
                if(transformPositionTime != 0 && !USING_RELATIVE)
                    observedTransform.position = Vector3.Lerp(transformPositionOldValue, transformPositionValue, GetK(transformPositionTime, transformPositionSmooth));

                if(transformRotationTime != 0)
                    observedTransform.rotation = Quaternion.Lerp(transformRotationOldValue, transformRotationValue, GetK(transformRotationTime, transformRotationSmooth));
            }

            if(observedRigidbody)
            {
                if(rigidbodyPositionTime != 0 && !USING_RELATIVE)
                    observedRigidbody.MovePosition(Vector3.Lerp(rigidbodyPositionOldValue, rigidbodyPositionValue, GetK(rigidbodyPositionTime, rigidbodyPositionSmooth)));

                if(rigidbodyRotationTime != 0)
                    observedRigidbody.MoveRotation(Quaternion.Lerp(rigidbodyRotationOldValue, rigidbodyRotationValue, GetK(rigidbodyRotationTime, rigidbodyRotationSmooth)));

                if(ZERO_VELOCITY)
                {
                    observedRigidbody.velocity = Vector3.zero;
                    observedRigidbody.angularVelocity = Vector3.zero;
                }
                else
                if(USE_SMOOTH_VELOCITY)
                {
                    if(rigidbodyVelocityTime != 0 && !USING_RELATIVE)
                        observedRigidbody.velocity = Vector3.Lerp(rigidbodyVelocityOldValue, rigidbodyVelocityValue, GetK(rigidbodyVelocityTime, rigidbodyVelocitySmooth));
                
                    if(rigidbodyAngularVelocityTime != 0)
                        observedRigidbody.angularVelocity = Vector3.Lerp(rigidbodyAngularVelocityOldValue, rigidbodyAngularVelocityValue, GetK(rigidbodyAngularVelocityTime, rigidbodyAngularVelocitySmooth));
                }
            }
        }
    }

    /// <summary>
    /// Returns the fraction of the blend elapsed since the value arrived, clamped to [0, 1]: 0.08 s
    /// into a 0.16 s smooth gives 0.5, and anything past 0.16 s gives 1. A smooth of zero or less
    /// returns 1, so the target is used at once.
    /// </summary>
    float GetK(float time, float smooth)
    {
        if(smooth <= 0)
            return 1;

        return Mathf.Clamp01((Time.realtimeSinceStartup - time) / smooth);
    }
   
    /// <summary>
    /// Set when a relative update is received; USING_RELATIVE compares realtime against it.
    /// </summary>
    float relativeEndTime = 0;
    /// <summary>
    /// Recorded on every serialize call and read by ping.
    /// </summary>
    NetworkPlayerEx sender;

    /// <summary>
    /// Fixed point with 8 fractional bits: multiplies by 256 and truncates toward zero, so 3.14159
    /// becomes 804 and decodes as 3.140625. Callers pack only axes under 128, which keeps the
    /// result inside a short.
    /// </summary>
    public static short ConvertFloat2Short(float val)
    {
        val *= FACTOR_S;
        return (short)val;
    }
    
    public static float ConvertShort2Float(short val)
    {
        return (float)val / FACTOR_S;
    }

    /// <summary>
    /// Fixed point with 3 fractional bits: multiplies by 8 and truncates toward zero, so 1.3
    /// becomes 10 (1.25) and -0.1 becomes 0. Callers use it only for axes under 16, which keeps the
    /// result inside a signed byte.
    /// </summary>
    public static sbyte ConvertFloat2Byte(float val)
    {
        val *= FACTOR_B;
        return (sbyte)val;
    }
    
    public static float ConvertByte2Float(sbyte val)
    {
        return (float)val / FACTOR_B;
    }

    /// <summary>
    /// FACTOR_S and FACTOR_B equal 2 raised to these values: 256 and 8.
    /// </summary>
    const int SHORT_PRECISION = 8;
    const sbyte BYTE_PRECISION = 3;
    const short FACTOR_S = 256;
    const sbyte FACTOR_B = 8;

    /// <summary>
    /// Network timestamp of the most recently read message, compared with info.timestamp on each
    /// read.
    /// </summary>
    double lastTimeReceived = 0;
    /// <summary>
    /// Static, so one setting applies to every DataSync instance.
    /// </summary>
    public static bool discardOldMessages = false;
}
