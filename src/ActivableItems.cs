/*
 * ActivableItem reports readiness as a value from 0 to 1 and refuses activation while the
 * character is grabbed. ActivableTimedItem adds a reload cycle stored in the local player's user
 * variables. Activate plays an optional animation and schedules the effect. Update waits for
 * activationDelay, drops the effect if the animation was replaced, then calls DoActivation, which
 * runs the subclass's DoActivationInternal and reports the ability to the quick bar. Subclasses
 * call ActivateTimer on success.
 */
using UnityEngine;

public class ActivableItem : MonoBehaviourEx
{
    public bool devMode = false;

    public virtual bool Activate(Customizer c)
    {
        return false;
    }

    public virtual float IsReadyForActivation(Customizer c)
    {
        // Returns 0 when the customizer has an item with this object's name equipped, and 1
        // otherwise, including for a null customizer.
        return c != null && c.IsEquipped(this.name) ? 0 : 1;
    }

    protected bool CanActivateInternal(Customizer c)
    {
        if (c == null)
            return true;

        CharacterUserInput userInput = c.GetComponent<CharacterUserInput>();
        return userInput == null || !userInput.IsBeingGrabbed();
    }
}


public class ActivableTimedItem : ActivableItem
{
    public string timeVariable;
    public string itemActivatedVariable;
    public string animName;
    public float activationDelay;
    public float duration;
    public bool abilitiesMustBeAllowed = true;
    public float reloadDuration = 60;

    /// <summary>
    /// This is the reload length IsReadyForActivation divides by; dev mode with debugFastActivables
    /// forces it to 1.
    /// </summary>
    public float ReloadDuration
    {
        get 
        {
            if (Game.DevMode && DebugEx.Instance && DebugEx.Instance.debugFastActivables)
                return 1; // 1second

            return reloadDuration;
        }
    }

    protected Customizer ac;
    protected CharacterAnimationHandler cah;
    protected float realActivateTime;
        
    /// <summary>
    /// Holds the last activation time shared by every item using the same timeVariable. It is 0
    /// when there is no local player or no stored value, which IsReadyForActivation treats as
    /// ready.
    /// </summary>
    protected float MyGroupActivatedTime
    {
        get
        {
            NetPlayer np = NetPlayer.Me;
            if (np == null)
                return 0;

            object obj = np.GetUserVariable(timeVariable);
            if (obj == null)
                return 0;

            return (float)obj;
        }

        set
        {
            if (string.IsNullOrEmpty(timeVariable))
            {
                DebugEx.LogWarning("timeVariable not defined for: " + this.name, this);
                return;
            }

            NetPlayer np = NetPlayer.Me;
            if (np)
                np.SetUserVariable(timeVariable, value);
            else
                DebugEx.LogError("ActivableTimedItem could not set the activatedTime");
        }
    }
    
    /// <summary>
    /// Holds the world time when this effect was last activated. It is 0 when no value is stored or
    /// when IsActiveOn says the player's last spawn no longer carries the effect.
    /// </summary>
    public float MyActivatedWorldTime
    {
        get
        {
            NetPlayer np = NetPlayer.Me;
            if (np == null)
                return 0;

            object obj = np.GetUserVariable(itemActivatedVariable);
            if (obj == null)
                return 0;

            if(!IsActiveOn(np.LastSpawn))
                return 0;

            return (float)obj;
        }

        set
        {
            if (string.IsNullOrEmpty(itemActivatedVariable))
            {
                DebugEx.LogWarning("itemActivatedVariable not defined for: " + this.name, this);
                return;
            }

            NetPlayer np = NetPlayer.Me;
            if (np)
                np.SetUserVariable(itemActivatedVariable, value);
            else
                DebugEx.LogError("itemActivatedVariable could not set the ItemActivatedTime");
        }
    }

    public float MyActivatedWorldTimeLeft
    {
        get
        {
            // With duration 10, activation at 100 and the time now at 104, this gives 6; the
            // result is clamped to the range 0 to duration.
            float t = this.duration - (MapTime.WorldTime - MyActivatedWorldTime);
            return Mathf.Clamp(t, 0, duration);
        }
    }

    public virtual bool IsActiveOn(GameObject go)
    {
        return false;               
    }
    

    void Restore()
    {
        MyGroupActivatedTime = 0f;
        MyActivatedWorldTime = 0f;        
    }

    public override float IsReadyForActivation(Customizer c)
    {
        if (MyGroupActivatedTime == 0)
            return 1;

        // Gives the fraction of the reload that has elapsed. Activation at 100 with ReloadDuration
        // 60 gives 0.5 at 130 and 1 from 160 on.
        return Mathf.Clamp01((Map.WorldTime - MyGroupActivatedTime) / ReloadDuration);        
    }

    public override bool Activate(Customizer c)
    {
        // Only the owning instance can activate, and only when fully reloaded, with a customizer
        // present that is not being grabbed.
        if (!isMine || IsReadyForActivation(c) != 1 || !c || !CanActivateInternal(c))
            return false;
                        
        this.ac = c;
        this.cah = c.GetComponent<CharacterAnimationHandler>();
        // A nonzero realActivateTime marks a pending activation for Update to carry out.
        this.realActivateTime = Map.WorldTime + activationDelay;        
        if (!string.IsNullOrEmpty(animName) && cah)
            cah.Play(animName);

        return true;
    }

    protected virtual void Update()
    {
        if (isMine && realActivateTime != 0)
        {
            // While an animated activation is pending, the character is released from hanging or a
            // ladder. In first person it is also turned to its strafe direction or, failing that,
            // the camera's forward.
            if (!string.IsNullOrEmpty(animName) && ac)
            {
                CharacterBehaviour cb = ac.GetComponent<CharacterBehaviour>();
                if (cb)
                {                    
                    if (cb.IsHanging)
                        cb.ReleaseHang(true);

                    if (cb.IsOnLadder)
                        cb.ReleaseLadder(true);

                    if (FollowCamera.UsingFirstPersonOn(cb.transform))
                    {
                        if (cb.strafeForward != Vector3.zero)
                            cb.lastDirection = cb.strafeForward;
                        else
                            cb.lastDirection = FollowCamera.Instance.transform.forward;
                    }
                }
            }

            // If the character's requested animation has changed, the pending activation is
            // dropped without spending the reload.
            if (!string.IsNullOrEmpty(animName) && cah.RequestedAnim != animName)
            {
                this.realActivateTime = 0;
            }
            else if (Map.WorldTime > realActivateTime)
            {
                this.realActivateTime = 0;
                DoActivation(ac);
            }
        }
    }

    protected bool DoActivation(Customizer c)
    {
        if (IsReadyForActivation(c) != 1)
            return false;

        if (DoActivationInternal(c))
        {
            if (abilitiesMustBeAllowed)
            {
                QuickBar.OnAbilityActivated(this.name);
            }
            return true;
        }
        return false;
    }

    protected virtual bool DoActivationInternal(Customizer c)
    {                
        return false;
    }

    /// <summary>
    /// Both clocks get the same moment: the group time drives the reload, and the item time drives
    /// MyActivatedWorldTimeLeft.
    /// </summary>
    protected void ActivateTimer()
    {
        MyGroupActivatedTime = Map.WorldTime;
        MyActivatedWorldTime = Map.WorldTime;
    }
}
