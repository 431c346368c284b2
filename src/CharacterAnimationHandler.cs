/*
 * Chooses and blends a character's animations each frame from its movement state, and gives other
 * code calls to start, query and stop animations by tag or by name. Each Play call picks a clip by
 * base, weapon and animation tag through the AnimationEventHandler held in aeh, and records the
 * clip it started in requestedAnim. UpdateInternal later keeps that clip while it plays and chains
 * a follow-up when it ends. Otherwise it falls through to death, rest, hanging, ladder, air,
 * landing, ground-move and idle choices. Aim blending runs for every character, but the
 * state-driven selection runs only for the local one (isMine). Most calls return null or false, or
 * do nothing, until aeh is assigned through Anim.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The required CharacterBehaviour is fetched and switched on in Start, and UpdateInternal does
/// nothing while it is missing.
/// </summary>
[RequireComponent(typeof(CharacterBehaviour))]
[AddComponentMenu("AtmoGameplay/Character Animation Handler")]
public class CharacterAnimationHandler : MonoBehaviour
{
    /// <summary>
    /// Profiling stamp whose Start and End calls bracket every Update call.
    /// </summary>
    private static Stamp updateStamp = Stamp.New("CharacterAnimationHandler.Update", true);

    public float maxFlySpeed = 10f;

    public float maxRunSpeed = 14f;

    /// <summary>
    /// Name of the clip last started through a Play method. An empty string means none is tracked.
    /// UpdateInternal clears it each update and puts it back only while the clip still plays.
    /// </summary>
    private string requestedAnim = string.Empty;

    /// <summary>
    /// Holds the requested clip that UpdateInternal found had stopped, for the one update in which
    /// that happened. It is reset to empty at the start of every update.
    /// </summary>
    private string lastEndedRequestedAnim = string.Empty;

    /// <summary>
    /// Current locomotion clip name, passed to and returned from aeh.UpdateMoveAnim on each move,
    /// fly or jump update.
    /// </summary>
    private string currentMoveAnim;

    /// <summary>
    /// Index passed along with currentMoveAnim. It is bumped by InvalidateCurrentMoveAnim and when
    /// a jump begins, so the move lookup sees a changed value.
    /// </summary>
    private int currentMoveIndex;

    [HideInInspector]
    public WeaponTag weapon;

    [HideInInspector]
    public WeaponTag shield;

    [HideInInspector]
    public string upper = string.Empty;

    [HideInInspector]
    private AnimationEventHandler aeh;

    private Hitable hitable;

    private CharacterBehaviour cb;

    private CharacterUserInput cui;

    private Rigidbody rb;

    private bool isMine;

    private Customizer customizer;

    /// <summary>
    /// Incremented on every PlayHit and passed to the hit lookup, so repeated hits give it a
    /// changing index.
    /// </summary>
    private int hitIndex;

    /// <summary>
    /// On-floor state from the previous full update. A jump_begin is chosen only when this is true
    /// and the character has just left the floor.
    /// </summary>
    private bool wasOnFloor;

    private Nick debugNick;

    /// <summary>
    /// Time.time of the last ResetHardTime call. For relaxTime seconds after it, idle selection
    /// prefers idle_hard and suppresses idle_weird.
    /// </summary>
    private float lastHardTime;

    public float relaxTime = 6f;

    /// <summary>
    /// Target weight for the requested complement animation. It is clamped to 1 after each lerp, so
    /// a value above 1 only makes the weight reach 1 sooner.
    /// </summary>
    public float blendWeight = 1.1f;

    /// <summary>
    /// Idle clip picked once the first time the rigidbody is found sleeping. It is reused on every
    /// later sleeping update.
    /// </summary>
    private AnimationData sleepingAnimData;

    /// <summary>
    /// Map.WorldTime of the last update in which a dance, social or taunt clip was playing. Zero
    /// means none has been seen.
    /// </summary>
    private float lastDancingTime;

    /// <summary>
    /// Number of updates skipped since the last full state update of the local character.
    /// </summary>
    private int framesSinceUpdated;

    /// <summary>
    /// Smoothed copies of the behaviour's strafe vectors. The aim blend weights are computed from
    /// these rather than from the raw vectors.
    /// </summary>
    private Vector3 visualAimForward;

    private Vector3 visualAimUp;

    /// <summary>
    /// Time.time before which no new idle_weird clip is tried.
    /// </summary>
    private float nextIdleWeirdTime;

    /// <summary>
    /// Empties the move clip name and changes the index, so the next UpdateMoveAnim call receives
    /// both as new inputs.
    /// </summary>
    public void InvalidateCurrentMoveAnim()
    {
        currentMoveAnim = string.Empty;
        currentMoveIndex++;
    }

    [HideInInspector]
    public BaseAnimationTag baseTag
    {
        get
        {
            if (customizer)
            {
                return customizer.BaseAnimationTag;
            }
            return BaseAnimationTag.none;
        }
    }

    public AnimationEventHandler Anim
    {
        get
        {
            return aeh;
        }
        set
        {
            aeh = value;
        }
    }

    /// <summary>
    /// Resets the hard-idle timer and the last-ended name. After this, idle selection treats the
    /// character as relaxed.
    /// </summary>
    private void Restore()
    {
        lastHardTime = 0f;
        lastEndedRequestedAnim = string.Empty;
    }

    /// <summary>
    /// Caches sibling components and records whether this object belongs to the local player.
    /// isMine gates the whole state-driven part of UpdateInternal and all dance requests.
    /// </summary>
    private void Start()
    {
        isMine = Net.IsMine(gameObject);
        cui = GetComponent<CharacterUserInput>();
        cb = GetComponent<CharacterBehaviour>();
        if ((bool)cb)
        {
            cb.enabled = true;
        }
        hitable = GetComponent<Hitable>();
        rb = base.rigidbody;
    }

    /// <summary>
    /// Stores the customizer and derives the weapon and shield tags from its current items. Each
    /// tag is none when no item is equipped. Aim clips are stopped when aim blending is on, so the
    /// next update rebuilds their weights from scratch.
    /// </summary>
    private void OnCustomized(Customizer customizer)
    {
        this.customizer = customizer;
        weapon = ((!customizer.CurrentWeapon) ? WeaponTag.none : customizer.CurrentWeapon.weaponTag);
        shield = ((!customizer.CurrentShield) ? WeaponTag.none : customizer.CurrentShield.weaponTag);
        if (DebugEx.AnimationAiming)
        {
            StopAimingAnimations();
        }
    }

    /// <summary>
    /// Stops every clip tagged aim or aim_180, whatever its weapon.
    /// </summary>
    private void StopAimingAnimations()
    {
        foreach (AnimationData data in aeh[AnimationTag.aim])
        {
            aeh.Stop(data.clip.name);
        }
        foreach (AnimationData data in aeh[AnimationTag.aim_180])
        {
            aeh.Stop(data.clip.name);
        }
    }

    /// <summary>
    /// Checks the tag against the currently equipped weapon.
    /// </summary>
    public bool HasTag(AnimationTag tag)
    {
        return HasTag(weapon, tag);
    }

    public bool HasTag(WeaponTag weaponTag, AnimationTag animationTag)
    {
        if ((bool)aeh)
        {
            return aeh.HasTag(weaponTag, animationTag);
        }
        return false;
    }

    /// <summary>
    /// Cross-fades a random clip for the tag and the current weapon.
    /// </summary>
    public AnimationState Play(AnimationTag tag)
    {
        return Play(weapon, tag);
    }

    public AnimationState PlayWithShield(AnimationTag animationTag)
    {
        return Play(shield, animationTag);
    }

    /// <summary>
    /// requestedAnim is overwritten only when a state comes back, so a failed lookup leaves the
    /// previously tracked clip in place.
    /// </summary>
    public AnimationState Play(WeaponTag weaponTag, AnimationTag animationTag)
    {
        if (aeh == null)
        {
            return null;
        }
        AnimationState result = aeh.CrossFade(aeh.GetRandomByTag(baseTag, weaponTag, animationTag));
        if (result == null)
        {
            return null;
        }
        requestedAnim = result.name;
        return result;
    }

    /// <summary>
    /// With duplicate set, the clip goes through CrossFadeQueued with a second argument of true
    /// instead of a plain CrossFade.
    /// </summary>
    public AnimationState Play(string animName, bool duplicate)
    {
        if (aeh == null)
        {
            return null;
        }
        AnimationState result = ((!duplicate) ? aeh.CrossFade(animName) : aeh.CrossFadeQueued(animName, true));
        if (result == null)
        {
            return null;
        }
        requestedAnim = result.name;
        return result;
    }

    public AnimationState Play(string animName)
    {
        return Play(animName, false);
    }

    /// <summary>
    /// Looks up a clip for the tag whose name contains animName, first with the current weapon and
    /// then with no weapon.
    /// </summary>
    public AnimationState Play(AnimationTag animationTag, string animName)
    {
        return Play(weapon, animationTag, animName, true);
    }

    /// <summary>
    /// Refused while the behaviour cannot trigger its weapon. When nothing matches, the search is
    /// retried once with WeaponTag.none. Passing false on that retry stops it from recursing again.
    /// </summary>
    private AnimationState Play(WeaponTag weaponTag, AnimationTag animationTag, string animName, bool tryWithNone)
    {
        if (aeh == null)
        {
            return null;
        }
        if (!cb.CanTriggerWeapon)
        {
            DebugEx.LogWarning("Cannot play custom animations right now.");
            return null;
        }
        AnimationData data = aeh.GetRandomContaining(baseTag, weaponTag, animationTag, animName);
        if (data == null)
        {
            if (tryWithNone && weaponTag != WeaponTag.none)
            {
                return Play(WeaponTag.none, animationTag, animName, false);
            }
            DebugEx.LogWarning("No animation found with: " + animName);
            return null;
        }
        return Play(data.clip.name, false);
    }

    /// <summary>
    /// Searches the dance, social and taunt lists in that order and plays the first clip whose name
    /// contains animName. For example, "wave" would match a clip named "social_wave_01".
    /// </summary>
    public bool PlayDance(string animName)
    {
        if (aeh == null)
        {
            return false;
        }
        List<AnimationData> anims = aeh[AnimationTag.dance];
        anims.AddRange(aeh[AnimationTag.social]);
        anims.AddRange(aeh[AnimationTag.taunt]);
        foreach (AnimationData data in anims)
        {
            if (data.clip.name.Contains(animName))
            {
                Play(data.clip.name);
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Starts the named clip through aeh.Play instead of a cross-fade. requestedAnim is set only if
    /// that call reports success.
    /// </summary>
    public bool PlayImmediatly(string animName)
    {
        if (aeh == null)
        {
            return false;
        }
        AnimationData animationData = aeh[animName];
        if (animationData == null)
        {
            return false;
        }
        if (!aeh.Play(animationData))
        {
            return false;
        }
        requestedAnim = animationData.clip.name;
        return true;
    }

    /// <summary>
    /// Same as the named version, but the clip is a random pick for the tag with the current base
    /// and weapon.
    /// </summary>
    public bool PlayImmediatly(AnimationTag tag)
    {
        if (aeh == null)
        {
            return false;
        }
        AnimationData data = aeh.GetRandomByTag(baseTag, weapon, tag);
        if (data == null)
        {
            return false;
        }
        if (!aeh.Play(data))
        {
            return false;
        }
        requestedAnim = data.clip.name;
        return true;
    }

    /// <summary>
    /// Does not call any play method. It only switches on the clip's state, rewinds it and sets its
    /// weight to 1. It returns true whenever aeh has data under the name, even if no state exists
    /// to change.
    /// </summary>
    public bool PlayImmediatlyEnabling(string animName)
    {
        if (aeh == null)
        {
            return false;
        }
        AnimationData animationData = aeh[animName];
        if (animationData == null)
        {
            return false;
        }
        AnimationState state = ((!aeh.Anim) ? null : aeh.Anim[animName]);
        if ((bool)state)
        {
            state.enabled = true;
            state.time = 0f;
            state.weight = 1f;
        }
        requestedAnim = animationData.clip.name;
        return true;
    }

    /// <summary>
    /// First asks for a hit clip that matches the direction, magnitude and current hitIndex. If
    /// there is none, it takes the first hit clip with no direction. The result is true when the
    /// cross-fade returned a state.
    /// </summary>
    public bool PlayHit(Vector3 direction, float magnitude)
    {
        hitIndex++;
        AnimationData animationData = null;
        if ((bool)aeh)
        {
            if (animationData == null)
            {
                animationData = aeh.GetByTagAndHandle(baseTag, weapon, AnimationTag.hit, magnitude, direction, hitIndex, true);
            }
            if (animationData == null)
            {
                animationData = aeh.GetFirstByTagDirection(baseTag, weapon, AnimationTag.hit, DirectionTag.none);
            }
        }
        if (animationData == null)
        {
            return false;
        }
        return Play(animationData.clip.name);
    }

    public bool IsPlaying(AnimationTag tag)
    {
        return (bool)aeh && aeh.IsPlaying(tag);
    }

    /// <summary>
    /// Checks only the tag of the tracked requested name, not whether that clip is still playing.
    /// </summary>
    public bool IsPlayingRequested(AnimationTag tag)
    {
        return (bool)aeh && aeh.IsTagged(requestedAnim, tag);
    }

    /// <summary>
    /// True while any death, stun, landing, dance, perk or sleep-related clip plays.
    /// </summary>
    public bool IsPlayingFreezeAnim()
    {
        return IsPlaying(AnimationTag.death) || IsPlaying(AnimationTag.customized) || IsPlaying(AnimationTag.land_hard) || IsPlaying(AnimationTag.stun) || IsPlaying(AnimationTag.dance) || IsPlaying(AnimationTag.social) || IsPlaying(AnimationTag.taunt) || IsPlaying(AnimationTag.perk) || IsPlaying(AnimationTag.perk_unstoppable) || IsPlaying(AnimationTag.sleep_begin) || IsPlaying(AnimationTag.sleeping) || IsPlaying(AnimationTag.waking_up);
    }

    public bool IsPlayingParry()
    {
        return IsPlaying(AnimationTag.parry_loop) || IsPlaying(AnimationTag.parry_once);
    }

    public bool IsPlayingShove()
    {
        return IsPlaying(AnimationTag.melee_shove);
    }

    public bool IsPlayingAttack()
    {
        return IsPlaying(AnimationTag.melee_attack) || IsPlaying(AnimationTag.ranged_attack);
    }

    public bool IsPlayingStun()
    {
        return IsPlaying(AnimationTag.stun) || IsPlaying(AnimationTag.melee_stun);
    }

    public bool IsPlayingUnstoppable()
    {
        return IsPlaying(AnimationTag.perk_unstoppable);
    }

    public bool IsPlayingDance()
    {
        return IsPlaying(AnimationTag.dance) || IsPlaying(AnimationTag.social) || IsPlaying(AnimationTag.taunt);
    }

    /// <summary>
    /// True whenever a requested clip name is tracked.
    /// </summary>
    public bool IsPlayingRequestedAnim
    {
        get
        {
            return requestedAnim != string.Empty;
        }
    }

    public string RequestedAnim
    {
        get
        {
            return requestedAnim;
        }
    }

    public string LastEndedRequestedAnim
    {
        get
        {
            return lastEndedRequestedAnim;
        }
    }

    /// <summary>
    /// Stops tracking the requested clip but leaves it playing.
    /// </summary>
    public void IgnoreRequestedAnim()
    {
        requestedAnim = string.Empty;
    }

    /// <summary>
    /// The state is disabled and rewound before Stop, so it starts from zero if it is enabled
    /// again. The name is cleared only when aeh and its Anim exist.
    /// </summary>
    public void StopRequestedAnim()
    {
        if ((bool)aeh && (bool)aeh.Anim)
        {
            AnimationState state = aeh.Anim[requestedAnim];
            if ((bool)state)
            {
                state.enabled = false;
                state.time = 0f;
            }
            aeh.Anim.Stop(requestedAnim);
            requestedAnim = string.Empty;
        }
    }

    /// <summary>
    /// Stops only states whose layer AnimationSync maps to a sync index of 0 or more. States on
    /// other layers keep playing.
    /// </summary>
    public void StopAll()
    {
        if ((bool)aeh && (bool)aeh.Anim)
        {
            foreach (AnimationState state in aeh.Anim)
            {
                if (AnimationSync.GetSyncIndex(state.layer) >= 0)
                {
                    aeh.Anim.Stop(state.clip.name);
                }
            }
            requestedAnim = string.Empty;
        }
    }

    /// <summary>
    /// Marks now as a hard moment, so idle_hard is preferred over idle_soft for relaxTime seconds.
    /// </summary>
    public void ResetHardTime()
    {
        lastHardTime = Time.time;
    }

    private void Print(string text)
    {
        if (DebugEx.DebugAnimNames)
        {
            GameObjectEx.PrintLn(gameObject, text);
        }
    }

    /// <summary>
    /// True for 0.2 seconds of world time after the last update that saw a dance, social or taunt
    /// clip. For example, with lastDancingTime 12.0 it holds until world time 12.2.
    /// </summary>
    public bool WasRecentlyDancing
    {
        get
        {
            return lastDancingTime != 0f && Map.WorldTime < lastDancingTime + 0.2f;
        }
    }

    private void Update()
    {
        updateStamp.Start();
        UpdateInternal();
        updateStamp.End();
    }

    /// <summary>
    /// Order matters. The dance timestamp, debug text and aim blending run for every character.
    /// Only the local character continues past the isMine check into throttled state selection.
    /// </summary>
    private void UpdateInternal()
    {
        if (!cb || !aeh)
        {
            return;
        }
        if (IsPlayingDance())
        {
            lastDancingTime = Map.WorldTime;
        }
        if (DebugEx.DebugAnimNames)
        {
            GameObjectEx.SetText(gameObject, string.Empty, Vector3.up);
            string text = "WrapMode: " + aeh.Anim.wrapMode + "\n";
            foreach (AnimationState state in aeh.Anim)
            {
                if (aeh.Anim.IsPlaying(state.name))
                {
                    string previous = text;
                    text = previous + state.name + " " + string.Format("{0:F2}", state.time) + " " + state.wrapMode + "\n";
                }
            }
            // Pads the text so the speed line does not jump around. For example, a WrapMode line
            // plus one playing clip ends in "\n", splits into 3 parts, and gets one more newline.
            string[] lines = text.Split('\n');
            for (int i = lines.Length; i < 4; i++)
            {
                text += "\n";
            }
            if ((bool)cb)
            {
                text = text + " MovingSpeed: " + string.Format("{0:F2}", cb.PlanarVelocity.magnitude) + "\n";
            }
            Print(text);
        }
        if ((bool)cb && (bool)customizer && DebugEx.AnimationAiming)
        {
            Vector3 aimForward = cb.strafeForward;
            Vector3 aimUp = cb.strafeUp;
            // The local third-person view follows the aim at rate 100, so with any frame time of
            // 0.01 s or more the lerp factor reaches 1 and the aim snaps. Other views use 10,
            // which at 0.016 s moves 16% of the way each frame.
            float aimLerpSpeed = ((isMine && !FollowCamera.UsingFirstPersonOn(base.transform)) ? 100f : 10f);
            // Snaps instead of lerping when either vector is shorter than 0.1. Lerping from a
            // near-zero vector would give an unusable direction.
            if (aimForward.sqrMagnitude < 0.01f || visualAimForward.sqrMagnitude < 0.01f)
            {
                visualAimForward = aimForward;
                visualAimUp = aimUp;
            }
            else
            {
                visualAimForward = Vector3.Lerp(visualAimForward, aimForward, aimLerpSpeed * TimeEx.UpdateDeltaTime);
                visualAimUp = Vector3.Lerp(visualAimUp, aimUp, aimLerpSpeed * TimeEx.UpdateDeltaTime);
            }
            if (visualAimForward.sqrMagnitude < 0.01f)
            {
                StopAimingAnimations();
            }
            else
            {
                DebugEx.Log(base.gameObject, string.Format("AIM BLENDING {0}", visualAimForward));
                List<AnimationData> aim180Anims = null;
                bool hasBaseSpecific = false;
                // When aim_180 is enabled, the aim_180 clips for the weapon are gathered. If any
                // of them matches the current base tag, clips for other bases are disabled below.
                if (DebugEx.Aiming180)
                {
                    AWTag aim180Tag = new AWTag();
                    aim180Tag.animationTag = AnimationTag.aim_180;
                    aim180Tag.weaponTag = weapon;
                    aim180Anims = aeh[aim180Tag];
                    foreach (AnimationData data in aim180Anims)
                    {
                        if (data.baseTag == baseTag)
                        {
                            hasBaseSpecific = true;
                            break;
                        }
                    }
                }
                if (aim180Anims != null && aim180Anims.Count > 0)
                {
                    float yaw;
                    float yawTime;
                    // The yaw is measured in the character's horizontal plane unless the aim is
                    // within about 11 degrees of straight up or down (|dot| >= 0.98). Near those
                    // poles the horizontal projection is unstable, so the yaw is taken from the
                    // roll of visualAimUp instead.
                    if (Mathf.Abs(Vector3.Dot(visualAimForward, base.transform.up)) < 0.98f)
                    {
                        Vector3 planarForward = (visualAimForward - Vector3.Project(visualAimForward, base.transform.up)).normalized;
                        yaw = Vector3.Angle(planarForward, base.transform.forward);
                        if (Vector3.Dot(planarForward, base.transform.right) < 0f)
                        {
                            yaw = 0f - yaw;
                        }
                        // Maps yaw to a clip fraction: -90 degrees gives 0, straight ahead gives
                        // 0.5 and +90 gives 1. For example, 45 degrees to the right gives 0.75.
                        yawTime = (yaw + 90f) / 180f;
                    }
                    else
                    {
                        // Acos returns radians and the factor converts them to degrees.
                        // Subtracting 90 makes an up vector perpendicular to right give 0.
                        yaw = Mathf.Acos(Mathf.Clamp(Vector3.Dot(visualAimUp, base.transform.right), -1f, 1f)) * 57.29578f - 90f;
                        if (Vector3.Dot(visualAimForward, base.transform.up) < 0f)
                        {
                            yaw = 0f - yaw;
                        }
                        yawTime = (yaw + 90f) / 180f;
                    }
                    // Pitch is +90 when aiming straight along the character's up, 0 when level and
                    // -90 when straight down. pitchBlend maps this to the range -1 to 1.
                    float pitch = Mathf.Acos(Mathf.Clamp(Vector3.Dot(visualAimForward, base.transform.up), -1f, 1f)) * 57.29578f - 90f;
                    pitch = 0f - pitch;
                    float pitchBlend = pitch / 90f;
                    if (Game.DevMode)
                    {
                        DebugEx.Log(base.gameObject, string.Format("X: {0:0.00} Y: {1:0.00}", pitch, yaw));
                    }
                    bool firstPerson = FollowCamera.UsingFirstPersonOn(base.transform);
                    foreach (AnimationData data in aim180Anims)
                    {
                        AnimationState state = aeh.Anim[data.clip.name];
                        bool enabledAnim = true;
                        float weight = 0f;
                        float time = 0f;
                        // The three clips split the pitch between them. At pitchBlend 0.5 the
                        // forward clip gets 0.5, up gets 0.5 and down gets 0. Clips with any other
                        // direction are disabled.
                        switch (data.direction)
                        {
                            case DirectionTag.forward:
                                time = yawTime;
                                weight = 1f - Mathf.Abs(pitchBlend);
                                break;
                            case DirectionTag.up:
                                time = yawTime;
                                weight = Mathf.Max(0f, pitchBlend);
                                break;
                            case DirectionTag.down:
                                time = yawTime;
                                weight = Mathf.Max(0f, 0f - pitchBlend);
                                break;
                            default:
                                enabledAnim = false;
                                break;
                        }
                        if (hasBaseSpecific && data.baseTag != baseTag)
                        {
                            enabledAnim = false;
                        }
                        // When first-person clips are in use and the player is alive in first
                        // person, any clip that has an "_fps" twin is muted in favour of the twin.
                        // In every other case the "_fps" clips themselves are muted.
                        if (DebugEx.UseFPSAnimations)
                        {
                            if (firstPerson && hitable.Alive)
                            {
                                if (!data.clip.name.EndsWith("_fps"))
                                {
                                    AnimationState fpsState = aeh.Anim[data.clip.name + "_fps"];
                                    if ((bool)fpsState)
                                    {
                                        weight = 0f;
                                        enabledAnim = false;
                                    }
                                }
                            }
                            else if (data.clip.name.EndsWith("_fps"))
                            {
                                weight = 0f;
                                enabledAnim = false;
                            }
                        }
                        // Speed 0 turns each clip into a static pose lookup, and its time is
                        // scrubbed to the yaw fraction of its length.
                        state.enabled = enabledAnim;
                        state.weight = Mathf.Clamp01(weight);
                        state.speed = 0f;
                        state.time = time * state.length;
                    }
                }
                else
                {
                    // Without aim_180 clips, one aim clip is weighted per direction from dot
                    // products. Aiming straight right with no roll gives rightAmount 1 and
                    // rollNone 1, so the right clip gets weight 1 and forward gets 0. Diagonal
                    // clips take their share from the roll of the aim's up vector.
                    Vector3 planarAim = Util.ProjectOntoPlane(visualAimForward, base.transform.up).normalized;
                    float forwardDot = Vector3.Dot(visualAimForward, base.transform.forward);
                    float rightDot = Vector3.Dot(planarAim, base.transform.right);
                    float rightAmount = Mathf.Max(rightDot, 0f);
                    float leftAmount = Mathf.Max(0f - rightDot, 0f);
                    float upDot = Vector3.Dot(visualAimForward, base.transform.up);
                    float rollDot = Vector3.Dot(visualAimUp, base.transform.right);
                    float rollRight = Mathf.Max(rollDot, 0f);
                    float rollLeft = Mathf.Max(0f - rollDot, 0f);
                    float rollNone = 1f - Mathf.Abs(rollDot);
                    AWTag aimTag = new AWTag();
                    aimTag.animationTag = AnimationTag.aim;
                    aimTag.weaponTag = weapon;
                    float totalWeight = 0f;
                    foreach (AnimationData data in aeh[aimTag])
                    {
                        AnimationState state = aeh.Anim[data.clip.name];
                        bool enabledAnim = true;
                        float weight = 0f;
                        switch (data.direction)
                        {
                            case DirectionTag.forward:
                                weight = forwardDot;
                                break;
                            case DirectionTag.top_right:
                                weight = rightAmount * rollLeft;
                                break;
                            case DirectionTag.right:
                                weight = rightAmount * rollNone;
                                break;
                            case DirectionTag.bottom_right:
                                weight = rightAmount * rollRight;
                                break;
                            case DirectionTag.top_left:
                                weight = leftAmount * rollRight;
                                break;
                            case DirectionTag.left:
                                weight = leftAmount * rollNone;
                                break;
                            case DirectionTag.bottom_left:
                                weight = leftAmount * rollLeft;
                                break;
                            case DirectionTag.up:
                                weight = upDot * rollNone;
                                break;
                            case DirectionTag.down:
                                weight = (0f - upDot) * rollNone;
                                break;
                            default:
                                enabledAnim = false;
                                break;
                        }
                        state.enabled = enabledAnim;
                        state.weight = Mathf.Clamp01(weight);
                        totalWeight += state.weight;
                    }
                    // In dev mode, holding B divides each aim weight by their sum so that the
                    // weights add up to 1.
                    if (Game.DevMode && Input.GetKey(KeyCode.B))
                    {
                        foreach (AnimationData data in aeh[aimTag])
                        {
                            AnimationState state = aeh.Anim[data.clip.name];
                            state.weight /= totalWeight;
                        }
                    }
                }
            }
            if (Game.DevMode)
            {
                GameObjectEx.LogAnimations(gameObject);
                GameObjectEx.SetTextSize(gameObject, 0.2f);
            }
        }
        if (!isMine)
        {
            return;
        }
        // Only characters without active input are throttled. Unity's integer Random.Range
        // excludes its maximum, so it yields 1 here, and such characters run the full update every
        // second frame.
        int framesToSkip = ((!cui || !cui.handleInput) ? UnityEngine.Random.Range(1, 2) : 0);
        if (framesSinceUpdated < framesToSkip && !DebugEx.DebugAnimNames)
        {
            framesSinceUpdated++;
        }
        else
        {
            framesSinceUpdated = 0;
            if (IsPlayingRequested(AnimationTag.appear) && (bool)rb)
            {
                rb.velocity = Vector3.zero;
            }
            // Defaults are reset on each full update. SetMoveDotsForTag then overrides them only
            // when the move clips for the current tag have matching directional entries.
            cb.backwardsMoveDot = 0.5f;
            cb.sideMoveDot = 1f;
            // The requested clip is re-adopted only if it still plays, and then its speed follows
            // the planar velocity. A finished clip is recorded as last ended. A finished stun
            // chains into recover, and a finished sleep_begin chains into sleeping.
            string previousRequested = requestedAnim;
            requestedAnim = string.Empty;
            lastEndedRequestedAnim = string.Empty;
            bool playingOnBaseLayer = false;
            if (previousRequested != string.Empty)
            {
                Print("RequestedAnim");
                Print(string.Empty + previousRequested);
                // If the requested clip sits on layer 0, the locomotion choices below are skipped,
                // so it is not overridden.
                playingOnBaseLayer |= aeh.Anim[previousRequested].layer == 0;
                if (aeh.IsPlaying(previousRequested))
                {
                    requestedAnim = previousRequested;
                    aeh.UpdateSpeed(requestedAnim, cb.PlanarVelocity.magnitude);
                }
                else
                {
                    lastEndedRequestedAnim = previousRequested;
                    AnimationData followUp = null;
                    if (aeh.IsTagged(previousRequested, AnimationTag.stun))
                    {
                        followUp = aeh.GetRandomByTag(baseTag, weapon, AnimationTag.recover);
                    }
                    else if (aeh.IsTagged(previousRequested, AnimationTag.sleep_begin))
                    {
                        followUp = aeh.GetRandomByTag(baseTag, weapon, AnimationTag.sleeping);
                    }
                    if (followUp != null)
                    {
                        AnimationState followUpState = aeh.CrossFade(followUp);
                        if (followUpState != null)
                        {
                            requestedAnim = followUpState.name;
                        }
                    }
                }
            }
            // A dead character keeps replaying a death clip whenever the tracked clip is not a
            // playing death clip. The destroy delay is raised to cover the clip length minus 0.1
            // s. Nothing after this runs for a dead character.
            if ((bool)hitable && !hitable.Alive)
            {
                if (!aeh.IsTagged(RequestedAnim, AnimationTag.death) || !aeh.IsPlaying(RequestedAnim))
                {
                    AnimationData deathAnim = aeh.GetRandomByTag(baseTag, weapon, AnimationTag.death);
                    if (deathAnim != null)
                    {
                        Play(deathAnim.clip.name);
                        hitable.destroyDelayAfterKill = Mathf.Max(hitable.destroyDelayAfterKill, deathAnim.clip.length - 0.1f);
                    }
                }
                Print("Not Alive");
                return;
            }
            AnimationTag idleSoft = AnimationTag.idle_soft;
            AnimationTag idleHard = AnimationTag.idle_hard;
            AnimationTag idleWeird = AnimationTag.idle_weird;
            // While the rigidbody sleeps, the cached soft idle is cross-faded and the update ends
            // early. wasOnFloor is not refreshed on those updates.
            if ((bool)rb && rb.IsSleeping())
            {
                if (sleepingAnimData == null)
                {
                    sleepingAnimData = aeh.GetRandomByTag(baseTag, weapon, idleSoft);
                }
                if (sleepingAnimData != null)
                {
                    aeh.CrossFade(sleepingAnimData);
                }
                Print("Sleeping");
                return;
            }
            bool allowUpper = false;
            bool needsIdle = false;
            if (!playingOnBaseLayer)
            {
                Print("NotPlayingOnLayerZero");
                // Speeds are capped so that move and fly lookups never see more than maxRunSpeed
                // or maxFlySpeed.
                float runSpeed = Mathf.Min(cb.PlanarVelocity.magnitude, maxRunSpeed);
                float flySpeed = Mathf.Min(rb.velocity.magnitude, maxFlySpeed);
                if (cb.IsHanging)
                {
                    Print("Hanging");
                    // A non-zero hang distance picks the right or left hang clip. Unless the
                    // movement is constant, that clip is frozen at the fraction of the full hang
                    // move. For example, 0.5 out of 2 holds the clip at a quarter of its length.
                    if (cb.HangMovedDistance > 0f)
                    {
                        AnimationState hangState = aeh.CrossFade(aeh.GetFirstByTagDirection(baseTag, weapon, AnimationTag.hang, DirectionTag.right));
                        if ((bool)hangState && !cb.hangConstantMove)
                        {
                            hangState.time = Mathf.Clamp01(cb.HangMovedDistance / cb.hangMoveDistance) * hangState.clip.length;
                            hangState.speed = 0f;
                        }
                    }
                    else if (cb.HangMovedDistance < 0f)
                    {
                        AnimationState hangState = aeh.CrossFade(aeh.GetFirstByTagDirection(baseTag, weapon, AnimationTag.hang, DirectionTag.left));
                        if ((bool)hangState && !cb.hangConstantMove)
                        {
                            hangState.time = Mathf.Clamp01((0f - cb.HangMovedDistance) / cb.hangMoveDistance) * hangState.clip.length;
                            hangState.speed = 0f;
                        }
                    }
                    else
                    {
                        aeh.CrossFade(aeh.GetFirstByTagDirection(baseTag, weapon, AnimationTag.hang, DirectionTag.none));
                    }
                }
                else if (cb.IsClimbing)
                {
                    Print("Climbing");
                    aeh.CrossFade(aeh.GetFirstByTagDirection(baseTag, weapon, AnimationTag.hang, DirectionTag.up));
                }
                else if (cb.IsOnLadder)
                {
                    Print("OnLadder");
                    float ladderSpeed = cb.LadderSpeed;
                    if (ladderSpeed > 0f)
                    {
                        aeh.CrossFade(aeh.GetFirstByTagDirection(baseTag, weapon, AnimationTag.ladder, DirectionTag.up));
                    }
                    else if (ladderSpeed < 0f)
                    {
                        aeh.CrossFade(aeh.GetFirstByTagDirection(baseTag, weapon, AnimationTag.ladder, DirectionTag.down));
                    }
                    else
                    {
                        aeh.CrossFade(aeh.GetFirstByTagDirection(baseTag, weapon, AnimationTag.ladder, DirectionTag.none));
                    }
                }
                else if (!cb.IsOnFloor)
                {
                    Print("NotOnFloor");
                    allowUpper = true;
                    if (cb.IsFlyingAllowed)
                    {
                        Print("Flying");
                        AnimationTag flyTag = AnimationTag.fly;
                        Vector3 localVelocity = base.transform.InverseTransformDirection(rb.velocity);
                        if (localVelocity.sqrMagnitude < 0.01f)
                        {
                            localVelocity = base.transform.forward;
                        }
                        else
                        {
                            localVelocity.Normalize();
                        }
                        currentMoveAnim = aeh.UpdateMoveAnim(currentMoveAnim, baseTag, weapon, flyTag, flySpeed, localVelocity, currentMoveIndex, true);
                        SetMoveDotsForTag(flyTag, flySpeed);
                    }
                    else if (!aeh.IsPlaying(AnimationTag.jump_begin))
                    {
                        // Vertical speed is measured against the gravity actually applied to this
                        // object, positive when moving away from it. Anything above -1 counts as
                        // still rising for the jump choice.
                        float verticalSpeed = Vector3.Dot((-Gravitable.GetUsedGravity(base.gameObject)).normalized, rb.velocity);
                        AnimationTag jumpTag;
                        // Leaving the floor while rising starts jump_begin and bumps
                        // currentMoveIndex. Later airborne updates choose jump_up or jump_down by
                        // vertical speed. No new jump clip is chosen while jump_begin is still
                        // playing.
                        if (wasOnFloor && verticalSpeed > -1f)
                        {
                            Print("jump_begin");
                            jumpTag = AnimationTag.jump_begin;
                            currentMoveIndex++;
                        }
                        else if (verticalSpeed > -1f)
                        {
                            Print("jump_up");
                            jumpTag = AnimationTag.jump_up;
                        }
                        else
                        {
                            Print("jump_down");
                            jumpTag = AnimationTag.jump_down;
                        }
                        // The velocity is expressed in local space and normalized, and falls back
                        // to the character's forward when it is nearly zero. The move lookup
                        // therefore always gets a usable direction.
                        Vector3 localVelocity = base.transform.InverseTransformDirection(rb.velocity);
                        if (localVelocity.sqrMagnitude < 0.01f)
                        {
                            localVelocity = base.transform.forward;
                        }
                        else
                        {
                            localVelocity.Normalize();
                        }
                        currentMoveAnim = aeh.UpdateMoveAnim(currentMoveAnim, baseTag, weapon, jumpTag, runSpeed, localVelocity, currentMoveIndex, true);
                        SetMoveDotsForTag(jumpTag, runSpeed);
                    }
                    // An empty move name after the air lookup means no clip was found, so an idle
                    // is requested instead.
                    if (currentMoveAnim == string.Empty)
                    {
                        Print("no anim found");
                        needsIdle = true;
                    }
                }
                else
                {
                    Print("OnFloor");
                    // The landing frame plays land_hard when the landing was hard and such a clip
                    // exists. Otherwise it plays land_soft.
                    if (cb.HasLanded)
                    {
                        Print("HasLanded");
                        if (cb.LandedHard)
                        {
                            if (!Play(AnimationTag.land_hard))
                            {
                                Play(AnimationTag.land_soft);
                            }
                        }
                        else
                        {
                            Play(AnimationTag.land_soft);
                        }
                    }
                    else
                    {
                        // Characters that always fly use the fly clips and fly speed even on the
                        // floor. All others use move clips and run speed.
                        AnimationTag moveTag = ((!cb.AlwaysFly) ? AnimationTag.move : AnimationTag.fly);
                        SetMoveDotsForTag(moveTag, runSpeed);
                        allowUpper = true;
                        Vector3 localVelocity = base.transform.InverseTransformDirection(rb.velocity);
                        if (localVelocity.sqrMagnitude < 0.01f)
                        {
                            localVelocity = base.transform.forward;
                        }
                        else
                        {
                            localVelocity.Normalize();
                        }
                        float speed = ((moveTag == AnimationTag.move) ? runSpeed : flySpeed);
                        // Unlike the air branches, the ground lookup always passes -1 as the index
                        // and false as the last flag.
                        currentMoveAnim = aeh.UpdateMoveAnim(currentMoveAnim, baseTag, weapon, moveTag, speed, localVelocity, -1, false);
                        if (currentMoveAnim == string.Empty)
                        {
                            needsIdle = true;
                        }
                    }
                }
            }
            // Idles are chosen only when no idle_weird clip is already playing. An idle_weird is
            // tried only after relaxTime has passed since the last hard moment and its cooldown
            // has expired.
            if (needsIdle && !aeh.IsPlaying(AnimationTag.idle_weird))
            {
                Print("playIdle");
                bool recentlyHard = Time.time - lastHardTime < relaxTime;
                if (!recentlyHard && Time.time > nextIdleWeirdTime)
                {
                    AnimationData weirdAnim = aeh.GetRandomByTag(baseTag, weapon, idleWeird, false, false);
                    if (weirdAnim != null)
                    {
                        AnimationState weirdState = aeh.CrossFade(weirdAnim);
                        if ((bool)weirdState)
                        {
                            needsIdle = false;
                            // The next attempt waits for the clip's length plus 3 to 10 random
                            // seconds. For example, a 4 s clip with a roll of 5 s means no new
                            // attempt for 9 s. A failed lookup or cross-fade retries after 10 s.
                            nextIdleWeirdTime = Time.time + weirdState.clip.length + UnityEngine.Random.Range(3f, 10f);
                        }
                        else
                        {
                            nextIdleWeirdTime = Time.time + 10f;
                        }
                    }
                    else
                    {
                        nextIdleWeirdTime = Time.time + 10f;
                    }
                }
                if (needsIdle)
                {
                    // Prefers idle_hard shortly after a hard moment and idle_soft otherwise. If
                    // the preferred tag yields nothing, it falls back to idle_soft.
                    if (!aeh.EnsurePlayingByTag(baseTag, weapon, recentlyHard ? idleHard : idleSoft, false))
                    {
                        aeh.EnsurePlayingByTag(baseTag, weapon, idleSoft, false);
                    }
                }
            }
            if (allowUpper && aeh[upper] != null)
            {
                Print("Upper");
                aeh.CrossFade(upper);
            }
            else
            {
                // When the upper clip is not used, complement clips other than the requested one
                // fade toward 0 and are stopped once below 0.1. At 60 fps the factor is about
                // 0.17, so a weight of 1 drops below 0.1 after roughly 13 frames. The requested
                // one rises toward blendWeight, capped at 1.
                foreach (AnimationState complementAnim in aeh.ComplementAnims)
                {
                    if (complementAnim.name != requestedAnim)
                    {
                        complementAnim.weight = Mathf.Lerp(complementAnim.weight, 0f, Time.deltaTime * 10f);
                        if (complementAnim.weight < 0.1f)
                        {
                            aeh.Anim.Stop(complementAnim.name);
                        }
                    }
                    else
                    {
                        complementAnim.weight = Mathf.Clamp01(Mathf.Lerp(complementAnim.weight, blendWeight, Time.deltaTime * 10f));
                    }
                }
            }
            wasOnFloor = cb.IsOnFloor;
        }
    }

    /// <summary>
    /// Derives the directional thresholds the behaviour uses for backward and sideways movement
    /// from the angle limits of the matching move clips. For example, a backwards clip with
    /// angleMax 60 gives backwardsMoveDot cos 60° = 0.5.
    /// </summary>
    private void SetMoveDotsForTag(AnimationTag tag, float mag)
    {
        if (aeh == null)
        {
            return;
        }
        // Weapon tags with a numeric value of 100 or more are queried as themselves, and lower
        // ones are queried as WeaponTag.none.
        WeaponTag weaponTag = (((int)weapon >= 100) ? weapon : WeaponTag.none);
        AnimationData backwards = aeh.GetByTagAndHandle(baseTag, weaponTag, tag, mag, -Vector3.forward, 0, false);
        if (backwards != null && backwards.direction == DirectionTag.backwards)
        {
            cb.backwardsMoveDot = Mathf.Cos(backwards.angleMax * ((float)Math.PI / 180f));
        }
        AnimationData right = aeh.GetByTagAndHandle(baseTag, weaponTag, tag, mag, Vector3.right, 0, false);
        AnimationData left = aeh.GetByTagAndHandle(baseTag, weaponTag, tag, mag, -Vector3.right, 0, false);
        // The side threshold is taken only when both side lookups return true left and right
        // clips. The smaller cosine is used, so the wider of the two angles wins.
        if (right != null && left != null && right.direction == DirectionTag.right && left.direction == DirectionTag.left)
        {
            cb.sideMoveDot = Mathf.Min(Mathf.Cos(right.angleMax * ((float)Math.PI / 180f)), Mathf.Cos(left.angleMax * ((float)Math.PI / 180f)));
        }
    }

    /// <summary>
    /// Network entry point. The remote payload string is used as the animation name, with no facing
    /// direction.
    /// </summary>
    public void Dance(Net.RemoteData rd)
    {
        DanceNow(rd.data, Vector3.zero);
    }

    /// <summary>
    /// Only the local, non-berserk character dances. It first leaves any ladder or hang, and faces
    /// the given direction if one is supplied. A known clip name restarts all synced layers unless
    /// that clip is already the requested one. An unknown name falls back to a random dance, but
    /// only when no dance or requested clip is already playing.
    /// </summary>
    public void DanceNow(string animName, Vector3 direction)
    {
        if (!isMine)
        {
            DebugEx.DropText(base.gameObject, "can't dance: is not mine");
            return;
        }
        if ((bool)customizer && customizer.IsBerserk)
        {
            DebugEx.DropText(base.gameObject, "can't dance: berserk");
            return;
        }
        CharacterAnimationHandler characterAnimationHandler = this;
        if (!characterAnimationHandler)
        {
            DebugEx.DropText(base.gameObject, "can't dance: cah");
            return;
        }
        AnimationEventHandler anim = characterAnimationHandler.Anim;
        if (anim == null)
        {
            DebugEx.DropText(base.gameObject, "can't dance: aeh");
            return;
        }
        if ((bool)cui && cui.handleInput)
        {
            Music.SetDancingPeriod();
        }
        if ((bool)cb)
        {
            cb.ReleaseLadder();
            cb.ReleaseHang();
            if (direction != Vector3.zero)
            {
                cb.lastDirection = direction.normalized;
            }
        }
        if (anim[animName] != null)
        {
            if (characterAnimationHandler.RequestedAnim != animName)
            {
                characterAnimationHandler.StopAll();
                characterAnimationHandler.Play(animName);
            }
        }
        else if (!characterAnimationHandler.IsPlaying(AnimationTag.dance) && !characterAnimationHandler.IsPlayingRequestedAnim)
        {
            characterAnimationHandler.StopAll();
            if (!characterAnimationHandler.Play(AnimationTag.dance))
            {
                DebugEx.DropText(base.gameObject, "I dont know how to dance");
            }
        }
    }

    /// <summary>
    /// Network entry point. It stops the tracked requested clip, but only on the local character
    /// while a dance-tagged clip plays.
    /// </summary>
    public void StopDancing(Net.RemoteData rd)
    {
        if (!isMine)
        {
            return;
        }
        CharacterAnimationHandler characterAnimationHandler = this;
        if ((bool)characterAnimationHandler && characterAnimationHandler.IsPlaying(AnimationTag.dance))
        {
            characterAnimationHandler.StopRequestedAnim();
        }
    }

    /// <summary>
    /// Inspector-serializable set of per-clip playback settings. Speed defaults to 1, fade length
    /// to 2 and wrap mode to Loop.
    /// </summary>
    [Serializable]
    public class DebugAnimData
    {
        public bool enabled;

        public AnimationClip clip;

        public int layer;

        public AnimationBlendMode blendMode;

        public float speed = 1f;

        public float fadeLength = 2f;

        public WrapMode wrapMode = WrapMode.Loop;
    }
}
