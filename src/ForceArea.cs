/*
 * Trigger area that, while its activeTrigger is on, registers itself with a priority on each
 * Gravitable collider that its AreaCondition accepts. ApplyOn pushes a rigidbody back toward the
 * area's centre plane along its forward axis. The push is a damped spring that acts only once the
 * body is past the area's extent less a small margin.
 */
using UnityEngine;

public class ForceArea : BaseProp, VisibilityHandler
{
	[HideInInspector, Hint("Priority", "If there are many areas activated at the same time, this number will be used to determine which one will be the active one. Larger numbers means its more relevant.", "0:10:1")]
	public int areaPriority;

	[HideInInspector, Condition("Active", "Is this force area currently active?")]
	public bool isActive;

	AreaCondition ac;
	LocalBoundsAreaCondition lbac;

	[HintTitled("Front Side", "Does the pull force affects the front side of the area?")]
	public bool frontSide = true;

	[HintTitled("Back Side", "Does the pull force affects the back side of the area?")]
	public bool backSide = true;
	
	[HintTitled("Affect Input", "If enabled, the control's directions will be affected by this area.")]
	public bool affectInput = true;
	
	[HideInInspector, HintTitled("Active", "When this is active, the objects inside the area will be affected."), DefaultCondition("always")]
	public Trigger activeTrigger = new Trigger();

	[HideInInspector, Protected, Condition("Always", "Always")]
	public bool always = true;

	public bool CanBeVisible()
	{
		return Rulebook.CanShowGizmos(true);
	}

	protected override void Awake()
	{
		base.Awake();
		ac = GetComponent<AreaCondition>();
		lbac = ac as LocalBoundsAreaCondition;
	}
	
	void Update()
	{
		isActive = activeTrigger.On;
	}
	
	static float springK = 1.0f;
	static float springDamp = 50.0f;
	static float margin = 0.95f;
	
	void OnTriggerStay(Collider c)
	{
		if(!isActive)
			return;
		Gravitable g = c.GetComponent<Gravitable>();
		if(g && ac.CanHandleCollider(c) == AreaCondition.HandleResponse.Handle)
		{
			// Area priority weighs ten times one unit of condition priority: areaPriority 2 with
			// condition priority 3 gives 23.
			float p = ac.GetPriority(c.gameObject) + areaPriority*10;
			g.Set2DArea(this, p);					
		}
	}
	
	public void ApplyOn(Rigidbody rb)
	{
		Vector3 normal = transform.forward;
		Vector3 p = rb.gameObject.Center();
		Vector3 ip = p - transform.position;
		float d = Vector3.Dot (normal, ip);
		// d is the signed distance from the area's origin along forward; frontSide and backSide
		// pick which half reacts, and a body exactly on the plane is never pushed.
		if((d > 0 && frontSide) || (d < 0 && backSide))
		{
			Bounds b = lbac.GetBounds();

			float di = Vector3.Dot (normal, p - b.center);
			Vector3 dir = (di < 0.0f) ? -normal : normal;
			di = Mathf.Abs(di);

			float maxDist = Mathf.Abs(Vector3.Dot(normal, b.extents));
			// Example: extents reaching 2 along forward give maxDist 2, so a body 1.5 from the
			// centre gets dist 1.5 - 1.05 = 0.45, with dir pointing away from the centre.
			float dist = di - (maxDist-margin);			
			if(dist > 0.0f)
				ApplySpringForce(rb, dir, dist, springK, springDamp);
		}
	}
	
	public static void ApplySpringForce(Rigidbody rb, Vector3 direction, float distance, float springK, float springDamp)
	{
		if(direction != Vector3.zero)
		{
			float distSpring = -distance;
			if(distSpring < 0.0f)
			{
				float speed = Vector3.Dot(rb.velocity, direction);
				
				// With distance 0.45 and springK 1, force starts at -0.45 along direction. If the
				// body's speed along direction exceeds that (rest > 0), damping adds -rest * 50,
				// which brakes outward motion hard. The result is applied as a velocity change
				// scaled by the frame time.
				float force = distSpring * springK;
				float rest = speed - force;
				if(rest > 0)
					force += -rest * springDamp;
					
				rb.AddForce(force * Time.deltaTime * direction, ForceMode.VelocityChange);
			}
		}
	}
}
