/*
 * Groups map items under one transform and merges their bundleable meshes into combined
 * per-material GeneratedGeometry children, kept in separate collideable and non-collideable sets.
 * Invalidate marks the bundle dirty, clears the cached hash, data and capacity totals, and asks
 * the map for a refresh. Refresh, once any delay has counted down, destroys the generated children
 * that are stale and runs GenerateGeometry once for each collideability; that pass drops lid faces
 * hidden by a matching neighbour before combining. Update chooses each frame between generated
 * geometry and the individual pieces based on camera distance, and tells each child map item to
 * update. Every combined mesh is queued so DestroyGeneratedMeshes can free it after its object is
 * gone.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using UnityEngine;

public class Bundle : MonoBehaviour
{
	/// <summary>
	/// One face of a cell: the name of a lid child object paired with its unit axis direction.
	/// </summary>
	private struct PartData
	{
		public string name;

		public Vector3 direction;

		/// <summary>
		/// Searches partsData for the entry whose direction is this one negated, so "x" (1,0,0)
		/// yields "xn"; if nothing matches it returns this entry.
		/// </summary>
		public PartData Opposite
		{
			get
			{
				for (int i = 0; i < partsData.Length; i++)
				{
					if (direction == partsData[i].direction * -1f)
					{
						return partsData[i];
					}
				}
				return this;
			}
		}

		/// <summary>
		/// Snaps the direction to an axis with MathfEx.ToAxis, then compares it exactly with the
		/// six directions. If none matches, it logs an error and returns an entry with an empty
		/// name and a zero direction.
		/// </summary>
		public static PartData Find(Vector3 direction)
		{
			direction = MathfEx.ToAxis(direction);
			for (int i = 0; i < partsData.Length; i++)
			{
				if (direction == partsData[i].direction)
				{
					return partsData[i];
				}
			}
			PartData partData = default(PartData);
			partData.name = string.Empty;
			partData.direction = Vector3.zero;
			DebugEx.LogError("No PartData found with direction: " + direction);
			return partData;
		}
	}

	/// <summary>
	/// Pairs a generated object with its combined mesh, so the mesh can be destroyed once the
	/// object is gone.
	/// </summary>
	private struct GameObjectMesh
	{
		public GameObject go;

		public Mesh mesh;
	}

	public Vector3 key;

	/// <summary>
	/// Set by Invalidate and cleared by Refresh. While it is true, Update keeps generated geometry
	/// off and LidsVisible reports true.
	/// </summary>
	private bool needsRebuild = true;

	/// <summary>
	/// When set, the next Refresh marks every generated child for rebuild, not only those already
	/// flagged.
	/// </summary>
	private bool needsRebuildAll = true;

	/// <summary>
	/// Seconds that DelayedRebuild makes Refresh wait; Refresh counts them down with
	/// TimeEx.UpdateDeltaTime.
	/// </summary>
	private static float rebuildDelay = 0.1f;

	private float currentRebuildDelay;

	/// <summary>
	/// Records whether the last visibility pass chose generated geometry over the individual
	/// bundleables.
	/// </summary>
	private bool isUsingGeneratedGeometry;

	public bool canUseGeneratedGeometry = true;

	public char syncFlag;

	private static bool drawGizmos = false;

	/// <summary>
	/// Lazily computed Base64 caches for Hash and Data; an empty value means not yet computed, and
	/// Invalidate clears both.
	/// </summary>
	private string hash = string.Empty;

	private string data = string.Empty;

	/// <summary>
	/// Static, so the Data setter's error log is limited to once every 10 real-time seconds across
	/// all bundles.
	/// </summary>
	private static float nextDataWarningTime = 0f;

	/// <summary>
	/// True only while the Data setter runs EraseLocalContent; other code reads it through
	/// InsideDataErase.
	/// </summary>
	private static bool insideDataErase = false;

	/// <summary>
	/// Maps each material to the generated child that combines it. GenerateGeometry fills it,
	/// Refresh removes entries before rebuilding, and GetGeneratedGeometryForMaterial reads it.
	/// </summary>
	Dictionary<Material, GeneratedGeometry> materialToGeneratedGeometryCollideable = new Dictionary<Material, GeneratedGeometry>();

	Dictionary<Material, GeneratedGeometry> materialToGeneratedGeometryNotCollideable = new Dictionary<Material, GeneratedGeometry>();

	/// <summary>
	/// Set whenever the contents change, so CapacityPoints recomputes its cache on the next read.
	/// </summary>
	private bool capacityPointsNeedsRefresh;

	private CapacityData capacityPointsCache = default(CapacityData);

	private bool requestUpdateVisibility;

	/// <summary>
	/// The six axis faces. Names must match the lid child objects that GenerateGeometry looks up,
	/// and this order sets the loop order there and in GetNeighborsLids.
	/// </summary>
	private static PartData[] partsData = new PartData[6]
	{
		new PartData
		{
			name = "x",
			direction = Vector3.right
		},
		new PartData
		{
			name = "xn",
			direction = -Vector3.right
		},
		new PartData
		{
			name = "y",
			direction = Vector3.up
		},
		new PartData
		{
			name = "yn",
			direction = -Vector3.up
		},
		new PartData
		{
			name = "z",
			direction = Vector3.forward
		},
		new PartData
		{
			name = "zn",
			direction = -Vector3.forward
		}
	};

	/// <summary>
	/// Shared by all bundles: every combined mesh created, kept until DestroyGeneratedMeshes finds
	/// its object destroyed.
	/// </summary>
	private static List<GameObjectMesh> toDestroy = new List<GameObjectMesh>();

	/// <summary>
	/// Camera distance from which a bundle switches to generated geometry, taken from
	/// Options.LODDistance for the current quality level.
	/// </summary>
	public static float ShowBundleDistance => Options.LODDistance[(int)QualitySettings.currentLevel];

	/// <summary>
	/// Serializes the bundle and, when the stream is a MemoryStream, appends the hash code of each
	/// network view ID in sorted order. It then caches the MD5 of the whole stream as Base64. While
	/// the serializer is busy it returns empty and caches nothing.
	/// </summary>
	public string Hash
	{
		get
		{
			if (hash == string.Empty)
			{
				if (MapSerializer.IsBusy)
				{
					return string.Empty;
				}
				Stream stream = MapSerializer.Serialize(base.gameObject, false, true);
				MemoryStream memoryStream = stream as MemoryStream;
				if (memoryStream != null)
				{
					// Moving to the end makes the view ID hashes follow the serialized bytes
					// instead of overwriting them.
					stream.Seek(0L, SeekOrigin.End);
					BinaryWriter binaryWriter = new BinaryWriter(memoryStream);
					// Sorting fixes the order of the appended IDs, so the same views give the same
					// hash.
					NetworkViewEx[] sortedNetworkViews = GameObjectEx.GetSortedNetworkViews(base.gameObject);
					foreach (NetworkViewEx networkViewEx in sortedNetworkViews)
					{
						binaryWriter.Write(networkViewEx.viewID.GetHashCode());
					}
				}
				else
				{
					DebugEx.LogWarning("MemoryStream required for this operation");
				}
				// ComputeHash reads from the current position, so the stream must be rewound first
				// or the hash would cover nothing.
				stream.Seek(0L, SeekOrigin.Begin);
				MD5 mD = new MD5CryptoServiceProvider();
				byte[] inArray = mD.ComputeHash(stream);
				hash = Convert.ToBase64String(inArray);
			}
			return hash;
		}
	}

	public static bool InsideDataErase => insideDataErase;

	/// <summary>
	/// The getter serializes the bundle into memory and caches the bytes as Base64; while the
	/// serializer is busy it returns empty and caches nothing.
	/// </summary>
	public string Data
	{
		get
		{
			if (data == string.Empty)
			{
				if (MapSerializer.IsBusy)
				{
					return string.Empty;
				}
				MemoryStream memoryStream = new MemoryStream();
				MapSerializer.Serialize(memoryStream, base.gameObject, true, true);
				memoryStream.Seek(0L, SeekOrigin.Begin);
				data = Convert.ToBase64String(memoryStream.ToArray());
			}
			return data;
		}
		set
		{
			// Outside Test mode the setter logs a rate-limited error. It then erases the bundle's
			// local content, invalidates everything, and for a non-empty value decodes the Base64
			// and deserializes it.
			if (Rulebook.GameMode != GameMode.Test && Time.realtimeSinceStartup > nextDataWarningTime)
			{
				nextDataWarningTime = Time.realtimeSinceStartup + 10f;
				DebugEx.LogError("Setting a bundle data. This should not happen. ");
			}
			// The flag covers only the erase, so code reached from EraseLocalContent sees
			// InsideDataErase as true.
			insideDataErase = true;
			EraseLocalContent();
			insideDataErase = false;
			Invalidate(true);
			if (value != string.Empty)
			{
				byte[] buffer = Convert.FromBase64String(value);
				MemoryStream inputStream = new MemoryStream(buffer);
				MapSerializer.Deserialize(inputStream);
			}
		}
	}

	/// <summary>
	/// Serializes with the serializer's debugSerialization switch on, then disposes the stream
	/// without reading it.
	/// </summary>
	[ContextMenu("Print Data")]
	private void PrintBundleData()
	{
		MemoryStream memoryStream = new MemoryStream();
		MapSerializer.debugSerialization = true;
		MapSerializer.Serialize(memoryStream, base.gameObject, false, true);
		MapSerializer.debugSerialization = false;
		memoryStream.Dispose();
	}

	/// <summary>
	/// Recomputed only when flagged. It sums the capacity of every MapItem, then adds each
	/// GeneratedGeometry, inactive ones included, with its cpu multiplied by the material pass
	/// count, plus 25 cpu per generated object. For example, two children with cpu 10 and pass
	/// count 2 add 2×20 + 2×25 = 90 cpu.
	/// </summary>
	public CapacityData CapacityPoints
	{
		get
		{
			if (capacityPointsNeedsRefresh)
			{
				capacityPointsNeedsRefresh = false;
				capacityPointsCache = new CapacityData(0f, 0f, 0f);
				MapItem[] componentsInChildren = GetComponentsInChildren<MapItem>();
				foreach (MapItem mapItem in componentsInChildren)
				{
					capacityPointsCache += mapItem.CapacityPoints;
				}
				int num = 0;
				GeneratedGeometry[] componentsInChildren2 = GetComponentsInChildren<GeneratedGeometry>(true);
				foreach (GeneratedGeometry generatedGeometry in componentsInChildren2)
				{
					CapacityData capacityPoints = generatedGeometry.CapacityPoints;
					capacityPoints.cpu *= generatedGeometry.renderer.sharedMaterial.passCount;
					capacityPointsCache += capacityPoints;
					num++;
				}
				capacityPointsCache.cpu += num * 25f;
			}
			return capacityPointsCache;
		}
	}

	/// <summary>
	/// Passing true also makes the next Refresh rebuild every generated child, not just those
	/// already flagged.
	/// </summary>
	public void Invalidate(bool rebuildAllGeneratedGeometry)
	{
		needsRebuild = true;
		if (rebuildAllGeneratedGeometry)
		{
			needsRebuildAll = true;
		}
		hash = string.Empty;
		data = string.Empty;
		Map.InvalidateBundlesHash();
		Map.RequestRefresh();
		capacityPointsNeedsRefresh = true;
		requestUpdateVisibility = true;
	}

	/// <summary>
	/// Restarts the countdown, so Refresh defers the rebuild by rebuildDelay seconds unless it is
	/// called with ignoreDelay.
	/// </summary>
	public void DelayedRebuild()
	{
		currentRebuildDelay = rebuildDelay;
	}

	/// <summary>
	/// Clears only the hash; data, geometry and capacity caches stay as they are.
	/// </summary>
	public void InvalidateHash()
	{
		hash = string.Empty;
		Map.InvalidateBundlesHash();
		Map.RequestRefresh();
	}

	public void EraseLocalContent()
	{
		Map.EraseLocalBundle(base.transform.position, Vector3.zero, HistoryType.invalidate);
	}

	/// <summary>
	/// Does nothing unless the bundle was invalidated. While a delay is running it only counts down
	/// and requests another map refresh, so the rebuild happens on a later call. Once the delay
	/// reaches zero, or ignoreDelay is set, it destroys flagged generated children, keeps the
	/// materials of the rest so they are not generated again, and regenerates both geometry sets.
	/// </summary>
	public void Refresh(bool ignoreDelay)
	{
		if (!needsRebuild)
		{
			return;
		}
		if (currentRebuildDelay <= 0f || ignoreDelay)
		{
			needsRebuild = false;
			List<Material> list = new List<Material>();
			List<GameObject> list2 = new List<GameObject>();
			// Only direct children are scanned, since generated objects are parented straight
			// under the bundle.
			foreach (Transform item in base.transform)
			{
				GeneratedGeometry component = item.GetComponent<GeneratedGeometry>();
				if (!(component == null))
				{
					if (needsRebuildAll)
					{
						component.needsRebuild = true;
					}
					if (component.needsRebuild)
					{
						// Removing the entry first lets GenerateGeometry register the replacement
						// without hitting its duplicate-material error.
						if (component.IsCollideable)
						{
							materialToGeneratedGeometryCollideable.Remove(component.renderer.sharedMaterial);
						}
						else
						{
							materialToGeneratedGeometryNotCollideable.Remove(component.renderer.sharedMaterial);
						}
						list2.Add(component.gameObject);
					}
					else
					{
						list.Add(component.renderer.sharedMaterial);
					}
				}
			}
			foreach (GameObject item2 in list2)
			{
				// Immediate destruction, unlike Unity's deferred Destroy, removes the stale
				// objects before the new ones are created.
				UnityEngine.Object.DestroyImmediate(item2);
			}
			needsRebuildAll = false;
			// Both passes share one kept-material list, and GenerateGeometry appends colorized
			// materials to it, so the second pass also skips them.
			GenerateGeometry(true, list);
			GenerateGeometry(false, list);
			capacityPointsNeedsRefresh = true;
			Map.InvalidateCapacityPoints();
		}
		else
		{
			currentRebuildDelay = Mathf.Max(currentRebuildDelay - TimeEx.UpdateDeltaTime, 0f);
			Map.RequestRefresh();
		}
	}

	/// <summary>
	/// Looks at the floor-layer item in each of the six face-adjacent cells and returns those
	/// holding BundleableLids, optionally only those in this bundle. Results follow partsData order
	/// and may be empty.
	/// </summary>
	public MapItem[] GetNeighborsLids(Vector3 cellPosition, bool onlyOnThisBundle)
	{
		List<MapItem> list = new List<MapItem>();
		for (int i = 0; i < partsData.Length; i++)
		{
			Vector3 cellPosition2 = cellPosition + partsData[i].direction;
			MapItem atCell = Map.GetAtCell(cellPosition2, MapLayer.floor);
			if ((bool)atCell && (!onlyOnThisBundle || atCell.Bundle == this) && atCell.GetComponentInChildren<BundleableLids>() != null)
			{
				list.Add(atCell);
			}
		}
		return list.ToArray();
	}

	/// <summary>
	/// For one collideability, collects a CombineInstance per mesh and material from every
	/// Bundleable below the bundle, inactive ones included, then builds one combined child per
	/// material. Lid items add only the faces not hidden by a matching neighbour, and mesh items
	/// add their whole mesh. The side lists record per-material traits that later set the child's
	/// layer, trigger flag and visibility.
	/// </summary>
	private void GenerateGeometry(bool collideable, List<Material> skipMaterials)
	{
		Matrix4x4 worldToLocalMatrix = base.transform.worldToLocalMatrix;
		Dictionary<Material, List<CombineInstance>> dictionary = new Dictionary<Material, List<CombineInstance>>();
		// Per-material traits: list holds items with MovePath or Waypoint, list2 items on layer 8,
		// list3 lid faces, list4 bundleables on layer 2, list5 trigger colliders, and list6 meshes
		// that differ from their MeshFilter's.
		List<Material> list = new List<Material>();
		List<Material> list2 = new List<Material>();
		List<Material> list3 = new List<Material>();
		List<Material> list4 = new List<Material>();
		List<Material> list5 = new List<Material>();
		List<Material> list6 = new List<Material>();
		Bundleable[] componentsInChildren = GetComponentsInChildren<Bundleable>(true);
		foreach (Bundleable bundleable in componentsInChildren)
		{
			if (bundleable.IsCollideable != collideable)
			{
				continue;
			}
			Renderer component = bundleable.renderer;
			if (component == null)
			{
				DebugEx.LogWarning("Bundleable without renderer found!", bundleable);
				continue;
			}
			Material[] sharedMaterials = component.sharedMaterials;
			int num = 0;
			Material[] array = sharedMaterials;
			foreach (Material material in array)
			{
				if ((bool)material)
				{
					// Colorized materials join the caller's skip list, so they are never combined
					// in this pass or the next.
					if (material.name.Contains("colorized"))
					{
						skipMaterials.Add(material);
					}
					if (skipMaterials.Contains(material))
					{
						num++;
					}
				}
				else
				{
					DebugEx.LogWarning("GameObject has null shared materials!", bundleable.gameObject);
				}
			}
			// When every material is skipped, the bundleable adds nothing and its renderer is left
			// as it was.
			if (num == sharedMaterials.Length)
			{
				continue;
			}
			BundleableLids bundleableLids = bundleable as BundleableLids;
			BundleableMesh bundleableMesh = bundleable as BundleableMesh;
			if (Game.DevMode && DebugEx.Instance.debugBundlesRebuildGizmos)
			{
				MapItem.AddToDebugList(MapItem.FindInParents(bundleable.gameObject));
			}
			if ((bool)bundleableLids && bundleableLids.on)
			{
				GameObject gameObject = bundleable.gameObject;
				// Climbs to the bundle's direct child, the placed item whose transform gives the
				// cell position and rotation.
				while (gameObject.transform.parent != base.transform)
				{
					gameObject = gameObject.transform.parent.gameObject;
				}
				Vector3 position = Map.WorldToCellPosition(gameObject.transform.position, gameObject.transform.rotation);
				Vector3 blockBundleKey = Map.CellToBundlePosition(position);
				// Lid items that are off or freely placed skip occlusion, so all six faces are
				// emitted.
				bool flag = bundleableLids.OccludeEnabled;
				for (int j = 0; j < partsData.Length; j++)
				{
					bool flag2 = false;
					Transform transform = bundleableLids.lids.transform.Find(partsData[j].name);
					if (flag)
					{
						Bounds bounds = transform.renderer.bounds;
						Vector3 center = gameObject.transform.TransformPoint(bounds.center);
						Vector3 size = gameObject.transform.TransformDirection(bounds.size);
						size = MathfEx.Vector3Max(size);
						bounds = new Bounds(center, size);
						if (Game.DevMode && DebugEx.Instance.debugBundlesRebuildGizmos)
						{
							DebugEx.DrawBounds(bounds, Color.green);
						}
						// Rotates the face direction into world space to reach the cell this face
						// points at.
						Vector3 vector = gameObject.transform.TransformDirection(partsData[j].direction);
						Vector3 position2 = position + vector;
						MapItem atCell = Map.GetAtCell(position2, MapLayer.floor);
						Vector3 blockBundleKey2 = Map.CellToBundlePosition(position2);
						// The neighbour must exist and, when ONLY_OCCLUDE_ON_SAME_BUNDLE is set,
						// must lie in the same bundle.
						if (atCell != null && (!MapItem.ONLY_OCCLUDE_ON_SAME_BUNDLE || blockBundleKey == blockBundleKey2))
						{
							BundleableLids componentInChildren = atCell.GetComponentInChildren<BundleableLids>();
							bool flag3 = (bool)componentInChildren && componentInChildren.OccludeEnabled && (bool)componentInChildren.lids;
							// Unless both items allow occluding different materials, both
							// renderers must have the same materials in the same slots; otherwise
							// the face is kept.
							if (flag3 && (!bundleableLids.occludeDifferentMaterials || !componentInChildren.occludeDifferentMaterials))
							{
								if (componentInChildren.renderer != null && componentInChildren.renderer.sharedMaterials.Length == sharedMaterials.Length)
								{
									for (int k = 0; k < sharedMaterials.Length; k++)
									{
										if (sharedMaterials[k] != componentInChildren.renderer.sharedMaterials[k])
										{
											flag3 = false;
											break;
										}
									}
								}
								else
								{
									flag3 = false;
								}
							}
							if (flag3)
							{
								// Brings the direction into the neighbour's local frame and flips
								// it to get the neighbour face that points back. For example,
								// world +x on an unrotated neighbour becomes -x, the "xn" lid.
								PartData partData = PartData.Find(atCell.transform.InverseTransformDirection(vector) * -1f);
								Transform transform2 = componentInChildren.lids.transform.Find(partData.name);
								Bounds bounds2 = transform2.renderer.bounds;
								// The 0.1 expansion gives a tolerance. This face is culled when
								// its centre falls inside the neighbour face's box.
								bounds2.Expand(0.1f);
								center = atCell.transform.TransformPoint(bounds2.center);
								size = atCell.transform.TransformDirection(bounds2.size);
								size = MathfEx.Vector3Max(size);
								bounds2 = new Bounds(center, size);
								if (bounds2.Contains(bounds.center))
								{
									flag2 = true;
								}
								if (Game.DevMode && DebugEx.Instance.debugBundlesRebuildGizmos)
								{
									DebugEx.DrawBounds(bounds2, (!flag2) ? new Color(0f, 0f, 0f) : Color.red);
								}
							}
						}
					}
					if (flag2)
					{
						continue;
					}
					Renderer component2 = transform.renderer;
					CombineInstance combineInstance = new CombineInstance();
					combineInstance.mesh = transform.GetComponent<MeshFilter>().sharedMesh;
					combineInstance.transform = worldToLocalMatrix * gameObject.transform.localToWorldMatrix * transform.localToWorldMatrix;
					if (component2 != null && combineInstance.mesh != null)
					{
						for (int l = 0; l < sharedMaterials.Length; l++)
						{
							Material material2 = sharedMaterials[l];
							if (skipMaterials.Contains(material2))
							{
								continue;
							}
							// Material slot l uses submesh l, clamped to the last submesh; three
							// materials on a one-submesh mesh all use submesh 0.
							combineInstance.subMeshIndex = Math.Min(l, combineInstance.mesh.subMeshCount - 1);
							if (!dictionary.ContainsKey(material2))
							{
								dictionary.Add(material2, new List<CombineInstance>());
							}
							dictionary[material2].Add(combineInstance);
							if (!list3.Contains(material2))
							{
								list3.Add(material2);
							}
						}
					}
				}
			}
			else if ((bool)bundleableMesh)
			{
				CombineInstance combineInstance2 = new CombineInstance();
				combineInstance2.mesh = bundleableMesh.Mesh;
				// Moves the mesh from world space into bundle-local space, which matches the
				// combined object placed at the bundle origin with identity rotation and unit
				// scale.
				combineInstance2.transform = worldToLocalMatrix * bundleable.transform.localToWorldMatrix;
				for (int m = 0; m < sharedMaterials.Length; m++)
				{
					Material material3 = sharedMaterials[m];
					if (skipMaterials.Contains(material3))
					{
						continue;
					}
					combineInstance2.subMeshIndex = Math.Min(m, combineInstance2.mesh.subMeshCount - 1);
					if (!dictionary.ContainsKey(material3))
					{
						dictionary.Add(material3, new List<CombineInstance>());
					}
					dictionary[material3].Add(combineInstance2);
					MapItem mapItem = MapItem.FindInParents(bundleable.gameObject);
					if ((bool)mapItem)
					{
						if ((bool)mapItem.GetComponent<MovePath>() || (bool)mapItem.GetComponent<Waypoint>())
						{
							if (!list.Contains(material3))
							{
								list.Add(material3);
							}
						}
						if (mapItem.gameObject.layer == 8 && !list2.Contains(material3))
						{
							list2.Add(material3);
						}
					}
					if (bundleable.gameObject.layer == 2 && !list4.Contains(material3))
					{
						list4.Add(material3);
					}
					if (bundleable.collideable == CollideableType.trigger && !list5.Contains(material3))
					{
						list5.Add(material3);
					}
					if (!bundleableMesh.UsesSameMesh && !list6.Contains(material3))
					{
						list6.Add(material3);
					}
				}
			}
			// Each bundleable that contributes has its renderer enabled here.
			component.enabled = true;
		}
		foreach (KeyValuePair<Material, List<CombineInstance>> item in dictionary)
		{
			Material key = item.Key;
			if (key == null)
			{
				DebugEx.LogWarning("Current material is null!", base.gameObject);
				continue;
			}
			Mesh mesh = new Mesh();
			mesh.name = "Combined Mesh";
			List<CombineInstance> value = item.Value;
			// Merges all instances into one submesh and applies each instance's transform.
			mesh.CombineMeshes(value.ToArray(), true, true);
			GameObject gameObject2 = new GameObject("GG: " + key.name + ((!collideable) ? " (NC)" : string.Empty));
			gameObject2.transform.parent = base.transform;
			gameObject2.transform.localScale = Vector3.one;
			gameObject2.transform.localRotation = Quaternion.identity;
			gameObject2.transform.localPosition = Vector3.zero;
			GeneratedGeometry generatedGeometry = gameObject2.AddComponent<GeneratedGeometry>();
			// Path-item materials render only in design. A child counts as lids if it holds any
			// lid face, or if none of its meshes differ from their filter mesh and it is not
			// design-only.
			generatedGeometry.onlyVisibleAtDesign = list.Contains(key);
			generatedGeometry.lids = (list3.Contains(key) || (!list6.Contains(key) && !generatedGeometry.onlyVisibleAtDesign));
			gameObject2.renderer.sharedMaterial = key;
			// Created hidden; UpdateVisibilityInternal at the end decides whether it renders.
			gameObject2.renderer.renderer.enabled = false;
			if (collideable)
			{
				// A second child for the same material and collideability is logged, and the first
				// stays registered.
				if (materialToGeneratedGeometryCollideable.ContainsKey(key))
				{
					DebugEx.LogError("There already exist a GeneratedGeometry (collideable) for this material: " + key.name);
				}
				else
				{
					materialToGeneratedGeometryCollideable[key] = generatedGeometry;
				}
			}
			else if (materialToGeneratedGeometryNotCollideable.ContainsKey(key))
			{
				DebugEx.LogError("There already exist a GeneratedGeometry (not collideable) for this material: " + key.name);
			}
			else
			{
				materialToGeneratedGeometryNotCollideable[key] = generatedGeometry;
			}
			MeshFilter component3 = gameObject2.GetComponent<MeshFilter>();
			component3.sharedMesh = mesh;
			// Layer 2 takes precedence over layer 8 when a material has both traits.
			if (list4.Contains(key))
			{
				gameObject2.layer = 2;
			}
			else if (list2.Contains(key))
			{
				gameObject2.layer = 8;
			}
			if (collideable)
			{
				MeshCollider meshCollider = gameObject2.AddComponent<MeshCollider>();
				meshCollider.sharedMesh = mesh;
				if (list5.Contains(key))
				{
					meshCollider.isTrigger = true;
				}
			}
			// Queued so DestroyGeneratedMeshes frees the mesh once this object is destroyed.
			AddToDestroyList(gameObject2, mesh);
		}
		// Starts with generated geometry off; Update switches it on when the camera is far enough
		// away.
		UpdateVisibilityInternal(false);
	}

	private static void AddToDestroyList(GameObject go, Mesh mesh)
	{
		GameObjectMesh item = default(GameObjectMesh);
		item.go = go;
		item.mesh = mesh;
		toDestroy.Add(item);
	}

	/// <summary>
	/// Frees the meshes whose objects already compare equal to null, then removes those entries in
	/// a second loop, because a list cannot change during its own foreach.
	/// </summary>
	public static void DestroyGeneratedMeshes()
	{
		List<GameObjectMesh> list = new List<GameObjectMesh>();
		foreach (GameObjectMesh item2 in toDestroy)
		{
			if (item2.go == null)
			{
				UnityEngine.Object.DestroyImmediate(item2.mesh);
				list.Add(item2);
			}
		}
		foreach (GameObjectMesh item3 in list)
		{
			toDestroy.Remove(item3);
		}
	}

	public bool LidsVisible => !canUseGeneratedGeometry || needsRebuild;

	public bool BundleablesVisible => !isUsingGeneratedGeometry;

	/// <summary>
	/// A generated child renders if it is a lids child while generated geometry is allowed and no
	/// rebuild is pending, or if generated geometry is requested and the child is not design-only
	/// or Design is active. Each direct child MapItem is then told to update against this bundle.
	/// </summary>
	private void UpdateVisibilityInternal(bool generatedGeometryVisible)
	{
		isUsingGeneratedGeometry = generatedGeometryVisible;
		bool flag = !LidsVisible;
		bool flag2 = Design.IsActive;
		GeneratedGeometry[] componentsInChildren = GetComponentsInChildren<GeneratedGeometry>(true);
		foreach (GeneratedGeometry generatedGeometry in componentsInChildren)
		{
			generatedGeometry.renderer.enabled = ((generatedGeometry.lids && flag) || (generatedGeometryVisible && (!generatedGeometry.onlyVisibleAtDesign || flag2)));
		}
		foreach (Transform item in base.transform)
		{
			MapItem component = item.GetComponent<MapItem>();
			if ((bool)component)
			{
				component.UpdateVisibilityInBundle(this);
			}
		}
	}

	public void UpdateVisibility()
	{
		// Reapplies the current mode, but turning canUseGeneratedGeometry off forces generated
		// geometry off.
		UpdateVisibilityInternal(isUsingGeneratedGeometry && canUseGeneratedGeometry);
	}

	private void Update()
	{
		if (Game.DevMode && Input.GetKey(KeyCode.LeftControl) && Input.GetKey(KeyCode.I))
		{
			Invalidate(true);
		}
		if (Game.DevMode && DebugEx.Instance.debugBundlesRebuildGizmos)
		{
			Invalidate(true);
		}
		bool flag = true;
		if (!canUseGeneratedGeometry)
		{
			flag = false;
		}
		else if ((bool)Camera.main)
		{
			float num = Vector3.Distance(Camera.main.transform.position, base.transform.position);
			if (num < ShowBundleDistance || needsRebuild)
			{
				flag = false;
			}
		}
		if (flag != isUsingGeneratedGeometry || requestUpdateVisibility)
		{
			requestUpdateVisibility = false;
			UpdateVisibilityInternal(flag);
		}
	}

	private void OnDrawGizmos()
	{
		if (drawGizmos)
		{
			if (isUsingGeneratedGeometry)
			{
				Gizmos.DrawWireCube(base.transform.position, Map.BundleWorldSize);
			}
			else
			{
				Gizmos.DrawWireSphere(base.transform.position, 1f);
			}
		}
	}

	/// <summary>
	/// Walks up from go, itself included, and returns the nearest Bundle, or null once past the
	/// root.
	/// </summary>
	public static Bundle GetBundle(GameObject go)
	{
		for (Transform transform = go.transform; transform; transform = transform.parent)
		{
			Bundle bundle = transform.GetComponent<Bundle>();
			if (bundle != null)
			{
				return bundle;
			}
		}
		return null;
	}

	public void RequestUpdateVisibility()
	{
		requestUpdateVisibility = true;
	}

	/// <summary>
	/// Returns null when no generated child exists for that material and collideability.
	/// </summary>
	public GeneratedGeometry GetGeneratedGeometryForMaterial(Material material, bool collideable)
	{
		if (collideable)
		{
			if (materialToGeneratedGeometryCollideable.ContainsKey(material))
			{
				return materialToGeneratedGeometryCollideable[material];
			}
		}
		else if (materialToGeneratedGeometryNotCollideable.ContainsKey(material))
		{
			return materialToGeneratedGeometryNotCollideable[material];
		}
		return null;
	}
}
