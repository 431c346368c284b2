/*
 * Detects a soccer ball entering this goal and scores it. Goal handling runs in OnTriggerStay and
 * is skipped on clients. A ball is accepted only if it is a solid SoccerBall sphere that a raycast
 * places in front of the goal. The goal then spawns removal particles and hides the ball. During
 * play it updates team flags in AtmoBall mode, announces the goal in chat, and credits the last
 * character that touched the ball.
 */
using UnityEngine;

public class SoccerGoal : BaseProp
{
	[HideInInspector]
	[Condition("Goal", "Has a soccer ball just entered this goal?")]
	public bool onGoal;

	private bool onGoalRequest;

	public string team;

	private MapItem mi;

	[Hint("Goal Points", "Amount of points a player gets when scoring a goal.", "0:10000:10")]
	public int points = 100;

	public string ballRemovedParticles = "p_killed";

	/// <summary>
	/// mi is only set here, so CanHandleCollider rejects every collider until OnInstantiate has
	/// run.
	/// </summary>
	public override void OnInstantiate(bool mine)
	{
		base.OnInstantiate(mine);
		mi = MapItem.FindInParents(base.gameObject);
	}

	private void Restore()
	{
		onGoal = false;
		onGoalRequest = false;
	}

	private void Update()
	{
		onGoal = onGoalRequest;
		onGoalRequest = false;
	}

	private bool CanHandleCollider(Collider c)
	{
		if (mi == null || !mi.IsInMap)
		{
			return false;
		}
		// A hidden ball is a trigger, because SoccerBall switches its collider when it leaves
		// view. This stops a scored ball that stays inside the goal from being counted again.
		if (c.isTrigger)
		{
			return false;
		}
		if (c.GetComponent<SoccerBall>() == null)
		{
			return false;
		}
		SphereCollider sphereCollider = c as SphereCollider;
		if (sphereCollider == null)
		{
			return false;
		}
		Vector3 position = c.transform.position;
		Vector3 forward = mi.transform.forward;
		float num = 4f;
		// The ray starts 4 units ahead of the ball along the map item's forward and points back
		// toward the ball for those 4 units. It succeeds only when this goal's collider lies on
		// that stretch, that is, in front of the ball.
		Ray ray = new Ray(position + forward * num, -forward);
		RaycastHit hitInfo;
		if (!collider.Raycast(ray, out hitInfo, num))
		{
			return false;
		}
		return true;
	}

	/// <summary>
	/// The parameter named collider hides the component's own collider field. Here it is the ball.
	/// </summary>
	private void OnTriggerStay(Collider collider)
	{
		if (NetworkEx.isClient || !CanHandleCollider(collider))
		{
			return;
		}
		onGoalRequest = true;
		MapItem component = MapItem.FindInParents(base.gameObject);
		if ((bool)component)
		{
			Net.Instantiate(ballRemovedParticles, collider.transform.position, component.transform.rotation);
		}
		else
		{
			DebugEx.LogError("MapItem on Goal not found");
		}
		SoccerBall component2 = collider.GetComponent<SoccerBall>();
		if ((bool)component2)
		{
			component2.OnEnterGoal();
		}
		else
		{
			DebugEx.LogError("SoccerBall not found");
		}
		// Particles and hiding happen in every game state. Team and player scoring happens only
		// while playing.
		if (Rulebook.GameState != GameState.Playing)
		{
			return;
		}
		if (Rulebook.GameMode == GameMode.AtmoBall)
		{
			// A goal whose team is "Red" credits Blue, and any other team value credits Red.
			// Example: a ball entering goal "Blue" adds a captured flag to Red.
			Team teamByName = Team.GetTeamByName((!(team == "Red")) ? "Red" : "Blue");
			if ((bool)teamByName)
			{
				teamByName.FlagsCaptured++;
			}
		}
		if ((bool)component2.lastCollider)
		{
			Afiliable component3 = component2.lastCollider.GetComponent<Afiliable>();
			NetInstance component4 = component2.lastCollider.GetComponent<NetInstance>();
			Nick component5 = component2.lastCollider.GetComponent<Nick>();
			string text = string.Empty;
			if ((bool)component3)
			{
				text += Team.GetTeamColorString(component3.TeamName);
			}
			if ((bool)component5)
			{
				text += component5.Text;
			}
			// It is an own goal when the last toucher's team equals this goal's team.
			text = ((!((bool)component3 && component3.TeamName == team)) ? (text + " ^^scored a Goal!") : (text + " ^^scored an Own Goal! Oh no!"));
			Chat.SendMessage(string.Empty, text);
			if ((bool)component4 && (bool)component3)
			{
				NetPlayer netPlayer = NetPlayer.Find(component4);
				if ((bool)netPlayer)
				{
					// The flag count and event type depend on own goal or not, while points are
					// added in both cases when points is above 0.
					if (component3.TeamName != team)
					{
						netPlayer.AddFlagCaptured(1);
					}
					if (points > 0)
					{
						netPlayer.AddScore(points);
					}
					NetEvent.Send((component3.TeamName != team) ? NetEventType.goal_scored : NetEventType.own_goal_scored, netPlayer);
				}
			}
		}
		else
		{
			// With no recorded toucher, the message names the goal's own team field, Blue when it
			// equals "Blue" and Red otherwise.
			Chat.SendMessage(string.Empty, ((!(team == "Blue")) ? "^3Red" : "^4Blue") + " ^^team has scored!");
		}
	}
}
