/*
 * Keeps a block-based level. Each placed item is stored in one hash table per layer, keyed by
 * integer cell position. Each item is also parented under a Bundle, a group of 5×5×5 cells, and
 * the bundle hashes feed a map-wide MD5 that shows whether a client matches the server. The public
 * Set, Erase, Load and Save calls go through MapNet or MapSerializer, while the Local variants
 * change the tables, History and item counts directly. LateUpdate ties the state together each
 * frame: it updates visibility culling, rebuilds invalidated bundle and rulebook hashes, asks the
 * server again for data whose hash differs, and decides when a client counts as synchronized.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Security.Cryptography;

using UnityEngine;

/// <summary>
/// Single scene component whose state is nearly all static. The static members that read through
/// instance need Awake to have run, and a second Map only logs an error in Awake and leaves the
/// first as instance.
/// </summary>
[RequireComponent(typeof(MapConverter))]
public class Map : MonoBehaviourEx
{
    /// <summary>
    /// Created in Awake by Net.EnsureObserverdByReliable, put in group 1 and enabled; it carries
    /// the state written and read in OnSerializeNetworkViewEx.
    /// </summary>
    public static NetworkViewEx mapNetworkView;

    private static Map instance;

    /// <summary>
    /// Saved by the IsPaused setter when entering pause and written back to TimeEx.TimeScale when
    /// leaving it.
    /// </summary>
    private static float timeScaleBeforePause;

    /// <summary>
    /// Sum of every bundle's CapacityPoints, rebuilt by the CapacityPoints getter while
    /// capacityPointsNeedsRefresh is true.
    /// </summary>
    private static CapacityData capacityPointsCache;
    /// <summary>
    /// Hashes the server last sent. string.Empty means unknown; InvalidateSynchronization or a
    /// server that is not ready produces it, and it blocks the client comparisons in LateUpdate.
    /// </summary>
    private static string lastServerBundleHash = null;
    private static string lastServerRulebookHash = null;

    private static bool wasDesignActive;

    /// <summary>
    /// Cleared by WaitForOnSerializeNetworkView and set by the next serialize callback; until it is
    /// set, a client's synchronized flag cannot become true.
    /// </summary>
    private static bool onSerializeNetworkViewReceived = false;

    /// <summary>
    /// Current culling mode. Together with the stored cursor cell and normal it lets SetVisibility
    /// skip work when nothing changed.
    /// </summary>
    private static VisibilityType visibilityType = VisibilityType.all;

    /// <summary>
    /// Written by UpdateVisibility(Bundle) with the values of the bundle handled last; nothing in
    /// this class reads them back.
    /// </summary>
    public Vector3 debugRelativePosition;
    public float debugDot;

    /// <summary>
    /// Fixed caps that the capacity properties compare CapacityPoints against.
    /// </summary>
    private static CapacityData maxCapacityPoints = new CapacityData(1.5e6f, 30f, 200f);
    /// <summary>
    /// Total of collectable and scoreable points, recomputed lazily by CollectablesPoints when the
    /// flag below is true; RequestRefresh raises the flag.
    /// </summary>
    private static float collectablesPointsCache;
    private static bool collectablesPointsCacheNeedsRefresh = true;

    #region Map management

    /// <summary>
    /// Raised when a load starts; OnLoadingScreenHidden consumes it once the map is otherwise
    /// ready.
    /// </summary>
    private static bool restoreRequest = false;

    /// <summary>
    /// Replaced by a copy in Load(MapInfo) and by a fresh object in LoadLocal(long), and set to
    /// null when the map info request fails.
    /// </summary>
    public static MapInfo currentMap = null;
    /// <summary>
    /// Kept by Upload so that the upload success callback can send the matching map config.
    /// </summary>
    public static MapInfo uploadedMap = null;
    public static MapSessionInfo currentSession = null;
    public static int currentVersion = 2;
    public static bool loadedWithError = false;
    public static bool uploadedWithError = false;

    public static string CurrentMapName
    {
        get
        {
            if (currentMap == null || currentMap.name == string.Empty)
                return "Unnamed";

            return currentMap.name;
        }
    }

    /// <summary>
    /// Builds "name by designer", looking the designer up with User.GetInfo(designerId); a map with
    /// a null or empty name returns "Unnamed" without that lookup.
    /// </summary>
    public static string CompleteMapName
    {
        get
        {
            if (currentMap != null && !string.IsNullOrEmpty(currentMap.name))
                return currentMap.name + " by " + User.GetInfo(currentMap.designerId).name;

            return "Unnamed";
        }
    }

    #endregion

    #region Bundles and hash

    /// <summary>
    /// Grid geometry: a cell is 2 world units and a bundle is 5 cells per axis, so 10 world units.
    /// The derived statics below read these values, which works because static initializers run in
    /// textual order.
    /// </summary>
    private static float cellSize = 2.0f;
    private static float cellSizeInv = 1.0f / cellSize;

    private static int bundleSizeH = 5;
    private static int bundleSizeV = 5;

    /// <summary>
    /// Reciprocals let CellToBundlePosition multiply instead of divide: 1/5 = 0.2.
    /// </summary>
    private static float bundleSizeInvH = 1f / bundleSizeH;
    private static float bundleSizeInvV = 1f / bundleSizeV;

    private static int maxLayers = 6;
    /// <summary>
    /// One Hashtable per MapLayer, mapping a cell position (Vector3) to the single MapItem on that
    /// layer there; Awake creates the tables.
    /// </summary>
    private static Hashtable[] cells = new Hashtable[maxLayers];

    /// <summary>
    /// Maps a bundle position, in bundle units, to its Bundle. GetBundle adds entries on demand and
    /// RefreshBundlesAndHash removes childless ones.
    /// </summary>
    private static Hashtable bundles = new Hashtable();

    /// <summary>
    /// Raised by RequestRefresh or by an empty bundle hash; LateUpdate clears it and rebuilds only
    /// on a frame where allowRefresh is true.
    /// </summary>
    private static bool needsRefresh = false;
    [HideInInspector]
    private static bool allowRefresh = true;
    /// <summary>
    /// DisableRefresh clears this flag. LateUpdate copies it into allowRefresh and resets it to
    /// true, so one call blocks the rebuild for a single LateUpdate. On the server LateUpdate
    /// forces it true first, so the call has no effect there.
    /// </summary>
    private static bool nextAllowRefresh = true;

    /// <summary>
    /// Offset along the surface normal, in world units, added before flooring. A point lying
    /// exactly on a cell face therefore falls into the cell on the normal's side.
    /// </summary>
    private static float worldToCellHeight = 0.1f;
    /// <summary>
    /// Origin used by GetHeight; zero scaled by cellSize stays zero.
    /// </summary>
    public static Vector3 center = new Vector3(0f, 0f, 0f) * cellSize;

    /// <summary>
    /// Base64 MD5 over the sorted bundle hashes. An empty value means stale and makes the next
    /// LateUpdate rebuild it.
    /// </summary>
    private static string bundlesHash = string.Empty;
    /// <summary>
    /// Base64 MD5 of the serialized map state. An empty value means stale; LateUpdate recomputes it
    /// when the map is not busy.
    /// </summary>
    private static string rulebookHash = string.Empty;

    /// <summary>
    /// Set in Awake from Rulebook.GravityForce and overwritten by the serialize callback; it is
    /// kept apart from Physics.gravity, which is synced next to it.
    /// </summary>
    public static Vector3 gravity = Vector3.up;

    public static Hashtable Bundles { get { return bundles; } }
    public static bool NeedsRefresh { get { return needsRefresh; } }
    public static bool AllowRefresh { get { return allowRefresh; } }
    public static void DisableRefresh() { nextAllowRefresh = false; }

    public static MapTime MapTime
    {
        // Looks the MapTime component up on every access; it throws NullReferenceException while
        // instance is still null.
        get { return instance.GetComponent<MapTime>(); }
    }

    public static float WorldTime
    {
        get { return MapTime.WorldTime; }
    }

    public static float CellSize { get { return cellSize; } }
    public static int BundleSizeH { get { return bundleSizeH; } }
    public static int BundleSizeV { get { return bundleSizeV; } }

    /// <summary>
    /// Works out to (5·2, 5·2, 5·2) = (10, 10, 10) world units, so the half size is (5, 5, 5).
    /// </summary>
    private static Vector3 bundleWorldSize = new Vector3(bundleSizeH * cellSize, bundleSizeV * cellSize, bundleSizeH * cellSize);
    public static Vector3 BundleWorldSize { get { return bundleWorldSize; } }

    private static Vector3 bundleWorldSizeHalf = bundleWorldSize * 0.5f;
    public static Vector3 BundleWorldSizeHalf { get { return bundleWorldSizeHalf; } }

    public static int MaxLayers { get { return maxLayers; } }

    public static Map Instance { get { return instance; } }

    public static GameObject GameObject { get { return instance.gameObject; } }

    /// <summary>
    /// When capacityPointsNeedsRefresh is set, rebuilds the sum from zero by adding each non-null
    /// bundle's CapacityPoints; otherwise returns the stored sum. InvalidateCapacityPoints and
    /// RequestRefresh raise that flag.
    /// </summary>
    public static CapacityData CapacityPoints
    {
        get
        {
            if (capacityPointsNeedsRefresh == true)
            {
                capacityPointsCache = new CapacityData(0f, 0f, 0f);
                foreach (DictionaryEntry e in bundles)
                {
                    Bundle bundle = (Bundle)e.Value;
                    if (bundle != null)
                    {
                        capacityPointsCache += bundle.CapacityPoints;
                    }
                }
            }
            
            return capacityPointsCache;
        }
    }

    public static CapacityData MaxCapacityPoints
    {
        get
        {
            return maxCapacityPoints;
        }
    }

    /// <summary>
    /// Checks cpu, bandwidth and physics separately. A measure passes if the addition uses none of
    /// it, or if current plus addition stays strictly below the cap; all three must pass. For
    /// example, current 90 plus 20 against a cap of 100 gives 110 and fails. Dev mode skips the
    /// check.
    /// </summary>
    public static bool HasCapacityPointsLeftFor(CapacityData cd)
    {
        if (Game.DevMode == true)
        {
            return true;
        }
        CapacityData total = CapacityPoints + cd;
        bool result = cd.cpu == 0f || total.cpu < MaxCapacityPoints.cpu;
        result &= cd.bandwidth == 0f || total.bandwidth < MaxCapacityPoints.bandwidth;
        result &= cd.physics == 0f || total.physics < MaxCapacityPoints.physics;
        return result;
    }

    /// <summary>
    /// All three current totals must be strictly below their caps; reaching a cap exactly counts as
    /// full.
    /// </summary>
    public static bool HasCapacityPointsLeft
    {
        get
        {
            if (Game.DevMode == true)
            {
                return true;
            }
            return CapacityPoints.cpu < MaxCapacityPoints.cpu
                && CapacityPoints.bandwidth < MaxCapacityPoints.bandwidth
                && CapacityPoints.physics < MaxCapacityPoints.physics;
        }
    }

    /// <summary>
    /// Requires at least 2.45% of the cap in any one of the three measures, judged on the ratio of
    /// current to maximum. A cpu ratio of 0.03 passes even when bandwidth and physics are zero.
    /// </summary>
    public static bool HasMinimumCapacityPoints
    {
        get
        {
            if (Game.DevMode == true)
            {
                return true;
            }
            CapacityData ratio = CapacityPoints / MaxCapacityPoints;
            return ratio.cpu >= 0.0245f || ratio.bandwidth >= 0.0245f || ratio.physics >= 0.0245f;
        }
    }

    /// <summary>
    /// The map is playable when the rulebook lists no needed items and its capacity lies between
    /// the minimum and the caps; dev mode bypasses all three conditions.
    /// </summary>
    public static bool IsValidToPlay
    {
        get
        {
            return Game.DevMode || (Rulebook.GetItemsNeeded(false).Length == 0 && HasCapacityPointsLeft && HasMinimumCapacityPoints);
        }
    }

    /// <summary>
    /// Scans the map's components for the modes it can host and caches the array; pass false to
    /// rescan after edits. Solo and Coop need a FlagStart, and FC needs a FlagTeamStart with an
    /// empty team. TC needs both a Red and a Blue FlagTeamStart. CTF and AtmoBall are only
    /// considered on top of TC: they need Red and Blue FlagTeam or SoccerGoal components, and
    /// AtmoBall also needs a SoccerBall.
    /// </summary>
    public static GameMode[] GetGameModesSupported(bool useCachedValue)
    {
        if (gameModesSupportedCache == null || !useCachedValue)
        {
            List<GameMode> modes = new List<GameMode>();

            FlagStart flagStart = (FlagStart)GetComponentInItems(typeof(FlagStart));
            bool hasFlagStart = flagStart != null;
            bool hasFreeStart = false;
            bool hasRedStart = false;
            bool hasBlueStart = false;
            bool hasBlueFlag = false;
            bool hasRedFlag = false;
            bool hasRedGoal = false;
            bool hasBlueGoal = false;
            bool hasSoccerBall = GetComponentsInItems(typeof(SoccerBall)).Length > 0;

            // Each loop stops early once every team it looks for has been seen. Team names are
            // compared exactly, so any other string is ignored.
            foreach (FlagTeam flagTeam in GetComponentsInItems(typeof(FlagTeam)))
            {
                if (flagTeam.team == "Red")
                    hasRedFlag = true;
                if (flagTeam.team == "Blue")
                    hasBlueFlag = true;
                if (hasRedFlag && hasBlueFlag)
                    break;
            }

            foreach (SoccerGoal goal in GetComponentsInItems(typeof(SoccerGoal)))
            {
                if (goal.team == "Red")
                    hasRedGoal = true;
                if (goal.team == "Blue")
                    hasBlueGoal = true;
                if (hasRedGoal && hasBlueGoal)
                    break;
            }

            foreach (FlagTeamStart teamStart in GetComponentsInItems(typeof(FlagTeamStart)))
            {
                if (teamStart.team == string.Empty)
                    hasFreeStart = true;
                if (teamStart.team == "Red")
                    hasRedStart = true;
                if (teamStart.team == "Blue")
                    hasBlueStart = true;
                if (hasFreeStart && hasRedStart && hasBlueStart)
                    break;
            }

            if (hasFlagStart)
            {
                DebugEx.Log("The map can allow Solo & Coop");
                modes.Add(GameMode.Coop);
                modes.Add(GameMode.Solo);
            }
            if (hasFreeStart)
            {
                DebugEx.Log("The map can allow freeCombat");
                modes.Add(GameMode.FC);
            }
            if (hasRedStart && hasBlueStart)
            {
                DebugEx.Log("The map can allow TeamCombat");
                modes.Add(GameMode.TC);
                if (hasRedFlag && hasBlueFlag)
                {
                    DebugEx.Log("The map can allow Capture the flag");
                    modes.Add(GameMode.CTF);
                }
                if (hasRedGoal && hasBlueGoal && hasSoccerBall)
                {
                    DebugEx.Log("The map can allow AtmoBall");
                    modes.Add(GameMode.AtmoBall);
                }
            }

            gameModesSupportedCache = modes.ToArray();
        }
        return gameModesSupportedCache;
    }

    /// <summary>
    /// Counts the items on one layer, inactive ones included, and stores the count; a stored -1
    /// means not counted yet. SetLocalInternal, EraseLocalCell and EraseAllLocal adjust the stored
    /// count directly instead of forcing a recount.
    /// </summary>
    public static int GetItemCount(MapLayer layer)
    {
        int index = (int)layer;
        if (itemCountCache[index] != -1)
        {
            return itemCountCache[index];
        }

        int count = 0;
        foreach (MapItem item in instance.GetComponentsInChildren<MapItem>(true))
        {
            if (item.layer == layer)
            {
                count++;
            }
        }
        itemCountCache[index] = count;
        return count;
    }

    /// <summary>
    /// Searches the map object and all its descendants, which includes items parented under
    /// bundles.
    /// </summary>
    public static Component GetComponentInItems(System.Type type)
    {
        return instance.GetComponentInChildren(type);
    }

    public static Component GetComponentInItems<T>() where T : Component
    {
        return instance.GetComponentInChildren(typeof(T));
    }

    public static Component[] GetComponentsInItems(System.Type type)
    {
        return instance.GetComponentsInChildren(type);
    }

    public static T[] GetComponentsInItems<T>() where T : Component
    {
        return instance.GetComponentsInChildren<T>();
    }

    /// <summary>
    /// Networked restore, routed through MapNet; RestoreLocal is the step that runs on each
    /// machine.
    /// </summary>
    public static void Restore()
    {
        MapNet.Restore();
    }

    /// <summary>
    /// Resets game state after a load. It first extends the synchronized window, so IsSynchronized
    /// stays true for five more seconds if it was true. It then restores the time, rulebook, net
    /// and UI subsystems, broadcasts Restore to every map item, and finally restores music,
    /// particles, skybox and characters.
    /// </summary>
    public static void RestoreLocal()
    {
        DebugEx.Log("Map.RestoreLocal");
        ExtendSynchronizedStateLocal();
        MapTime.Restore();
        Rulebook.Restore();
        Net.Restore();
        Ingame.Restore();
        GameHUD.Restore();
        RestoreTransform.RestoreStatic();
        // DontRequireReceiver lets objects without a Restore method ignore the message instead of
        // logging an error.
        instance.BroadcastMessage("Restore", SendMessageOptions.DontRequireReceiver);
        Music.Restore();
        Particles.Restore();
        SkyboxItem.StaticRestore();
        CharacterBehaviour.StaticRestore();
        disableIsPausedCheck = true;
        disableIsPausedCheck = false;
    }

    /// <summary>
    /// Makes the next LateUpdate use VisibilityType.all whatever the grid shows. LateUpdate clears
    /// the flag at its end, so the effect lasts one frame.
    /// </summary>
    public static void ForceVisibilityAllFrame() { visibilityAllFrame = true; }

    #endregion

    #region Awake, Update and LateUpdate

    /// <summary>
    /// Sets gravity from the rulebook and creates the per-layer cell tables, then registers the
    /// instance and its reliable network view.
    /// </summary>
    private void Awake()
    {
        gravity = -Vector3.up * Rulebook.GravityForce;

        for (int i = 0; i < maxLayers; ++i)
            cells[i] = new Hashtable();

        if (instance != null)
        {
            DebugEx.LogError("There can be only one Map instance!", instance);
            return;
        }

        instance = this;
        mapNetworkView = Net.EnsureObserverdByReliable(this);
        mapNetworkView.group = 1;
        mapNetworkView.enabled = true;
    }

    public static string LastServerBundleHash { get { return lastServerBundleHash; } }
    public static string LastServerRulebookHash { get { return lastServerRulebookHash; } }

    public static string BundlesHash { get { return bundlesHash; } }
    public static string RulebookHash { get { return rulebookHash; } }
    public static void InvalidateBundlesHash() { bundlesHash = string.Empty; }
    /// <summary>
    /// Clears the hash so that LateUpdate recomputes it; it logs only when a hash was present, so
    /// repeated calls stay quiet.
    /// </summary>
    public static void InvalidateRulebookHash() { if (!string.IsNullOrEmpty(rulebookHash)) { DebugEx.Log("InvalidateRulebookHash at " + Time.realtimeSinceStartup); } rulebookHash = string.Empty; }
    /// <summary>
    /// Only raises the flag; the sum is rebuilt on the next CapacityPoints read.
    /// </summary>
    public static void InvalidateCapacityPoints() { capacityPointsNeedsRefresh = true; }

    /// <summary>
    /// The getter serializes the map, with both flags false, into memory and returns it as Base64.
    /// The setter decodes and deserializes such a string, then clears rulebookHash so the next
    /// LateUpdate hashes the new state. Invalid Base64 makes the setter throw FormatException
    /// before anything is deserialized.
    /// </summary>
    public static string RulebookData
    {
        get
        {
            MemoryStream stream = new MemoryStream();
            MapSerializer.Serialize(stream, instance.gameObject, false, false);

            stream.Seek(0, SeekOrigin.Begin);

            return System.Convert.ToBase64String(stream.ToArray());
        }
        set
        {
            byte[] data = System.Convert.FromBase64String(value);
            MemoryStream stream = new MemoryStream(data);

            MapSerializer.Deserialize(stream);
            rulebookHash = string.Empty;
        }
    }

    private static bool isPaused = false;
    private static float timeScale = 1f;

    // This is a bit of a hack. The host needs to modify these.
    // In calling code, it's too hard to supply the bool CheckIsServer for this, so we suppress it within the scope
    // of this file.
    private static bool disableIsPausedCheck = false;
    /// <summary>
    /// Clients may only change this while disableIsPausedCheck is raised. Pausing saves
    /// TimeEx.TimeScale and sets it to 1e-6 rather than zero; unpausing restores the saved value.
    /// The early return for an unchanged value matters: a second pause would otherwise overwrite
    /// the saved scale with 1e-6.
    /// </summary>
    public static bool IsPaused
    {
        get { return isPaused; }
        set
        {
            if (NetworkEx.isClient && !disableIsPausedCheck)
            {
                DebugEx.LogWarning("Trying to set pause, but i am not the server");
                return;
            }

            if (isPaused == value)
                return;

            DebugEx.Log("Map.IsPaused = " + value + " at " + Time.realtimeSinceStartup);

            isPaused = value;

            if (isPaused == true)
            {
                timeScaleBeforePause = TimeEx.TimeScale;
                TimeEx.TimeScale = 0.000001f;
            }
            else
            {
                TimeEx.TimeScale = timeScaleBeforePause;
            }
        }
    }

    /// <summary>
    /// Raised by InvalidateCapacityPoints and RequestRefresh; CapacityPoints reads it to decide
    /// whether to rebuild.
    /// </summary>
    private static bool capacityPointsNeedsRefresh = false;

    /// <summary>
    /// Null until GetGameModesSupported first runs.
    /// </summary>
    private static GameMode[] gameModesSupportedCache = null;
    /// <summary>
    /// Per-layer counts for GetItemCount. Sizing the array through MaxLayers works because
    /// maxLayers is initialised earlier in textual order.
    /// </summary>
    private static int[] itemCountCache = new int[MaxLayers];
  
    /// <summary>
    /// Realtime before which a client does not ask for bundles, or the rulebook for the field
    /// below. LateUpdate pushes both deadlines 5 s ahead while loading and 10 s ahead after each
    /// request.
    /// </summary>
    public static float nextBundleRequestTime = 0;
    private static float nextRulebookRequestTime = 0;


    private static bool visibilityAllFrame = false;

    /// <summary>
    /// Physics.gravity as seen last frame. It starts at zero, so the first LateUpdate wakes the
    /// registered objects once.
    /// </summary>
    private static Vector3 lastGravity = Vector3.zero;

    /// <summary>
    /// Layer order used by GetAtCell and EraseLocalCell. GetAtCell stops before the final 255. In
    /// EraseLocalCell, C# takes the shift count of 1 &lt;&lt; 255 modulo 32, giving bit 31; no mask
    /// up to 255 has that bit set, so the entry is skipped.
    /// </summary>
    private static int[] EraseOrder = new int[] { 3, 1, 4, 2, 0, 255 };

    /// <summary>
    /// Runs these steps in order each frame: item statics, gravity wake-up, culling, bundle
    /// rebuild, rulebook hash, comparison with the server's hashes, and finally the synchronized
    /// flag. The order matters because an invalidated bundlesHash can be rebuilt before the client
    /// compares it.
    /// </summary>
    private void LateUpdate()
    {
        MapItem.StaticUpdate();

        // Wake up when Gravity changes
        if (lastGravity != Physics.gravity)
        {
            RestoreTransform.WakeUpRegisteredGOs();
            lastGravity = Physics.gravity;
        }

        GridMouse grid = GridMouse.Instance;
        bool designIsActive = Design.IsActive;

        bool updateVisibilityAll = false;
        // While the design grid is shown, culling follows the cursor cell and normal. Otherwise,
        // or on a frame forced by ForceVisibilityAllFrame, everything is shown.
        if (grid && grid.gameObject.active && !visibilityAllFrame)
        {
            updateVisibilityAll = SetVisibility(Design.visibilityType, WorldToCellPosition(grid.GridPosition, grid.GridNormal), grid.GridNormal);
        }
        else
        {
            updateVisibilityAll = SetVisibility(VisibilityType.all, Vector3.zero, Vector3.zero);
        }

        // SetVisibility returns false when it did no work. A switch into or out of design mode
        // still needs every bundle re-evaluated once, so this covers that case.
        if (!updateVisibilityAll && designIsActive != wasDesignActive)
        {
            UpdateVisibility();
        }

        wasDesignActive = designIsActive;

        visibilityAllFrame = false;

        if (NetworkEx.isServer)
        {
            nextAllowRefresh = true;
        }

        allowRefresh = nextAllowRefresh;
        nextAllowRefresh = true;

        // An empty bundle hash forces a rebuild even if RequestRefresh was never called; the
        // rebuild still waits for a frame with allowRefresh.
        needsRefresh |= bundlesHash == string.Empty;
        if (needsRefresh && allowRefresh)
        {
            needsRefresh = false;
            RefreshBundlesAndHash();
        }

        // Serializes the map with both flags false, as RulebookData does, rewinds the stream, and
        // stores the MD5 as Base64. The step is skipped while loading or saving, so an empty hash
        // stays empty until the map settles.
        if ( rulebookHash == string.Empty && !IsBusy)
        {
            Stream rulebook = MapSerializer.Serialize(instance.gameObject, false, false);
            rulebook.Seek(0, SeekOrigin.Begin);

            MD5 md5 = new MD5CryptoServiceProvider();
            byte[] hashRulebook = md5.ComputeHash(rulebook);
            rulebookHash = System.Convert.ToBase64String(hashRulebook);
        }

        // Map Sync
        if (IsLoading)
        {
            nextBundleRequestTime = Time.realtimeSinceStartup + 5f;
            nextRulebookRequestTime = Time.realtimeSinceStartup + 5f;
        }
        else
        {
            if (NetworkEx.isClient == true && IsBusy == false)
            {
                // Both hashes must be known, because an empty one means unknown rather than
                // different. A pending bundle rebuild also blocks the request, since the local
                // hash is about to change.
                if (lastServerBundleHash != string.Empty && bundlesHash != string.Empty)
                {
                    if (lastServerBundleHash != bundlesHash && needsRefresh == false && Time.realtimeSinceStartup > nextBundleRequestTime)
                    {
                        DebugEx.LogWarning("Requesting bundles");
                        DebugEx.Log("client: " + bundlesHash);
                        DebugEx.Log("server: " + lastServerBundleHash);
                        DebugEx.Log("LastOperation: " + Map.LastOperation);

                        nextBundleRequestTime = Time.realtimeSinceStartup + 10f;
                        MapNet.RequestBundlesHash();
                    }
                }

                if (lastServerRulebookHash != string.Empty && rulebookHash != string.Empty)
                {
                    if (lastServerRulebookHash != rulebookHash && Time.realtimeSinceStartup > nextRulebookRequestTime)
                    {
                        DebugEx.LogWarning("Requesting rulebook");
                        DebugEx.Log("client: " + rulebookHash);
                        DebugEx.Log("server: " + lastServerRulebookHash);
                        DebugEx.Log("LastOperation: " + Map.LastOperation);

                        nextRulebookRequestTime = Time.realtimeSinceStartup + 10f;
                        MapNet.RequestRulebook();
                    }
                }
            }
        }

        // Synchronization
        bool wasSynchronized = synchronized;

        // On clients, loading always clears the flag. Otherwise the flag is recomputed only when a
        // serialize packet has arrived, no network-view rebuild is pending and all four hashes are
        // known; if any of these is missing, the previous value is kept. Servers and disconnected
        // peers always count as synchronized.
        if (NetworkEx.isClient)
        {
            if (IsLoading == true)
            {
                if (synchronized == true)
                {
                    DebugEx.Log("Map its being unsynchronized because its loading");
                }
                synchronized = false;
            }
            else
            {
                if (onSerializeNetworkViewReceived == true)
                {
                    if (MapNet.IsRequestRecreateMapNetworkViewsPending == false)
                    {
                        if (lastServerBundleHash != string.Empty && bundlesHash != string.Empty
                            && lastServerRulebookHash != string.Empty && rulebookHash != string.Empty)
                        {
                            synchronized = lastServerBundleHash == bundlesHash && lastServerRulebookHash == rulebookHash;
                        }
                    }
                }
            }

            // Logs each condition that held on the frame synchronization was lost; several can
            // print together.
            if (wasSynchronized == true && synchronized == false)
            {
                DebugEx.LogWarning("(-) Map got UNSynchronized at " + synchronizedTime + "  Reasons: ");
                if (lastServerRulebookHash == string.Empty)
                {
                    DebugEx.Log("(*) lastServerRulebookHash is empty");
                }
                if (lastServerBundleHash != bundlesHash)
                {
                    DebugEx.Log("(*) bundles hash differs.");
                }
                if (lastServerRulebookHash != rulebookHash)
                {
                    DebugEx.Log("(*) rulebook hash differs.");
                }
                if (IsLoading == true)
                {
                    DebugEx.Log("(*) the map is loading");
                }
            }
        }
        else if (NetworkEx.peerType == NetworkPeerType.Disconnected || NetworkEx.isServer)
        {
            synchronized = true;
        }

        // synchronizedTime records when the match began; IsSynchronizedInternal then waits one
        // second past it.
        if (wasSynchronized == false && synchronized == true)
        {
            synchronizedTime = Time.realtimeSinceStartup;
            DebugEx.Log("(+) Map got Synchronized at " + synchronizedTime);
        }

        // Receiving is re-enabled on every frame while the match has held for over a second;
        // InvalidateSynchronization turns it off.
        if (IsSynchronizedInternal)
        {
            Net.SetReceivingEnabled(true);
        }
    }

    // Delayed Map restoring on startup (during loading screen) or send Restore message after loading
    public static void OnLoadingScreenHidden()
    {
        // Acts only when the map is ready apart from the restore request itself, and clears the
        // request before acting. Clients skip the Restore call but still recentre the design
        // camera and retarget the follow camera.
        if (IsReadyWithoutRestorePending && restoreRequest)
        {
            DebugEx.Log("Processing Restore Request");
            restoreRequest = false;

            if (!NetworkEx.isClient)
            {
                Restore();
            }

            Design.CenterCameraOnStartPosition();
            FollowCamera.ForceFindInterestingTargetOnNextUpdate();
        }
    }

    #endregion

    #region Position conversion

    public static Vector3 ClampWorldCenterPosition(Vector3 worldPosition)
    {
        return ClampWorldFloorPosition(worldPosition, Vector3.zero);
    }

    /// <summary>
    /// Snaps a world point to the centre of its 2-unit cell, then moves it half a cell against the
    /// axis that MathfEx.ToAxis returns for up. Along x: world 3 becomes 1.5 cells, then floor 1 +
    /// 0.5 = 1.5, then world 3 again; world 3.9 also gives 3, and world 4 gives 5.
    /// </summary>
    public static Vector3 ClampWorldFloorPosition(Vector3 worldPosition, Vector3 up)
    {
        Vector3 cellPosition = worldPosition * cellSizeInv;

        // clamping
        cellPosition.x = Mathf.Floor(cellPosition.x) + 0.5f;
        cellPosition.y = Mathf.Floor(cellPosition.y) + 0.5f;
        cellPosition.z = Mathf.Floor(cellPosition.z) + 0.5f;

        return (cellPosition - MathfEx.ToAxis(up) * 0.5f) * cellSize;
    }
    public static Vector3 ClampWorldFloorPosition(Vector3 worldPosition, Quaternion worldRotation)
    {
        return ClampWorldFloorPosition(worldPosition, MathfEx.QuaternionUp(worldRotation));
    }

    /// <summary>
    /// Nudges a point 0.1 units along the normal. Callers floor the result, so a point on a cell
    /// face lands in the cell the normal points into.
    /// </summary>
    public static Vector3 WorldToAssignedPosition(Vector3 worldPosition, Vector3 worldNormal)
    {
        return worldPosition + worldNormal * worldToCellHeight;
    }
    public static Vector3 WorldToAssignedPosition(Vector3 worldPosition, Quaternion worldRotation)
    {
        return WorldToAssignedPosition(worldPosition, MathfEx.QuaternionUp(worldRotation));
    }

    /// <summary>
    /// Example: world (3, 2, -1) with normal up becomes assigned (3, 2.1, -1), then (1.5, 1.05,
    /// -0.5) in cells, then floors to cell (1, 1, -1). Negative values floor downward, so world x =
    /// -1 is cell -1, not 0.
    /// </summary>
    public static Vector3 WorldToCellPosition(Vector3 worldPosition, Vector3 worldNormal)
    {
        return AssignedToCellPosition(WorldToAssignedPosition(worldPosition, worldNormal));
    }
    public static Vector3 WorldToCellPosition(Vector3 worldPosition, Quaternion worldRotation)
    {
        return WorldToCellPosition(worldPosition, MathfEx.QuaternionUp(worldRotation));
    }

    public static Vector3 AssignedToCellPosition(Vector3 assignedPosition)
    {
        Vector3 cellPosition = assignedPosition * cellSizeInv;

        cellPosition.x = Mathf.Floor(cellPosition.x);
        cellPosition.y = Mathf.Floor(cellPosition.y);
        cellPosition.z = Mathf.Floor(cellPosition.z);

        return cellPosition;
    }

    /// <summary>
    /// Floors the cell, scales it by 1/5 and floors again. Cells 0..4 map to bundle 0, cells 5..9
    /// to bundle 1, and cells -5..-1 to bundle -1 (for example -1 × 0.2 = -0.2, which floors to
    /// -1). x and z use the horizontal size and y the vertical size.
    /// </summary>
    public static Vector3 CellToBundlePosition(Vector3 cellPosition)
    {
        Vector3 bundlePosition = new Vector3();
        bundlePosition.x = Mathf.Floor(Mathf.Floor(cellPosition.x) * bundleSizeInvH);
        bundlePosition.y = Mathf.Floor(Mathf.Floor(cellPosition.y) * bundleSizeInvV);
        bundlePosition.z = Mathf.Floor(Mathf.Floor(cellPosition.z) * bundleSizeInvH);

        return bundlePosition;
    }

    /// <summary>
    /// Returns the cell's minimum corner, while the centre variant adds half a cell. Cell (1, 0,
    /// -1) gives corner (2, 0, -2) and centre (3, 1, -1).
    /// </summary>
    public static Vector3 CellToWorldPosition(Vector3 cellPosition)
    {
        return cellPosition * cellSize;
    }
    public static Vector3 CellToWorldCenterPosition(Vector3 cellPosition)
    {
        return (cellPosition + Vector3.one * 0.5f) * cellSize;
    }

    public static Vector3 WorldToBundlePosition(Vector3 worldPosition, Vector3 worldNormal)
    {
        return CellToBundlePosition(WorldToCellPosition(worldPosition, worldNormal));
    }
    public static Vector3 WorldToBundlePosition(Vector3 worldPosition, Quaternion worldRotation)
    {
        return CellToBundlePosition(WorldToCellPosition(worldPosition, worldRotation));
    }

    /// <summary>
    /// Returns the bundle's lowest cell on each axis: bundle -1 gives cell -5, and bundle 2 gives
    /// cell 10. It inverts CellToBundlePosition only for that corner cell.
    /// </summary>
    public static Vector3 BundleToCellPosition(Vector3 bundlePosition)
    {
        Vector3 cellPosition;
        cellPosition.x = Mathf.Floor(Mathf.Floor(bundlePosition.x) * bundleSizeH);
        cellPosition.y = Mathf.Floor(Mathf.Floor(bundlePosition.y) * bundleSizeV);
        cellPosition.z = Mathf.Floor(Mathf.Floor(bundlePosition.z) * bundleSizeH);

        return cellPosition;
    }

    #endregion

    #region Item getters

    /// <summary>
    /// Tests the assigned position of every item, inactive ones included, so the cost grows with
    /// the whole map, not with the size of the box.
    /// </summary>
    public static MapItem[] Get(Bounds bound)
    {
        List<MapItem> list = new List<MapItem>();

        // brute force
        foreach (MapItem item in instance.GetComponentsInChildren<MapItem>(true))
        {
            if (bound.Contains(item.AssignedPosition))
            {
                list.Add(item);
            }
        }

        return list.ToArray();
    }

    public static MapItem Get(Vector3 worldPosition, Vector3 worldNormal)
    {
        return GetAtCell(WorldToCellPosition(worldPosition, worldNormal));
    }
    public static MapItem Get(Vector3 worldPosition, Quaternion worldRotation)
    {
        return GetAtCell(WorldToCellPosition(worldPosition, worldRotation));
    }

    /// <summary>
    /// Returns the first item found in layer order 3, 1, 4, 2, 0. The cell is rounded first, so a
    /// near-integer float such as 0.9999 hits the key stored for 1.
    /// </summary>
    public static MapItem GetAtCell(Vector3 cellPosition)
    {
        cellPosition = MathfEx.Round(cellPosition);

        for (int order = 0; order < MaxLayers - 1; ++order)
        {
            MapItem item = (MapItem)cells[EraseOrder[order]][cellPosition];
            if (item)
            {
                return item;
            }
        }

        return null;
    }

    /// <summary>
    /// Collects at most one item per layer, going from layer maxLayers-1 down to 0, so the result
    /// is ordered by descending layer.
    /// </summary>
    public static MapItem[] GetAllAtCell(Vector3 cellPosition)
    {
        cellPosition = MathfEx.Round(cellPosition);

        List<MapItem> list = new List<MapItem>();

        for (int order = maxLayers - 1; order >= 0; --order)
        {
            MapItem item = (MapItem)cells[order][cellPosition];
            if (item)
            {
                list.Add(item);
            }
        }

        return list.ToArray();
    }

    public static MapItem[] GetAll(Vector3 worldPosition, Vector3 worldNormal)
    {
        return GetAllAtCell(WorldToCellPosition(worldPosition, worldNormal));
    }
    public static MapItem[] GetAll(Vector3 worldPosition, Quaternion worldRotation)
    {
        return GetAllAtCell(WorldToCellPosition(worldPosition, worldRotation));
    }

    // We ONLY use this, we don't allow two items on the same layer.
    public static MapItem Get(Vector3 worldPosition, Vector3 worldNormal, MapLayer layer)
    {
        return GetAtCell(WorldToCellPosition(worldPosition, worldNormal), layer);
    }
    public static MapItem Get(Vector3 worldPosition, Quaternion worldRotation, MapLayer layer)
    {
        return GetAtCell(WorldToCellPosition(worldPosition, worldRotation), layer);
    }

    /// <summary>
    /// Direct lookup on one layer; a layer value outside 0..maxLayers-1 throws
    /// IndexOutOfRangeException.
    /// </summary>
    public static MapItem GetAtCell(Vector3 cellPosition, MapLayer layer)
    {
        cellPosition = MathfEx.Round(cellPosition);

        return (MapItem)cells[(int)layer][cellPosition];
    }

    /// <summary>
    /// Asks the item at the rounded cell on that layer for the named BaseProp; returns null when
    /// that layer is empty there.
    /// </summary>
    public static BaseProp Get(string name, Vector3 cellPosition, int layer)
    {
        cellPosition = MathfEx.Round(cellPosition);

        MapItem item = (MapItem)cells[layer][cellPosition];
        if (item)
        {
            return item.GetBaseProp(name);
        }
        return null;
    }

    #endregion

    #region Item SETTERS
    /// <summary>
    /// Networked placement. It refuses while loading or saving, resets the autosave timer, and
    /// forwards to MapNet only when the target cell lies within -50..50 on every axis. The bounds
    /// are inclusive: world x = 101 is cell 50 and passes, while x = 102 is cell 51 and is
    /// rejected.
    /// </summary>
    public static void Set(GameObject prefab, Vector3 worldPosition, Quaternion worldRotation, float scale, string hints)
    {
        if (IsBusy == true)
        {
            DebugEx.LogWarning("Map is busy. Can't set.");
            return;
        }

        Design.ResetAutoSaveTimer();

        Vector3 cellPosition = WorldToCellPosition(worldPosition, worldRotation);
        if (cellPosition.x <= 50 && cellPosition.x >= -50 &&
            cellPosition.y <= 50 && cellPosition.y >= -50 &&
            cellPosition.z <= 50 && cellPosition.z >= -50)
        {
            MapNet.Set(prefab, worldPosition, worldRotation, scale, hints);
        }
        else
        {
            DebugEx.LogWarning("Map - Trying to paste outside the grid. world: " + worldPosition + " cell: " + cellPosition, instance);
        }
    }

    // We dont call SetLocalInternal directly from MapNet, we wait until the ViewIDs are correctly allocated.
    // SetLocal gets called from AllocateViewIDs (this is why we use a bool: because it prevents the object to stop working)
    public static GameObject SetLocal(GameObject prefab, Vector3 worldPosition, Quaternion worldRotation, float scale, HistoryType historyType)
    {
        // Instantiates the prefab at the given pose with uniform scale and registers it. The
        // object is returned even when SetLocalInternal rejected it; network views are disabled,
        // and allocated on the server, only after a successful registration.
        if (!prefab)
        {
            DebugEx.LogWarning("Trying to SetLocal a null prefab");
            return null;
        }

        GameObject go = (GameObject)Object.Instantiate(prefab, worldPosition, worldRotation);
        go.transform.localScale = Vector3.one * scale;
        if (SetLocalInternal(go, historyType) == true)
        {
            // Deactivate all network views and then enable them in MapNetView.LateUpdate. 
            // This is the only way to have catch Start callbacks on networkView enabling.
            // In result server will always allocate them properly.
            NetInstance.DisableNetworkViews(go);
            if (NetworkEx.isServer)
                NetInstance.AllocateViewIDs(go);
        }

        return go;
    }

    /// <summary>
    /// Registers an instantiated item: snaps its position, stores it under its layer and cell,
    /// records the change in History, destroys any item it replaces, and parents it under its
    /// bundle. It returns false without touching the tables for a null object, an object without
    /// MapItem, or an item that cannot be set; that last kind is also destroyed.
    /// </summary>
    public static bool SetLocalInternal(GameObject go, HistoryType historyType)
    {
        if (!go)
        {
            DebugEx.LogWarning("Trying to SetLocalInternal a null GameObject");
            return false;
        }

        MapItem item = go.GetComponent<MapItem>();
        if (!item)
        {
            DebugEx.LogWarning(go.name + " has not MapItem", instance);
            return false;
        }
        if (!item.CanBeSet)
        {
            DebugEx.LogWarning("Destroying a non visible MapItem: " + item.name);
            Object.Destroy(go);
            return false;
        }
        int layer = (int)item.layer;

        // Runs before CellPosition is read, so the table key comes from the snapped position.
        item.ClampPositionForCorrectSync();
        Vector3 cellPosition = item.CellPosition;

        MapItem old = (MapItem)cells[layer][cellPosition];

        go.transform.parent = instance.transform;
        cells[layer][cellPosition] = item;

        // The command is built while old still exists; old is destroyed only afterwards.
        History.Do(new BrushCommand(old, item), historyType);

        if (Design.Instance != null)
        {
            Design.Instance.operationCount++; // global tracking
        }

        // Replacing an item decrements and then increments the layer count, leaving it unchanged;
        // a placement into an empty cell raises it by one.
        if (old)
        {
            old.InvalidateBundle();
            itemCountCache[layer]--;
            Net.MarkAsUnused(old.gameObject);
            // DestroyImmediate removes the old object within this call, before the bundle lookup
            // and the message below.
            GameObject.DestroyImmediate(old.gameObject);
        }
        itemCountCache[layer]++;

        Bundle bundle = GetBundleAtCell(cellPosition);

        // During deserialization the bundle rebuild is deferred through DelayedRebuild.
        if (MapSerializer.IsLoading)
            bundle.DelayedRebuild();

        go.transform.parent = bundle.transform;

        item.InvalidateBundle();

        // The argument tells OnInstantiate receivers whether this peer is not a client, that is, a
        // server or offline.
        go.BroadcastMessage("OnInstantiate", !NetworkEx.isClient, SendMessageOptions.DontRequireReceiver);

        return true;
    }
    #endregion

    #region Erase
    public static void Erase(Vector3 worldPosition, Vector3 worldNormal, int layerMask)
    {
        EraseCell(WorldToCellPosition(worldPosition, worldNormal), layerMask);
    }
    public static void Erase(Vector3 worldPosition, Quaternion worldRotation, int layerMask)
    {
        EraseCell(WorldToCellPosition(worldPosition, worldRotation), layerMask);
    }

    /// <summary>
    /// Networked erase. Bit n of layerMask selects layer n, so 255 selects every layer bit up to 7;
    /// the request is refused while the map is busy.
    /// </summary>
    public static void EraseCell(Vector3 cellPosition, int layerMask)
    {
        if (IsBusy == true)
        {
            DebugEx.LogWarning("Map is busy. Can't erase.");
            return;
        }

        MapNet.EraseCell(cellPosition, layerMask);
    }

    /// <summary>
    /// Sends one networked erase with mask 255 for each item whose assigned position lies inside
    /// the box, so each hit clears every layer of that item's cell. Items that share a cell produce
    /// repeated requests for it.
    /// </summary>
    public static void Erase(Bounds bound)
    {
        // brute force
        foreach (MapItem item in instance.GetComponentsInChildren(typeof(MapItem), true))
        {
            if (item && bound.Contains(item.AssignedPosition))
            {
                Erase(item.WorldPosition, item.WorldRotation, 255);
            }
        }
    }
    #endregion

    #region Local erase

    // User erase. With history.
    public static void EraseLocal(Vector3 worldPosition, Vector3 worldNormal, int layerMask, HistoryType historyType)
    {
        EraseLocalCell(WorldToCellPosition(worldPosition, worldNormal), layerMask, historyType);
    }
    public static void EraseLocal(Vector3 worldPosition, Quaternion worldRotation, int layerMask, HistoryType historyType)
    {
        EraseLocalCell(WorldToCellPosition(worldPosition, worldRotation), layerMask, historyType);
    }

    // Erase a bundle - for design optimisation - no history since its automatic
    public static void EraseLocalBundle(Vector3 worldPosition, Vector3 worldNormal, HistoryType historyType)
    {
        EraseLocalBundleAtCell(WorldToCellPosition(worldPosition, worldNormal), historyType);
    }
    public static void EraseLocalBundle(Vector3 worldPosition, Quaternion worldRotation, HistoryType historyType)
    {
        EraseLocalBundleAtCell(WorldToCellPosition(worldPosition, worldRotation), historyType);
    }
    /// <summary>
    /// Finds the bundle that contains the cell, moves to its lowest corner, and erases every layer
    /// of all 5 × 5 × 5 = 125 cells. Cell (7, 3, -2) lies in bundle (1, 0, -1), whose corner is (5,
    /// 0, -5), so x 5..9, y 0..4 and z -5..-1 are cleared.
    /// </summary>
    public static void EraseLocalBundleAtCell(Vector3 cellPosition, HistoryType historyType)
    {
        Vector3 bundlePosition = CellToBundlePosition(cellPosition);
        cellPosition = BundleToCellPosition(bundlePosition);

        for (int x = 0; x < bundleSizeH; ++x)
            for (int z = 0; z < bundleSizeH; ++z)
                for (int y = 0; y < bundleSizeV; ++y)
                    EraseLocalCell(cellPosition + new Vector3(x, y, z), 255, historyType);
    }

    /// <summary>
    /// Extends the synchronized window, then visits layers in EraseOrder and removes each item
    /// whose layer bit is in layerMask. Each removal broadcasts the destruction, records History,
    /// removes the table entry, marks the object unused and destroys it at once. With mask 255
    /// every visited layer is cleared; any other mask stops after the first removal, so mask 0b1010
    /// removes only the layer-3 item when layers 1 and 3 are both filled.
    /// </summary>
    public static void EraseLocalCell(Vector3 cellPosition, int layerMask, HistoryType historyType)
    {
        ExtendSynchronizedStateLocal();

        for (int order = 0; order < maxLayers; ++order)
        {
            int layer = EraseOrder[order];

            if ((((1 << layer) & layerMask)) != 0)
            {
                MapItem old = (MapItem)cells[layer][cellPosition];
                if (old)
                {
                    old.InvalidateBundle();
                    GameObjectEx.BroadcastDestroy(old.gameObject);
                    History.Do(new BrushCommand(old, CommandAction.Erase), historyType);
                    if (Design.Instance != null)
                    {
                        Design.Instance.operationCount++; // global tracking
                    }

                    cells[layer].Remove(cellPosition);

                    Net.MarkAsUnused(old.gameObject);
                    GameObject.DestroyImmediate(old.gameObject);
                    itemCountCache[layer]--;
                    if (layerMask != 255)
                        break;
                }
            }
        }
    }

    public static void EraseAll()
    {
        DebugEx.Log("Map.EraseAll");
        MapNet.EraseAll();
    }

    /// <summary>
    /// Clears the whole map locally. It drops the loaded-map record, resets the rulebook, destroys
    /// every item, schedules every bundle for destruction, empties both tables and History, zeroes
    /// the counts, and requests a refresh. Clearing bundlesHash makes the next LateUpdate recompute
    /// it over no bundles.
    /// </summary>
    public static void EraseAllLocal()
    {
        DebugEx.Log("Map.EraseAllLocal");

        MapNet.InvalidateLoadedMap();
        Rulebook.ResetToDefault(false);

        for (int i = 0; i < maxLayers; ++i)
        {
            // Items are destroyed while the Hashtable is enumerated, but the table itself is
            // cleared only after the loop, because changing it during enumeration throws.
            foreach (DictionaryEntry d in cells[i])
            {
                MapItem item = (MapItem)d.Value;
                Net.MarkAsUnused(item.gameObject);
                GameObject.DestroyImmediate(item.gameObject);
            }
            cells[i].Clear();
        }

        foreach (DictionaryEntry b in bundles)
        {
            Bundle bundle = (Bundle)b.Value;
            // Destroy is deferred to the end of the frame, unlike the DestroyImmediate used for
            // the items.
            GameObject.Destroy(bundle.gameObject);
        }
        bundles.Clear();

        History.Clear();

        for (int i = 0; i < itemCountCache.Length; ++i)
        {
            itemCountCache[i] = 0;
        }

        Map.RequestRefresh();
        InvalidateBundlesHash();

        // Erasing unused description here frees us from having to call it in all the places we call GameObject.DestroyImmediate
        NetworkViewIDEx.ClearUnusedDescriptions();
    }

    #endregion

    #region Bundling

    public static Bundle GetBundleAtWorld(Vector3 worldPosition, Vector3 worldNormal)
    {
        return GetBundleAtCell(WorldToCellPosition(worldPosition, worldNormal));
    }
    public static Bundle GetBundleAtWorld(Vector3 worldPosition, Quaternion worldRotation)
    {
        return GetBundleAtCell(WorldToCellPosition(worldPosition, worldRotation));
    }

    public static Bundle GetBundleAtCell(Vector3 cellPosition)
    {
        return GetBundle(CellToBundlePosition(cellPosition));
    }

    /// <summary>
    /// Creates a bundle on first use, parented to the map, keyed by its position and placed at its
    /// world centre. Bundle (0, 0, 0) sits at (5, 5, 5), and bundle (-1, 0, 2) sits at (-5, 5, 25).
    /// </summary>
    public static Bundle GetBundle(Vector3 bundlePosition)
    {
        Bundle bundle = (Bundle)bundles[bundlePosition];
        // Unity's bool test also treats a destroyed Bundle that is still stored in the table as
        // missing, so that bundle is replaced.
        if (!bundle)
        {
            GameObject bundleGO = new GameObject("Bundle");
            bundleGO.transform.parent = instance.transform;
            bundle = (Bundle)bundleGO.AddComponent(typeof(Bundle));
            bundle.key = bundlePosition;
            bundleGO.transform.position = new Vector3((bundlePosition.x + 0.5f) * bundleSizeH * cellSize,
                                                      (bundlePosition.y + 0.5f) * bundleSizeV * cellSize,
                                                      (bundlePosition.z + 0.5f) * bundleSizeH * cellSize);
            bundles[bundlePosition] = bundle;
        }
        return bundle;
    }

    #endregion

    #region Neighbors
    public static MapItem[] GetNeighbors(Vector3 worldPosition, Vector3 worldNormal)
    {
        return GetNeighborsAtCell(WorldToCellPosition(worldPosition, worldNormal));
    }
    public static MapItem[] GetNeighbors(Vector3 worldPosition, Quaternion worldRotation)
    {
        return GetNeighborsAtCell(WorldToCellPosition(worldPosition, worldRotation));
    }

    /// <summary>
    /// Collects the items on every layer of the six face-adjacent cells, in the order +x, -x, +y,
    /// -y, +z, -z; edge and corner neighbours are not included.
    /// </summary>
    public static MapItem[] GetNeighborsAtCell(Vector3 cellPosition)
    {
        Vector3[] npos = new Vector3[6];

        npos[0] = cellPosition + Vector3.right;
        npos[1] = cellPosition - Vector3.right;
        npos[2] = cellPosition + Vector3.up;
        npos[3] = cellPosition - Vector3.up;
        npos[4] = cellPosition + Vector3.forward;
        npos[5] = cellPosition - Vector3.forward;

        List<MapItem> neighbours = new List<MapItem>();

        foreach (Vector3 p in npos)
            neighbours.AddRange(GetAllAtCell(p));

        return neighbours.ToArray();
    }
    #endregion

    /// <summary>
    /// Marks bundles, capacity points and collectable points as stale. The bundle work happens in a
    /// later LateUpdate; the two sums are rebuilt on their next read.
    /// </summary>
    public static void RequestRefresh()
    {
        needsRefresh = true;
        capacityPointsNeedsRefresh = true;
        collectablesPointsCacheNeedsRefresh = true;
    }

    /// <summary>
    /// Refreshes every bundle, drops those with no children, and builds bundlesHash from the
    /// remaining hashes sorted by position, so the result does not depend on Hashtable order. A
    /// bundle whose hash is still empty leaves needsRefresh set, so the pass repeats on a later
    /// frame; its empty string decodes to zero bytes and adds nothing this time.
    /// </summary>
    private static void RefreshBundlesAndHash()
    {
        // Bundles receive the server flag only on a server that is not loading or saving.
        bool server = Network.isServer && IsBusy == false;
        List<BundleHash> bundleHashList = new List<BundleHash>();
        List<Vector3> unusedKeys = new List<Vector3>();

        foreach (DictionaryEntry d in bundles)
        {
            Bundle bundle = (Bundle)d.Value;
            bundle.Refresh(server);

            // Keys are collected here and removed after the loop, because removing from a
            // Hashtable during enumeration throws.
            if (bundle.gameObject.transform.childCount == 0)
            {
                unusedKeys.Add((Vector3)d.Key);
                GameObject.Destroy(bundle.gameObject);
            }
            else
            {
                BundleHash bundleHash;
                bundleHash.hash = bundle.Hash;
                if (bundleHash.hash == string.Empty)
                    needsRefresh = true;
                bundleHash.position = (Vector3)d.Key;
                bundleHashList.Add(bundleHash);
            }
        }

        foreach (Vector3 key in unusedKeys)
        {
            bundles.Remove(key);
        }

        bundleHashList.Sort(BundleHashComparison);

        List<byte> bundleHashBytes = new List<byte>();
        foreach (BundleHash bh in bundleHashList)
        {
            bundleHashBytes.AddRange(System.Convert.FromBase64String(bh.hash));
        }

        MD5 md5 = new MD5CryptoServiceProvider();
        // Each bundle hash is decoded from Base64 on its own (each ends with its own "==" padding,
        // so their joined string would not decode) and the decoded bytes are joined before hashing.
        // With no bundles the MD5 is taken over zero bytes.
        byte[] hashBundles = md5.ComputeHash(bundleHashBytes.ToArray());
        bundlesHash = System.Convert.ToBase64String(hashBundles);

        Bundle.DestroyGeneratedMeshes();
    }

    /// <summary>
    /// Pairs a bundle's Base64 hash with its position, which serves as the sort key.
    /// </summary>
    public struct BundleHash
    {
        public string hash;
        public Vector3 position;
    }

    /// <summary>
    /// Delegates ordering to MathfEx.Vector3Comparison. Equal bundle sets produce equal hashes only
    /// if every peer sorts them the same way.
    /// </summary>
    public static int BundleHashComparison(BundleHash bh1, BundleHash bh2)
    {
        return MathfEx.Vector3Comparison(bh1.position, bh2.position);
    }

    #region Load and Save Map Layout (fast method)

    private static float loadingProgressValue = 0f;

    public enum OperationType
    {
        none,
        loadDraft,
        loadWeb,
        saveDraft,
        saveWeb
    };

    /// <summary>
    /// Selects which stored error LastError reports, and is logged when a client requests data.
    /// </summary>
    private static OperationType lastOperation = OperationType.none;
    public static OperationType LastOperation { get { return lastOperation; } }

    /// <summary>
    /// Bound to the toggle in the cookie error popup; once true, SaveDraft stops showing that
    /// popup.
    /// </summary>
    private static bool disableCookieSavingWarning = false;

    private static string lastLoadDraftError = string.Empty;
    private static string lastLoadWebError = string.Empty;

    private static string lastSaveDraftError = string.Empty;
    private static string lastSaveWebError = string.Empty;

    /// <summary>
    /// True from Upload until the config update succeeds or either request fails; meanwhile it
    /// keeps IsSaving, and so IsBusy, true.
    /// </summary>
    static bool isUploading = false;

    // Restores on LoadLocal/LoadWeb/LoadRPC
    // Do not add SendMessage() calls here, use Restore (which can be called separately for non-MP).
    public static void LoadLocal(string fileName, bool useDeserializeRoutine)
    {
        LoadLocal(fileName, useDeserializeRoutine, false, false);
    }
    
    /// <summary>
    /// Loads a named draft. The map is erased and synchronization invalidated before the draft is
    /// read, so a missing or unopenable draft leaves an empty map with lastLoadDraftError set.
    /// Browser clients and cookie loads read a Base64 string from PlayerPrefs under the bare name;
    /// others open DraftsPath + name + ".atmo". On success a restore is requested.
    /// </summary>
    public static void LoadLocal(string fileName, bool useDeserializeRoutine, bool useCookie, bool queueSets)
    {
        // don't auto-save the purposefully loaded level to whatever designers last touched :)
        Design.allowAutoSave = false;

        lastLoadDraftError = string.Empty;

        LoadingProgressValue = 0f;
        // Waiting for a load RPC does not count as busy here, unlike IsBusy.
        if (IsBusyWithoutRPC == true)
        {
            DebugEx.LogWarning("Map is busy. Cant load.");
            return;
        }

        EraseAllLocal();
        InvalidateSynchronization();

        lastOperation = OperationType.loadDraft;

        Stream stream = null;
        if (Game.IsBrowserClient || useCookie)
        {
            if (PlayerPrefs.HasKey(fileName))
            {
                string fileStr = PlayerPrefs.GetString(fileName);
                // An invalid stored string makes FromBase64String throw FormatException out of
                // this method.
                byte[] buffer = System.Convert.FromBase64String(fileStr);
                stream = new MemoryStream(buffer);
            }
            else
            {
                lastLoadDraftError = "draft not found";
                return;
            }
        }
        else
        {
            fileName = MapSerializer.DraftsPath + fileName + ".atmo";
            if (!File.Exists(fileName))
            {
                lastLoadDraftError = "draft not found";
                return;
            }
            try
            {
                stream = File.Open(fileName, FileMode.Open);
            }
            catch (System.Exception e)
            {
                DebugEx.LogError("Exception: " + e);
                DebugEx.LogWarning("Couldn't open draft: " + fileName);
                lastLoadDraftError = "could not open draft";
                return;
            }
        }

        MapSerializer.Deserialize(stream, false, queueSets, useDeserializeRoutine, !Game.IsStandAlone, null);

        if (lastLoadDraftError != string.Empty)
        {
            DebugEx.LogWarning(lastLoadDraftError);
        }
        restoreRequest = true;
    }

    /// <summary>
    /// Loads a map by its data id. With dataId &gt; 0 it keeps a copy of mapInfo as currentMap and
    /// hands the load to MapNet; a busy map or a failed start sets loadedWithError. Without a data
    /// id it loads the hardcoded map when the fallback is allowed, and otherwise only logs an
    /// error.
    /// </summary>
    public static void Load(MapInfo mapInfo, bool useFallbackLevel)
    {
        DebugEx.Log("Map.Load: id: " + mapInfo.id + " dataId: " + mapInfo.dataId + " useFallbackLevel: " + useFallbackLevel);

        if (mapInfo.dataId > 0)
        {
            loadedWithError = false;
            lastLoadDraftError = string.Empty;

            currentMap = new MapInfo(mapInfo);

            LoadingProgressValue = 0f;

            DebugEx.Log("MapNet.IsLoading: " + MapNet.IsLoading + ", MapSerializer.IsBusy: " + MapSerializer.IsBusy);

            if (IsBusyWithoutRPC == true)
            {
                DebugEx.LogWarning("Map is busy. Cant load.");
                Interface.ShowErrorLite("Load Map");
                loadedWithError = true;
                return;
            }

            if (!MapNet.Load(mapInfo, useFallbackLevel))
            {
                DebugEx.LogWarning("Could not load the map");
                loadedWithError = true;
                return;
            }

            lastOperation = mapInfo.isDraft ? OperationType.loadDraft : OperationType.loadWeb;
            restoreRequest = true;
        }
        else if (useFallbackLevel)
        {
            DebugEx.LogWarning("Map.Load: The required map doesn't have an Asset Data Id");
            LoadHardcodedMap();
        }
        else
        {
            DebugEx.LogError("Map.Load: The required map doesn't have an Asset Data Id");
        }
    }

    public static void LoadCurrentMap()
    {
        Load(Map.currentMap, false);
    }

    /// <summary>
    /// Fetches the map info first. isLoadingMapInfo keeps IsLoading true until either callback
    /// runs, and the success callback continues with MapNet.LoadLocal.
    /// </summary>
    public static void LoadLocal(long id)
    {
        currentMap = new MapInfo();
        isLoadingMapInfo = true;

        DebugEx.Log("LoadLocal " + id);
        Request.GetMap(id, currentMap, OnMapInfoLoaded, OnMapInfoLoadFailed);
    }

    /// <summary>
    /// Deserializes raw map bytes, refusing while busy; it requests no restore and sets no error of
    /// its own.
    /// </summary>
    public static void LoadLocal(byte[] bytes)
    {
        if (IsBusy == true)
        {
            DebugEx.LogError("Cannot load a hardcoded map right now");
            return;
        }

        MemoryStream stream = new MemoryStream(bytes);
        MapSerializer.Deserialize(stream, false, false, false, false, null);
    }

    public TextAsset hardcodedMap;
    public static void LoadHardcodedMap()
    {
        // Reads the hardcodedMap TextAsset assigned on the instance.
        LoadLocal(instance.hardcodedMap.bytes);
    }

    static bool isLoadingMapInfo = false;

    /// <summary>
    /// Both callbacks cancel MapNet's wait for the load RPC and clear isLoadingMapInfo last; the
    /// failure callback also drops currentMap.
    /// </summary>
    static void OnMapInfoLoaded()
    {
        MapNet.LoadLocal(currentMap, false);
        MapNet.CancelWaitingForRPC();

        isLoadingMapInfo = false;
    }

    static void OnMapInfoLoadFailed()
    {
        currentMap = null;
        DebugEx.Log("MapInfo Load Failed");
        MapNet.CancelWaitingForRPC();

        isLoadingMapInfo = false;
    }
    
    public static float LoadingProgressValue
    {
        get
        {
            return loadingProgressValue;
        }

        set
        {
            loadingProgressValue = value;
        }
    }

    /// <summary>
    /// Weights map loading and resource loading equally; a client then scales that to 70% and adds
    /// 30% for view-ID receiving. Map progress 0.6 with resources 1.0 gives 0.8, and a client with
    /// view-ID progress 0.5 reports 0.8 × 0.7 + 0.5 × 0.3 = 0.71.
    /// </summary>
    public static float LoadingProgressWithResourcesLoading
    {
        get
        {
            float result = LoadingProgressValue * 0.5f + AtmoResources.LoadingProgress * 0.5f;
            if (NetworkEx.isClient)
            {
                result = result * 0.7f + MapNet.ReceivingVIDProgress * 0.3f;
            }
            return result;
        }
    }

    /// <summary>
    /// Stops the data request and the deserialization, empties the map, and leaves the loading
    /// state: back to Design in test mode, otherwise to the level browser in its current mode.
    /// </summary>
    public static void CancelLoading()
    {
        Request.CancelMapDataRequest();
        MapSerializer.CancelDeserialize();
        EraseAllLocal();
        lastOperation = OperationType.none;
        if(Rulebook.GameMode == GameMode.Test)
        {
            DebugEx.Log("Loading has been cancelled in test mode. Switching to Design.");
            Game.SwitchToDesign();
        }
        else
        {
            DebugEx.Log("Loading has been cancelled. Switching to MainMenu.");
            Game.SwitchToLevelBrowser(LevelBrowser.CurrentMode);
        }
    }

    public delegate void MapSavedCallback ();
    /// <summary>
    /// Wrappers that run the full SaveDraft with no callback and finish when it does.
    /// </summary>
    public static IEnumerator SaveDraft(MapInfo mapInfo)
    {
        yield return instance.StartCoroutine(SaveDraft(mapInfo, false, null));
    }

    public static IEnumerator SaveDraft(MapInfo mapInfo, bool useCookie)
    {
        yield return instance.StartCoroutine(SaveDraft(mapInfo, useCookie, null));
    }
    /// <summary>
    /// Saves the map as a draft named after mapInfo.name. Browser clients and cookie saves write to
    /// memory; others write DraftsPath + name + ".atmo" on disk. The callback runs only when
    /// SaveDraftRoutine left no error. A cookie failure shows the popup unless the user turned it
    /// off; other failures show the lite error.
    /// </summary>
    public static IEnumerator SaveDraft(MapInfo mapInfo, bool useCookie, MapSavedCallback callback)
    {
        if (IsBusy == true)
        {
            DebugEx.LogWarning("Map is busy. Cant save Draft");
            Interface.ShowErrorLite("Save Draft");
            yield break;
        }

        lastOperation = OperationType.saveDraft;

        string fileName = mapInfo.name;
        lastSaveDraftError = string.Empty;

        Stream stream;
        if (Game.IsBrowserClient || useCookie)
        {
            stream = new MemoryStream();
        }
        else
        {
            fileName = MapSerializer.DraftsPath + fileName + ".atmo";
            // FileMode.Create truncates an existing draft with the same name before anything is
            // written.
            stream = new FileStream(fileName, FileMode.Create);
        }
        
        // Compression, children and routine flags are all true; GameObject here is the map's own
        // object.
        yield return instance.StartCoroutine(SaveDraftRoutine(fileName, stream, GameObject, useCookie, true, true, true));

        if (lastSaveDraftError == string.Empty)
        {
            if (callback != null)
            {
                callback();
            }
            yield break;
        }
        else
        {
            if (useCookie)
            {
                if (disableCookieSavingWarning == false)
                {
                    DebugEx.LogWarning("Showing saving in cookie error dialog because of: " + lastSaveDraftError);

                    Popup.Create(Design.Instance, SavingMapInCookieError, new Rect((Screen.width - 350) * 0.5f, (Screen.height - 250) * 0.5f, 350, 250), DialogBehaviour.IsModal);
                }
                yield break;
            }
            else
            {
                Interface.ShowErrorLite("Save Draft");
            }
        }
    }

    /// <summary>
    /// Popup drawing callback, run on each GUI pass. It mentions local saving only on standalone
    /// builds, binds the toggle to disableCookieSavingWarning, and returns Close when the button is
    /// pressed, otherwise None, which keeps the popup open.
    /// </summary>
    public static DialogAction SavingMapInCookieError(Popup popup)
    {
        DialogAction action = DialogAction.None;

        GUILayoutEx.DrawTitle(popup.area, "Oops");

        GUILayoutEx.BeginDialog(popup.area);

        string error = "Your draft could not be saved in the system cookies. " +
            "Please try to save your draft in our databases";
        if (Game.IsStandAlone)
            error += " or locally in your computer";
        error += " in the save dialog. Else your progress will be lost.";

        GUILayout.Label(error);

        GUILayout.FlexibleSpace();

        GUILayout.Label("Don't warn me again");
        disableCookieSavingWarning = GUILayoutEx.ToggleOnOff(disableCookieSavingWarning);

        GUILayoutEx.EndDialog();

        GUILayoutEx.BeginDialogButtonArea(popup.area, true, false);
        if (GUILayout.Button("Close"))
        {
            action = DialogAction.Close;
        }
        GUILayoutEx.EndDialogButtonArea();

        return action;
    }

    /// <summary>
    /// Serializes the map into the stream. For browser or cookie saves it then copies the memory
    /// stream into PlayerPrefs as Base64 under fileName, and it closes the stream in both cases.
    /// Errors go to lastSaveDraftError instead of being thrown. On the PlayerPrefs path the stream
    /// must be a MemoryStream, since it is cast to one.
    /// </summary>
    public static IEnumerator SaveDraftRoutine(string fileName, Stream stream, GameObject map, bool useCookie, bool compress, bool children, bool isRoutine)
    {
        Design.allowAutoSave = false;

        yield return instance.StartCoroutine(MapSerializer.SerializeRoutine(stream, map, compress, children, isRoutine));

        if (stream != null)
        {
            if (Game.IsBrowserClient || useCookie)
            {
                try
                {
                    byte[] byte_data = ((MemoryStream)stream).ToArray();
                    string string_data = System.Convert.ToBase64String(byte_data);
                    PlayerPrefs.SetString(fileName, string_data);
                }
                catch (PlayerPrefsException e)
                {
                    lastSaveDraftError = "ERROR Saving: Couldn't save the draft. Not enough cookie space?  <" + e.Message;
                }
                catch (System.Exception e)
                {
                    lastSaveDraftError = "error saving " + e.Message;
                }

                // The name list is separated by backslashes. A name is appended only when no
                // listed name equals it.
                if (!useCookie)
                {
                    // The name list is kept only for browser clients saving without useCookie; a
                    // cookie save is not added to it.
                    if (PlayerPrefs.HasKey("SavedDrafts"))
                    {
                        string saved_drafts = PlayerPrefs.GetString("SavedDrafts");
                        if (System.Array.IndexOf(saved_drafts.Split('\\'), fileName) < 0)
                        {
                            PlayerPrefs.SetString("SavedDrafts", saved_drafts + "\\" + fileName);
                        }
                    }
                    else
                    {
                        PlayerPrefs.SetString("SavedDrafts", fileName);
                    }
                }
            }

            // Closing a FileStream also flushes the written data to disk.
            stream.Close();

            if (lastSaveDraftError == string.Empty)
            {
                DebugEx.Log("Saving: Done :)");
            }
            else
            {
                DebugEx.LogError(lastSaveDraftError);
            }
        }
    }

    #region Export maps as txt

    /// <summary>
    /// Writes an uncompressed serialization, with the routine flag false, to
    /// Assets/Resources/&lt;name&gt;.txt, a path relative to the working directory. Errors go to
    /// the draft error field.
    /// </summary>
    public static IEnumerator SaveAsTxt(string fileName)
    {
        if (IsBusy == true)
        {
            DebugEx.LogWarning("Map is busy. Cant save Draft");
            Interface.ShowErrorLite("Save Draft");
            yield break;
        }

        lastOperation = OperationType.saveDraft;
        lastSaveDraftError = string.Empty;

        fileName = "Assets/Resources/" + fileName + ".txt";

        Stream stream = new FileStream(fileName, FileMode.Create);

        yield return instance.StartCoroutine(SaveDraftRoutine(fileName, stream, GameObject, false, false, true, false));

    }

    #endregion

    /// <summary>
    /// Serializes the map compressed into memory, keeps mapInfo as uploadedMap, and starts the
    /// upload. On success the map config is sent next. isUploading clears only when that config
    /// update also succeeds, and a failure in either request sets uploadedWithError.
    /// </summary>
    public static void Upload(MapInfo mapInfo)
    {
        if (IsBusy == true)
        {
            DebugEx.LogWarning("Map is busy. Cant upload Draft");
            Interface.ShowErrorLite("Upload Draft");
            return;
        }

        isUploading = true;
        uploadedWithError = false;

        lastOperation = OperationType.saveWeb;

        Stream stream = new MemoryStream();
        stream = MapSerializer.Serialize(stream, GameObject, true, true);

        uploadedMap = mapInfo;

        Request.UploadMap(mapInfo, stream, onMapUploadSuccess, onMapUploadError);
    }

    static void onMapUploadSuccess()
    {
        Request.UpdateMapConfig(uploadedMap, OnSetMapConfigSuccess, onMapUploadError);
    }

    static void onMapUploadError()
    {
        isUploading = false;
        uploadedWithError = true;
    }

    /// <summary>
    /// Clears both flags and stops the exclusive coroutine registered under UploadMapRequest's type
    /// name.
    /// </summary>
    public static void CancelUpload()
    {
        isUploading = uploadedWithError = false;
        Coroutiner.StopExclusive(typeof(UploadMapRequest).ToString());
    }

    static void OnSetMapConfigSuccess()
    {
        isUploading = false;
    }

    /// <summary>
    /// Reports the error of whichever operation ran last; with none it returns an empty string.
    /// </summary>
    public static string LastError
    {
        get
        {
            switch (lastOperation)
            {
                case OperationType.loadDraft: return LastLoadDraftError;
                case OperationType.loadWeb: return LastLoadWebError;
                case OperationType.saveDraft: return LastSaveDraftError;
                case OperationType.saveWeb: return LastSaveWebError;
            }
            return string.Empty;
        }
    }

    public static string LastLoadDraftError { get { return lastLoadDraftError; } }
    public static string LastLoadWebError { get { return lastLoadWebError; } }
    public static string LastSaveDraftError { get { return lastSaveDraftError; } }
    public static string LastSaveWebError { get { return lastSaveWebError; } }

    /// <summary>
    /// Ready means: blueprint instances loaded, not busy, Net ready, synchronized including
    /// MapTime, and no restore waiting.
    /// </summary>
    public static bool IsReady { get { return IsReadyWithoutRestorePending && IsRestorePending == false; } }
    // This is used in cases where your'e immediately calling a restore anyway afterwards, so no need to have it pending first
    public static bool IsReadyWithoutRestorePending { get { return IsReadyWithoutRestorePendingF(true); } }
    public static bool IsReadyWithoutRestorePendingF(bool checkMapTime ) { return Rulebook.AreBPInstancesLoaded && IsBusy == false && Net.IsReady && IsSynchronizedF( checkMapTime ); }
    public static bool IsRestorePending { get { return restoreRequest; } }

    public static bool IsBusy { get { return IsLoading || IsSaving; } }

    public static bool IsBusyWithoutRPC { get { return IsLoadingWithoutRPC || IsSaving; } }

    /// <summary>
    /// Counts as loading while the map info is fetched, while MapNet or the serializer load, and
    /// while MapNet waits for the load RPC or for view IDs.
    /// </summary>
    public static bool IsLoading
    {
        get
        {
            return isLoadingMapInfo || IsLoadingWithoutRPC || MapNet.IsWaitingForLoadRPC || MapNet.IsWaitingForViewIDs;
        }
    }
    static bool IsLoadingWithoutRPC { get { return MapNet.IsLoading || MapSerializer.IsLoading; } }

    public static bool IsSaving { get { return MapSerializer.IsSaving || IsUploading; } }

    public static bool IsUploading { get { return isUploading; } }
    #endregion

    #region Synchronization

    /// <summary>
    /// The client's judgement of whether its hashes match the server's; set in LateUpdate and
    /// cleared by InvalidateSynchronization.
    /// </summary>
    static bool synchronized = false;
    static float synchronizedTime = 0f;

    /// <summary>
    /// Until this realtime, IsSynchronizedF reports true even if the internal flag has dropped.
    /// </summary>
    public static float extendSynchronizedTime = 0f;

    public static bool IsSynchronized { get { return IsSynchronizedF( true ); } }
    /// <summary>
    /// True when internally synchronized or inside the extension window and, when checkMapTime is
    /// set, MapTime is ready. A match that begins at t = 10 reports false until t passes 11, unless
    /// an extension is active.
    /// </summary>
    public static bool IsSynchronizedF(bool checkMapTime )
    {
        return (IsSynchronizedInternal || (Time.realtimeSinceStartup < extendSynchronizedTime)) && ( MapTime.IsReady || !checkMapTime);
    }

    /// <summary>
    /// A match counts only after it has held for more than one second.
    /// </summary>
    public static bool IsSynchronizedInternal { get { return (synchronized == true && Time.realtimeSinceStartup - synchronizedTime > 1f); } }

    /// <summary>
    /// Plain comparisons with no emptiness check, so two empty hashes compare equal.
    /// </summary>
    public static bool IsSynchronizedBundles { get { return lastServerBundleHash == bundlesHash; } }

    public static bool IsSynchronizedRulebook { get { return lastServerRulebookHash == rulebookHash; } }

    /// <summary>
    /// Counts every child of the map object, bundles included, not only items.
    /// </summary>
    public static bool IsEmpty { get { return instance.transform.childCount == 0; } }

    /// <summary>
    /// Acts only while internally synchronized: it keeps IsSynchronized true for five more seconds,
    /// covering local edits whose hashes are recomputed later.
    /// </summary>
    public static void ExtendSynchronizedStateLocal()
    {
        if (IsSynchronizedInternal)
        {
            extendSynchronizedTime = Time.realtimeSinceStartup + 5f;
        }
    }

    /// <summary>
    /// Forgets the server's hashes and drops synchronization; a client also asks for its map
    /// network views to be recreated. Receiving stays off until LateUpdate sees a match that has
    /// held for over a second.
    /// </summary>
    public static void InvalidateSynchronization()
    {
        DebugEx.Log("Map.InvalidateSynchronization");
        lastServerBundleHash = string.Empty;
        lastServerRulebookHash = string.Empty;
        if (synchronized)
        {
            DebugEx.Log("Map its being unsynchronized due an InvalidateSynchronization call");
        }
        synchronized = false;

        if (NetworkEx.isClient)
        {
            MapNet.RequestRecreateMapNetworkViews();
        }

        Net.SetReceivingEnabled(false);
    }

    /// <summary>
    /// Until the next serialize callback, LateUpdate will not mark a client synchronized again.
    /// </summary>
    public static void WaitForOnSerializeNetworkView()
    {
        DebugEx.Log("(-) Map is waiting to receive OnSerializeNetworkViewEx");
        onSerializeNetworkViewReceived = false;
    }

    #endregion

    #region Synchronize attributes now
    /// <summary>
    /// Passes gravity, pause, time scale and both hashes by ref. A peer that reads gets each value
    /// replaced by the sent one, so the order of the Serialize calls below is the wire order and
    /// must stay the same on both sides.
    /// </summary>
    public override void OnSerializeNetworkViewEx(BitStreamEx stream, NetworkMessageInfoEx info)
    {
        if (onSerializeNetworkViewReceived == false)
        {
            DebugEx.Log("(+) Map received OnSerializeNetworkViewEx");
        }
        onSerializeNetworkViewReceived = true;

        stream.Serialize(ref gravity);

        Vector3 g = Physics.gravity;
        stream.Serialize(ref g);
        Physics.gravity = g;

        bool p = isPaused;
        stream.Serialize(ref p);
        // Raising the flag lets a client apply the server's pause state through the guarded
        // setter.
        disableIsPausedCheck = true;
        IsPaused = p;
        disableIsPausedCheck = false;

        stream.Serialize(ref timeScale);
        float t = TimeEx.TimeScale;
        stream.Serialize(ref t);
        TimeEx.TimeScale = t;

        // Invalidate server hash if server itself is not in sync with its own game.
        bool invalidateServerHash = NetworkEx.isServer && IsReady == false;
        // On the sending side these hold the server's own hashes, or empty strings when it is not
        // ready, which clients treat as unknown and skip. On a reading peer the assignment is
        // overwritten by the received value.
        lastServerBundleHash = invalidateServerHash ? string.Empty : bundlesHash;
        stream.Serialize(ref lastServerBundleHash);
        lastServerRulebookHash = invalidateServerHash ? string.Empty : rulebookHash;
        stream.Serialize(ref lastServerRulebookHash);
    }
    #endregion

    #region Item properties

    public static void SetItemField(FieldInstance f)
    {
        MapNet.SetItemField(f);
    }

    public static void SetRulebookField(FieldValue f)
    {
        MapNet.SetRulebookField(f);
    }

    #endregion

    #region Visibility Culling

    // Dynamic better-performance visibility
    static Vector3 visibilityCellPosition = Vector3.zero;
    static Vector3 visibilityBundlePosition = Vector3.zero;
    static Vector3 visibilityNormal = Vector3.zero;
    /// <summary>
    /// Stores the new culling mode, cursor cell and normal, derives the cursor's bundle, and
    /// re-evaluates every bundle. It returns false without work when the mode stays all or when
    /// nothing changed.
    /// </summary>
    static bool SetVisibility(VisibilityType visibility, Vector3 cellPosition, Vector3 normal)
    {
        if (visibility == visibilityType && (int)visibilityType == (int)VisibilityType.all)
            return false;

        if (visibility == visibilityType && cellPosition == visibilityCellPosition && normal == visibilityNormal)
            return false;

        visibilityType = visibility;
        visibilityCellPosition = cellPosition;
        visibilityBundlePosition = CellToBundlePosition(visibilityCellPosition);
        visibilityNormal = normal;

        UpdateVisibility();
        return true;
    }
    public static void UpdateVisibility()
    {
        foreach (DictionaryEntry di in bundles)
            UpdateVisibility((Bundle)di.Value);
    }

    /// <summary>
    /// Decides whether a bundle may show generated geometry, from the sign of its bundle-unit
    /// offset from the cursor bundle along the normal. With normal up and the cursor in bundle y 1,
    /// bundle y 2 has dot 1 and counts as above, while bundle y 1 has dot 0 and is neither above
    /// nor below. The bundle under the cursor never uses generated geometry.
    /// </summary>
    public static void UpdateVisibility( Bundle bundle )
    {
        Vector3 pos = bundle.key;
        Vector3 relativePosition = pos - visibilityBundlePosition;

        float dot = Vector3.Dot(relativePosition, visibilityNormal);
        instance.debugRelativePosition = relativePosition;
        instance.debugDot = dot;

        switch (visibilityType)
        {
            case VisibilityType.all:
                bundle.canUseGeneratedGeometry = GridMouse.SelectedBundle != bundle;
                break;
            case VisibilityType.current:
                bundle.canUseGeneratedGeometry = false;
                break;
            case VisibilityType.above:
                bundle.canUseGeneratedGeometry = dot > 0.1f && (GridMouse.SelectedBundle != bundle);
                break;
            case VisibilityType.below:
                bundle.canUseGeneratedGeometry = dot < -0.1f && (GridMouse.SelectedBundle != bundle);
                break;
            default:
                DebugEx.LogWarning("Unknown visibility type: " + visibilityType);
                break;
        }
        bundle.UpdateVisibility();
    }

    /// <summary>
    /// Applies the same test per cell, in cell units, and includes the cursor plane. With normal up
    /// and cursor cell y 3: y 3 is visible in every mode, y 4 in above and all, y 2 in below and
    /// all; current mode shows only cells with |dot| &lt; 0.1.
    /// </summary>
    public static bool IsCellVisible(Vector3 cellPosition)
    {
        Vector3 relativePosition = cellPosition - visibilityCellPosition;

        float dot = Vector3.Dot(relativePosition, visibilityNormal);

        switch (visibilityType)
        {
            case VisibilityType.all:
                return true;
            case VisibilityType.current:
                return Mathf.Abs(dot) < 0.1f;
            case VisibilityType.above:
                return dot >= -0.1f;
            case VisibilityType.below:
                return dot <= 0.1f;
            default:
                DebugEx.LogWarning("Unknown visibility type: " + visibilityType);
                return true;
        }
    }
    #endregion

    public static void AddExtraTime(float fVal)
    {
        MapNet.AddExtraTime(fVal);
    }

    #region GetHeight and Out of bounds
    /// <summary>
    /// Measures a point's offset from center along the axis that MathfEx.ToAxis picks for the
    /// direction opposite to gravity.
    /// </summary>
    public static float GetHeight(Vector3 position)
    {
        Vector3 dir = -Physics.gravity.normalized;
        Vector3 axis = MathfEx.ToAxis(dir);

        return Vector3.Dot(position - center, axis);
    }

    public static bool IsOutOfBounds(Vector3 position)
    {
        // A point more than 102 units below center on that axis counts as out of bounds; the
        // lowest cell that Set allows, -50, starts at world -100.
        return GetHeight(position) < -102f;
    }
    #endregion

    #region Collectables Points and Pins
    /// <summary>
    /// Sums pointsFixed of every Collectable and pointsCustom of every Scoreable in the map,
    /// inactive ones included, and keeps the total until RequestRefresh marks it stale. An item
    /// carrying both components contributes both values.
    /// </summary>
    public static float CollectablesPoints
    {
        get
        {
            if (collectablesPointsCacheNeedsRefresh)
            {
                collectablesPointsCacheNeedsRefresh = false;
                collectablesPointsCache = 0;
                foreach (Collectable collectable in instance.GetComponentsInChildren<Collectable>(true))
                {
                    if (collectable.gameObject != null)
                    {
                        collectablesPointsCache += (collectable.pointsFixed);
                    }
                }
                foreach (Scoreable scoreable in instance.GetComponentsInChildren<Scoreable>(true))
                {
                    if (scoreable.gameObject != null)
                    {
                        collectablesPointsCache += scoreable.pointsCustom;
                    }
                }
            }

            return collectablesPointsCache;
        }
    }

    #endregion
	
	/// <summary>
	/// Breadth-first fill from startMI across face-adjacent cells, keeping items with the same
	/// layer and name as the start; the start itself is first in the result, and a null start
	/// returns null. A nonzero maxCellDistance limits the straight-line distance in cells from the
	/// start: with 2, offset (1, 1, 1), about 1.73, is kept and (2, 1, 0), about 2.24, is not. Zero
	/// means no limit.
	/// </summary>
	public static MapItem[] GetMagic(MapItem startMI, float maxCellDistance)
	{
		if (startMI == null) return null;
		
		List<MapItem> list = new List<MapItem>();
		Vector3 startMICell = startMI.CellPosition;
		
		List<MapItem> currentItems = new List<MapItem>();
		currentItems.Add(startMI);
		do
		{
			list.AddRange(currentItems);

	        List<MapItem> neighbours = new List<MapItem>();

	        foreach (MapItem item in currentItems)
			{
				foreach(MapItem nb in GetNeighborsAtCell(item.CellPosition))
				{
					// Checked against both the result and the current wave, so an item reached
					// from two sides is added only once.
					if (nb.layer == startMI.layer && nb.name == startMI.name && !list.Contains(nb) && !neighbours.Contains(nb))
					{
						if (maxCellDistance == 0 || Vector3.Distance(nb.CellPosition, startMICell) <= maxCellDistance)
							neighbours.Add(nb);
					}
				}
			}
			currentItems.Clear();
			// The new wave is a separate list, so clearing the old one first loses nothing; an
			// empty wave ends the loop.
			currentItems = neighbours;
		}
		while (currentItems.Count != 0);
	   
        return list.ToArray();
    }
	
    /// <summary>
    /// Fills info with the rulebook's mode and rule settings and with statistics gathered from
    /// every map item; a null info only logs.
    /// </summary>
    public static void SetMapConfig(MapConfigInfo info)
    {
        if (info != null)
        {
            info.canPlaySolo = Rulebook.canHostSolo;
            info.canHostCoop = Rulebook.canHostCoOp;
            info.findFinishFlag = Rulebook.RuleFindFinish;
            info.beatScore = Rulebook.RuleScoreGame;
            info.surviveTimeLimit = Rulebook.RuleSurviveGame;
            info.defeatEnemies = Rulebook.RuleDefeatEnemies;
            info.defeatBosses = Rulebook.RuleDefeatBosses;

            info.canHostCTF = Rulebook.canHostCaptureTheFlag;
            info.canHostAtmoBall = Rulebook.canHostAtmoBall;
            info.canHostFreeCombat = Rulebook.canHostDeathMatch;
            info.canHostTeamCombat = Rulebook.canHostTeamDeathMatch;

            info.minCoopPlayers = Rulebook.minAmountPlayersCooperative;
            info.maxCoopPlayers = Rulebook.maxAmountPlayersCooperative;
            info.minCompPlayers = Rulebook.minAmountPlayersCompetitive;
            info.maxCompPlayers = Rulebook.maxAmountPlayersCompetitive;

            info.friendLyFireEnabled = Rulebook.friendlyFireEnabled;

            info.abilitiesState = Rulebook.abilities.currentState;

            // allowedAbilities is written only for a custom abilities state with at least one
            // allowed name; names missing from RENSADEXItems.Items are dropped.
            if (Rulebook.abilities.currentState == AbilitiesOptions.AbilitiesState.Custom)
            {
                if (Rulebook.allowedAbilities.Count > 0)
                {
                    List<long> availableAbilities = new List<long>();

                    foreach (string name in Rulebook.allowedAbilities)
                    {
                        if (RENSADEXItems.Items.ContainsKey(name))
                            availableAbilities.Add(RENSADEXItems.Items[name].id);
                    }

                    info.allowedAbilities = availableAbilities.ToArray();
                }
            }

            int mapItemsCount = 0;
            int hazardsCount = 0;
            int collectablesCount = 0;
            int treasuresCount = 0;
            int ammoCount = 0;
            int powerUpsCount = 0;
            int musicItemsCount = 0;
            int doorsCount = 0;
            int skyboxItemsCount = 0;
            int movingPlatformsCount = 0;
            int enemiesCount = 0;

            int physicItemsCount = 0;
            int gravityChangersCount = 0;
            int keysCount = 0;

            Dictionary<string, int> mapItems = new Dictionary<string, int>();

            // Each item counts in at most one of spawner, hazard, collectable, ammo or door,
            // checked in that order. The physics, gravity-changer, key and category counts are
            // independent of that choice.
            foreach (MapItem mapItem in instance.GetComponentsInChildren<MapItem>(true))
            {
                // MapItems
                mapItemsCount++;
                string cleanName = mapItem.ResourceName;
                if (!mapItems.ContainsKey(cleanName))
                {
                    mapItems[cleanName] = 0;
                }
                mapItems[cleanName]++;

                // Hazards
                Hazard hazard = mapItem.GetComponentInChildren<Hazard>();
                
                // Collectables
                Collectable collectable = mapItem.GetComponentInChildren<Collectable>();

                // Ammo
                Ammo ammo = mapItem.GetComponentInChildren<Ammo>();

                // Door
                Door door = mapItem.GetComponentInChildren<Door>();

                // Spawner and Enemies
                Spawner spawner = mapItem.GetComponentInChildren<Spawner>();

                if (spawner)
                {
                    // enemiesCount rises once for each spawnable entry that has a property member
                    // named isBoss, whatever the value of that property.
                    foreach (BPInstance spawnable in spawner.spawneableList)
                    {
                        foreach (FieldValue fieldValue in spawnable.GetProperties(false))
                        {
                            if (fieldValue != null && fieldValue.memberInfo != null && fieldValue.memberInfo.Name == "isBoss")
                            {
                                enemiesCount++;
                                break;
                            }
                        }
                    }
                }
                else if (hazard)
                {
                    hazardsCount++;
                }
                else if (collectable)
                {
                    collectablesCount++;
                    // Collectables with positive fixed points also count as treasures.
                    if (collectable.pointsFixed > 0)
                        treasuresCount++;
                }
                else if (ammo)
                {
                    ammoCount++;
                }
                else if (door)
                {
                    doorsCount++;
                }

                // Physics Items
                InteractiveObject physicsObject = mapItem.GetComponentInChildren<InteractiveObject>();
                if (physicsObject)
                    physicItemsCount++;

                // GravityChanger
                GravityChanger gravityChanger = mapItem.GetComponentInChildren<GravityChanger>();
                if (gravityChanger)
                    gravityChangersCount++;

                // Keys
                Key key = mapItem.GetComponentInChildren<Key>();
                if (key)
                    keysCount++;

                // Categories count
                switch (mapItem.itemCategory)
                {
                    case ItemCategory.movingPlatform:
                        movingPlatformsCount++;
                        break;
                    case ItemCategory.music:
                        musicItemsCount++;
                        break;
                    case ItemCategory.powerUp:
                        powerUpsCount++;
                        break;
                    case ItemCategory.skybox:
                        skyboxItemsCount++;
                        break;
                }
            }

            info.enemiesCount = enemiesCount;
            info.mapItemsCount = mapItemsCount;
            info.hazardsCount = hazardsCount;
            info.movingPlatformsCount = movingPlatformsCount;
            info.ammoCount = ammoCount;
            info.doorsCount = doorsCount;
            info.treasuresCount = treasuresCount;
            info.powerUpsCount = powerUpsCount;
            info.musicItemsCount = musicItemsCount;
            info.skyboxesCount = skyboxItemsCount;
            info.collectablesCount = collectablesCount;

            // Picks the most frequent resource name; on a tie the first name met in dictionary
            // order wins. With no items, topMapItem keeps its previous value.
            int topMapItemCount = 0;
            foreach (KeyValuePair<string, int> item in mapItems)
            {
                if (item.Value > topMapItemCount)
                {
                    info.topMapItem = item.Key;
                    topMapItemCount = item.Value;
                }
            }

            info.physicItemsCount = physicItemsCount;
            info.gravityChangersCount = gravityChangersCount;
            info.keysCount = keysCount;

            // Design statistics are copied only when a Design instance exists.
            if (Design.Instance != null)
            {
                info.editCount = Design.Instance.editCount;
                info.designTime = Design.Instance.designTime;
                info.testCount = Design.Instance.testCount;
                info.testTime = Design.Instance.testTime;
                info.operationCount = Design.Instance.operationCount;
                info.pasteOperationCount = Design.Instance.pasteOperationCount;
            }

            DebugEx.Log("MapConfig set!!");

        }
        else
        {
            DebugEx.Log("The MapConfigInfo passed is null!!");
        }
    }

    public delegate void TestResultCallback(MapInfo map, bool result);
    public static void TestEditMode(MapInfo map, TestResultCallback resFunc)
    {
        // Runs the edit-permission check as a coroutine on the map and reports the result through
        // resFunc.
        instance.StartCoroutine(test_map_edit_mode(map, resFunc));
    }

    /// <summary>
    /// Shared by every check that is running; either callback clears it for all of them.
    /// </summary>
    static bool requestingFriends;
    /// <summary>
    /// Allows editing for the designer, for maps open to everyone, and for friends-only maps when
    /// the current login is in the designer's friend list; any other mode gives false. For
    /// friends-only maps it yields each frame until a friends callback clears requestingFriends,
    /// then checks the list that GetFriends returned.
    /// </summary>
    private static IEnumerator test_map_edit_mode(MapInfo map, TestResultCallback resFunc)
    {
        DebugEx.Log("* Selected Map Edit Mode: " + map.editMode + ", Designer: " + map.designerId);

        bool result = false;
        List<long> designerFriends = null;
        if (map.designerId == Net.LoginId)
        {
            result = true;
        }
        else if (map.editMode == MapEditMode.Everyone)
        {
            result = true;
        }
        else if (map.editMode == MapEditMode.FriendsOnly)
        {
            requestingFriends = true;
            designerFriends = User.GetFriends(map.designerId, OnGetFriendsSucceed, OnGetFriendsFailed);
            while (requestingFriends)
            {
                yield return new WaitForEndOfFrame();
            }
            if (designerFriends != null)
            {
                if (designerFriends.Contains(Net.LoginId))
                    result = true;
            }
        }

        if (resFunc != null)
            resFunc(map, result);
    }

    static void OnGetFriendsSucceed()
    {
        requestingFriends = false;
    }
    static void OnGetFriendsFailed()
    {
        requestingFriends = false;
    }

    /// <summary>
    /// Destroys every root-level Exportable object that carries a ParticleEmitter, and does nothing
    /// while no Map instance exists. Matches are collected first and destroyed afterwards.
    /// </summary>
    public static void DestroyLocalParticles()
    {
        DebugEx.Log("DestroyLocalParticles");
        if (!instance)
        {
            return;
        }

        Object[] exportableObjects = Object.FindObjectsOfType(typeof(Exportable));
        List<GameObject> particleEmitters = new List<GameObject>();
        foreach (Exportable ex in exportableObjects)
        {
            if (ex.transform.parent == null && ex.GetComponent<ParticleEmitter>() != null)
            {
                particleEmitters.Add(ex.gameObject);
            }
        }
        foreach (GameObject particle in particleEmitters)
        {
            Object.Destroy(particle);
        }
    }
}
