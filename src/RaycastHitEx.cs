/*
 * Static helpers that wrap Unity's Physics.RaycastAll and OverlapSphere, sort the hits nearest
 * first, and return the first hit that passes a per-method filter. Filters include triggers, a
 * given collider, given component types, the GridMouse selection, smoke, water material, map
 * layers and characters. Most queries go through RaycastAllSorted, and RaycastTypes and
 * RaycastNonTrigger do the shared filtering that the other overloads call with fixed masks and
 * ignore lists. The layer constants are bit masks built from layer numbers.
 */
using System;
using UnityEngine;

public class RaycastHitEx
{
	public const int ignoreVisibilityRaycastLayer = 8;

	/// <summary>
	/// Equals 1 &lt;&lt; 8, the mask bit for ignoreVisibilityRaycastLayer.
	/// </summary>
	public const int ignoreVisibilityRaycast = 256;

	/// <summary>
	/// Equals ~(256 | 4), every layer except 8 and 2; the RaycastVisibility overloads pass this
	/// value as a literal.
	/// </summary>
	public const int visibilityMask = -261;

	public const int ignoreRaycastLayer = 2;

	/// <summary>
	/// Equals 1 &lt;&lt; 2, the mask bit for ignoreRaycastLayer; the -5 masks used below are ~4,
	/// every layer except layer 2.
	/// </summary>
	public const int ignoreRaycast = 4;

	/// <summary>
	/// Start and End are called around each query and sort in RaycastAllSorted.
	/// </summary>
	private static Stamp RaycastAllSortedStamp = Stamp.New("RaycastHitEx.RaycastAllSorted", true);

	public static bool RaycastDesign(Vector3 position, Vector3 direction, out RaycastHit hit)
	{
		return RaycastDesign(position, direction, out hit, false);
	}

	/// <summary>
	/// Casts an infinite ray on every layer but 2 and includes triggers, but skips enemies,
	/// stonebirds, quicksands, ghost colliders, bounds-area conditions and, on request, generated
	/// geometry.
	/// </summary>
	public static bool RaycastDesign(Vector3 position, Vector3 direction, out RaycastHit hit, bool skipGeneratedGeometry)
	{
		Type[] array;
		if (skipGeneratedGeometry)
		{
			array = new Type[6]
			{
				typeof(Enemy),
				typeof(Stonebird),
				typeof(Quicksands),
				typeof(GhostCollider),
				typeof(LocalBoundsAreaCondition),
				typeof(GeneratedGeometry)
			};
		}
		else
		{
			array = new Type[5]
			{
				typeof(Enemy),
				typeof(Stonebird),
				typeof(Quicksands),
				typeof(GhostCollider),
				typeof(LocalBoundsAreaCondition)
			};
		}
		return RaycastTypes(position, direction, out hit, float.PositiveInfinity, -5, false, true, null, array);
	}

	public static bool RaycastTypes(Vector3 position, Vector3 direction, out RaycastHit hit, float distance, int layerMask, bool ignoreTriggers, params Type[] ignoreTypes)
	{
		return RaycastTypes(position, direction, out hit, distance, layerMask, ignoreTriggers, false, null, ignoreTypes);
	}

	/// <summary>
	/// Returns the nearest hit that survives every filter; a rejected hit does not block the ray,
	/// so filtered objects are looked through rather than stopping the search.
	/// </summary>
	public static bool RaycastTypes(Vector3 position, Vector3 direction, out RaycastHit hit, float distance, int layerMask, bool ignoreTriggers, bool ignoreAxisGizmo, Collider[] ignoreColliders, params Type[] ignoreTypes)
	{
		RaycastHit[] array = RaycastAllSorted(position, direction, distance, layerMask);
		for (int i = 0; i < array.Length; i++)
		{
			bool ignored = false;
			Collider collider = array[i].collider;
			if (ignoreTriggers && collider.isTrigger)
			{
				continue;
			}
			// Layer 9 hits are dropped only when ignoreAxisGizmo is set.
			if (ignoreAxisGizmo && array[i].transform.gameObject.layer == 9)
			{
				continue;
			}
			if (ignoreColliders != null)
			{
				foreach (Collider ignoredCollider in ignoreColliders)
				{
					if (ignoredCollider == array[i].collider)
					{
						ignored = true;
						break;
					}
				}
				if (ignored)
				{
					continue;
				}
			}
			// While a GridMouse exists, its selection collider and every collider under its
			// selection bundle are transparent to this ray.
			GridMouse instance = GridMouse.Instance;
			if ((bool)instance)
			{
				if (collider == instance.selectionCollider)
				{
					continue;
				}
				if ((bool)instance.selectionBundle)
				{
					bool inSelection = false;
					// The true argument includes inactive children; the list is rebuilt for each
					// hit that reaches this point.
					Collider[] componentsInChildren = instance.selectionBundle.GetComponentsInChildren<Collider>(true);
					foreach (Collider bundleCollider in componentsInChildren)
					{
						if (collider == bundleCollider)
						{
							inSelection = true;
							break;
						}
					}
					if (inSelection)
					{
						continue;
					}
				}
			}
			// A hit is rejected if its collider's own GameObject carries any of the listed
			// component types.
			for (int k = 0; k < ignoreTypes.Length; k++)
			{
				if (array[i].collider.GetComponent(ignoreTypes[k]) != null)
				{
					ignored = true;
					break;
				}
			}
			if (!ignored)
			{
				hit = array[i];
				return true;
			}
		}
		hit = default(RaycastHit);
		return false;
	}

	public static bool RaycastPlayer(Vector3 position, Vector3 direction, out RaycastHit hit)
	{
		return RaycastPlayer(position, direction, out hit, true);
	}

	/// <summary>
	/// Skips triggers and returns the first non-trigger hit with a CharacterBehaviour. With
	/// ignoreOtherColliders false, the first non-trigger hit without one ends the search, so
	/// anything in front of the player blocks the result.
	/// </summary>
	public static bool RaycastPlayer(Vector3 position, Vector3 direction, out RaycastHit hit, bool ignoreOtherColliders)
	{
		RaycastHit[] array = RaycastAllSorted(position, direction, float.PositiveInfinity);
		for (int i = 0; i < array.Length; i++)
		{
			RaycastHit raycastHit = array[i];
			if (raycastHit.collider.isTrigger)
			{
				continue;
			}
			CharacterBehaviour component = raycastHit.collider.GetComponent<CharacterBehaviour>();
			if (component != null)
			{
				hit = array[i];
				return true;
			}
			if (!ignoreOtherColliders)
			{
				break;
			}
		}
		hit = default(RaycastHit);
		return false;
	}

	/// <summary>
	/// Casts on every layer and includes triggers, skips colliders without a renderer, and returns
	/// the nearest hit whose shared material is tagged as water; distance is not checked here.
	/// </summary>
	public static bool RaycastWater(Vector3 position, Vector3 direction, out RaycastHit hit, float distance)
	{
		RaycastHit[] array = Physics.RaycastAll(position, direction, distance, -1);
		Sort(array);
		for (int i = 0; i < array.Length; i++)
		{
			Collider collider = array[i].collider;
			if (!collider || !collider.renderer)
			{
				continue;
			}
			MaterialTagData tagData = MaterialRegister.GetTagData(collider.renderer.sharedMaterial);
			if (tagData.tag == MaterialTag.water)
			{
				hit = array[i];
				return true;
			}
		}
		hit = default(RaycastHit);
		return false;
	}

	/// <summary>
	/// Returns the nearest hit that is either outside any MapItem or in a MapItem whose layer
	/// differs from ignoreMapItemLayer.
	/// </summary>
	public static bool RaycastAutoHeight(Vector3 position, Vector3 direction, out RaycastHit hit, float distance, MapLayer ignoreMapItemLayer)
	{
		RaycastHit[] array = RaycastAllSorted(position, direction, distance, -1);
		for (int i = 0; i < array.Length; i++)
		{
			MapItem mapItem = MapItem.FindInParents(array[i].collider.gameObject);
			if (mapItem == null || mapItem.layer != ignoreMapItemLayer)
			{
				hit = array[i];
				return true;
			}
		}
		hit = default(RaycastHit);
		return false;
	}

	/// <summary>
	/// A zero distance is caught up front with an error log; a negative distance passes this check
	/// and yields no hits because RaycastAllSorted returns an empty array.
	/// </summary>
	public static bool RaycastNonTrigger(Vector3 position, Vector3 direction, out RaycastHit hit, float distance, int layerMask, Collider ignoreCollider)
	{
		if (distance == 0f)
		{
			DebugEx.LogError("RaycastNonTrigger: distance == 0 and will thrown an Exception if execution continues. Returning false.");
			hit = default(RaycastHit);
			return false;
		}
		RaycastHit[] array = RaycastAllSorted(position, direction, distance, layerMask);
		for (int i = 0; i < array.Length; i++)
		{
			// True only when ignoreCollider is set and this hit is that collider.
			if (!(ignoreCollider == null) && !(array[i].collider != ignoreCollider))
			{
				continue;
			}
			RaycastHit raycastHit = array[i];
			if (!raycastHit.collider.isTrigger)
			{
				hit = array[i];
				return true;
			}
		}
		hit = default(RaycastHit);
		return false;
	}

	public static bool RaycastNonTrigger(Vector3 position, Vector3 direction, out RaycastHit hit, float distance)
	{
		return RaycastNonTrigger(position, direction, out hit, distance, -1, null);
	}

	public static bool RaycastNonTrigger(Vector3 position, Vector3 direction, float distance)
	{
		RaycastHit hit;
		return RaycastNonTrigger(position, direction, out hit, distance, -1, null);
	}

	public static bool RaycastNonTrigger(Vector3 position, Vector3 direction, float distance, Collider ignoreCollider)
	{
		RaycastHit hit;
		return RaycastNonTrigger(position, direction, out hit, distance, -1, ignoreCollider);
	}

	public static bool RaycastNonTrigger(Vector3 position, Vector3 direction, out RaycastHit hit, float distance, Collider ignoreCollider)
	{
		return RaycastNonTrigger(position, direction, out hit, distance, -1, ignoreCollider);
	}

	/// <summary>
	/// Sight rays ignore triggers, ignoreCollider, bombs and breakable block parts, and also
	/// inherit RaycastTypes' GridMouse selection filtering.
	/// </summary>
	public static bool RaycastSight(Vector3 position, Vector3 direction, out RaycastHit hit, float distance, Collider ignoreCollider)
	{
		Type bombType = typeof(Bomb);
		Type breakablePartType = typeof(BreakableBlockPart);
		Collider[] array = new Collider[1] { ignoreCollider };
		return RaycastTypes(position, direction, out hit, distance, -1, true, false, array, bombType, breakablePartType);
	}

	/// <summary>
	/// For distance 0 or less, logs a warning and returns an empty array rather than querying
	/// physics.
	/// </summary>
	public static RaycastHit[] RaycastAllSorted(Vector3 position, Vector3 direction, float distance, int layerMask)
	{
		if (distance > 0f)
		{
			RaycastAllSortedStamp.Start();
			RaycastHit[] array = Physics.RaycastAll(position, direction, distance, layerMask);
			Sort(array);
			RaycastAllSortedStamp.End();
			return array;
		}
		DebugEx.LogWarning("Trying to raycast with distance 0.");
		return new RaycastHit[0];
	}

	/// <summary>
	/// Unlike the four-argument overload, this one does not guard the distance and uses Unity's
	/// default layer mask.
	/// </summary>
	public static RaycastHit[] RaycastAllSorted(Vector3 position, Vector3 direction, float distance)
	{
		RaycastAllSortedStamp.Start();
		RaycastHit[] array = Physics.RaycastAll(position, direction, distance);
		Sort(array);
		RaycastAllSortedStamp.End();
		return array;
	}

	/// <summary>
	/// Array.Sort is not stable, so hits at equal distance come back in no guaranteed order.
	/// </summary>
	public static void Sort(RaycastHit[] hits)
	{
		Array.Sort(hits, RaycastHitComparison);
	}

	private static int RaycastHitComparison(RaycastHit rh1, RaycastHit rh2)
	{
		float distance = rh1.distance;
		float distance2 = rh2.distance;
		if (distance > distance2)
		{
			return 1;
		}
		if (distance < distance2)
		{
			return -1;
		}
		return 0;
	}

	/// <summary>
	/// Returns true when a non-trigger hit, other than ignoreCollider, belongs to a MapItem
	/// hierarchy or carries GeneratedGeometry. Other solid colliders do not stop the search, so a
	/// wall behind them still counts.
	/// </summary>
	public static bool RaycastWallHit(Vector3 position, Vector3 direction, float distance, Collider ignoreCollider)
	{
		int layerMask = -1;
		RaycastHit[] array = RaycastAllSorted(position, direction, distance, layerMask);
		for (int i = 0; i < array.Length; i++)
		{
			Collider collider = array[i].collider;
			if (!(ignoreCollider == null) && !(collider != ignoreCollider) || collider.isTrigger)
			{
				continue;
			}
			if (MapItem.FindInParents(collider.gameObject) != null)
			{
				return true;
			}
			if (collider.GetComponent<GeneratedGeometry>() != null)
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Same as RaycastNonTrigger but with visibilityMask, so colliders on layers 2 and 8 never
	/// block.
	/// </summary>
	public static bool RaycastVisibility(Vector3 position, Vector3 direction, out RaycastHit hit, float distance)
	{
		return RaycastNonTrigger(position, direction, out hit, distance, -261, null);
	}

	public static bool RaycastVisibility(Vector3 position, Vector3 direction, out RaycastHit hit, float distance, Collider ignoreCollider)
	{
		return RaycastNonTrigger(position, direction, out hit, distance, -261, ignoreCollider);
	}

	public static bool RaycastVisibility(Vector3 position, Vector3 direction, float distance, Collider ignoreCollider)
	{
		RaycastHit hit;
		return RaycastNonTrigger(position, direction, out hit, distance, -261, ignoreCollider);
	}

	/// <summary>
	/// Returns true when something blocks the view. Any hit with Smoke counts, even a trigger or
	/// the ignored collider, because that check runs first; otherwise the first non-trigger,
	/// non-ignored hit counts. Layer 2 is excluded.
	/// </summary>
	public static bool RaycastSee(Vector3 position, Vector3 direction, float distance, Collider ignoreCollider)
	{
		RaycastHit[] array = RaycastAllSorted(position, direction, distance, -5);
		for (int i = 0; i < array.Length; i++)
		{
			if (array[i].collider.GetComponent<Smoke>())
			{
				return true;
			}
			if (!(ignoreCollider == null) && !(array[i].collider != ignoreCollider))
			{
				continue;
			}
			RaycastHit raycastHit = array[i];
			if (!raycastHit.collider.isTrigger)
			{
				return true;
			}
		}
		return false;
	}

	public static bool InsideSmoke(Vector3 position)
	{
		// A 0.1 radius sphere treats the point as inside smoke if it touches any collider with
		// Smoke.
		Collider[] array = Physics.OverlapSphere(position, 0.1f);
		foreach (Collider collider in array)
		{
			if (collider.GetComponent<Smoke>())
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Returns false when a solid collider lies on the segment from 'from' to 'to'; otherwise
	/// reports whether a solid collider overlaps a sphere at 'to'. A segment of 0.01 or shorter,
	/// such as from (0,0,0) to (0,0,0.005), skips the ray and goes straight to the overlap test.
	/// </summary>
	public static bool RaycastAndOverlapSphere(Vector3 from, Vector3 to, float radius, Collider ignoreCollider)
	{
		Vector3 offset = to - from;
		float magnitude = offset.magnitude;
		if (magnitude > 0.01f)
		{
			// Dividing by the already computed length normalises the direction, and the length
			// itself becomes the ray distance.
			Vector3 normalized = offset / magnitude;
			if (RaycastNonTrigger(from, normalized, magnitude, ignoreCollider))
			{
				return false;
			}
		}
		return OverlapSphere(to, radius, ignoreCollider);
	}

	/// <summary>
	/// Counts only non-trigger colliders that are not ignoreCollider and have no CharacterBehaviour
	/// on the collider's own object, so characters never register as an obstruction.
	/// </summary>
	public static bool OverlapSphere(Vector3 position, float radius, Collider ignoreCollider)
	{
		Collider[] array = Physics.OverlapSphere(position, radius);
		foreach (Collider collider in array)
		{
			if (!collider.isTrigger && !(collider == ignoreCollider) && !collider.GetComponent<CharacterBehaviour>())
			{
				return true;
			}
		}
		return false;
	}
}
