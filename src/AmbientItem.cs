/*
 * Scene prop that copies whether its activate trigger is on into the itemActive condition once per
 * frame. It can be visible only when the Rulebook allows gizmos.
 */
using UnityEngine;

public class AmbientItem : BaseProp, VisibilityHandler
{
	[DefaultCondition("onStay")]
	[HintTitled("Activate Trigger", "When this is active, this item will be shown.")]
	[HideOnBPInstance()]
	[Local()]
	public Trigger activateTrigger = new Trigger();

	#region [Conditions]

	[Condition("Item Active", "Is this item active?")]
    [HideInInspector()]
    [Local()]
    public bool itemActive = false;

	#endregion

    public bool CanBeVisible() {
        return Rulebook.CanShowGizmos(true);
    }

    public override string ToString()
    {
        return AtmoResources.GetResourceName(gameObject);
    }

    protected override void Awake()
	{
		base.Awake();
	}

	protected virtual void Update()
	{
		// Subclasses override Update and call this first.
		itemActive = activateTrigger.On;
	}

}
