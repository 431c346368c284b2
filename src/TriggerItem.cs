/*
 * Exposes a Trigger as a condition: each frame, isTriggered copies trigger.On. The default
 * expression reads the always field, which starts true. Gizmo visibility follows
 * Rulebook.CanShowGizmos.
 */
using UnityEngine;

public class TriggerItem : BaseProp, VisibilityHandler
{
    [Condition( "Trigger Active", "Is the trigger active?" )]
    public bool isTriggered;
    [Protected]
    [Condition( "Always", "Always" )]
    [HideInInspector]
    public bool always = true;

    // Trigger
    [HintTitled( "Trigger", "When this is active, the Trigger Active condition will be active." )]
    [DefaultCondition( "always" )]
    public Trigger trigger = new Trigger();

    public bool CanBeVisible()
    {
        return Rulebook.CanShowGizmos();
    }

    void Update()
    {
        isTriggered = trigger.On;
    }
}
