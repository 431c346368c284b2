/*
 * Path waypoint whose local-space directions link it to neighbouring path cells. NextDirection
 * picks the neighbour to go to next; IsConnected and IsLineal check the layout, and the waypoint
 * is visible only while Design.IsActive.
 */
using UnityEngine;

public class MovePath : WaypointBase, VisibilityHandler 
{
	public bool stop = false;
	public Vector3[] directions;
	
	public bool CanBeVisible()
	{
		return Design.IsActive;
	}

	/// <summary>
	/// True when the directions cancel out: (0,0,1) and (0,0,-1) sum to zero, while a corner of
	/// (1,0,0) and (0,0,1) sums to about 1.41. An empty array counts as lineal.
	/// </summary>
	public bool IsLineal
	{
		get
		{
			Vector3 pathDir = Vector3.zero;
			foreach( Vector3 dir in directions )
			{
				pathDir += dir;
			}
			return pathDir.magnitude < 0.1f;
		}
	}
	
	/// <summary>
	/// Each direction must reach a neighbour and come back as the same world vector within 0.1.
	/// Because next is normalized, a non-unit direction fails.
	/// </summary>
	public bool IsConnected
	{
		get
		{
			foreach( Vector3 dir in directions )
			{
				Vector3 next;
				Vector3 lookAt = transform.TransformDirection(dir);
	
				MovePath found = NextDirection( lookAt, out next );
			
				if (found == null || Vector3.Distance(lookAt, next) > 0.1f)
				{
					return false;
				}
			}
			return true;
		}
	}
	
	public bool HasDirection( Vector3 dir )
	{
		foreach( Vector3 wdir in directions )
		{
			if( Vector3.Dot( transform.TransformDirection( wdir ), dir ) > 0.9f )
				return true;
		}
		return false;
	}
	
	/// <summary>
	/// Picks the direction most aligned with dir among those whose neighbouring path cell holds a
	/// MovePath pointing back, with a dot above 0.9. If none qualifies, it returns null and next
	/// equals dir.
	/// </summary>
	public MovePath NextDirection( Vector3 dir, out Vector3 next )
	{
		float least_error = float.NegativeInfinity;
		Vector3 result = dir;
		MovePath nextWaypoint = null;
		MapItem refItem = typeof(MapItem).IsInstanceOfType( GetComponent(typeof(MapItem)) ) ? (MapItem)GetComponent(typeof(MapItem)) : null;
		
		if ( !refItem )
		{
			DebugEx.LogWarning( "MovePath without MapItem", this );
			next = result;
			return null;
		}
		
		for( int i = 0; i < directions.Length; i++ )
		{
			Vector3 nextDir = transform.TransformDirection( directions[ i ] ).normalized;
			float error = Vector3.Dot( nextDir, dir );
			
			if( error > least_error )
			{
				Vector3 nextCell = refItem.CellPosition + nextDir;
				MapItem nextItem = Map.GetAtCell( nextCell, MapLayer.path );
				if(nextItem)
				{
					MovePath sw = typeof(MovePath).IsInstanceOfType( nextItem.GetComponent(typeof(MovePath)) ) ? (MovePath)nextItem.GetComponent(typeof(MovePath)) : null;
					
					if ( sw && sw.HasDirection( -nextDir ) )
					{
						nextWaypoint = sw;
						result = nextDir;
						least_error = error;
					}
				}
			}
		}
		
		next = result;
		return nextWaypoint;
	}
}
