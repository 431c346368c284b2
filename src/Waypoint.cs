/*
 * Keeps two-way links between waypoints for moving platforms and picks the next waypoint to head
 * for. Links can be set as cell positions through DestinationCells. These stay pending until a
 * read of Waypoints resolves them through the map's path layer into components and adds the
 * matching back-links. Every change to a link marks the waypoints involved as invalid in a static
 * set that StaticLateUpdate ages out. NextDirection ranks linked waypoints by how closely their
 * direction matches a heading. OnRenderObject draws the links as arrows when gizmos are allowed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class Waypoint : WaypointBase, VisibilityHandler
{
	/// <summary>
	/// WaypointInfo describes one candidate: the unit direction to it, its dot product with the
	/// wanted heading, and its distance.
	/// </summary>
	public struct WaypointInfo
	{
		public global::Waypoint wp;

		public Vector3 direction;

		public float dot;

		public float distance;
	}

	[HintTitled("Is Stop", "Stops any moving platform visiting this waypoint.")]
	public bool stop;

	public bool rotates;

	[Condition("Visited", "Has a moving platform just passed this waypoint?")]
	[HideInInspector]
	public bool visited;

	public bool visitedRequest;

	/// <summary>
	/// When this list is non-null, links are waiting as cell positions. In that state waypoints is
	/// expected to be empty, and Add, the Waypoints setter and neighbours' back-linking all refuse
	/// to act.
	/// </summary>
	private List<Vector3> onDemandDestinationCells;

	public Renderer sphereRenderer;

	public Renderer stopSphereRenderer;

	private List<Waypoint> waypoints = new List<Waypoint>();

	private static List<Component> invalidWaypoints = new List<Component>();

	private static List<Component> oldInvalidWaypoints = new List<Component>();

	[ReferenceValue]
	[HideInInspector]
	[HintPrivate]
	public List<Vector3> DestinationCells
	{
		get
		{
			// While cells are pending they are returned as stored. Otherwise the list is rebuilt
			// from resolved neighbours. Neighbours without a back-link are logged but still
			// listed, and those without a MapItem are logged and left out.
			if (onDemandDestinationCells != null)
			{
				return onDemandDestinationCells;
			}
			List<Vector3> list = new List<Vector3>();
			foreach (Waypoint waypoint in Waypoints)
			{
				if (!waypoint)
				{
					continue;
				}
				if (!waypoint.waypoints.Contains(this))
				{
					MapItem mapItem = MapItem;
					DebugEx.LogError("Waypoint without recursive connection found at: " + ((!mapItem) ? "null" : mapItem.CellPosition.ToString()));
					DebugEx.DropText(base.gameObject, "!!! No recursive connection !!!");
				}
				MapItem mapItem2 = waypoint.MapItem;
				if ((bool)mapItem2)
				{
					list.Add(mapItem2.CellPosition);
					continue;
				}
				MapItem mapItem3 = MapItem;
				DebugEx.LogWarning("Waypoint without MapItem found at: " + mapItem3.CellPosition);
				DebugEx.DropText(base.gameObject, "!!! No MapItem !!!");
			}
			return list;
		}
		set
		{
			// The old links are removed from both sides first. A copy of value is then stored, and
			// it is resolved only on a later read of Waypoints.
			RemoveFromDestinations();
			onDemandDestinationCells = new List<Vector3>();
			onDemandDestinationCells.AddRange(value);
		}
	}

	/// <summary>
	/// The MapItem is searched for on every access and not cached.
	/// </summary>
	private MapItem MapItem => MapItem.FindInParents(base.gameObject);

	public Waypoint[] Waypoints
	{
		get
		{
			if (onDemandDestinationCells != null)
			{
				if (waypoints.Count != 0)
				{
					DebugEx.LogError("Waypoints should have been cleared before parsing destinations");
					waypoints.Clear();
				}
				List<Waypoint> list = new List<Waypoint>();
				bool flag = false;
				// Each cell is looked up on the path layer. Empty cells and cells without a
				// Waypoint set the failure flag. This waypoint itself and repeated entries are
				// dropped.
				foreach (Vector3 onDemandDestinationCell in onDemandDestinationCells)
				{
					MapItem atCell = Map.GetAtCell(onDemandDestinationCell, MapLayer.path);
					if (!atCell)
					{
						flag = true;
						if (Map.IsReady)
						{
							DebugEx.LogWarning("Invalid waypoint found");
						}
						continue;
					}
					Waypoint component = atCell.GetComponent<Waypoint>();
					if ((bool)component)
					{
						if (component != this)
						{
							if (list.Contains(component))
							{
								DebugEx.LogWarning("Trying to add the same waypoint parsing destination cells");
							}
							else
							{
								list.Add(component);
							}
						}
						continue;
					}
					flag = true;
					if (Map.IsReady)
					{
						DebugEx.LogWarning("Invalid waypoint found");
					}
				}
				// If any cell failed while the map is not ready or not synchronized, a partial
				// array is returned and the cells stay pending, so a later read retries. Otherwise
				// the pending cells are discarded, and any that failed on a ready, synchronized
				// map are lost.
				if (flag && (!Map.IsReady || !Map.IsSynchronizedInternal))
				{
					return list.ToArray();
				}
				onDemandDestinationCells = null;
				waypoints = list;
				MarkAsInvalid(this);
				foreach (Waypoint item in waypoints)
				{
					// Back-links are only added to neighbours without pending cells. The others
					// add their links when they resolve.
					if (!item.waypoints.Contains(this) && item.onDemandDestinationCells == null)
					{
						item.waypoints.Add(this);
						MarkAsInvalid(item);
					}
				}
			}
			return waypoints.ToArray();
		}
		set
		{
			// The current links are replaced. RemoveFromDestinations clears both sides, then each
			// new waypoint is added with a back-link. Repeated entries are skipped, as are
			// neighbours with pending cells.
			if (onDemandDestinationCells != null)
			{
				DebugEx.LogWarning("Cannot set waypoints. There are destination cells waiting to be parsed.");
				return;
			}
			RemoveFromDestinations();
			Waypoint[] array = value;
			foreach (Waypoint waypoint in array)
			{
				if (waypoints.Contains(waypoint))
				{
					DebugEx.LogWarning("Trying to set the same waypoint");
					continue;
				}
				if (!waypoint.waypoints.Contains(this))
				{
					if (waypoint.onDemandDestinationCells != null)
					{
						DebugEx.LogWarning("Cannot add a waypoint because its has destinations waiting to be parsed");
						continue;
					}
					waypoint.waypoints.Add(this);
					MarkAsInvalid(waypoint);
				}
				waypoints.Add(waypoint);
			}
			MarkAsInvalid(this);
		}
	}

	public bool CanBeVisible()
	{
		return Rulebook.CanShowGizmos(true);
	}

	/// <summary>
	/// Links both ways. Each direction is checked on its own, so a link that exists on one side
	/// only gets completed.
	/// </summary>
	public void Add(Waypoint nextWaypoint)
	{
		if (nextWaypoint == null)
		{
			DebugEx.LogWarning("Trying to add a null waypoint", this);
			return;
		}
		if (onDemandDestinationCells != null || nextWaypoint.onDemandDestinationCells != null)
		{
			DebugEx.LogWarning("Cannot add a waypoint right now. There are destinations cells awaiting to be parsed.", this);
			return;
		}
		if (waypoints.Contains(nextWaypoint))
		{
			DebugEx.LogWarning("Next waypoint already contained");
		}
		else
		{
			waypoints.Add(nextWaypoint);
			MarkAsInvalid(this);
		}
		if (nextWaypoint.waypoints.Contains(this))
		{
			DebugEx.LogWarning("The next waypoint already contains this waypoint");
		}
		else
		{
			nextWaypoint.waypoints.Add(this);
			MarkAsInvalid(nextWaypoint);
		}
	}

	private void AddInternal(Waypoint nextWaypoint, bool updateHistory)
	{
	}

	public void UpdateHistory()
	{
		// This waypoint and each neighbour are recorded in History, but only those whose MapItem
		// is in the map.
		Waypoint[] waypoints = Waypoints;
		foreach (Waypoint waypoint in waypoints)
		{
			MapItem mapItem = waypoint.MapItem;
			if (mapItem.IsInMap)
			{
				History.Update(mapItem);
			}
		}
		MapItem mapItem2 = MapItem;
		if (mapItem2.IsInMap)
		{
			History.Update(mapItem2);
		}
	}

	public void RemoveFromDestinations()
	{
		// With resolved links, this waypoint is removed from each neighbour's list. A neighbour
		// with pending cells only gets a warning. Pending cells of this waypoint are not cleared
		// here.
		if (onDemandDestinationCells == null)
		{
			Waypoint[] waypoints = Waypoints;
			foreach (Waypoint waypoint in waypoints)
			{
				if (waypoint != null)
				{
					if (waypoint.onDemandDestinationCells == null)
					{
						if (waypoint.waypoints.Contains(this))
						{
							waypoint.waypoints.Remove(this);
							MarkAsInvalid(waypoint);
						}
					}
					else
					{
						DebugEx.LogWarning("Cannot remove from destinations. There are destinations waiting to be parsed.");
					}
					MarkAsInvalid(waypoint);
				}
			}
		}
		waypoints.Clear();
		MarkAsInvalid(this);
	}

	private void OnDestroyEx()
	{
		// Unlinking is skipped during a Bundle data erase.
		if (!Bundle.InsideDataErase)
		{
			RemoveFromDestinations();
		}
	}

	public void OnRenderObject()
	{
		// Drawing happens only for the main camera, when gizmos may be shown and the map is not
		// busy.
		if (Camera.current == Camera.main && Rulebook.CanShowGizmos(true) && !Map.IsBusy)
		{
			Materials.LineMaterialBlue.SetPass(0);
			bool flag = false;
			Waypoint[] waypoints = Waypoints;
			foreach (Waypoint waypoint in waypoints)
			{
				if (waypoint == null)
				{
					flag = true;
					DebugEx.Log("A waypoint has been destroyed. Removing it from the list.");
				}
				else if ((bool)Camera.main)
				{
					RenderConnection(base.transform.position, waypoint.transform.position);
				}
			}
			if (flag)
			{
				// Destroyed neighbours compare equal to null and are pruned here. The list is
				// replaced directly, without marking anything invalid.
				List<Waypoint> list = new List<Waypoint>();
				Waypoint[] waypoints2 = Waypoints;
				foreach (Waypoint waypoint2 in waypoints2)
				{
					if (waypoint2 != null)
					{
						list.Add(waypoint2);
					}
				}
				this.waypoints = list;
			}
		}
	}

	public static void RenderConnection(Vector3 from, Vector3 to)
	{
		RenderConnection(from, to, 0.1f, 0.5f);
	}

	/// <summary>
	/// Draws a band that stops tailLenght short of each end, plus a triangle tip at each end
	/// pointing to from and to; GL mode 7 is quads and 4 is triangles. The side vector comes from
	/// the link direction projected flat to the camera and crossed with the camera's forward, so
	/// the band faces the camera and is twice width across. Links shorter than 0.5 are not drawn.
	/// </summary>
	public static void RenderConnection(Vector3 from, Vector3 to, float width, float tailLenght)
	{
		if (Camera.main == null)
		{
			return;
		}
		Transform transform = Camera.main.transform;
		Vector3 vector = from - to;
		if (vector.magnitude > 0.5f)
		{
			Vector3 normalized = vector.normalized;
			Vector3 normalized2 = (vector - Vector3.Project(vector, transform.forward)).normalized;
			Vector3 normalized3 = Vector3.Cross(normalized2, transform.forward).normalized;
			normalized3 *= width;
			normalized2 = normalized * tailLenght;
			GL.Begin(7);
			GL.Vertex(from + normalized3 - normalized2);
			GL.Vertex(from - normalized3 - normalized2);
			GL.Vertex(to - normalized3 + normalized2);
			GL.Vertex(to + normalized3 + normalized2);
			GL.End();
			GL.Begin(4);
			GL.Vertex(from);
			GL.Vertex(from + normalized3 - normalized2);
			GL.Vertex(from - normalized3 - normalized2);
			GL.Vertex(to);
			GL.Vertex(to + normalized3 + normalized2);
			GL.Vertex(to - normalized3 + normalized2);
			GL.End();
		}
	}

	/// <summary>
	/// Returns the neighbour whose direction best matches dir and passes out its unit direction.
	/// With no MapItem or no neighbours it returns null, and next equals dir.
	/// </summary>
	public global::Waypoint NextDirection(Vector3 dir, out Vector3 next)
	{
		Vector3 vector = dir;
		global::Waypoint result = null;
		MapItem component = GetComponent<MapItem>();
		if (!component)
		{
			DebugEx.LogWarning("Waypoint without MapItem", this);
			next = vector;
			return result;
		}
		List<WaypointInfo> list = new List<WaypointInfo>();
		Waypoint[] waypoints = Waypoints;
		foreach (global::Waypoint waypoint in waypoints)
		{
			if (!(waypoint == null))
			{
				Vector3 vector2 = waypoint.transform.position - base.transform.position;
				float num = vector2.magnitude;
				vector2 /= num;
				float num2 = Vector3.Dot(vector2, dir);
				WaypointInfo item = default(WaypointInfo);
				item.wp = waypoint;
				item.dot = num2;
				item.direction = vector2;
				item.distance = num;
				list.Add(item);
			}
		}
		list.Sort(WaypointInfoComparison);
		if (list.Count != 0)
		{
			WaypointInfo waypointInfo = list[0];
			if (!DebugEx.Instance.debugNewMovingPlatformMethod)
			{
				// By default the method counts the leading candidates whose dot is within 0.05 of
				// the best and picks one of them at random. Example: dots of 0.98, 0.95 and 0.5
				// give a count of 2. The count is at least 1 because the best entry differs from
				// itself by 0.
				int num3 = 0;
				float num4 = 0.05f;
				foreach (WaypointInfo item2 in list)
				{
					float num5 = waypointInfo.dot - item2.dot;
					if (num5 < num4)
					{
						num3++;
						continue;
					}
					break;
				}
				waypointInfo = list[UnityEngine.Random.Range(0, num3)];
			}
			vector = waypointInfo.direction;
			result = waypointInfo.wp;
		}
		next = vector;
		return result;
	}

	/// <summary>
	/// Orders candidates by higher dot first. On a tie, the debug flag orders them by nearer
	/// distance and then by direction. Without the flag, tied entries compare equal.
	/// </summary>
	public static int WaypointInfoComparison(WaypointInfo wp1, WaypointInfo wp2)
	{
		if (wp1.wp == wp2.wp)
		{
			return 0;
		}
		if (wp1.dot < wp2.dot)
		{
			return 1;
		}
		if (wp1.dot > wp2.dot)
		{
			return -1;
		}
		if (DebugEx.Instance.debugNewMovingPlatformMethod)
		{
			if (wp1.distance > wp2.distance)
			{
				return 1;
			}
			if (wp1.distance < wp2.distance)
			{
				return -1;
			}
			int num = MathfEx.Vector3Comparison(wp1.direction, wp2.direction);
			if (num != 0)
			{
				return num;
			}
			DebugEx.LogError("Waypoint comparison returns 0. This should never happen.");
			return 0;
		}
		return 0;
	}

	/// <summary>
	/// Each component is added once until StaticLateUpdate moves the set.
	/// </summary>
	public static void MarkAsInvalid(Component waypoint)
	{
		if (!invalidWaypoints.Contains(waypoint))
		{
			invalidWaypoints.Add(waypoint);
			DebugEx.DropText(waypoint.gameObject, "***INVALIDATED***");
		}
	}

	public static bool IsInvalid(Component waypoint)
	{
		return invalidWaypoints.Contains(waypoint) || oldInvalidWaypoints.Contains(waypoint);
	}

	public static bool AreWaypointsInvalid => invalidWaypoints.Count != 0 || oldInvalidWaypoints.Count != 0;

	/// <summary>
	/// The sets act as a double buffer. A mark stays visible to IsInvalid and AreWaypointsInvalid
	/// until the second StaticLateUpdate after it was made.
	/// </summary>
	public static void StaticLateUpdate()
	{
		oldInvalidWaypoints.Clear();
		oldInvalidWaypoints.AddRange(invalidWaypoints);
		invalidWaypoints.Clear();
	}

	private void Restore()
	{
		visited = false;
		visitedRequest = false;
	}

	private void Update()
	{
		// visitedRequest is copied and cleared, so visited reads true for one frame after it is
		// set.
		visited = visitedRequest;
		visitedRequest = false;
	}

	private void OnVisibilityUpdated(Renderer r)
	{
		// Depending on stop, exactly one of the two gizmo spheres is shown, but only when both
		// renderers are assigned and gizmos may be shown.
		if ((bool)stopSphereRenderer && (bool)sphereRenderer && Rulebook.CanShowGizmos(true))
		{
			stopSphereRenderer.enabled = stop;
			sphereRenderer.enabled = !stop;
		}
	}
}
