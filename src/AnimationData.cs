/*
 * Describes one animation clip together with the tags and limits that decide how it is played: a
 * layer taken from AnimationSync, looping, wrap mode, blend mode, and whether it fits a given
 * movement. Handles filters by movement magnitude and angle, GetEventByFunction finds an attached
 * event by name, and the implicit bool lets callers write "if (data)" as a null test.
 */
using System;
using UnityEngine;

[Serializable]
public class AnimationData
{
    public AnimationData()
    {
    }

    public AnimationClip clip;
    public EventData[] events;
    public float distance;
    public float fadeLength = 0.2f;
    public WrapMode wrapMode;
    public AnimationTag tag;
    public BaseAnimationTag baseTag;
    public DirectionTag direction;
    public WeaponTag weapon;
    public bool ignored;
    public bool dev;
    public string sound;
    /// <summary>
    /// The defaults accept magnitudes from 0.5 upward with no upper bound, and an angleMax of 180
    /// accepts any direction, because Vector3.Angle never exceeds 180.
    /// </summary>
    public float magnitudeMin = 0.5f;
    public float magnitudeMax = float.PositiveInfinity;
    public float angleMax = 180f;
    /// <summary>
    /// Aim tags use one layer above sync index 0's layer, and morph one above sync index 10's.
    /// Toss, reload, and ranged attacks with a weapon at or after handgun in enum order use sync
    /// index 1's layer. Everything else uses sync index 0's.
    /// </summary>
    public int layer
    {
        get
        {
            if (this.tag == AnimationTag.aim || this.tag == AnimationTag.aim_180)
                return AnimationSync.SyncIndexToLayer(0) + 1;
            if (this.tag == AnimationTag.morph)
                return AnimationSync.SyncIndexToLayer(10) + 1;
            if (this.tag == AnimationTag.toss || this.tag == AnimationTag.reload)
                return AnimationSync.SyncIndexToLayer(1);
            return this.weapon >= WeaponTag.handgun && this.tag == AnimationTag.ranged_attack ? AnimationSync.SyncIndexToLayer(1) : AnimationSync.SyncIndexToLayer(0);
        }
    }

    public bool Loop
    {
        get
        {
            // The && binds tighter than ||, so the direction check applies only to hang: hang
            // loops unless its direction is up.
            return this.tag == AnimationTag.charge || this.tag == AnimationTag.fly || (this.tag == AnimationTag.jump_down || this.tag == AnimationTag.jump_up) || (this.tag == AnimationTag.parry_loop || this.tag == AnimationTag.idle_soft || (this.tag == AnimationTag.idle_hard || this.tag == AnimationTag.sleeping) || this.tag == AnimationTag.grabbing_holding) || (this.tag == AnimationTag.grabbing_transition || this.tag == AnimationTag.ladder || this.tag == AnimationTag.move || this.tag == AnimationTag.hang && this.direction != DirectionTag.up);
        }
    }

    public bool CrossFadeStopsAnimFirst
    {
        get
        {
            return false;
        }
    }

    public bool IsPlayingReturnsTrueForever
    {
        get
        {
            return this.tag == AnimationTag.death;
        }
    }

    public WrapMode WrapMode
    {
        get
        {
            // Ranged attacks play once even though Loop is false for them. Other tags either loop
            // or hold their last frame.
            if (this.tag == AnimationTag.ranged_attack)
                return WrapMode.Once;
            return this.Loop ? WrapMode.Loop : WrapMode.ClampForever;
        }
    }

    public AnimationBlendMode blendMode
    {
        get
        {
            // Morph, and ranged_attack with any weapon, blend additively. For example,
            // ranged_attack with WeaponTag.none gives Blend.
            return this.tag != AnimationTag.morph && (this.tag != AnimationTag.ranged_attack || this.weapon == WeaponTag.none) ? AnimationBlendMode.Blend : AnimationBlendMode.Additive;
        }
    }

    public Vector3 Direction
    {
        get
        {
            switch (this.direction)
            {
                case DirectionTag.none:
                    return Vector3.zero;
                case DirectionTag.forward:
                    return Vector3.forward;
                case DirectionTag.backwards:
                    return -Vector3.forward;
                case DirectionTag.right:
                    return Vector3.right;
                case DirectionTag.left:
                    return -Vector3.right;
                case DirectionTag.up:
                    return Vector3.up;
                case DirectionTag.down:
                    return -Vector3.up;
                default:
                    return Vector3.zero;
            }
        }
    }

    /// <summary>
    /// Both magnitude bounds are inclusive, so with the defaults 0.4 is rejected and 0.5 passes.
    /// With a direction tag set, forward versus a rightward movement gives an angle of 90, which
    /// passes only if angleMax is at least 90.
    /// </summary>
    public bool Handles(float magnitude, Vector3 direction)
    {
        if (magnitude >= this.magnitudeMin && magnitude <= this.magnitudeMax)
        {
            if (this.direction == DirectionTag.none)
                return true;
            if (Vector3.Angle(this.Direction, direction) <= this.angleMax)
                return true;
        }
        return false;
    }

    /// <summary>
    /// The comparison is an exact string match, and the first matching event in array order is
    /// returned. Null means no event matched.
    /// </summary>
    public EventData GetEventByFunction(string functionName)
    {
        foreach (EventData eventData in this.events)
        {
            if (eventData.functionName.Equals(functionName))
                return eventData;
        }
        return null;
    }

    public static implicit operator bool(AnimationData data)
    {
        // The cast makes this a plain reference comparison with null.
        return (object) data != null;
    }
}
