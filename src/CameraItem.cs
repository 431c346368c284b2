/*
 * A placeable camera that asks FollowCamera each frame to use it or drop it, and on request
 * computes the pose of a child target for the camera to take. Update registers it while it is the
 * item selected in the design-mode properties popup, or during play while its activate trigger is
 * on; every other case unregisters it, as does OnDisable. Reposition chooses among six placements
 * from three conditions: whether a child MovingProp has path steps, whether move is set, and
 * whether a player was found for lookAtPlayer. It writes to the target created in Start, so it
 * must not run before Start.
 */
using UnityEngine;

public class CameraItem : AmbientItem
{	
	private static bool PREVIEW_CAMERA_ON_PROPERTIES_POPUP = true;
	
	// Hints
	[HintTitled("Camera Waypoints", "Camera waypoints.")]
	public CameraWaypoint cameraWaypoint;
	
	[HintTitled("Look At Player", "If enabled, the camera will point to the local player.")]
	public bool lookAtPlayer;
	
	[HintTitled("Follow Player", "If enabled, the camera will move following the local player.")]
	public bool move;
	
	[Condition("Active", "Is this camera currently active?"), HideInInspector]
	public bool isActive;
	
	[Hint("Angle X", "An extra angle to rotate the camera.", "-90:90:0.1")]
	public float moveAngleX;
	
	[Hint("Angle Y", "An extra angle to rotate the camera.", "-90:90:0.1")]
	public float moveAngleY;	
	
	[Hint("FOV", "The Field Of View used. 0 means default.", "0:120:1")]
	public float fov;
	
	[Hint("Priority", "If there are many cameras activated at the same time, this number will be used to determine which one will be active one. Larger numbers means its more relevant.", "0:10:1")]
	public int priority;
	
	[HintTitled("Letterbox", "Top & botom of the camera will have a black border.")]
	public bool cinematic;
	
	[HintTitled("Perspective", "Use perspective mode?")]
	public bool perspective = true;
	
	[Hint("Distance", "Distance used to position the camera backwards.", "0:20:0.1")]
	public float distance = 5;

	[HintTitled("Instant Move", "Should the camera instantly move to the defined position? Otherwise it will use the default smoothed transition.")]
	public bool instantMove = true;
	
	/// <summary>
	/// Optional path source found among children in Awake; when it has steps, Reposition places the
	/// camera on that path.
	/// </summary>
	MovingProp mp;
	/// <summary>
	/// Child created in Start whose pose Reposition sets; Target returns null until it exists.
	/// </summary>
	GameObject target;

	public bool LookAtPlayer
	{
		get { return false; }
	}

	public bool UseHeadFromGravity
	{
		get { return true; }
	}

	public bool UseRotation
	{
		get { return true; }
	}
	
	public Transform Target
	{
		get { return target ? target.transform : null; }
	}
	
	public Transform InputTarget
	{
		get { return transform; }
	}

	void OnDisable()
	{
		FollowCamera.RegisterCameraItem(this, false);
	}

	protected override void Awake()
	{
		base.Awake();
		mp = GetComponentInChildren<MovingProp>();
	}
	
	// When the time rewind...
	void Restore()
	{
		isActive = false;
	}

	void Start()
	{
		target = new GameObject("target");
		target.transform.parent = transform;
		target.transform.position = transform.position;
		target.transform.rotation = transform.rotation;
	}

	// Update is called once per frame
	protected override void Update ()
	{
		base.Update();

		// Cleared every frame, so isActive is true only while the in-game trigger is on; the
		// design preview registers the camera without setting it.
		isActive = false;
		if (PREVIEW_CAMERA_ON_PROPERTIES_POPUP && Design.IsActive  && GridMouse.PropertiesPopup && GridMouse.LastSelectedMapItem == MapItem.FindInParents(gameObject) && GridMouse.Instance.BrushSetMode != GridMouse.BrushMode.cameraWaypoint)
		{
			FollowCamera.RegisterCameraItem(this, true);
		}
		else if (Ingame.IsActive)
		{
			if (activateTrigger.On)
			{
				isActive = true;
				FollowCamera.RegisterCameraItem(this, true);
			}
			else FollowCamera.RegisterCameraItem(this, false);
		}
		else FollowCamera.RegisterCameraItem(this, false);
	}
	
	public void Reposition(Transform targetPos)
	{
		// lookAtPlayer counts only when a followable player exists; the player then replaces
		// targetPos as the point to follow and look at.
		bool lap = lookAtPlayer;
		if (lap)
		{
			GameObject player = NetPlayer.MyLastFollowable;
			if (player) targetPos = player.transform;
			else lap = false;
		}
		// Pitch comes from moveAngleY and yaw from moveAngleX. Multiplied on the right, it turns
		// the camera in its own frame after the base orientation.
		Quaternion userRotation = Quaternion.Euler(moveAngleY, moveAngleX, 0);
		Gravitable g = targetPos.GetComponent<Gravitable>();
		// Up is the reverse of the target's gravity when it has a Gravitable, otherwise the
		// target's own up axis.
		Vector3 gravity = g ? -g.UsedGravity.normalized : targetPos.up;
		Vector3 p = targetPos.position;
		if (mp && mp.HasSteps)
		{
			if (move)
			{
				Quaternion rot;
				target.transform.position = mp.FindClosestPointOnPath(targetPos.position, out rot);
				if (lap)
				{
					Quaternion lookAt = Quaternion.LookRotation((p - target.transform.position).normalized, gravity) * userRotation;
					MathfEx.SanityCheck(ref lookAt, "CameraItem.Reposition1");
					target.transform.rotation = lookAt;
				}
				else target.transform.rotation = rot * userRotation;
			}
			else
			{
				target.transform.position = transform.position;
				if (lap)
				{
					Quaternion lookAt = Quaternion.LookRotation((p - target.transform.position).normalized, MathfEx.QuaternionUp(transform.rotation)) * userRotation;
					MathfEx.SanityCheck(ref lookAt, "CameraItem.Reposition2");
					target.transform.rotation = lookAt;
				}
				else target.transform.rotation = transform.rotation * userRotation;
			}
		}
		else
		{
			if (move)
			{
				if (lap)
				{
					target.transform.position = p;
					target.transform.rotation = transform.rotation * userRotation;
				}
				else
				{
					// Projects the target onto this transform's local XY plane: a target at local
					// (3, 1, 7) puts the camera at local (3, 1, 0), so it slides sideways and
					// vertically but keeps its depth.
					Vector3 localPlayerPos = transform.InverseTransformPoint(targetPos.position);
					localPlayerPos.z = 0;
					target.transform.position = transform.TransformPoint(localPlayerPos);
					target.transform.rotation = transform.rotation * userRotation;
				}
			}
			else
			{
				target.transform.position = transform.position;
				if (lap)
				{
					Vector3 forward = (p - target.transform.position).normalized;
					Quaternion lookAt = Quaternion.LookRotation(forward, MathfEx.QuaternionUp(transform.rotation));
					MathfEx.SanityCheck(ref lookAt, "CameraItem.Reposition3");
					target.transform.rotation = lookAt * userRotation;
				}
				else target.transform.rotation = transform.rotation * userRotation;
			}
		}
	}
}
