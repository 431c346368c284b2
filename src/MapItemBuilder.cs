/*
 * Builds runtime map-item prefabs from this object's MapItem and child mesh: block shapes from a
 * shared parts prefab, plus moving, interactive, breakable, falling and floor-toggler variants.
 * BuildQueuedResources collects builders as their resources load. Once the three shared resources
 * are present, it runs Build on every queued builder. Build clears the GroupItem's runtime list
 * and then runs each enabled builder. Each builder creates a GameObject named after this object
 * plus a suffix, passes it to AtmoResources.AddRuntimePrefab and adds that name to the GroupItem.
 * GetResourceNamesBuild predicts those names from the same flags and suffixes.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

[RequireComponent( typeof(GroupItem) )]
[AddComponentMenu( "Atmo/MapItemBuilder" )]
public class MapItemBuilder : MonoBehaviour
{
	/// <summary>
	/// When true, Build returns at once unless BuildFlags.AllowTesterItems is set.
	/// </summary>
	public bool onlyAsTesterItem = true;
	
	//
	// Configuration
	//
	
	public bool buildBlockParts;
	/// <summary>
	/// Only read together with buildBlockParts: when false, fields tagged BlockFloor are skipped by
	/// both BuildParts and GetResourceNamesBuild.
	/// </summary>
	public bool buildBlockFloor;
	public bool buildMovingPlatfom;
	/// <summary>
	/// Handed to the MovingPlatform component of the moving variant.
	/// </summary>
	public Material blinkMaterial;
	
	/// <summary>
	/// breakableIcon becomes the broken item's icon. breakableMaterial, when set, fills empty
	/// material slots of the broken pieces in place of the source material.
	/// </summary>
	public bool buildBreakable;
	public Texture2D breakableIcon;
	public Material breakableMaterial;
	
	public bool buildInteractive;
	/// <summary>
	/// mass and physicMaterial are read only by BuildInteractive.
	/// </summary>
	public float mass = 100;
	public PhysicMaterial physicMaterial;
	
	public bool buildFalling;
	public bool buildFloorToggler;
	
	public Texture2D floorTogglerIcon;
	
	/// <summary>
	/// Shared by the moving, interactive and falling builds: useMeshCollider picks a MeshCollider,
	/// with convex taken from useConvex, over a BoxCollider.
	/// </summary>
	public bool useConvex = true;
	public bool useMeshCollider;

	//
	// Component Settings
	//
	[BlockBuild][BlockFloor] public Texture2D _floor;
	[BlockBuild] public Texture2D _1b_diagonal;
	[BlockBuild] public Texture2D _1q_corner_pipe;
	[BlockBuild] public Texture2D _1q_cylinder_corner;
	[BlockBuild] public Texture2D _1q_cylinder_straight;
	[BlockBuild] public Texture2D _1q_pipe;
	[BlockBuild] public Texture2D _1q_sphere;
	[BlockBuild] public Texture2D _2b_diagonal;
	[BlockBuild] public Texture2D _corner_pipe;
	[BlockBuild] public Texture2D _corner_tri;
	[BlockBuild] public Texture2D _corner_up_tri;
	[BlockBuild] public Texture2D _half;
	[BlockBuild] public Texture2D _pyramid;
	[BlockBuild] public Texture2D _pyramid_2b_side;
	[BlockBuild] public Texture2D _pyramid_1b_corner;
	[BlockBuild] public Texture2D _pyramid_2b_corner;
	[BlockBuild] public Texture2D _sphere;
	[BlockBuild] public Texture2D _ledge;
	
	//
	// Static properties
	//
	static bool useNoneCategory = true;
	static string blockPartsResourceName = "block_parts";
	static string brokenPiecesResourceName = "broken_pieces";
	static string floorTogglerResourceName = "floorToggler";
	
	/// <summary>
	/// True only when AtmoResources.Get returns all three shared resources. Build and
	/// BuildQueuedResources both wait on it.
	/// </summary>
	static bool CanBuild
	{
		get
		{
			return AtmoResources.Get(blockPartsResourceName) != null
				&& AtmoResources.Get(brokenPiecesResourceName) != null
				&& AtmoResources.Get(floorTogglerResourceName) != null;
		}
	}
	
	/// <summary>
	/// Builders waiting for the shared resources. The Contains check keeps each builder in the list
	/// at most once, and the list is emptied after every flush.
	/// </summary>
	static List<MapItemBuilder> queuedResourcesToBuild = new List<MapItemBuilder>();
	/// <summary>
	/// Called with the name of a loaded resource. A runtime prefab name returns at once, so it
	/// neither queues nor flushes. Otherwise the resource is queued if it carries a MapItemBuilder.
	/// The queue is flushed whenever CanBuild holds, so whichever load completes the three shared
	/// resources triggers the builds, in any load order.
	/// </summary>
	public static void BuildQueuedResources(string resourceLoaded)
	{
		GameObject go = AtmoResources.Get(resourceLoaded);
		if (go)
		{
			if (AtmoResources.IsRuntimePrefab(resourceLoaded))
			{
				// One of the prefabs we build ourselves is not forever
				return;
			}
			// Queue if this resource is MapItemBuilder
			MapItemBuilder mib = go.GetComponent<MapItemBuilder>();
			if (mib && !queuedResourcesToBuild.Contains(mib))
			{
				queuedResourcesToBuild.Add(mib);
			}
		}
		
		// Have enough parts?
		if (queuedResourcesToBuild.Count > 0 && CanBuild)
		{
			foreach (MapItemBuilder mib in queuedResourcesToBuild)
			{
				mib.Build();
			}
			queuedResourcesToBuild.Clear();
		}
	}
	
	/// <summary>
	/// Icon of this object's MapItem, or null without one. It is reused as the icon of the moving,
	/// interactive and falling variants.
	/// </summary>
	public Texture2D Icon
	{
		get
		{
			MapItem mi = GetComponent<MapItem>();
			return mi ? mi.icon : null;
		}
	}
	
	/// <summary>
	/// Lists the names Build would register, using the same name + suffix rules and the same floor
	/// filter as the Build methods. The group's runtime items are left as they are.
	/// </summary>
	public string[] GetResourceNamesBuild()
	{
		var result = new List<string>();
		
		if (buildBlockParts)
		{
			foreach (FieldInfo fi in GetType().GetFields())
			{
				if (fi.IsDefined(typeof(BlockBuild), true))
				{
					if (!buildBlockFloor && fi.IsDefined(typeof(BlockFloor), true))
					{
						continue;
					}
					
					// Field name used as suffix: an object named "Stone" with _half gives
					// "Stone_half".
					result.Add(name + fi.Name);
				}
			}
		}
		
		// These checks run in a different order from the calls in Build, so the array order need
		// not match build order.
		if (buildFalling)
		{
			result.Add(name + fallingName);
		}
		if (buildInteractive)
		{
			result.Add(name + interactiveName);
		}
		if (buildMovingPlatfom)
		{
			result.Add(name + movingName);
		}
		if (buildBreakable)
		{
			result.Add(name + breakableName);
		}
		if (buildFloorToggler)
		{
			result.Add(name + buildFloorTogglerName);
		}
		
		return result.ToArray();
	}
	
	public void Build()
	{
		if (onlyAsTesterItem && !BuildFlags.AllowTesterItems)
		{
			return;
		}
		
		// Logs instead of queuing; deferred building goes through BuildQueuedResources.
		if (!CanBuild)
		{
			DebugEx.LogError("MapItemBuilder can't build right now: " + name);
			return;
		}
		
		// Source MapItem
		MapItem mi = GetComponent<MapItem>();
		// Every builder reads this MapItem's layer or title, so nothing is built without it.
		if (mi == null)
		{
			DebugEx.LogError("MapItemBuilder: MapItem not found on: " + name);
			return;
		}
		
		GroupItem gi = GetComponent<GroupItem>();
		if (gi)
		{
			// Emptied first so that after a rebuild the list holds only names from this run.
			gi.ClearRuntimeItems();
		}
		
		// OR-ed with each builder's result. |= does not short-circuit, so every enabled builder
		// runs whatever the earlier ones returned.
		bool build = false;
		
		//
		// Here we go!
		//
		
		if ( buildBlockParts )
		{
			build |= BuildParts( mi, gi );
		}
		
		if ( buildMovingPlatfom )
		{
			build |= BuildMoving( mi, gi );
		}
		
		if ( buildInteractive )
		{
			build |= BuildInteractive( mi, gi );
		}
		
		if ( buildBreakable)
		{
			build |= BuildBreakable( mi, gi );
		}
		
		if ( buildFalling )
		{
			build |= BuildFalling( mi, gi );
		}
		
		if ( buildFloorToggler )
		{
			build |= BuildFloorToggler( mi, gi );
		}
		
		// Store built collection, if there is a group item with child items
		if (transform.childCount > 0 && build && gi)
		{
			gi.AddRuntimeItem( name );
		}
	}
	
	/// <summary>
	/// Pairs every tagged part mesh from block_parts with this item's materials. The first
	/// MeshRenderer on this object or its children, inactive ones included, supplies the materials.
	/// Returns true once the renderer and prefab exist, even if every field is skipped or missing;
	/// per-field failures are only logged.
	/// </summary>
	bool BuildParts( MapItem mi, GroupItem gi )
	{
		//
		// Look for the source MeshRenderer
		//
		MeshRenderer srcMR = null;
		foreach( MeshRenderer nextMR in GetComponentsInChildren<MeshRenderer>(true) )
		{
			srcMR = nextMR;
			break;
		}
		
		if ( srcMR == null )
		{
			DebugEx.LogError( "BuildParts: MeshRenderer not found on: " + name );
			return false;
		}
		
		//
		// Look for the parts prefab
		//
		GameObject part = AtmoResources.Get( blockPartsResourceName );
		
		if ( !part )
		{
			DebugEx.LogError( "BuildParts: Prefab missing: " + blockPartsResourceName );
			return false;
		}
		
		// DoRegistration runs on the source renderer before its materials are copied. The other
		// single-child builds do the same.
		MaterialRegister mr = srcMR.GetComponent<MaterialRegister>();
		if ( mr )
		{
			mr.DoRegistration();
		}
		
		// Read once and reused as the base title of every part.
		string title = GetComponent<MapItem>().title;
		
		foreach( FieldInfo fi in GetType().GetFields() )
		{
			if (!fi.IsDefined(typeof(BlockBuild), true))
			{
				continue;
			}
			
			// Skip floors
			if (!buildBlockFloor && fi.IsDefined(typeof(BlockFloor), true))
			{
				continue;
			}
			
			// Find source
			Transform srcTransform = part.transform.Find( fi.Name );
			
			if ( srcTransform == null )
			{
				DebugEx.LogError( "BuildParts: Transform not found: " + fi.Name );
				continue;
			}
			
			MeshFilter srcMF = srcTransform.GetComponent<MeshFilter>();
			
			if ( srcMF == null )
			{
				DebugEx.LogError( "BuildParts: MeshFilter not found: " + fi.Name );
				continue;
			}
			
			//
			// Create the newly built group
			//
			string newName = name + fi.Name;
			// The outer object carries the MapItem. The mesh goes on a child so the source part's
			// local position, rotation and scale stay as an offset beneath it.
			GameObject go = new GameObject ( newName );
			
			MapItem nmi = go.AddComponent<MapItem>();
			nmi.type = MapItemTypeEnum.released;
			nmi.itemCategory = ItemCategory.none;
			nmi.layer = mi.layer;
			// The field's texture becomes the icon. Without one, the part is still built but
			// marked testerOnly.
			nmi.icon = (Texture2D)fi.GetValue(this);
			
			if (nmi.icon == null)
			{
				nmi.type = MapItemTypeEnum.testerOnly;
			}
			
			nmi.allowAutoHeight = AutomaticEnum.disabled;
			// For example, field _1q_pipe with title Stone gives "One Quarter Pipe Stone".
			nmi.title = GetPrettyMapItemName(fi.Name, title);

			//
			// Mirror processed source
			//
			GameObject newPart = new GameObject( newName );
			newPart.transform.parent = go.transform;
			newPart.transform.localPosition = srcTransform.localPosition;
			newPart.transform.localRotation = srcTransform.localRotation;
			newPart.transform.localScale = srcTransform.localScale;
			
			MeshFilter mf = newPart.AddComponent<MeshFilter>();
			// Shape comes from the parts prefab, while materials come from this item's renderer.
			mf.sharedMesh = srcMF.sharedMesh;
			
			MeshRenderer mr2 = newPart.AddComponent<MeshRenderer>();
			mr2.sharedMaterials = srcMR.sharedMaterials;
			
			BundleableMesh bm = newPart.AddComponent<BundleableMesh>();
			bm.collideable = CollideableType.physic;
			
			AtmoResources.AddRuntimePrefab( go );
			
			//
			// Add built to collection
			//
			if ( gi )
			{
				gi.AddRuntimeItem( newName );
			}
		}
		
		return true;
	}
	
	/// <summary>
	/// Needs exactly one child carrying both a MeshRenderer and a MeshFilter; with zero or several
	/// children it logs and returns false. The child's mesh, materials and local transform are
	/// mirrored under a new MapItem on this object's layer.
	/// </summary>
	bool BuildMoving( MapItem mi, GroupItem gi )
	{
		if ( transform.childCount != 1 )
		{
			DebugEx.LogError( "BuildMoving: The item must have one child: " + name );
			return false;
		}
		
		Transform child = transform.GetChild( 0 );
		
		MeshRenderer srcMR = child.GetComponent<MeshRenderer>();
		
		if ( !srcMR )
		{
			DebugEx.LogError( "BuildMoving: MeshRenderer not found: " + name );
			return false;
		}
		
		MeshFilter srcMF = child.GetComponent<MeshFilter>();
		
		if ( srcMF == null )
		{
			DebugEx.LogError( "BuildMoving: MeshFilter not found: " + name );
			return false;
		}
		
		MaterialRegister mr = srcMR.GetComponent<MaterialRegister>();
		if ( mr )
		{
			mr.DoRegistration();
		}
		
		//
		// Create the newly built group
		//
		string newName = name + movingName;
		GameObject go = new GameObject ( newName );
		
		MapItem nmi = go.AddComponent<MapItem>();
		nmi.type = MapItemTypeEnum.released;
		nmi.itemCategory = useNoneCategory ? (ItemCategory)(-1) : ItemCategory.movingPlatform;
		nmi.layer = mi.layer;
		nmi.icon = Icon;
		nmi.allowAutoHeight = AutomaticEnum.disabled;
		nmi.title = GetPrettyMapItemName("Moving", GetComponent<MapItem>().title);
		
		//
		// Mirror processed source
		//
		GameObject newpart = new GameObject( newName );
		newpart.transform.parent = go.transform;
		newpart.transform.localPosition = child.localPosition;
		newpart.transform.localRotation = child.localRotation;
		newpart.transform.localScale = child.localScale;
		
		MeshFilter mf = newpart.AddComponent<MeshFilter>();
		mf.sharedMesh = srcMF.sharedMesh;
		
		MeshRenderer mr2 = newpart.AddComponent<MeshRenderer>();
		mr2.sharedMaterials = srcMR.sharedMaterials;
		
		// Kinematic, gravity-free, infinite mass and frozen rotation: physics forces and
		// collisions do not move this body.
		Rigidbody rb = newpart.AddComponent<Rigidbody>();
		rb.mass = float.PositiveInfinity;
		rb.isKinematic = true;
		rb.freezeRotation = true;
		rb.useGravity = false;
		
		// Colliders are added after the MeshFilter and MeshRenderer. Unity takes a new
		// MeshCollider's mesh, and a new BoxCollider's size, from what the object already has when
		// the collider is added.
		if ( useMeshCollider )
		{
			MeshCollider mc = newpart.AddComponent<MeshCollider>();
			mc.convex = useConvex;
		}
		else
		{
			newpart.AddComponent<BoxCollider>();
		}

		newpart.AddComponent<RestoreTransform>();
		
		MovingPlatform mp = newpart.AddComponent<MovingPlatform>();
		mp.blinkMaterial = blinkMaterial;
		
		AtmoResources.AddRuntimePrefab( go );
		
		//
		// Add built to collection
		//
		if ( gi != null )
		{
			gi.AddRuntimeItem( newName );
		}
		
		return true;
	}
	
	/// <summary>
	/// Same one-child checks as BuildMoving, but it yields a dynamic body: a Rigidbody with the
	/// configured mass and default gravity. DataSync is set to sync its position, rotation and both
	/// velocities. The layer is always prop, not the source's layer.
	/// </summary>
	bool BuildInteractive( MapItem mi, GroupItem gi )
	{
		if ( transform.childCount != 1 )
		{
			DebugEx.LogError( "BuildInteractive: The item must have one child: " + name );
			return false;
		}
		
		Transform child = transform.GetChild( 0 );
		
		MeshRenderer srcMR = child.GetComponent<MeshRenderer>();
		
		if ( !srcMR )
		{
			DebugEx.LogError( "BuildInteractive: MeshRenderer not found: " + name );
			return false;
		}
		
		MeshFilter srcMF = child.GetComponent<MeshFilter>();
		
		if ( srcMF == null )
		{
			DebugEx.LogError( "BuildInteractive: MeshFilter not found: " + name );
			return false;
		}
		
		MaterialRegister mr = srcMR.GetComponent<MaterialRegister>();
		if ( mr )
		{
			mr.DoRegistration();
		}
		
		//
		// Create the newly built group
		//
		string newName = name + interactiveName;
		GameObject go = new GameObject ( newName );
		
		MapItem nmi = go.AddComponent<MapItem>();
		nmi.type = MapItemTypeEnum.released;
		nmi.itemCategory = useNoneCategory ? (ItemCategory)(-1) : ItemCategory.interactive;
		nmi.layer = MapLayer.prop;
		nmi.icon = Icon;
		nmi.allowAutoHeight = AutomaticEnum.disabled;
		nmi.title = GetPrettyMapItemName("Interactive", GetComponent<MapItem>().title);
		
		GameObject newpart = new GameObject( newName );
		newpart.transform.parent = go.transform;
		newpart.transform.localPosition = child.localPosition;
		newpart.transform.localRotation = child.localRotation;
		newpart.transform.localScale = child.localScale;

		MeshFilter mf = newpart.AddComponent<MeshFilter>();
		mf.sharedMesh = srcMF.sharedMesh;
		
		MeshRenderer mr2 = newpart.AddComponent<MeshRenderer>();
		mr2.sharedMaterials = srcMR.sharedMaterials;
		
		Rigidbody rb = newpart.AddComponent<Rigidbody>();
		rb.mass = mass;
		if ( useMeshCollider )
		{
			MeshCollider mc = newpart.AddComponent<MeshCollider>();
			mc.convex = useConvex;
		}
		else
		{
			newpart.AddComponent<BoxCollider>();
		}
		
		if ( physicMaterial )
		{
			// Returns whichever collider was just added, mesh or box, so the physic material
			// applies in either case.
			Collider pcol = newpart.collider;
			if ( pcol )
			{
				pcol.material = physicMaterial;
			}
		}

		newpart.AddComponent<RestoreTransform>();
		newpart.AddComponent<InteractiveObject>();
		
		DataSync ds = newpart.AddComponent<DataSync>();
		ds.syncType = SyncTypeTag.Interactive;
		ds.syncRigidbodyPosition= true;
		ds.syncRigidbodyVelocity = true;
		ds.syncRigidbodyRotation = true;
		ds.syncRigidbodyAngularVelocity = true;
		ds.observedRigidbody = rb;
		
		newpart.AddComponent<Teleportable>();
		
		AtmoResources.AddRuntimePrefab( go );
		
		//
		// Add built to collection
		//
		if ( gi != null )
		{
			gi.AddRuntimeItem( newName );
		}
		
		return true;
	}
	
	/// <summary>
	/// Requires only the child's MeshRenderer: its mesh is not reused. The broken_pieces prefab
	/// supplies the geometry and the child supplies the material. A fresh instance of that prefab
	/// sits under newPart, which sits under the MapItem object.
	/// </summary>
	bool BuildBreakable( MapItem mi, GroupItem gi )
	{
		if ( transform.childCount != 1 )
		{
			DebugEx.LogError( "BuildBreakable: The item must have one child: " + name );
			return false;
		}
		
		Transform child = transform.GetChild( 0 );
		
		MeshRenderer srcMR = child.GetComponent<MeshRenderer>();
		if ( !srcMR )
		{
			DebugEx.LogError( "BuildBreakable: MeshRenderer not found: " + name );
			return false;
		}
		
		GameObject part = AtmoResources.Get( brokenPiecesResourceName );
		if ( !part )
		{
			DebugEx.LogError( "BuildBreakable: parts prefab not found: " + brokenPiecesResourceName );
			return false;
		}
		
		MaterialRegister mr = srcMR.GetComponent<MaterialRegister>();
		if ( mr )
		{
			mr.DoRegistration();
		}
		
		//
		// Create the newly built group
		//
		string newName = name + breakableName;
		GameObject go = new GameObject ( newName );
		
		MapItem nmi = go.AddComponent<MapItem>();
		nmi.type = MapItemTypeEnum.released;
		nmi.itemCategory = useNoneCategory ? (ItemCategory)(-1) : ItemCategory.interactive;
		nmi.layer = MapLayer.interactive;
		nmi.icon = breakableIcon;
		nmi.allowAutoHeight = AutomaticEnum.disabled;
		nmi.title = GetPrettyMapItemName("Breakable", GetComponent<MapItem>().title);
		
		//
		// Mirror parts
		//
		GameObject newPart = new GameObject( newName );
		GameObject copiedPart = (GameObject)Instantiate( part );
		copiedPart.transform.parent = newPart.transform;
		newPart.transform.parent = go.transform;
		
		// Copy same material on all transforms
		Material mat = (breakableMaterial != null) ? breakableMaterial : srcMR.sharedMaterial;
		foreach( Renderer r in copiedPart.GetComponentsInChildren<Renderer>(true) )
		{
			Material[] mats = r.sharedMaterials;
			for( int i = 0; i < mats.Length; i++ )
			{
				if ( mats[ i ] == null ) mats[ i ] = mat;
			}
			r.sharedMaterials = mats;
		}
		
		// Base collider
		BoxCollider bc = newPart.AddComponent<BoxCollider>();
		bc.center = new Vector3( 0, 1, 0 );
		bc.size = new Vector3( 2, 2, 2 );
		
		newPart.AddComponent<AudioSource>();
		
		newPart.AddComponent<Volumer>();
		Hitable h = newPart.AddComponent<Hitable>();
		h.startHitpoints = 10;
		h.allowJumpDamage = false;
		
		newPart.AddComponent<Respawn>();
		newPart.AddComponent<BreakableBlock>();
		
		AtmoResources.AddRuntimePrefab( go );
		
		//
		// Add built to collection
		//
		if ( gi != null )
		{
			gi.AddRuntimeItem( newName );
		}
		
		return true;
	}
	
	/// <summary>
	/// Mirrors BuildMoving's mesh, kinematic body and collider choice. It uses the prop layer and
	/// adds AudioSource, Volumer and FallingPlatform instead of RestoreTransform and
	/// MovingPlatform.
	/// </summary>
	bool BuildFalling( MapItem mi, GroupItem gi )
	{
		if ( transform.childCount != 1 )
		{
			DebugEx.LogError( "BuildFalling: The item must have one child: " + name );
			return false;
		}
		
		Transform child = transform.GetChild( 0 );
		
		MeshRenderer srcMR = child.GetComponent<MeshRenderer>();
		
		if ( !srcMR )
		{
			DebugEx.LogError( "BuildFalling: MeshRenderer not found: " + name );
			return false;
		}
		
		MeshFilter srcMF = child.GetComponent<MeshFilter>();
		
		if ( srcMF == null )
		{
			DebugEx.LogError( "BuildFalling: MeshFilter not found: " + name );
			return false;
		}
		
		MaterialRegister mr = srcMR.GetComponent<MaterialRegister>();
		if ( mr )
		{
			mr.DoRegistration();
		}
		
		//
		// Create the newly built group
		//
		string newName = name + fallingName;
		GameObject go = new GameObject ( newName );
		
		MapItem nmi = go.AddComponent<MapItem>();
		nmi.type = MapItemTypeEnum.released;
		nmi.itemCategory = useNoneCategory ? (ItemCategory)(-1) : ItemCategory.fallingPlatform;
		nmi.layer = MapLayer.prop;
		nmi.icon = Icon;
		nmi.allowAutoHeight = AutomaticEnum.disabled;
		nmi.title = GetPrettyMapItemName("Falling", GetComponent<MapItem>().title);
		
		//
		// Mirror processed source
		//
		GameObject newpart = new GameObject( newName );
		newpart.transform.parent = go.transform;
		newpart.transform.localPosition = child.localPosition;
		newpart.transform.localRotation = child.localRotation;
		newpart.transform.localScale = child.localScale;
		
		MeshFilter mf = newpart.AddComponent<MeshFilter>();
		mf.sharedMesh = srcMF.sharedMesh;
		
		MeshRenderer mr2 = newpart.AddComponent<MeshRenderer>();
		mr2.sharedMaterials = srcMR.sharedMaterials;
		
		Rigidbody rb = newpart.AddComponent<Rigidbody>();
		rb.mass = float.PositiveInfinity;
		rb.isKinematic = true;
		rb.freezeRotation = true;
		rb.useGravity = false;
		
		if ( useMeshCollider )
		{
			MeshCollider mc = newpart.AddComponent<MeshCollider>();
			mc.convex = useConvex;
		}
		else
		{
			newpart.AddComponent<BoxCollider>();
		}
		
		newpart.AddComponent<AudioSource>();
		newpart.AddComponent<Volumer>();
		newpart.AddComponent<FallingPlatform>();
		
		AtmoResources.AddRuntimePrefab( go );
		
		//
		// Add built to collection
		//
		if ( gi != null )
		{
			gi.AddRuntimeItem( newName );
		}
		
		return true;
	}
	
	/// <summary>
	/// Instantiates the floorToggler prefab and keeps its structure and MapItem settings, replacing
	/// only the name, the icon and every MeshRenderer's materials. The prefab must carry a MapItem
	/// on its root, because nmi is used without a check.
	/// </summary>
	bool BuildFloorToggler( MapItem mi, GroupItem gi )
	{
		if ( transform.childCount != 1 )
		{
			DebugEx.LogError( "BuildFloorToggler: The item must have one child: " + name );
			return false;
		}
		
		Transform child = transform.GetChild( 0 );
		
		MeshRenderer srcMR = child.GetComponent<MeshRenderer>();
		
		if ( !srcMR )
		{
			DebugEx.LogError( "BuildFloorToggler: MeshRenderer not found: " + name );
			return false;
		}
		
		MeshFilter srcMF = child.GetComponent<MeshFilter>();
		
		if ( srcMF == null )
		{
			DebugEx.LogError( "BuildFloorToggler: MeshFilter not found: " + name );
			return false;
		}
		
		GameObject prefab = AtmoResources.Get( floorTogglerResourceName );
		
		if ( prefab == null )
		{
			DebugEx.LogError( "BuildFloorToggler: Prefab not found: " + floorTogglerResourceName );
			return false;
		}
		
		MaterialRegister mr = srcMR.GetComponent<MaterialRegister>();
		
		if ( mr )
		{
			mr.DoRegistration();
		}
		
		GameObject go = (GameObject)Instantiate( prefab );
		
		string newName = name + buildFloorTogglerName;
		// Instantiate names the copy with a "(Clone)" ending, so it is renamed to match the name
		// added to the group.
		go.name = newName;
		
		MapItem nmi = go.GetComponent<MapItem>();
		nmi.icon = floorTogglerIcon;
		// Without floorTogglerIcon, it is still built but marked testerOnly.
		if ( nmi.icon == null )
		{
			nmi.type = MapItemTypeEnum.testerOnly;
		}
		
		foreach( MeshRenderer nmr in go.GetComponentsInChildren<MeshRenderer>(true) )
		{
			nmr.sharedMaterials = srcMR.sharedMaterials;
		}
		
		AtmoResources.AddRuntimePrefab( go );
		
		//
		// Add built to collection
		//
		if ( gi != null )
		{
			gi.AddRuntimeItem( newName );
		}
		
		return true;
	}
	
	
	/// <summary>
	/// Suffixes shared by the Build methods and GetResourceNamesBuild; changing one renames what
	/// both register and report.
	/// </summary>
	static string movingName = "_moving";
	
	static string breakableName = "_broken";
	static string interactiveName = "_interactive";
	static string fallingName = "_falling";
	static string buildFloorTogglerName = "_floor_toggler";
	
	static Dictionary<string, int> pretty = null;
	
	/// <summary>
	/// Maps each BlockBuild field name to a readable label. Any other string, such as "Moving" or
	/// "Falling", comes back unchanged.
	/// </summary>
	public static string FieldPrettyName( string name )
	{
		switch( name )
		{
			case "_floor"					: return "Floor";
			case "_1b_diagonal"				: return "One Block Corner";
			case "_1q_corner_pipe"			: return "One Quarter Corner Pipe";
			case "_1q_cylinder_corner"		: return "One Quarter Cylinder Corner";
			case "_1q_cylinder_straight"	: return "One Quarter Cylinder Straight";
			case "_1q_pipe"					: return "One Quarter Pipe";
			case "_1q_sphere"				: return "One Quarter Sphere";
			case "_2b_diagonal"				: return "Two Blocks Diagonal";
			case "_corner_pipe"				: return "Corner Pipe";
			case "_corner_tri"				: return "Corner Triangle";
			case "_corner_up_tri"			: return "Corner Top Triangle";
			case "_half"					: return "Half";
			case "_pyramid"					: return "Pyramid";
			case "_pyramid_2b_side"			: return "Two Blocks Pyramid";
			case "_pyramid_1b_corner"		: return "One Block Pyramid Corner";
			case "_pyramid_2b_corner"		: return "Two Blocks Pyramid Corner";
			case "_sphere"					: return "Sphere";
			case "_ledge"					: return "Ledge";
		}
		
		return name;
	}
	
	/// <summary>
	/// Label first, then a space, then the base title: "_ledge" and "Stone" give "Ledge Stone".
	/// </summary>
	public static string GetPrettyMapItemName( string fieldName, string baseMITitle )
	{
		fieldName = FieldPrettyName(fieldName);
		return fieldName + " " + baseMITitle;
	}
}
