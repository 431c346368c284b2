/*
 * Gives a placeable map item its placement, visibility and cost rules, most of them computed on
 * demand by scanning child components instead of being stored. The serialized fields (layer,
 * category and the three AutomaticEnum settings) feed derived properties such as AllowFreePlace,
 * AllowScaling and AllowAutoHeight. For these, an automatic setting falls back to rules based on
 * the layer and on which child components exist. Position properties convert the transform into
 * cell, bundle and assigned coordinates through Map, and the item belongs to the nearest ancestor
 * Bundle, which it invalidates when its geometry changes, sometimes along with neighbours that
 * share lids or materials. Visibility updates switch each child renderer on or off and broadcast
 * the change, and static helpers sort items into a fixed order and keep a per-frame debug list.
 */
using UnityEngine;
using System.Collections;
using System;
using System.Collections.Generic;

[AddComponentMenu("Atmo/MapItem")]
public class MapItem : Exportable {

    /// <summary>
    /// Shared by all items. When true, neighbour lid invalidation asks the bundle only for
    /// neighbours in the same bundle and skips neighbours whose lids do not occlude different
    /// materials.
    /// </summary>
    public static bool ONLY_OCCLUDE_ON_SAME_BUNDLE = false;

    /// <summary>
    /// Shared switch; when false, InvalidateBundleData returns silently for items that have no
    /// Bundle.
    /// </summary>
    public static bool InvalidateBundleDataWarning = true;

    public ItemCategory itemCategory;
    public MapLayer layer;
    public Texture2D icon;
    public string title;
    public string description;
    public bool allowHugeScaling;
    public MapItemTypeEnum type;
    /// <summary>
    /// For each of these three settings, automatic defers to the matching derived property, and any
    /// other value allows the feature only when it equals enabled.
    /// </summary>
    public AutomaticEnum allowFreePlace;
    public AutomaticEnum allowScaling;
    public AutomaticEnum allowAutoHeight;

    /*
     * Debug
     */

    private static List<MapItem> mapItemsDebugList = new List<MapItem>();

    private static int lastDebugFrame = 0;

    /*
     * MonoBehaviour
     */

    public void Start() {
        // Runs when DebugEx is missing or its routine flag is off. Affected renderers then stay
        // updateWhenOffscreen for good. An unscaled item has localScale (1,1,1), whose magnitude
        // is about 1.73, so it passes this test too; only uniform scales below about 0.577 skip
        // the loop.
        if( !DebugEx.Instance || !DebugEx.Instance.debugUseMapItemFixSkinnedMeshRendererRoutine ) {
            if( transform.localScale.magnitude > 1 ) {
                SkinnedMeshRenderer[] srs = GetComponentsInChildren<SkinnedMeshRenderer>();
                foreach( SkinnedMeshRenderer r in srs ) {
                    r.updateWhenOffscreen = true;     // Fix weird bone errors when scaling link
                }
            }
        }
    }
    
    /*
     * Properties
     */

    public bool Visible {
        get {
            // Visible and CanBeSet differ only for hidden items: these can always be set but are
            // listed only in DevMode. A type value not named here yields false in both properties.
            return type == MapItemTypeEnum.released
                || (type == MapItemTypeEnum.hidden && Game.DevMode)
                || (type == MapItemTypeEnum.devOnly && Game.DevMode)
                || (type == MapItemTypeEnum.testerOnly && (Game.DevMode || BuildFlags.AllowTesterItems));
        }
    }

    public bool CanBeSet {
        get {
            return type == MapItemTypeEnum.released
                || type == MapItemTypeEnum.hidden
                || (type == MapItemTypeEnum.devOnly && Game.DevMode)
                || (type == MapItemTypeEnum.testerOnly && (Game.DevMode || BuildFlags.AllowTesterItems));
        }
    }

    public Texture2D icon2 {
        get {
            var textures = Textures.Instance;
            if (textures == null) return null;
            // Picks the first badge in the fixed order falling, moving, interactive, breakable,
            // checking inactive children as well. Returns null when Textures is missing or nothing
            // matches.
            if (GetComponentsInChildren<FallingPlatform>(true).Length > 0) return textures.falling;
            if (GetComponentsInChildren<MovingPlatform>(true).Length > 0) return textures.moving;
            if (GetComponentsInChildren<InteractiveObject>(true).Length > 0) return textures.interactive;
            if (GetComponentsInChildren<BreakableBlock>(true).Length > 0) return textures.breakable;
            return null;
        }
    }

    public Vector3 WorldPosition {
        get {
            return transform.position;
        }
    }

    public Vector3 AssignedPosition {
        get {
            return Map.WorldToAssignedPosition(transform.position, transform.up);
        }
    }
 
    public Quaternion WorldRotation {
        get {
            return transform.rotation;
        }
    }

    public float Scale {
        get {
            // Takes the largest axis and rounds it to two decimals. For example, localScale
            // (1.2345, 0.5, 1) gives 1.2345, then 123.45, which rounds to 123, so the result is
            // 1.23.
            var scale = MathfEx.Max(transform.localScale);
            scale = Mathf.Round(scale * 100) / 100;
            return scale;
        }
        set {
            // Always writes a uniform scale, so any per-axis difference is lost. A value of 0.756
            // becomes 75.6, rounds to 76, and gives scale 0.76 on every axis.
            var scale = Mathf.Round(value * 100) / 100;
            transform.localScale = Vector3.one * scale;
            // In this debug mode, renderers are forced on for a single frame instead of
            // permanently as in Start.
            if( DebugEx.Instance && DebugEx.Instance.debugUseMapItemFixSkinnedMeshRendererRoutine ) {
                StartCoroutine(FixSkinnedMeshRendererRoutine());
            }
        }
    }

    /// <summary>
    /// Turns updateWhenOffscreen on for every skinned renderer, waits for the end of the frame,
    /// then turns it off again. Items without skinned renderers finish at once without waiting.
    /// </summary>
    IEnumerator FixSkinnedMeshRendererRoutine() {
        var rs = GetComponentsInChildren<SkinnedMeshRenderer>();
        if( rs.Length > 0 ) {
            foreach( var r in rs ) {
                r.updateWhenOffscreen = true;     // Fix weird bone errors when scaling link
            }
            yield return new WaitForEndOfFrame();
            foreach( var r in rs ) {
                r.updateWhenOffscreen = false;     // Fix weird bone errors when scaling link
            }
        }
    }

    public int Order {
        get {
            // This priority differs from icon2: an item with both a falling platform and a
            // breakable block sorts as 1 but shows the falling badge. Items with none of the four
            // return 10.
            if( GetComponentsInChildren<BreakableBlock>(true).Length > 0 ) return 1;
            if( GetComponentsInChildren<InteractiveObject>(true).Length > 0 ) return 2;
            if( GetComponentsInChildren<FallingPlatform>(true).Length > 0 ) return 3;
            if( GetComponentsInChildren<MovingPlatform>(true).Length > 0 ) return 4;
            return 10;
        }
    }

    public Vector3 CellPosition {
        get {
            return Map.WorldToCellPosition(transform.position, transform.rotation);
        }
    }

    public bool IsFreelyPlaced {
        get {
            // True if any one of three holds: the position differs by more than 0.001 from the
            // snapped floor position (found by converting to assigned position and clamping back),
            // the rounded scale is not 1, or the rotation is not axis-aligned.
            return !MathfEx.Approximately(Map.ClampWorldFloorPosition(AssignedPosition, WorldRotation), WorldPosition, 0.001f)
                || !Mathf.Approximately(Scale, 1)
                || !MathfEx.IsOnAxis(WorldRotation);
        }
    }

    public Vector3 BundlePosition {
        get {
            return Map.WorldToBundlePosition(transform.position, transform.rotation);
        }
    }

    public string ResourceName {
        get {
            return AtmoResources.GetResourceName(gameObject);
        }
    }

    public int LayerMask {
        get {
            // Uses the layer's enum value as a bit index, so a layer value of 3 gives mask 8.
            return 1 << ((int)layer);
        }
    }

    public Component[] BaseProps {
        get {
            // The sorted order decides which prop GetBaseProp returns when several share a type
            // name.
            return gameObject.GetSortedComponentsInChildren(typeof(BaseProp));
        }
    }

    public bool ContainsLids {
        get {
            return GetComponentsInChildren(typeof(BundleableLids), true).Length > 0;
        }
    }

    public bool AllowFreePlace {
        get {
            // Ladders, and items with an active AmbientItem child, are never freely placed. Other
            // items depend only on layer. GetComponentInChildren without the true argument ignores
            // inactive children here.
            if( allowFreePlace == AutomaticEnum.automatic ) {
                if( IsLadder ) return false;
                if( GetComponentInChildren<AmbientItem>() ) return false;
                return layer == MapLayer.interactive || layer == MapLayer.prop || layer == MapLayer.level || layer == MapLayer.path;
            } else {
                return allowFreePlace == AutomaticEnum.enabled;
            }
        }
    }

    public bool AllowScaling {
        get {
            if( allowScaling == AutomaticEnum.automatic ) {
                // Any active Teleporter blocks scaling. Otherwise the item must allow free
                // placement, not be a ladder or on the path layer, and have no active Spawner.
                if( GetComponentInChildren<Teleporter>() ) return false;
                return AllowFreePlace
                    && !IsLadder
                    && layer != MapLayer.path
                    && GetComponentsInChildren<Spawner>().Length == 0;
            } else {
                return allowScaling == AutomaticEnum.enabled;
            }
        }
    }

    public bool AllowAutoHeight {
        get {
            if( allowAutoHeight == AutomaticEnum.automatic ) {
                // Order matters: teleporter parts and the interactive layer return true before the
                // category checks run. An interactive item in the floor category therefore still
                // gets auto height.
                if( GetComponentInChildren<Teleporter>() || GetComponentInChildren<TeleportReceiver>() ) return true;
                if( layer == MapLayer.interactive ) return true;
                if( layer == MapLayer.path ) return false;
                if( itemCategory == ItemCategory.floor ||
                    itemCategory == ItemCategory.boss ||
                    itemCategory == ItemCategory.connector ) return false;
                if( !AllowFreePlace ) return false;
                // Unlike the checks above, these three include inactive children.
                return GetComponentsInChildren(typeof(CeilingTrap), true).Length == 0
                    && GetComponentsInChildren(typeof(BreakableBlock), true).Length == 0
                    && GetComponentsInChildren(typeof(FallingPlatform), true).Length == 0;
            } else {
                return allowAutoHeight == AutomaticEnum.enabled;
            }
        }
    }

    public bool IsLadder {
        get {
            return GetComponentsInChildren(typeof(Ladder), true).Length > 0;
        }
    }

    /*
     * Methods
     */

    public BaseProp GetBaseProp(string name) {
        foreach( BaseProp prop in BaseProps ) {
            // Matches the bare type name without namespace and returns the first hit in sorted
            // order, or null when nothing matches.
            if( prop.GetType().Name == name ) {
                return prop;
            }
        }
        return null;
    }

    /// <summary>
    /// Looks only at the given object itself, not its children or parents. A null argument logs an
    /// error and returns null.
    /// </summary>
    public static MapItem Get(GameObject go) {
        if( go == null ) {
            DebugEx.LogError("Trying to get a MapItem from a null go");
            return null;
        }
        return (MapItem)go.GetComponent(typeof(MapItem));
    }

    /// <summary>Finds the first MapItem descending from the given GameObject or any of its ancestors</summary>
    /// <param name="go">A GameObject deriving from the MapItem.</param>
    public static MapItem FindInParents(GameObject go) {
        // Returns null both when no Exportable is found and when the one found is not a MapItem.
        var ex = Exportable.FindInParents(go);
        if (ex) {
            return ex as MapItem;
        } else {
            return null;
        }
    }

    /*
     * Bundle
     */

    public Bundle Bundle {
        // Searched again on every access and never cached; IsInMap and every invalidation path
        // depend on this lookup.
        get {
            return gameObject.FindInParents<Bundle>();
        }
    }

    public void InvalidateBundleHash() {
        Bundle bundle = Bundle;
        if( !bundle ) {
            // Items with an AmbientItem child may lack a bundle, so their warning is suppressed.
            if( GetComponentInChildren<AmbientItem>() == null ) {
                DebugEx.LogWarning("MapItem without Bundle: " + name);
            }
            return;
        }
        bundle.InvalidateHash();
    }

    public void InvalidateBundleData( ) {
        Bundle bundle = Bundle;
        if( bundle == null ) {
            // Skips the warning when the switch is off or the name has the skybox prefix. Unlike
            // InvalidateBundle, it marks no generated geometry for rebuild.
            if( InvalidateBundleDataWarning && !name.StartsWith("mi_skybox") ) DebugEx.LogWarning("Cannot invalidate bundle data. This MapItem has no Bundle: " + name, this);
            return;
        }
        bundle.Invalidate(false);
    }

    public void InvalidateBundle() {
        InvalidateBundleInternal( true );
    }

    /// <summary>
    /// Flags each GeneratedGeometry in the bundle whose material this item uses, may invalidate
    /// neighbours, then invalidates the bundle. Neighbours are called with false, so the spread
    /// stops after one level.
    /// </summary>
    private void InvalidateBundleInternal( bool invalidateNeighborLids ) {
        Bundle bundle = Bundle;
        if( bundle == null ) {
            DebugEx.LogWarning("MapItem without Bundle found!", this);
            return;
        }

        // Used as a set of this item's shared materials, so a neighbour check can be done per
        // material.
        var usedMaterials = new Hashtable();
        Component[] geometries = bundle.GetComponentsInChildren<GeneratedGeometry>(true);
        foreach( Bundleable bundleable in GetComponentsInChildren<Bundleable>(true) ) {
            foreach( Material mat in bundleable.renderer.sharedMaterials ) {
                foreach( GeneratedGeometry gg in geometries ) {
                    // Matches by material reference, so a bundleable with two materials can flag
                    // two different geometries.
                    if( gg.renderer.sharedMaterial == mat ) {
                        gg.needsRebuild = true;
                    }
                }
                usedMaterials[mat] = true;
            }
        }

        if( invalidateNeighborLids ) {
            BundleableLids lids = GetComponentInChildren<BundleableLids>();
            // With the switch at its default of false, any item that has lids spreads to its
            // neighbours. With the switch on, only lids that occlude different materials do.
            if( lids != null && (lids.occludeDifferentMaterials || !ONLY_OCCLUDE_ON_SAME_BUNDLE) ) {
                Vector3 bundlePosition = BundlePosition;
                foreach( MapItem neighbor in bundle.GetNeighborsLids(CellPosition, ONLY_OCCLUDE_ON_SAME_BUNDLE) ) {
                    if( ONLY_OCCLUDE_ON_SAME_BUNDLE ) {
                        BundleableLids neighborLids = neighbor.GetComponentInChildren<BundleableLids>();
                        if( !neighborLids.occludeDifferentMaterials ) continue;
                    }
                    bool invalidate = false;
                    // In these two modes every returned neighbour is invalidated. Otherwise only a
                    // neighbour at a different bundle position that shares at least one material
                    // is. The break leaves just the inner loop, but once set the result stays
                    // true.
                    if( lids.occludeDifferentMaterials || ONLY_OCCLUDE_ON_SAME_BUNDLE ) {
                        invalidate = true;
                    } else if( bundlePosition != neighbor.BundlePosition ) {
                        foreach( Bundleable bundleable in neighbor.GetComponentsInChildren<Bundleable>(true) ) {
                            foreach( Material mat in bundleable.renderer.sharedMaterials ) {
                                if( usedMaterials.ContainsKey(mat) ) {
                                    invalidate = true;
                                    break;
                                }
                            }
                        }
                    }
                    if( invalidate ) {
                        neighbor.InvalidateBundleInternal(false);
                    }
                }
            }
        }

        // Invalidated last, after the matching geometries have been flagged for rebuild.
        bundle.Invalidate(false);
    }

    /*
     * Map
     */

    public bool IsInMap {
        get {
            return Bundle != null;
        }
    }

    /// <summary>
    /// Sums a weighted estimate over three channels. For example, a renderer with a BundleableMesh
    /// of 200 vertices and one two-pass material adds 200 + 10 = 210 cpu, and one collider adds 5
    /// more. A plain MeshFilter's vertices count only when the renderer has neither a
    /// BundleableMesh nor lids.
    /// </summary>
    public CapacityData CapacityPoints {
        get {
            var cost = new CapacityData(0, 0, 0);

            // CPU
            foreach( var mr in GetComponentsInChildren<MeshRenderer>(true) ) {
                var bm = mr.GetComponent<BundleableMesh>();
                if (bm) {
                    var mesh = bm.mesh;
                    if (mesh) {
                        cost.cpu += mesh.vertexCount;
                    }
                }

                var bl = mr.GetComponent<BundleableLids>();
                if( bl ) {
                    cost.cpu++;
                }

                if( bm == null && bl == null ) {
                    var mf = mr.GetComponent<MeshFilter>();
                    if( mf ) {
                        var mesh = mf.sharedMesh;
                        if( mesh ) {
                            cost.cpu += mesh.vertexCount;
                        }
                    }
                }

                foreach( var mat in mr.sharedMaterials ) {
                    if( mat ) {
                        cost.cpu += mat.passCount * 5;
                    }
                }
            }

            // Bandwidth
            cost.bandwidth += GetComponentsInChildren<DataSync>(true).Length * 0.05f;

            // Physics
            if (GetComponentInChildren<InteractiveObject>() != null) {
                // For interactive items a MeshCollider is counted twice, once here and again as a
                // Collider.
                cost.physics += GetComponentsInChildren<MeshCollider>(true).Length;
                cost.physics += GetComponentsInChildren<Collider>(true).Length;
            }

            // CPU
            cost.cpu += GetComponentsInChildren<Collider>(true).Length * 5;
            cost.cpu += GetComponentsInChildren<Rigidbody>(true).Length * 5;
            cost.cpu += GetComponentsInChildren<NetworkViewEx>(true).Length * 5;
            cost.cpu += GetComponentsInChildren<Spawner>(true).Length * 5;
            cost.cpu += GetComponentsInChildren<PropRotate>(true).Length * 5;
            cost.cpu += GetComponentsInChildren<CeilingTrap>(true).Length * 1500;
            cost.cpu += GetComponentsInChildren<Stonebird>(true).Length * 1100;
            cost.cpu += GetComponentsInChildren<SpikeTrap>(true).Length * 1100;
            cost.cpu += GetComponentsInChildren<FallingPlatform>(true).Length * 1000;
            cost.cpu += GetComponentsInChildren<Waypoint>(true).Length * 5;
            // Each moving platform adds 5000.
            cost.cpu += GetComponentsInChildren<MovingPlatform>(true).Length * 1000 * 5;
            cost.cpu += GetComponentsInChildren<Door>(true).Length * 1000;
            cost.cpu += GetComponentsInChildren<Collectable>(true).Length * 1000;
            cost.cpu += GetComponentsInChildren<Informer>(true).Length * 5;
            cost.cpu += GetComponentsInChildren<BreakableBlock>(true).Length * 1000;

            // If any active GravityArea exists, gravity areas cost 500 each and animations are not
            // counted. Otherwise each Animation costs 2500 when an AnimationLOD is on the item or
            // an active child, and 10000 when none is.
            if (GetComponentInChildren<GravityArea>()) {
                cost.cpu += GetComponentsInChildren<GravityArea>(true).Length * 500;
            } else if( GetComponent<AnimationLOD>() != null || GetComponentInChildren<AnimationLOD>() != null ) {
                cost.cpu += GetComponentsInChildren<Animation>(true).Length * 2500;
            } else {
                cost.cpu += GetComponentsInChildren<Animation>(true).Length * 10000;
            }
            return cost;
        }
    }

    public void Erase() {
        // The layer mask limits the erase to this item's own layer at its cell.
        Map.Erase(WorldPosition, WorldRotation, LayerMask);
    }

    /*
     * Hints
     */

    public string Hints {
        get {
            return gameObject.GetHintsData();
        }
        set {
            gameObject.SetHintsData(value);
        }
    }

    /*
     * Utility methods for sorting
     */

    public static MapItem[] GetSortedMapItems(GameObject go) {
        // Includes inactive items and sorts in place with Comparison.
        MapItem[] comps = go.GetComponentsInChildren<MapItem>(true);
        Array.Sort(comps, Comparison);
        return comps;
    }

    /// <summary>
    /// Orders by bundle position, then cell position, then layer, then resource name. Zero with
    /// warnings only comes from distinct items that tie on all four. The casts fail for components
    /// that are not MapItems.
    /// </summary>
    public static int Comparison(Component cmi1, Component cmi2) {
        var mi1 = (MapItem) cmi1;
        var mi2 = (MapItem) cmi2;
        if( mi1 == mi2 ) return 0;
        int c = MathfEx.Vector3Comparison(mi1.BundlePosition, mi2.BundlePosition);
        if( c != 0 ) return c;
        c = MathfEx.Vector3Comparison(mi1.CellPosition, mi2.CellPosition);
        if( c != 0 ) return c;
        if( mi1.layer < mi2.layer ) return -1;
        if( mi1.layer > mi2.layer ) return 1;
        c = String.Compare(mi1.ResourceName, mi2.ResourceName);
        if( c != 0 ) return c;
        DebugEx.LogWarning("MapItem comparison returned 0. " + mi1.name + " vs " + mi2.name, mi1);
        DebugEx.Log("MapItem1: " + mi1.name, mi1);
        DebugEx.Log("MapItem2: " + mi2.name, mi2);
        return 0;
    }

    /// <summary>Clamps the position (with some margin) to make it predictable for sync.</summary>
    public void ClampPositionForCorrectSync() {
        // Scale, rotation and position are each clamped with their own margin: 0.01, 1 and 0.001.
        transform.localScale = MathfEx.SafetyClamp(transform.localScale, 0.01f);
        transform.localRotation = MathfEx.SafetyClamp(transform.localRotation, 1f);
        transform.position = MathfEx.SafetyClamp(transform.position, 0.001f);
    }

    public NetworkViewEx[] GetSortedNetworkViews() {
        return gameObject.GetSortedNetworkViews();
    }

    /*
     * Static methods
     */

    public static void AddToDebugList(MapItem mi) {
        // Does nothing outside DevMode. Duplicate additions within a frame are ignored.
        if( !Game.DevMode ) return;
        if( lastDebugFrame != Time.frameCount ) {
            lastDebugFrame = Time.frameCount;
            mapItemsDebugList.Clear();
        }
        if( !mapItemsDebugList.Contains(mi) ) {
            mapItemsDebugList.Add(mi);
        }
    }

    public static void StaticUpdate() {
        // Each box is one cell wide, and Expand(-0.2) shrinks its size by 0.2 per axis, so a cell
        // size of 2 draws a 1.8 box. Items destroyed since being added compare equal to null and
        // are skipped.
        if( !Game.DevMode || !DebugEx.Instance.debugBundlesRebuildGizmos ) return;
        foreach( var mi in mapItemsDebugList ) {
            if( mi == null ) continue;
            Bounds bounds = new Bounds( Map.ClampWorldCenterPosition( mi.AssignedPosition ), Vector3.one * Map.CellSize );
            bounds.Expand( -0.2f );
            DebugEx.DrawBounds( bounds, Color.white );
        }
    }

    public bool CanBeVisible(Bundle bundle) {
        if (bundle == null) bundle = Bundle;
        // The cell check applies only when a bundle was passed or found. After it, any
        // VisibilityHandler on any child, even an inactive one, can veto.
        if (bundle != null && !Map.IsCellVisible(CellPosition)) return false;
        foreach (var mb in GetComponentsInChildren<MonoBehaviour>(true)) {
            var vh = mb as VisibilityHandler;
            if (vh != null && !vh.CanBeVisible()) return false;
        }
        return true;
    }

    public void UpdateVisibilityInBundle(Bundle bundle) {
        if( bundle == null ) bundle = Bundle;
        var rs = GetComponentsInChildren<Renderer>(true);
        // When the item as a whole cannot be visible, every renderer is disabled and announced,
        // with no per-renderer checks.
        if (!CanBeVisible(bundle)) {
            foreach (var r in rs) {
                r.enabled = false;
                BroadcastMessage("OnVisibilityUpdated", r, SendMessageOptions.DontRequireReceiver);
            }
            return;
        }

        foreach( var r in rs ) {
            bool visible = true;
            // A renderer is hidden when its merged geometry in this bundle is enabled, since that
            // geometry already draws it. Renderers without a bundle skip this check.
            if( bundle != null ) {
                Bundleable bm = r.GetComponent<Bundleable>();
                if( bm ) {
                    var gg = bm.GetGeneratedGeometry(bundle);
                    if( gg && gg.renderer.enabled ) {
                        visible = false;
                    }
                }
            }
            if( visible ) {
                foreach (var mb in r.GetComponents<MonoBehaviour>()) {
                    var vh = mb as RendererVisibilityHandler;
                    if (vh != null && !vh.CanBeVisible()) {
                        visible = false;
                        break;
                    }
                }
            }
            r.enabled = visible;
            // Broadcast for every renderer, changed or not, so receivers get one message per
            // renderer on each update.
            BroadcastMessage("OnVisibilityUpdated", r, SendMessageOptions.DontRequireReceiver);
        }
    }

    public void UpdateVisibility() {
        UpdateVisibilityInBundle(null);
    }

    public static void UpdateVisibility(GameObject go) {
        // Finds the owning item through parent lookup, so any descendant object can trigger the
        // update.
        MapItem mapItem = FindInParents(go);
        if (mapItem) {
            mapItem.UpdateVisibility();
        } else {
            DebugEx.LogWarning("Trying to update visibility on a GameObject without MapItem", go);
        }
    }

    public void RequestUpdateVisibility() {
        Bundle bundle = Bundle;
        // Leaves the update to the bundle; items without a bundle do nothing.
        if (bundle != null) {
            bundle.RequestUpdateVisibility();
        }
    }

    /*
     * Personalized matches
     */

    public bool HasPublicConditions() {
        // True only when every prop reports public conditions, and also true when there are no
        // props.
        foreach( BaseProp prop in BaseProps ) {
            if( !prop.HasPublicConditions() ) return false;
        }
        return true;
    }

    /// Returns true if replaced something
    public bool MakePublicConditions() {
        bool replaced = false;
        DebugEx.Log("Making public conditions of: " + name);
        foreach( BaseProp prop in BaseProps ) {
            // The |= operator does not short-circuit, so every prop is processed even after one
            // has made a replacement.
            replaced |= prop.MakePublicConditions();
        }
        return replaced;
    }
}
