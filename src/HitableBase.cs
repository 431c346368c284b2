/*
 * Tracks the hitpoints of a networked object, turns incoming hits into damage, and reacts to the
 * change once per frame. Hit runs the self-hit, repeated-hit, own-melee and friendly-fire checks,
 * then the Filters delegates, then HitInternal, which applies damage only on the owning client and
 * marks the hit as queued. Update compares current hitpoints with the previous frame's value to
 * raise Damaged and Killed, play sounds and show the health bar. It then either destroys the dead
 * object after a delay or hides it in place. Hitpoints, the queued flags and invincibility state
 * travel through OnSerializeNetworkViewEx, so other clients run the same Update reactions from the
 * owner's values.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[RequireComponent(typeof(Volumer))]
[AddComponentMenu("AtmoGameplay/HitableBase")]
public class HitableBase : BaseProp, VisibilityHandler
{
    /// <summary>
    /// Checked in order inside Hit; the first delegate that returns true ends the hit with zero
    /// damage, and null entries are skipped. Each delegate may rewrite the source, blocked and
    /// doDamageEffect by reference, and later delegates and HitInternal see those changes.
    /// </summary>
    public List<HitFilterHandler> Filters = new List<HitFilterHandler>();
    #region Events
    /// <summary>
    /// Raised at the end of Hit with the result by reference, so handlers can change what Hit
    /// returns.
    /// </summary>
    public event HitHandler Hitted;
    /// <summary>
    /// Raised from Update rather than from Hit, with the hitpoint loss since the previous frame and
    /// the pending pain flag.
    /// </summary>
    public event DamageHandler Damaged;
    /// <summary>
    /// Raised from Update when a change or a queued hit is handled while hitpoints are exactly
    /// zero.
    /// </summary>
    public event KillHandler Killed;
    #endregion

    /// <summary>
    /// Never changed in the shown code; while true, Hit drops hits whose sender is this object's
    /// NetInstance or MapItem parent.
    /// </summary>
    private bool ignoresSelfHits = true;
    #region Member variables
    private float currentHitpoints;
    /// <summary>
    /// Hitpoints at the end of the previous Update; Update subtracts the current value from it to
    /// get that frame's damage.
    /// </summary>
    private float lastHitpoints;
    /// <summary>
    /// Set by HitInternal for every hit on a living owned object, including hits absorbed by
    /// invincibility, and cleared by Update once reported; serialized so other clients report the
    /// hit too.
    /// </summary>
    private bool damaged;
    /// <summary>
    /// Set by HitInternal with probability painChance or painChanceJumpKill, consumed and cleared
    /// by Update.
    /// </summary>
    private bool painRequest;
    public bool allowJumpDamage = true;
    /// <summary>
    /// Chosen in Awake: true when no MapItem parent exists, and then the dead object is
    /// network-destroyed instead of hidden.
    /// </summary>
    private bool destroyAfterKill;
    public bool hideAfterKill = false;
    /// <summary>
    /// Accumulates frame time while the object is dead and destroyAfterKill is set.
    /// </summary>
    private float destroyTimer = 0f;
    public string damagedParticles = null;
    public AudioClip[] audioDamaged;    //usually there is just one, but we can have some variety
    public AudioClip[] audioKilled;     //usually there is just one, but we can have some variety
    /// <summary>
    /// Realtime before which no new pain clip starts; set to the start time plus the clip length so
    /// pain sounds do not overlap.
    /// </summary>
    private float nextDamagedTime;
    /// <summary>
    /// Negative means nothing saved; when zero or more, Restore uses it instead of StartHitPoints.
    /// </summary>
    [HintNoSerializedOnMap]
    [HideInInspector]
    public float savedHitpoints = -1;   // used for respawning after flying fox

    #endregion Member variables
    /// <summary>
    /// False only for a dead object that has hideAfterKill set.
    /// </summary>
    public bool CanBeVisible()
    {
        return (Alive || !hideAfterKill);
    }
    /// <summary>
    /// Update raises this to the length of any kill clip it plays, so the value only grows and the
    /// sound can finish before Net.Destroy.
    /// </summary>
    public float destroyDelayAfterKill = 1.0f;    //just enough to give some space to kill sounds

    /// <summary>
    /// Compared against Random.value in HitInternal; 1 requests pain on every hit that does damage
    /// effects.
    /// </summary>
    public float painChance = 1.0f;             // change of painfull killed
    /// <summary>
    /// Used instead of painChance only when the hit data is exactly "jump".
    /// </summary>
    public float painChanceJumpKill = 1.0f;     // change of painfull killed

    /// <summary>
    /// Subclasses override this; a negative value makes IsInvincibleForever true and makes
    /// StartHitPoints fall back to 100.
    /// </summary>
    protected virtual float GetStartHitpoints()  // - means always invincible
    {
        return -1;
    }

    #region Invincibility management

    /// <summary>
    /// Gates both timed invincibility and the invincibility particle effect in Update; serialized
    /// from the owner.
    /// </summary>
    private bool invincibilityAllowed = false;
    /// <summary>
    /// Map.WorldTime at which timed invincibility ends; zero means none.
    /// </summary>
    private float invincibleEndTime = 0;
    /// <summary>
    /// Smoothed effect alpha, eased toward its target each Update.
    /// </summary>
    float invincibleAlpha = 0;
    GameObject invincibleParticlesInstance;
    /// <summary>
    /// Lowest material alpha found in the effect when it is created; scales every alpha written
    /// later.
    /// </summary>
    float invincibleParticlesStartAlpha;

    public bool InvincibilityAllowed
    {
        get
        {
            return invincibilityAllowed;
        }
        // Only the owner may change it; switching it off also clears the end time, so an old
        // window cannot resume when it is switched back on.
        set
        {
            if (!this.isMine)
            {
                DebugEx.LogWarning("Trying to set invincible a hitable that is not mine", this);
                return;
            }
            invincibilityAllowed = value;
            if (!invincibilityAllowed) invincibleEndTime = 0;
        }
    }
    
    /// <summary>
    /// Extends but never shortens the window: with the end at 10 and WorldTime at 8, time 3 moves
    /// the end to 11, while time 1 leaves it at 10. Does nothing unless the caller owns the object
    /// and invincibility is allowed.
    /// </summary>
    public void MakeInvincible(float time)
    {
        if (!this.isMine)
        {
            DebugEx.LogWarning("Trying to make invincible a hitable that is not mine", this);
            return;
        }
        if (invincibilityAllowed)
        {
            if (MapTime.IsReady)
            {
                invincibleEndTime = Mathf.Max(invincibleEndTime, Map.WorldTime + time);
            }
            else
            {
                DebugEx.LogError("Trying to MakeInvincible, but the time is not ready yet.");
            }
        }
    }

    public bool IsInvincibleByTime
    {
        get
        {
            // Also requires Alive, so a dead object is never reported as invincible by time.
            return (invincibilityAllowed) && Alive && (Map.WorldTime < invincibleEndTime);
        }
    }

    public bool IsInvincibleForever
    {
        get
        {
            // Depends only on the subclass start value, so it cannot be switched at runtime here.
            return GetStartHitpoints() < 0;
        }
    }

    public bool IsInvincible
    {
        get
        {
            // HitInternal checks this after the damaged flag has already been set.
            return IsInvincibleForever || IsInvincibleByTime;
        }
    }
    #endregion

    /// <summary>
    /// Static and false; when set, reads and writes of hitpoints are reported to Watcher, but only
    /// for the component on the local player's last spawned character.
    /// </summary>
    static bool WATCH_HITPOINTS = false;
    /// <summary>
    /// All hitpoint access in this class goes through here so the watch hook sees every change.
    /// </summary>
    private float CurrentHitPoints
    {
        get
        {
            if (WATCH_HITPOINTS)
                if (isMine)
                    if (NetPlayer.MyLastSpawn)
                        // "playermon" is the one i'm watching on my client pc
                        if (NetPlayer.MyLastSpawn.GetComponent<CharacterBehaviour>() == GetComponent<CharacterBehaviour>())
                            Watcher.Check("currentHitpoints", currentHitpoints, GetInstanceID());

            return currentHitpoints;
        }
        set
        {
            if (WATCH_HITPOINTS)
                if (isMine)
                    if (NetPlayer.MyLastSpawn)
                        // "playermon" is the one i'm watching on my client pc
                        if (NetPlayer.MyLastSpawn.GetComponent<CharacterBehaviour>() == GetComponent<CharacterBehaviour>())
                            Watcher.Update("currentHitpoints", value, GetInstanceID());

            currentHitpoints = value;
        }
    }

    Respawn respawn; // for getting notified when respawning
    MapItem mi; // for notifying visibility update

    #region Public properties
    public float Hitpoints
    {
        get
        {
            return CurrentHitPoints;
        }
        // Only changes a living object and ignores zero or negative values, so it can neither
        // revive nor kill. The value is capped at the start value: with a start of 100, setting
        // 130 gives 100, and setting 40 lowers hitpoints to 40.
        set
        {
            // reduce only!
            if (Alive) // dead enemies don't get resurrection (because of triggers based on "all enemies deads") (e.g[ Mission8 controller])
                if (value > 0)
                {
                    CurrentHitPoints = Mathf.Min(value, StartHitPoints);
                }
        }
    }
    public float StartHitPoints
    {
        get
        {
            // -1 is invincible, so we return a default value for this case
            return GetStartHitpoints() < 0 ? 100 : GetStartHitpoints();
        }
    }
    // Save hitpoints (for tumbling)
    public void SaveHitpoints()
    {
        // The next Restore picks this value up instead of the start value.
        savedHitpoints = CurrentHitPoints;
    }

    public bool Alive
    {
        get
        {
            // Hits clamp hitpoints at 0, so zero is the dead state.
            return CurrentHitPoints > 0;
        }
    }

    public bool DamagedQueued
    {
        get
        {
            // True from a hit in HitInternal, or from a received network update, until the next
            // Update reports it.
            return damaged;
        }
    }
    #endregion Public properties

    #region Unity methods
    protected override void Awake()
    {
        base.Awake();

        // Sets hitpoints before the lookups below, so the object counts as alive from Awake on.
        CurrentHitPoints = StartHitPoints;

        mi = MapItem.FindInParents(gameObject);

        // An object without a MapItem parent is destroyed when killed; one inside a map item stays
        // and is restored on respawn.
        destroyAfterKill = mi == null;

        respawn = GetComponent<Respawn>();
        if (respawn)
        {
            // Lets a dead map item be restored when its Respawn component fires.
            respawn.Respawned += OnRespawn;
        }

        Net.EnsureObserverdByReliable(this);
    }

    Gravitable gravitable;
    Rigidbody rb;

    void Start()
    {
        // Runs before rb is cached, so this first Restore leaves velocity alone.
        Restore();
        gravitable = GetComponent<Gravitable>();
        rb = GetComponent<Rigidbody>();
    }

    /// <summary>
    /// Also reached by BroadcastMessage from OnRespawn, which calls Restore on every component of
    /// the object and its children.
    /// </summary>
    public void Restore()
    {
        // For example, a saved value of 45 restores to 45, while the default -1 restores to the
        // start value.
        CurrentHitPoints = savedHitpoints < 0 ? StartHitPoints : savedHitpoints;

        // Resets the baseline so the next Update does not read the restore itself as a change.
        lastHitpoints = CurrentHitPoints;
        destroyTimer = 0;
        // Clears the repeated-hit memory so hits after a restore are not dropped as repeats.
        ignores.Clear();
        if (this.isMine) // only the one owning it
        {
            // The end time is cleared first because MakeInvincible only extends; the three seconds
            // then take effect only if invincibility is allowed.
            invincibleEndTime = 0;
            if (Rulebook.GameMode != GameMode.CC)
            {
                MakeInvincible(3);
            }
        }
        // Makes the next Update refresh map-item visibility even when the alive state matches
        // lastAlive.
        forceVisibilityUpdate = true;
        lastAlive = true;
        if (rb)
            if (!rb.isKinematic)
                rb.velocity = Vector3.zero;
    }

    void OnRespawn()
    {
        // Restores only objects that stay after death and are currently dead.
        if (!destroyAfterKill)
            if (!Alive)
                gameObject.BroadcastMessage("Restore");
    }
    #endregion Unity methods
    private bool forceVisibilityUpdate = false;
    private bool lastAlive;
    /// <summary>
    /// Runs in order: invincibility effect, damage and kill reactions, then destroy or hide
    /// handling, and finally recording the alive state.
    /// </summary>
    void Update()
    {
        // Update invincible particles
        if (invincibilityAllowed)
        {
            // Creates the effect lazily; if the resource is missing, creation is tried again every
            // frame.
            if (invincibleParticlesInstance == null)
            {
                GameObject go = AtmoResources.Get("p_invincible");
                if (go != null)
                {
                    invincibleParticlesInstance = (GameObject)Instantiate(go, transform.position, transform.rotation);
                    invincibleParticlesInstance.transform.parent = transform;
                    invincibleParticlesStartAlpha = 1;

                    // This unites UV and alpha animations
                    foreach (Renderer r in invincibleParticlesInstance.GetComponentsInChildren<Renderer>(true))
                    {
                        // find the least minimum alpha
                        foreach (Material m in r.sharedMaterials)
                        {
                            // Starting from 1, keeps the smallest alpha over all shared materials
                            // of all child renderers.
                            invincibleParticlesStartAlpha = Mathf.Min(m.color.a, invincibleParticlesStartAlpha);
                        }
                    }
                }
            }
            if (invincibleParticlesInstance)
            {
                float newInvincibleAlpha = 0;
                // Only timed invincibility shines; objects that are invincible forever keep a
                // target of 0.
                if (IsInvincibleByTime && !IsInvincibleForever)
                {
                    // shine while being invincible 
                    float timeToGo = invincibleEndTime - Map.WorldTime;

                    float maxV = 1.0f;
                    float minV = 0.8f;
                    // With 0.5 s left: 0.5 × 0.8 + 0.2 = 0.6. One second or more gives 1.0, and
                    // just before the end it gives 0.2. Once the window ends, the target drops to
                    // 0.
                    newInvincibleAlpha = Mathf.Clamp01(timeToGo / maxV) * minV + (1 - minV);
                }

                // Eases toward the target at a rate of eight times the frame time, so the fade is
                // smooth rather than a jump.
                invincibleAlpha = Mathf.Lerp(invincibleAlpha, newInvincibleAlpha, TimeEx.UpdateDeltaTime * 8);
                // Below 0.01 the effect's mesh renderer and light are switched off and no alphas
                // are written.
                bool visibleInvincible = invincibleAlpha > 0.01f;

                // set visibility of some particle systems (bubbles, inner stuff)
                MeshRenderer mr = (MeshRenderer)invincibleParticlesInstance.GetComponentInChildren(typeof(MeshRenderer));
                if (mr)
                {
                    mr.enabled = visibleInvincible;
                }
                // set visibility of weapon ray light
                Light light = invincibleParticlesInstance.light;

                if (light)
                    light.enabled = visibleInvincible;

                if (visibleInvincible)
                {
                    // apply alpha to different materials of the particle systems
                    float f = Mathf.Clamp01(invincibleAlpha) * invincibleParticlesStartAlpha;
                    foreach (Renderer r in invincibleParticlesInstance.GetComponentsInChildren<Renderer>(true))
                    {
                        // A renderer with a UvAnimation gets the alpha on that script's material;
                        // any other renderer gets it on each of its materials.
                        UvAnimation uva = r.GetComponentInChildren<UvAnimation>();
                        if (uva) // set alpha on the one with the animation script
                        {
                            Color c = uva.mMaterial.color;
                            c.a = f;
                            uva.mMaterial.color = c;
                        }
                        else
                        {
                            // Unlike the shared materials read when the effect was created,
                            // materials gives this renderer its own copies, so other users of the
                            // material keep their colour.
                            foreach (Material m in r.materials)
                            {
                                Color c = m.color;
                                c.a = f;
                                m.color = c;
                            }
                        }
                    }
                }
            }
        }

        // messages
        float damage = -(CurrentHitPoints - lastHitpoints);
        // Damage is the loss since the previous frame: 80 last frame and 30 now gives 50, and a
        // heal gives a negative value.
        lastHitpoints = CurrentHitPoints;
        // Also runs for a queued hit that changed nothing, such as one absorbed by invincibility,
        // so Damaged still fires with a damage of 0.
        if (damage > 0 || damaged)
        {
            if (Damaged != null)
                Damaged(damage, painRequest);

            // Check if Killed audio fx are supported
            bool playsKilledFx = false;
            // Hits clamp to exactly 0, so equality identifies the dead state here.
            if (CurrentHitPoints == 0)
            {
                if (Killed != null)
                    Killed();

                // play the epic metal kill sound when an object is smashed!
                if (audio && audioKilled != null && audioKilled.Length > 0)
                {
                    AudioClip ac = audioKilled[UnityEngine.Random.Range(0, audioKilled.Length)];
                    if (ac)
                    {
                        // Keeps the object alive at least as long as the chosen kill clip.
                        destroyDelayAfterKill = Mathf.Max(destroyDelayAfterKill, ac.length);
                        AudioEx.PlayOneShot(audio, ac);
                        playsKilledFx = true;
                    }
                }
            }

            // Pain is skipped once dead and, because of playsKilledFx, in the same frame as a kill
            // sound.
            if (painRequest && audio && Alive) //as long as the object is not dead, it will play pain (not only once)
                if (audioDamaged != null && audioDamaged.Length > 0)
                {
                    if (Time.realtimeSinceStartup > nextDamagedTime)
                        if (!playsKilledFx) // don't play pain fx on kill fx
                        {
                            DebugEx.DropText(gameObject, "* * * PAIN * * *");

                            AudioClip ac = audioDamaged[UnityEngine.Random.Range(0, audioDamaged.Length)];
                            if (ac)
                            {
                                nextDamagedTime = Time.realtimeSinceStartup + ac.length;
                                AudioEx.PlayOneShot(audio, ac);
                            }
                        }
                }

            // Show health bar
            HealthBar hb = GetComponent<HealthBar>();
            // The health bar is never shown for objects that are invincible forever.
            if (hb && !IsInvincibleForever)
                hb.Show();

            DebugEx.DropText(this.gameObject, "" + (int)Mathf.Round(damage));
            // Clearing both flags means each queued hit is reported once.
            damaged = false;
            painRequest = false;

        }

        // Dying control
        if (destroyAfterKill)
        {
            if (!Alive)
            {
                destroyTimer += UnityEngine.Time.deltaTime;
                // Every client counts the delay, but only the owner issues the network destroy.
                if (destroyTimer > destroyDelayAfterKill)
                    if (this.isMine)
                        Net.Destroy(gameObject);
            }

        }
        else
            if (hideAfterKill)
            {
                // vanish; no rigidbodies; but not invincible
                bool alive = Alive;
                // MapItem visibility is refreshed only when the alive state flips or a restore
                // forced it.
                if (alive != lastAlive || forceVisibilityUpdate)
                {
                    if (mi)
                    {
                        mi.UpdateVisibility();
                    }
                    forceVisibilityUpdate = false;
                }
                // A dead hidden object stops colliding solidly, stops simulating and loses
                // gravity; all of this reverses when it is alive again.
                if (collider)
                    collider.isTrigger = !alive;

                if (rb)
                    rb.isKinematic = !alive;

                if (gravitable)
                    gravitable.useGravity = alive;
            }

        // Recorded after the hide logic so the next frame can detect a flip.
        lastAlive = Alive;
    }

    public void RepositionParticles(Vector3 position)
    {
        if (invincibleParticlesInstance)
            invincibleParticlesInstance.transform.position = position;
    }
    #region Serialize
    /// <summary>
    /// The same calls write or read depending on the stream direction, so the field order must
    /// match on both ends; hitpoints go through a local because a property cannot be passed by
    /// reference.
    /// </summary>
    public override void OnSerializeNetworkViewEx(BitStreamEx stream, NetworkMessageInfoEx info)
    {
        float hp = CurrentHitPoints;
        stream.Serialize(ref hp);
        CurrentHitPoints = hp;

        stream.Serialize(ref this.damaged);
        stream.Serialize(ref this.painRequest);
        stream.Serialize(ref this.invincibilityAllowed);
        stream.Serialize(ref this.invincibleEndTime);

    }
    #endregion Serialize

    #region Hit Mechanics
    /// <summary>
    /// Last time and data seen from one sender, used to drop repeated hits.
    /// </summary>
    public struct IgnoreHitInfo
    {
        public float time;
        public string data;
    }
    /// <summary>
    /// Keyed by the sending component and cleared on Restore.
    /// </summary>
    Dictionary<MonoBehaviour, IgnoreHitInfo> ignores = new Dictionary<MonoBehaviour, IgnoreHitInfo>();
    /// <summary>
    /// A dropped hit returns an all-zero result, with no impulse.
    /// </summary>
    public HitResultInfo Hit(HitSourceInfo source)
    {
        HitResultInfo result;
        result.damage = 0;
        result.impulse = 0;
        result.killed = false;
        result.blocked = false;
        result.score = 0;

        // distance projectiles and others do not hit themselves
        if (ignoresSelfHits)
            if (source.sender != null)
                if (source.sender == NetInstance.FindInParents(gameObject) // future source.sender is MonoBehavior : )
                    || source.sender == MapItem.FindInParents(gameObject)) // WARNING
                    return result;

        // Only senders whose data contains "HG" are tracked for repeats.
        if (source.data.Contains("HG"))
        {
            if (source.sender != null)
            {
                // dual hitgens: it somehow calls Hit() twice. 
                // To avoid it to be counted twice, we skip a second hit if it has been done with the same data 
                // and the same hitgen (sender) in a very short time
                IgnoreHitInfo info;
                if (ignores.ContainsKey(source.sender))
                {
                    info = ignores[source.sender];
                    // A repeat with the same data within 2 s is dropped without refreshing the
                    // stored time: with hits from one sender at 0, 1 and 2 s, the hit at 1 s is
                    // dropped and the one at 2 s is accepted.
                    if (Time.time - info.time < 2.0f)
                        if (source.data == info.data)
                        {
                            return result;
                        }
                }
                info.data = source.data;
                info.time = Time.time;
                ignores[source.sender] = info;
            }
        }

        // Drops melee hits the object sends to itself.
        if (source.sender)
            if (source.sender.gameObject == gameObject)
                if (source.data.Contains("melee"))
                    return result;

        // Allies are ignored unless friendly fire is enabled; a hit with no sender skips this
        // check.
        if (source.sender)
            if (Afiliable.AreFriendly(this.gameObject, source.sender.gameObject) // no ff
                && !Rulebook.friendlyFireEnabled)
                return result;

        bool blocked = false;
        bool doDamageEffect = true;
        foreach (HitFilterHandler hf in Filters)
        {
            HitResultInfo hitResult;
            if (hf != null) // this might happen
                if (hf(ref source, ref blocked, ref doDamageEffect)) /// note we set value byRef!
                {
                    hitResult.damage = 0;
                    // A blocked hit turns its damage into extra impulse: damage 20 with impulse 3
                    // gives 3 + 20 × 5 = 103.
                    hitResult.impulse = source.impulse + (blocked ? source.damage * DAMAGE_TO_IMPULSE : 0);
                    hitResult.killed = false;
                    hitResult.blocked = blocked;
                    hitResult.score = 0;

                    return hitResult;
                }
        }

        // Runs only when no filter stopped the hit, using any source changes the filters made.
        HitResultInfo result2 = HitInternal(source, doDamageEffect); // hit => may set blocked on this
        // Always overwrites the result's blocked value with what the filters set.
        result2.blocked = blocked; // result of filters after the actual hit
        if (Hitted != null)
            Hitted(this, source, ref result2);

        return result2;
    }

    /// <summary>
    /// Multiplier from blocked damage to impulse, used by the filter path in Hit.
    /// </summary>
    public static float DAMAGE_TO_IMPULSE = 5.0f;

    /// <summary>
    /// Applies damage only on the owner and only to a living object; the impulse is passed through
    /// in every case.
    /// </summary>
    HitResultInfo HitInternal(HitSourceInfo source, bool doDamageEffect)
    {

        HitResultInfo result;
        result.damage = 0;
        result.impulse = source.impulse;
        result.killed = false;
        result.blocked = false;
        result.score = 0;

        if (!this.isMine)
        {
            DebugEx.LogWarning("Trying to hit a Hitable that is not mine: " + gameObject.name, this);
            return result;
        }

        // A dead object does not set the damaged flag, so later hits raise no events.
        if (CurrentHitPoints <= 0)
        {
            return result;
        }

        // Set before the invincibility check, so absorbed hits still reach Update.
        damaged = true;

        if (IsInvincible) // invincible
            return result;

        float damage;
        damage = source.damage;

        // -1 means insta kill
        if (damage < 0)
        {
            // A negative damage removes exactly the remaining hitpoints.
            damage = CurrentHitPoints;
        }

        if (doDamageEffect)
        {
            // 1) particle.
            float PC = source.data == "jump" ? painChanceJumpKill : painChance;
            // painRequest is only ever set here; Update clears it after playing pain.
            if (UnityEngine.Random.value < PC)
                painRequest = true;

            Vector3 center = gameObject.Center();

            // The value "none" turns off the hit particles; null or empty uses "p_damaged".
            if (damagedParticles != "none")
            {
                // The propper particle effect
                var p = String.IsNullOrEmpty(damagedParticles) ? "p_damaged" : damagedParticles;
                Vector3 directionToThem = ((source.position - center)).normalized;
                Vector3 up = -Gravitable.GetUsedGravity(gameObject).normalized;
                // Faces from the object's centre toward the hit position, with up taken opposite
                // the gravity acting on the object.
                Quaternion q = Quaternion.LookRotation(directionToThem, up); // not always up! it depends for gravity!
                MathfEx.SanityCheck(ref q, "HitableBase.damaged"); // sometimes it might happen! (invalid quaternion identity)

                Net.Instantiate(p, center, q);
            }
        } // if

        // real damage
        float oldHp = CurrentHitPoints;

        // With 30 hitpoints and 50 damage, hitpoints become 0, the reported damage is 30 and
        // killed is true.
        CurrentHitPoints = Mathf.Max(CurrentHitPoints - damage, 0);
        result.damage = -(CurrentHitPoints - oldHp);
        result.killed = oldHp != 0 && CurrentHitPoints == 0;
        return result;
    }

    // explicitly returns hitpoints to maximum (no effect on death objects)
    public void RestoreHitpoints()
    {
        // Dead objects are left dead; only a living object is topped up to the start value.
        if (Alive)
        {
            CurrentHitPoints = StartHitPoints;
        }
    }

    /// <summary>
    /// Sends the kill through Hit with no sender, so the sender checks are skipped, but filters and
    /// invincibility can still stop it.
    /// </summary>
    public void AutoKill()
    {
        HitSourceInfo source;
        source.damage = -1;
        source.data = "autokill";
        source.impulse = 0;
        source.position = transform.position;
        source.sender = null;
        Hit(source);
    }
    #endregion

    #region Material checking (code from WaterFX)
    void OnCollisionEnter(Collision collision)
    {
        // Collision damage is applied only by the owner, because HitInternal rejects other
        // clients.
        if (!isMine)
            return;

        // instant kill from WATER! :)
        Renderer r = collision.collider.renderer;
        // Touching a renderer whose material is tagged instant_kill sends a full-health kill.
        if (r && MaterialRegister.GetTagData(r.sharedMaterial).tag == MaterialTag.instant_kill)
        {
            HitSourceInfo source;
            source.damage = -1; // queue impulses
            source.data = "material";
            source.impulse = 0;
            source.position = transform.position;
            source.sender = null;
            Hit(source);
        }
    }

    // to be accurate, because we dont get enter/exit consistently
    void OnCollisionStay(Collision collision)
    {
        if (!isMine)
            return;

        Renderer r = collision.collider.renderer;
        // Fires every physics step while in contact, so medium (50) and low (20) damage repeats
        // until the object dies or invincibility or filters stop it.
        if (r && MaterialRegister.GetTagData(r.sharedMaterial).tag == MaterialTag.medium_damage)
        {
            HitSourceInfo source;
            source.damage = 50; // queue impulses
            source.data = "material";
            source.impulse = 0;
            source.position = transform.position;
            source.sender = null;
            Hit(source);
        }
        else
            if (r && MaterialRegister.GetTagData(r.sharedMaterial).tag == MaterialTag.low_damage)
            {
                HitSourceInfo source;
                source.damage = 20; // queue impulses
                source.data = "material";
                source.impulse = 0;
                source.position = transform.position;
                source.sender = null;
                Hit(source);
            }
    }

    #endregion Material checking RPC
    #region Healing
    /// <summary>
    /// The data is an integer amount; the Hitpoints setter caps it at the start value. For example,
    /// with a start of 100, 90 hitpoints and a heal of 25: hitpoints become 100, 10 is applied and
    /// 15 is sent back to the sender as AddHP. On a dead object nothing applies and all 25 is
    /// returned.
    /// </summary>
    void Heal(Net.RemoteData rd)
    {
        int heal = 0;
        if (int.TryParse(rd.data, out heal))
        {
            float old_hp = Hitpoints;
            Hitpoints += heal;
            float heal_done = Hitpoints - old_hp;
            int round_healed = (int)(heal - heal_done);
            if (round_healed > 0)
                Net.BroadcastRemoteMessage(rd.sender, "AddHP", "" + round_healed, false);
        }
        else
            DebugEx.LogError("Heal could not parse: " + rd.data);
    }
    #endregion Healing
}
