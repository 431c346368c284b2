/*
 * Gravity area prop that, while its activeTrigger is on, sets a local gravity with a priority on
 * each Gravitable collider its AreaCondition accepts. The gravity points along the area's down
 * axis, toward its centre, or toward its up-axis line. Six child models show the mode and
 * direction: Awake adds a GravityAreaModel to every renderer under the children, and CanBeActive
 * tells each model whether it matches the current attraction and invert settings. UpdateActive
 * reactivates the whole hierarchy after field edits and on Restore.
 */
using UnityEngine;

public class GravityArea : BaseProp, ActiveHandlerInterface
{
	[Hint("Force", "The gravity force on this area. 0 means it will use the global gravity magnitude.", "0:20:0.1")]
	public float force = 0.0f;
	
	[EnumLabels(new string[]{"Unidirectional","Radial","Cylindrical"})]
	public enum GravityAttractionMode
	{
		Unidirectional,
		Radial,
		Cylindrical
	}

	public GravityAttractionMode attraction = GravityAttractionMode.Unidirectional;
	
	[HintTitled("Invert Direction", "Invert the gravity direction?")]
	public bool invert = false;

	[HideInInspector, Hint("Priority", "If there are many gravity areas activated at the same time, this number will be used to determine which one will be the active one. Larger numbers means its more relevant.", "0:10:1")]
	public int gravityPriority;

	public GameObject unidirectional;
	public GameObject unidirectionalInv;
	public GameObject radial;
	public GameObject radialInv;
	public GameObject cylindrical;
	public GameObject cylindricalInv;

	[HideInInspector, HintTitled("Active", "When this is active, the objects inside the area will be affected."), DefaultCondition("always")]
	public Trigger activeTrigger = new Trigger();

	[HideInInspector, Protected, Condition("Always", "Always")]
	public bool always = true;

	[HideInInspector, Condition("Active", "Is the gravity area active?")]
	public bool gravityActive = true;

	AreaCondition ac;

	public void OnBrushInstantiated()
	{
	}
	
	public void UpdateActive()
	{
		GameObjectEx.SetActiveRecursively(gameObject, true);
	}
	
	public bool CanBeActive(GameObject go)
	{
		// Objects other than the six models return true as long as this area's object is active.
		if(!gameObject.active)
			return false;
		if(go == unidirectional)
			return attraction == GravityAttractionMode.Unidirectional && !invert;
		if(go == unidirectionalInv)
			return attraction == GravityAttractionMode.Unidirectional && invert;
		if(go == radial)
			return attraction == GravityAttractionMode.Radial && !invert;
		if(go == radialInv)
			return attraction == GravityAttractionMode.Radial && invert;
		if(go == cylindrical)
			return attraction == GravityAttractionMode.Cylindrical && !invert;
		if(go == cylindricalInv)
			return attraction == GravityAttractionMode.Cylindrical && invert;
		return true;
	}
	
	protected override void Awake()
	{
		base.Awake();
		ac = GetComponent<AreaCondition>();
		Component[] cs;
		foreach(Transform t in transform)
		{
			cs = t.GetComponentsInChildren(typeof(Renderer), true);
			foreach(Component c in cs)
				c.gameObject.AddComponent(typeof(GravityAreaModel));
		}
		UpdateActive();
	}
	
	public override void OnFieldValueChanged(string fieldName)
	{
		base.OnFieldValueChanged (fieldName);
		UpdateActive();
	}
	
	void Restore()
	{
		UpdateActive();
	}

	void Update()
	{
		gravityActive = activeTrigger.On;
	}

	Vector3 Position
	{
		get {
			// The centre for radial and cylindrical pull sits half a map cell above the transform,
			// along its up axis.
			return transform.position+transform.up*Map.CellSize*0.5f;
		}
	}

	void OnTriggerStay(Collider c)
	{
		if(!gravityActive)
			return;
		if(ac.CanHandleCollider(c) != AreaCondition.HandleResponse.Handle)
			return;
		Gravitable g = c.GetComponent<Gravitable>();
		if(g)
		{
			float inv = invert ? -1 : 1;
			// A force of 0 falls back to the global gravity magnitude; e.g. if Physics.gravity is
			// (0, -9.81, 0), f is 9.81.
			float f = force==0 ? Physics.gravity.magnitude : force;
			float p = ac.GetPriority(c.gameObject) + gravityPriority*10;
			switch(attraction)
			{
			case GravityAttractionMode.Unidirectional:
				g.SetLocalGravity(-transform.up*inv*f, p);
				break;
			case GravityAttractionMode.Radial:
				Vector3 ip = Position - c.transform.position;
				float d = ip.magnitude;
				// ip scaled by f/d has length f and points toward the centre; bodies within 0.2 of
				// the centre get no gravity from this area that frame, which avoids a direction
				// taken from a near-zero vector.
				if(d > 0.2f)
					g.SetLocalGravity(ip*(inv*f/d), p);
				break;
			case GravityAttractionMode.Cylindrical:
				Vector3 d2 = Position - c.transform.position;
				// Removing the part along up leaves only the offset from the area's axis line, so
				// the pull is toward that line; e.g. (3, 5, 4) with up (0, 1, 0) becomes (3, 0,
				// 4), length 5, then scaled to length f.
				d2 -= Vector3.Project(d2, transform.up);
				float m2 = d2.magnitude;
				if(m2 > 0.2f)
					g.SetLocalGravity(d2*(inv*f/m2), p);
				break;
			}
		}
	}
}
