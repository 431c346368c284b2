using UnityEngine;

/// <summary>
/// The area of a map item (music, skybox, force and gravity areas): which objects it affects
/// (playerTarget), whether an object is inside it, and the "On Stay" condition, true while a player
/// is inside, that the items' triggers start from. Each kind says what its area is: a box of the
/// world (BoundsAreaCondition), a box of the item (LocalBoundsAreaCondition) or its own collider
/// (ColliderAreaCondition).
/// </summary>
public abstract class AreaCondition : BaseProp
{
	public enum HandleResponse
	{
		Handle,
		NotTargeted,
		Outside
	}

	public enum PlayerTarget
	{
		All,
		Players,
		LocalPlayer
	}

	/// <summary>
	/// How long a report of CollideWith keeps the area occupied, in seconds.
	/// </summary>
	protected const float REPORT_TIME = 0.1f;

	[HintTitled("Affects", "Which objects does this area affect? Everything, the players, or only your own player.")]
	public PlayerTarget playerTarget = PlayerTarget.All;

	[Condition("On Stay", "Is a player inside the area?")]
	public bool onStay = false;

	protected float lastReportTime = -1f;

	/// <summary>
	/// Whether a point of the world lies in the area.
	/// </summary>
	public abstract bool Contains(Vector3 point);

	/// <summary>
	/// Size of the area in the world.
	/// </summary>
	public abstract Vector3 Size { get; }

	protected virtual void Update()
	{
		bool inside = Time.time < lastReportTime + REPORT_TIME;
		foreach (NetPlayer np in Net.NetPlayers)
		{
			if (playerTarget == PlayerTarget.LocalPlayer && np != NetPlayer.Me)
			{
				continue;
			}
			GameObject character = np.LastSpawn;
			inside = inside || (character && Contains(GameObjectEx.Center(character)));
		}
		onStay = inside;
	}

	public HandleResponse CanHandleCollider(Collider c)
	{
		if (!IsTarget(c.gameObject))
		{
			return HandleResponse.NotTargeted;
		}
		if (!Contains(GameObjectEx.Center(c)))
		{
			return HandleResponse.Outside;
		}
		return HandleResponse.Handle;
	}

	/// <summary>
	/// Priority of the area for an object inside it, between 0 and 1 and higher for smaller areas,
	/// so that an area within another one wins; 0 for an object outside.
	/// </summary>
	public float GetPriority(GameObject go)
	{
		if (!go || !Contains(GameObjectEx.Center(go)))
		{
			return 0f;
		}
		Vector3 size = Size;
		return 1f / (1f + Mathf.Abs(size.x * size.y * size.z));
	}

	/// <summary>
	/// Priority of the area for the local player, which MusicItem and SkyboxItem pass on (the
	/// highest wins): above 1 while the player is inside, -1 otherwise.
	/// </summary>
	public float Priority
	{
		get
		{
			GameObject me = NetPlayer.MyLastSpawn;
			return me && Contains(GameObjectEx.Center(me)) ? 1f + GetPriority(me) : -1f;
		}
	}

	/// <summary>
	/// Counts the object as inside the area for a short while, if the area targets it.
	/// </summary>
	protected void Report(Collider c)
	{
		if (IsTarget(c.gameObject))
		{
			lastReportTime = Time.time;
		}
	}

	bool IsTarget(GameObject go)
	{
		if (playerTarget == PlayerTarget.All)
		{
			return true;
		}
		NetPlayer np = FindPlayer(go);
		return np && (playerTarget == PlayerTarget.Players || np == NetPlayer.Me);
	}

	/// <summary>
	/// The player whose character or soul the object belongs to, or null.
	/// </summary>
	static NetPlayer FindPlayer(GameObject go)
	{
		foreach (NetPlayer np in Net.NetPlayers)
		{
			if (IsPartOf(go, np.LastSpawn) || IsPartOf(go, np.LastSoul))
			{
				return np;
			}
		}
		return null;
	}

	static bool IsPartOf(GameObject go, GameObject root)
	{
		if (!root)
		{
			return false;
		}
		for (Transform t = go.transform; t != null; t = t.parent)
		{
			if (t == root.transform)
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Draws the 12 edges of a box given by its 8 corners as MathfEx.Cube returns them, green when
	/// on and red when off. For OnRenderObject.
	/// </summary>
	public static void DrawCube(bool on, Vector3[] cube)
	{
		(on ? Materials.LineMaterialGreen : Materials.LineMaterialRed).SetPass(0);
		// 1 is GL.LINES: each pair of vertices is one edge.
		GL.Begin(1);
		for (int i = 0; i < 8; i++)
		{
			// Corner i joins the corners that differ from it in one axis bit.
			for (int axis = 1; axis < 8; axis <<= 1)
			{
				if ((i & axis) == 0)
				{
					GL.Vertex(cube[i]);
					GL.Vertex(cube[i | axis]);
				}
			}
		}
		GL.End();
	}
}
