/*
 * Tracks a soccer ball's goal state and its hide-and-return cycle. OnEnterGoal, called by a goal,
 * hides the ball and turns it into a trigger without gravity. On the owner, Update broadcasts
 * Restore once reappearTime has passed since the ball was last visible. Contacts and hits from
 * characters record lastCollider so the goal can credit the scorer. isVisible is the only field
 * exchanged over the network.
 */
using UnityEngine;

public class SoccerBall : BaseProp, VisibilityHandler
{
	[Condition("Goal", "Has this soccer ball just entered a goal?")]
	[HideInInspector]
	public bool onGoal;

	private bool onGoalRequest;

	public GameObject lastCollider;

	private InteractiveObject interactiveObject;

	private float lastVisibleTime;

	private float lastCollidedTime;

	[Condition("Is Visible", "Is the ball visible?")]
	public bool isVisible = true;

	[Hint("Reappear Time", "Time that takes the ball to reappear after scoring a goal. 0 means never.", "0:5:0.5")]
	public float reappearTime = 1.5f;

	private bool lastVisibilityState = true;

	public bool CanBeVisible()
	{
		return isVisible;
	}

	protected override void Awake()
	{
		base.Awake();
		Net.EnsureObserverdByUnreliable(this);
		Hitable component = base.gameObject.GetComponent<Hitable>();
		interactiveObject = base.gameObject.GetComponent<InteractiveObject>();
		if ((bool)component)
		{
			component.Hitted += OnHitted;
		}
	}

	private void Restore()
	{
		isVisible = true;
		lastCollider = null;
		if ((bool)base.rigidbody)
		{
			base.rigidbody.WakeUp();
		}
		onGoal = false;
		onGoalRequest = false;
	}

	private void Update()
	{
		// The request is copied and then cleared, so onGoal reads true for a single frame after a
		// goal.
		onGoal = onGoalRequest;
		onGoalRequest = false;
		if (isMine)
		{
			if (isVisible)
			{
				lastVisibleTime = Map.WorldTime;
				// The recorded player is forgotten after more than 5 seconds without character
				// contact while the ball is visible.
				if (lastCollidedTime + 5f < Map.WorldTime)
				{
					lastCollider = null;
				}
			}
			else if (reappearTime > 0.1f && lastVisibleTime + reappearTime < Map.WorldTime && (bool)interactiveObject && interactiveObject.CanRestore)
			{
				// Example: hidden at time 10 with reappearTime 1.5, the ball restores after 11.5.
				// A reappearTime of 0.1 or less keeps it hidden.
				base.gameObject.BroadcastMessage("Restore");
			}
		}
		// This runs on every instance, including those that receive isVisible through
		// serialization, so collider mode and gravity follow the synced value.
		collider.isTrigger = !isVisible;
		Gravitable.SetGravity(collider.gameObject, isVisible);
		if (lastVisibilityState != isVisible)
		{
			MapItem.UpdateVisibility(base.gameObject);
		}
		lastVisibilityState = isVisible;
		if (isVisible)
		{
			// The ball registers itself with CharacterAI as a target on each frame it is visible.
			CharacterAI.RegisterTargetable(this);
		}
	}

	private void OnCollisionStay(Collision collision)
	{
		CollisionHandle(collision.collider.gameObject);
	}

	private void OnCollisionEnter(Collision collision)
	{
		CollisionHandle(collision.collider.gameObject);
	}

	private void OnHitted(HitableBase hitable, HitSourceInfo source, ref HitResultInfo result)
	{
		if ((bool)source.sender)
		{
			CollisionHandle(source.sender.gameObject);
		}
	}

	private void CollisionHandle(GameObject colliderGameObject)
	{
		// Only the owner records contacts, and only objects with a CharacterBehaviour count.
		if (isMine && (bool)colliderGameObject.GetComponent<CharacterBehaviour>())
		{
			lastCollider = colliderGameObject.gameObject;
			lastCollidedTime = Map.WorldTime;
		}
	}

	public override void OnSerializeNetworkViewEx(BitStreamEx stream, NetworkMessageInfoEx info)
	{
		stream.Serialize(ref isVisible);
	}

	public void OnEnterGoal()
	{
		onGoalRequest = true;
		isVisible = false;
		collider.isTrigger = true;
		if ((bool)base.rigidbody)
		{
			// Sleep halts the rigidbody while the ball is hidden. Restore wakes it again.
			base.rigidbody.Sleep();
		}
		Gravitable.SetGravity(base.gameObject, false);
	}
}
