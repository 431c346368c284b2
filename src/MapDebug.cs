/*
 * Draws a developer-only overlay of live game, loading, network, map and item state, and offers a
 * popup for toggling components under the map by type. Each OnGUI pass stacks rows of labels
 * against the bottom-right corner of the screen. A bright tint marks a flag that is set and a dark
 * tint one that is clear. The popup side shares static state: Show calls Refresh to rebuild the
 * per-type list and counts under Map.Instance, then registers OnDialog with Popup. OnDialog then
 * draws from that snapshot every frame until CLOSE is pressed.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

public class MapDebug : MonoBehaviour
{
    /// <summary>
    /// Set in Awake and passed by Show as the popup owner, so Show needs a MapDebug that has
    /// already awoken. If several exist, the last one to awake is kept.
    /// </summary>
    private static MapDebug instance = null;

    public static Component[] components = null;
    /// <summary>
    /// Scroll offset of the popup's type list. It is kept static so it survives between OnDialog
    /// frames, and Refresh puts it back to the top.
    /// </summary>
    public static Vector2 scrollPosition = new Vector2(0.0f, 0.0f);

    /// <summary>
    /// Records this component as the shared instance for the static Show entry point.
    /// </summary>
    private void Awake()
    {
        instance = this;
    }
    /// <summary>
    /// `list` holds each component type once, ordered by Refresh. `count` maps the same types to
    /// how many components of that type were found. Every entry in list is a key in count, which
    /// Compare and OnDialog rely on.
    /// </summary>
    public static List<Type> list = new List<Type>();
    public static Dictionary<Type, int> count = new Dictionary<Type, int>();

    /// <summary>
    /// Rebuilds the whole overlay on every GUI event, so each label always shows current values.
    /// Nothing here is cached between calls.
    /// </summary>
    public void OnGUI()
    {
        // Drawing happens only in dev mode, and never while the log view is shown.
        if (!Game.DevMode || DebugEx.ShowLog)
            return;
        // Past the first check, the overlay draws when DebugMapDebug is on. Without it, the
        // overlay draws only while the loading screen is up and ShowDebugGUI is off. For example,
        // with DebugMapDebug off, IsShown true and ShowDebugGUI false, the second clause is false,
        // so drawing goes ahead.
        if (!DebugEx.DebugMapDebug && (!LoadingScreen.IsShown || DebugEx.ShowDebugGUI))
            return;


        GUI.skin = Interface.Skin;
        // In Unity's OnGUI ordering, a lower depth draws over a higher one, so this strongly
        // negative value keeps the overlay above other GUI scripts with larger depths.
        GUI.depth = -10005;

        GUI.color = Color.white;

        // Doubling white pushes the label tint above 1 so set flags stand out. The dark colour
        // below marks clear flags.
        Color tintOn = Color.white * 2.0f;
        // An RGB colour given as 8-bit channel values divided by 255.
        Color tintOff = new Color(43.0f / 255.0f, 58.0f / 255.0f, 65.0f / 255.0f);
        Color onShadowColor = Color.black;
        Color offShadowColor = new Color(0.1f, 0.1f, 0.1f);

        // A full-screen area with a vertical group whose leading flexible space pushes all rows to
        // the bottom edge. Any row added later grows the stack upward.
        GUILayout.BeginArea(new Rect(0.0f, 0.0f, Screen.width, Screen.height));
        GUILayout.BeginVertical();
        GUILayout.FlexibleSpace();

        GUILayout.BeginHorizontal();
        // Every row uses the same pattern: a leading flexible space right-aligns the labels, and
        // the trailing 5-pixel space keeps them off the screen edge.
        GUILayout.FlexibleSpace();
        GUILayoutEx.Label("srcValue: " + Application.srcValue, tintOn, onShadowColor);
        GUILayout.Space(5);
        GUILayout.EndHorizontal();

        GUILayout.BeginHorizontal();
        GUILayout.FlexibleSpace();
        GUILayoutEx.Label("runInBackground", Application.runInBackground ? tintOn : tintOff, onShadowColor);
        GUILayoutEx.Label("targetFrameRate: " + ApplicationEx.targetFrameRate, tintOn, onShadowColor);
        GUILayoutEx.Label("unityVersion: " + Application.unityVersion, tintOn, onShadowColor);
        GUILayout.Space(5);
        GUILayout.EndHorizontal();

        GUILayout.BeginHorizontal();
        GUILayout.FlexibleSpace();
        GUILayoutEx.Label("Game State: " + Game.CurrentStateName, Color.white * 2.0f, onShadowColor);
        GUILayoutEx.Label("quickCC", Customization.quickCC ? tintOn : tintOff, onShadowColor);
        GUILayoutEx.Label("RequestCCMenu", Ingame.RequestCCMenu ? tintOn : tintOff, onShadowColor);
        GUILayoutEx.Label("GuestMode", Game.GuestMode ? tintOn : tintOff, onShadowColor);
        GUILayoutEx.Label("OfflineMode", Game.OfflineMode ? tintOn : tintOff, onShadowColor);
        GUILayoutEx.Label("RedCarpet.Step: " + RedCarpet.Step, RedCarpet.IsActive ? tintOn : tintOff, onShadowColor);
        GUILayout.Space(5);
        GUILayout.EndHorizontal();

        // This block and the CurrentLoader row below are mutually exclusive. DebugNewLoading
        // decides which set of loading diagnostics appears.
        if (!DebugEx.DebugNewLoading)
        {
            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            GUILayoutEx.Label("HellRiderLoading", Color.white * 2.0f, onShadowColor);
            GUILayoutEx.Label("LiveLogin: " + Game.LiveLogin, Color.white * 2.0f, onShadowColor);
            GUILayoutEx.Label("InitialState: " + Login.InitialState, Color.white * 2.0f, onShadowColor);
            GUILayoutEx.Label("IsInitialLoading: " + Login.IsInitialLoading, Color.white * 2.0f, onShadowColor);
            GUILayoutEx.Label("InitialLoadingFlagsDone:" + Login.InitialLoadingFlagsDone(), Color.white * 2.0f, onShadowColor);
            GUILayout.Space(5);
            GUILayout.EndHorizontal();
        }

        GUILayout.BeginHorizontal();
        GUILayout.FlexibleSpace();
        // Unity's implicit bool test on the instance also treats a destroyed LoadingScreen as
        // absent, which shows "null".
        GUILayoutEx.Label("Loading: " + (LoadingScreen.Instance ? LoadingScreen.Instance.CurrentLoadingTag.ToString() : "null"), Color.white * 2.0f, onShadowColor);
        GUILayout.Space(5);
        GUILayout.EndHorizontal();

        if (DebugEx.DebugNewLoading)
        {
            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            Loader loader = Loaders.CurrentLoader;
            // The label is dimmed and shows "null" when no loader is current.
            GUILayoutEx.Label("CurrentLoader: " + (loader != null ? loader.Status : "null"), loader != null ? tintOn : tintOff, onShadowColor);
            GUILayout.Space(5);
            GUILayout.EndHorizontal();
        }

        GUILayout.BeginHorizontal();
        GUILayout.FlexibleSpace();
        GUILayoutEx.Label("lockCursor", Screen.lockCursor ? tintOn : tintOff, onShadowColor);
        GUILayoutEx.Label("showCursor", Screen.showCursor ? tintOn : tintOff, onShadowColor);
        GUILayoutEx.Label("Cursor.Lock", Cursor.Lock ? tintOn : tintOff, onShadowColor);
        GUILayoutEx.Label("Camera.enabled", FollowCamera.Instance.camera.enabled ? tintOn : tintOff, onShadowColor);
        GUILayout.Space(5);
        GUILayout.EndHorizontal();
        
        GUILayout.BeginHorizontal();
        GUILayout.FlexibleSpace();
        // Fixed widths keep these numeric labels from jittering sideways as their formatted values
        // change length every frame.
        GUILayoutEx.Label("rensadexTime: " + string.Format("{0:F2}", NetworkEx.RENSADEXTime), Color.white * 2.0f, onShadowColor, GUILayout.Width(200));
        GUILayoutEx.Label("rensadexTimeStamp: " + NetworkEx.RENSADEXTimeStamp, Color.white * 2.0f, onShadowColor, GUILayout.Width(250));
        GUILayoutEx.Label("rensadexDelay: " + string.Format("{0:F3}", NetworkEx.RENSADEXDelay), Color.white * 2.0f, onShadowColor, GUILayout.Width(160));
        GUILayout.Space(5);
        GUILayout.EndHorizontal();
        
        GUILayout.BeginHorizontal();
        GUILayout.FlexibleSpace();
        GUILayoutEx.Label("NetworkEx.time: " + string.Format("{0:F2}", NetworkEx.time), Color.white * 2.0f, onShadowColor, GUILayout.Width(300));
        GUILayoutEx.Label("Time.time: " + string.Format("{0:F2}", Time.time), Color.white * 2.0f, onShadowColor, GUILayout.Width(150));
        GUILayout.Space(5);
        GUILayout.EndHorizontal();
        
        GUILayout.BeginHorizontal();
        GUILayout.FlexibleSpace();
        GUILayoutEx.Label("LastAllocatedViewID: " + Net.LastAllocatedViewID, Color.white * 2.0f, onShadowColor);
        // Shows allocated plus unused IDs and their sum. For example, 3 allocated and 5 unused
        // reads "IDs: 3+5=8".
        GUILayoutEx.Label("IDs: " + Net.AllocatedIDs + "+" + Net.UnusedIDs + "=" + (Net.AllocatedIDs + Net.UnusedIDs), Color.white * 2.0f, onShadowColor);
        GUILayout.Space(5);
        GUILayout.EndHorizontal();

        GUILayout.BeginHorizontal();
        GUILayout.FlexibleSpace();
        GUILayoutEx.Label(Net.NetworkTestStatus, tintOn, onShadowColor);
        GUILayoutEx.Label("NetworkEx.peerType: " + NetworkEx.peerType, Color.white * 2.0f, onShadowColor);
        GUILayout.Space(5);
        GUILayout.EndHorizontal();
        
        GUILayout.BeginHorizontal();
        GUILayout.FlexibleSpace();
        GUILayoutEx.Label("Rulebook GameMode: " + Rulebook.GameMode, Color.white * 2.0f, onShadowColor);
        GUILayoutEx.Label("GameState: " + Rulebook.GameState, Color.white * 2.0f, onShadowColor);
        GUILayoutEx.Label("IsReady", Rulebook.IsReady ? tintOn : tintOff, onShadowColor);
        GUILayoutEx.Label("Won", Rulebook.Won ? tintOn : tintOff, onShadowColor);
        GUILayoutEx.Label("Lost", Rulebook.Lost ? tintOn : tintOff, onShadowColor);
        GUILayout.Space(5);
        GUILayout.EndHorizontal();

        GUILayout.BeginHorizontal();
        GUILayout.FlexibleSpace();
        GUILayoutEx.Label("" + Map.LastOperation, Color.white * 2.0f, onShadowColor);
        GUILayoutEx.Label("Busy", Map.IsBusy ? tintOn : tintOff, onShadowColor);
        GUILayoutEx.Label("Loading", Map.IsLoading ? tintOn : tintOff, onShadowColor);
        GUILayoutEx.Label("QS: " + MapSerializer.QS, MapSerializer.IsBusy ? tintOn : tintOff, onShadowColor);
        GUILayoutEx.Label("Saving", Map.IsSaving ? tintOn : tintOff, onShadowColor);
        GUILayoutEx.Label("Uploading", Map.IsUploading ? tintOn : tintOff, onShadowColor);
        GUILayout.Space(5);
        GUILayout.EndHorizontal();
        
        GUILayout.BeginHorizontal();
        GUILayout.FlexibleSpace();
        GUILayoutEx.Label("S", MapSerializer.IsSaving ? tintOn : tintOff, onShadowColor);
        GUILayoutEx.Label("L", MapSerializer.IsLoading ? tintOn : tintOff, onShadowColor);
        // This counter and the next light up only while their value is above zero.
        GUILayoutEx.Label("Serializing: " + MapSerializer.Serializing, MapSerializer.Serializing > 0 ? tintOn : tintOff, onShadowColor);
        GUILayoutEx.Label("Deserializing: " + MapSerializer.Deserializing, MapSerializer.Deserializing > 0 ? tintOn : tintOff, onShadowColor);
        GUILayoutEx.Label("Status: " + MapSerializer.Status, MapSerializer.IsBusy ? tintOn : tintOff, onShadowColor);
        GUILayout.Space(5);
        GUILayout.EndHorizontal();

        GUILayout.BeginHorizontal();
        GUILayout.FlexibleSpace();
        GUILayoutEx.Label("LevelBrowserConverting", LevelBrowser.IsConverting ? tintOn : tintOff, onShadowColor);
        GUILayoutEx.Label("Converter State: " + MapConverter.state, Color.white * 2.0f, onShadowColor);
        GUILayout.Space(5);
        GUILayout.EndHorizontal();
        
        GUILayout.BeginHorizontal();
        GUILayout.FlexibleSpace();
        GUILayoutEx.Label("NeedsRefresh", Map.NeedsRefresh ? tintOn : tintOff, onShadowColor);
        GUILayoutEx.Label("AllowRefresh", Map.AllowRefresh ? tintOn : tintOff, onShadowColor);
        GUILayout.Space(5);
        GUILayout.EndHorizontal();

        GUILayout.BeginHorizontal();
        GUILayout.FlexibleSpace();
        GUILayoutEx.Label("WorldTime: " + string.Format("{0:F2}", Map.WorldTime), tintOn, onShadowColor, GUILayout.Width(160));
        GUILayoutEx.Label("IsPaused", Map.IsPaused ? tintOn : tintOff, onShadowColor);
        GUILayoutEx.Label("TimeScale: " + TimeEx.TimeScale, tintOn, onShadowColor);
        // MapNV and MapTimeNV use the lighter shadow colour to mark them as clickable. Clicking
        // one writes its network view info to the debug log instead of drawing it.
        GUILayoutEx.Label("MapNV", tintOn, offShadowColor);
        // Must come right after the label it tests, because LastRectClicked reads the rect of the
        // most recently laid-out control.
        if (LastRectClicked())
            DebugEx.Log("MapNV: " + (Map.mapNetworkView ? Map.mapNetworkView.Info : "null"));
        GUILayoutEx.Label("QueuedRPCs: " + MapNet.QueuedRPCs, tintOn, offShadowColor);
        GUILayout.Space(5);
        GUILayout.EndHorizontal();

        GUILayout.BeginHorizontal();
        GUILayout.FlexibleSpace();
        GUILayoutEx.Label("RestoreCount: " + MapTime.RestoreCount, tintOn, onShadowColor);
        GUILayoutEx.Label("LastInvalidatedRC: " + MapTime.LastInvalidatedRestoreCount, tintOn, onShadowColor);
        GUILayoutEx.Label("MapTimeNV", tintOn, offShadowColor);
        if (LastRectClicked())
            DebugEx.Log("MapTimeNV: " + (MapTime.NVEx ? MapTime.NVEx.Info : "null"));
        GUILayoutEx.Label("lastStamp: " + MapTime.lastTimeStampReceived, tintOn, onShadowColor);
        GUILayoutEx.Label("maxStamp: " + MapTime.maxTimeStampReceived, tintOn, onShadowColor);
        GUILayout.Space(5);
        GUILayout.EndHorizontal();

        // The network section is skipped entirely when no network backend is selected.
        if (NetworkEx.Type != NetType.None)
        {
            // Only Photon and Electroserver report a connection state. Any other backend leaves
            // this false, so the connection-dependent labels below stay dimmed.
            bool onLabelColor = false;
            if (NetworkEx.Type == NetType.Photon)
                onLabelColor = PhotonEx.Connected;
            else if (NetworkEx.Type == NetType.Electroserver)
                onLabelColor = Electro.Connected;

            if (NetworkEx.Type == NetType.Photon)
            {
                GUILayout.BeginHorizontal();
                GUILayout.FlexibleSpace();
                GUILayoutEx.Label("ServerTimeInMilliSeconds: " + PhotonEx.ServerTimeInMilliSeconds, tintOn, onShadowColor, GUILayout.Width(300));
                GUILayoutEx.Label("RoundTripTime: " + PhotonEx.RoundTripTime, tintOn, onShadowColor, GUILayout.Width(160));
                GUILayout.Space(5);
                GUILayout.EndHorizontal();
            }

            // For backends other than Photon, this row holds only its flexible space and draws no
            // labels.
            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            if (NetworkEx.Type == NetType.Photon)
            {
                GUILayoutEx.Label("IP: " + PhotonEx.ConnectedIP, onLabelColor ? tintOn : tintOff, onShadowColor);
                GUILayoutEx.Label("Game: " + PhotonEx.GameName, onLabelColor ? tintOn : tintOff, onShadowColor);
                GUILayoutEx.Label("PeerID: " + PhotonEx.PeerID, onLabelColor ? tintOn : tintOff, onShadowColor);
                // A negative actor number is shown dimmed, and zero or above is lit.
                GUILayoutEx.Label("MyActorNr: " + PhotonEx.MyActorNr, PhotonEx.MyActorNr >= 0 ? tintOn : tintOff, onShadowColor);
            }
            GUILayout.EndHorizontal();
            
            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            string connectionsIDs = string.Empty;
            // Builds a space-separated list of every connection's Info. With no connections, the
            // label shows just "Connections: ".
            foreach (NetworkPlayerEx n in NetworkEx.connections)
                connectionsIDs += " " + n.Info;
            GUILayoutEx.Label("Connections: " + connectionsIDs, onLabelColor ? tintOn : tintOff, onShadowColor);
            GUILayoutEx.Label("isServer", NetworkEx.isServer ? tintOn : tintOff, onShadowColor);
            GUILayoutEx.Label("isClient", NetworkEx.isClient ? tintOn : tintOff, onShadowColor);
            if (NetworkEx.Type != NetType.None)
            {
                GUILayoutEx.Label("Connected", NetworkEx.Connected ? tintOn : tintOff, onShadowColor);
                GUILayoutEx.Label("Disconnected", NetworkEx.Disconnected ? tintOn : tintOff, onShadowColor);
            }
            GUILayout.Space(5);
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            if (NetworkEx.Type == NetType.Photon)
            {
                GUILayoutEx.Label("In: " + PhotonEx.BytesIn, onLabelColor ? tintOn : tintOff, onShadowColor, GUILayout.Width(140));
                GUILayoutEx.Label("Out: " + PhotonEx.BytesOut, onLabelColor ? tintOn : tintOff, onShadowColor, GUILayout.Width(140));
            }

            float trafficIn = 0.0f;
            float trafficOut = 0.0f;
            // Requests average traffic over the last five seconds of real time, which is
            // unaffected by time scale or pause.
            Packages.GetTrafficPerSecond(Time.realtimeSinceStartup - 5.0f, Time.realtimeSinceStartup, out trafficIn, out trafficOut);
            // Dividing by 1024 before formatting with two decimals turns a rate of 2048 into
            // "2.00Kb/s".
            GUILayoutEx.Label("In: " + string.Format("{0:F2}Kb/s", trafficIn / 1024), onLabelColor ? tintOn : tintOff, onShadowColor, GUILayout.Width(120));
            GUILayoutEx.Label("Out: " + string.Format("{0:F2}Kb/s", trafficOut / 1024), onLabelColor ? tintOn : tintOff, onShadowColor, GUILayout.Width(130));

            // Shows the last ping for the local player.
            GUILayoutEx.Label("Ping: " + NetworkEx.GetLastPing(NetworkEx.player), onLabelColor ? tintOn : tintOff, onShadowColor, GUILayout.Width(80));
            GUILayout.Space(5);
            GUILayout.EndHorizontal();
        }

        GUILayout.BeginHorizontal();
        GUILayout.FlexibleSpace();
        GUILayoutEx.Label("Ready", Map.IsReady ? tintOn : tintOff, onShadowColor);
        GUILayoutEx.Label("RWRP", Map.IsReadyWithoutRestorePending ? tintOn : tintOff, onShadowColor);
        GUILayoutEx.Label("RestoreP", Map.IsRestorePending ? tintOn : tintOff, onShadowColor);
        GUILayoutEx.Label("NetReady", Net.IsReady ? tintOn : tintOff, onShadowColor);
        GUILayoutEx.Label("RRMNVP", MapNet.IsRequestRecreateMapNetworkViewsPending ? tintOn : tintOff, onShadowColor);
        GUILayoutEx.Label("Sync", Map.IsSynchronized ? tintOn : tintOff, onShadowColor);
        GUILayoutEx.Label("SInt", Map.IsSynchronizedInternal ? tintOn : tintOff, onShadowColor);
        GUILayoutEx.Label("MapTime", MapTime.IsReady ? tintOn : tintOff, onShadowColor);
        GUILayoutEx.Label("WRPCLoad", MapNet.IsWaitingForLoadRPC ? tintOn : tintOff, onShadowColor);
        GUILayoutEx.Label("WIDs " + string.Format("{0:F1}", MapNet.ReceivingVIDProgress), MapNet.IsWaitingForViewIDs ? tintOn : tintOff, onShadowColor);
        GUILayoutEx.Label("Bundles", Map.IsSynchronizedBundles ? tintOn : tintOff, onShadowColor);
        GUILayoutEx.Label("Rulebook", Map.IsSynchronizedRulebook ? tintOn : tintOff, onShadowColor);
        GUILayout.Space(5);
        GUILayout.EndHorizontal();

        GUILayout.BeginHorizontal();
        GUILayout.FlexibleSpace();
        GUILayoutEx.Label("InitProfileUpdated", Game.profileUpdated ? tintOn : tintOff, onShadowColor);
        GUILayoutEx.Label("RedCarpetActive", RedCarpet.IsActive ? tintOn : tintOff, onShadowColor);
		GUILayoutEx.Label("EquippedItemsLoaded", RENSADEXItems.EquippedItemsLoaded ? tintOn : tintOff, onShadowColor);
		GUILayout.Space(5);
        GUILayout.EndHorizontal();

        GUILayout.BeginHorizontal();
        GUILayout.FlexibleSpace();
        GUILayoutEx.Label("ItemsRecieved", RENSADEXItems.ItemsReceived ? tintOn : tintOff, onShadowColor);
        GUILayoutEx.Label("ItemSetsReceived", RENSADEXItems.ItemSetsReceived ? tintOn : tintOff, onShadowColor);
        GUILayoutEx.Label("PlayerItemsReceived", RENSADEXItems.PlayerItemsReceived ? tintOn : tintOff, onShadowColor);
        GUILayoutEx.Label("OffersReceived", RENSADEXItems.OffersReceived ? tintOn : tintOff, onShadowColor);
        GUILayout.Space(5);
        GUILayout.EndHorizontal();

        GUILayout.BeginHorizontal();
        GUILayout.FlexibleSpace();
        GUILayoutEx.Label("Net.LoggedIn", Net.LoggedIn ? tintOn : tintOff, onShadowColor);
        // Lit when the local player's info id matches the login id held by Net.
        GUILayoutEx.Label("ULPI.id == NLI", User.LocalPlayerInfo.id == Net.LoginId ? tintOn : tintOff, onShadowColor);
        GUILayoutEx.Label("profileUpdated", Game.profileUpdated ? tintOn : tintOff, onShadowColor);
        GUILayoutEx.Label("playerItemsRequested", Game.playerItemsRequested ? tintOn : tintOff, onShadowColor);
        GUILayoutEx.Label("requestingPlayerItems", Game.requestingPlayerItems ? tintOn : tintOff, onShadowColor);
        GUILayoutEx.Label("itemsRequested", Game.itemsRequested ? tintOn : tintOff, onShadowColor);
        GUILayout.Space(5);
        GUILayout.EndHorizontal();

        GUILayout.BeginHorizontal();
        GUILayout.FlexibleSpace();
        GUILayoutEx.Label("AreBPInstancesLoaded", Rulebook.AreBPInstancesLoaded ? tintOn : tintOff, onShadowColor);
        GUILayoutEx.Label("AreRequiredCCResourcesLoaded", AtmoResources.AreResourcesLoaded(Ingame.RequiredCCResourceUsageFlags) ? tintOn : tintOff, onShadowColor);
        // Lit when all four item flags are true, or when waiting for those items is switched off
        // in DebugEx, or when the session is not a live login. Either of the latter two lights it
        // whatever the item flags say.
        GUILayoutEx.Label("RENSADEXStuffReady", (RENSADEXItems.ItemsReceived && RENSADEXItems.ItemSetsReceived && RENSADEXItems.PlayerItemsAreReady && RENSADEXItems.OffersReceived) || !DebugEx.DebugWaitForRENSADEXItems || !Game.LiveLogin ? tintOn : tintOff, onShadowColor);
		GUILayoutEx.Label("EquippedItemsLoaded", RENSADEXItems.EquippedItemsLoaded ? tintOn : tintOff, onShadowColor);
		GUILayoutEx.Label("ShorcutItemsLoaded", Game.shorcutItemsLoaded ? tintOn : tintOff, onShadowColor);
        GUILayoutEx.Label("IsWaitingForResources", Customizer.IsWaitingForResources ? tintOn : tintOff, onShadowColor);
        GUILayout.Space(5);
        GUILayout.EndHorizontal();

        GUILayout.BeginHorizontal();
        GUILayout.FlexibleSpace();
        // The flags label is lit only when AtmoResources reports every resource in the required
        // set as loaded. The same check drives AreRequiredCCResourcesLoaded above.
        GUILayoutEx.Label("RequiredCCResourceUsageFlags: " + Ingame.RequiredCCResourceUsageFlags, AtmoResources.AreResourcesLoaded(Ingame.RequiredCCResourceUsageFlags) ? tintOn : tintOff, onShadowColor);
        GUILayoutEx.Label("Required Resources: " + AtmoResources.RequiredResources, tintOn, onShadowColor);
        GUILayout.Space(5);
        GUILayout.EndHorizontal();
        GUILayout.BeginHorizontal();
        GUILayout.FlexibleSpace();
        GUILayoutEx.Label("Loaded Resources: " + AtmoResources.LoadedFlags, tintOn, onShadowColor);
        GUILayout.Space(5);
        GUILayout.EndHorizontal();

        GUILayout.Space(5);
        GUILayout.EndVertical();
        GUILayout.EndArea();
    }

    /// <summary>
    /// Must run on an awoken MapDebug, because instance is the popup owner. The counts are gathered
    /// once here and are not updated while the popup stays open.
    /// </summary>
    public static void Show()
    {
        // Refresh runs before the popup exists, so OnDialog's first frame already has a filled
        // list and count.
        Refresh();
        Popup.Create(instance, new Popup.Draw(OnDialog));
    }

    /// <summary>
    /// Snapshots the component types under the map root. Both collections are cleared first, so
    /// repeated calls never accumulate old entries.
    /// </summary>
    public static void Refresh()
    {
        // Returns the popup's list to the top, since the rows may have changed.
        scrollPosition = Vector2.zero;

        count.Clear();
        list.Clear();

        // Passing true also collects components on inactive children, so disabled parts of the map
        // are counted too.
        Component[] components = Map.Instance.GetComponentsInChildren(typeof(Component), true);
        foreach (Component component in components)
        {
            Type type = component.GetType();

            // GetType gives the concrete runtime type, so subclasses get their own entries. A type
            // is appended to list only on first sight, which keeps list free of duplicates. For
            // example, three Transforms and one Light yield list [Transform, Light] with counts 3
            // and 1.
            if (!count.ContainsKey(type))
            {
                count[type] = 1;
                list.Add(type);
            }
            else
                count[type]++;
        }

        // Sorting by Compare puts the most common types first. List.Sort is not stable, so types
        // with equal counts may appear in any order.
        list.Sort(Compare);
    }

    /// <summary>
    /// Orders types by descending component count: a smaller count for t1 returns 1, placing t1
    /// later. Both types must be keys in count, which holds for anything Refresh put in list.
    /// </summary>
    public static int Compare(Type t1, Type t2)
    {
        if (count[t1] < count[t2])
            return 1;
        else if (count[t1] > count[t2])
            return -1;

        return 0;
    }

    /// <summary>
    /// Draws the popup for one frame and returns Close when CLOSE is pressed, otherwise None.
    /// </summary>
    public static DialogAction OnDialog(Popup popup)
    {
        DialogAction result = DialogAction.None;

        GUI.skin = Interface.Skin;

        // The popup is centred at half the screen width and 70% of its height. On a 1920×1080
        // screen that is 960×756 at x 480, y 162. The area is recomputed each frame, so it follows
        // resolution changes.
        int width = (int)((float)Screen.width * 0.5f);
        int height = (int)((float)Screen.height * 0.7f);
        popup.area = new Rect(Screen.width / 2 - width / 2, Screen.height / 2 - height / 2, width, height);
        GUILayout.BeginArea(popup.area, "BoxRounded");

        GUILayout.BeginVertical();

        GUILayout.Label("Map Debug:");

        GUILayout.BeginHorizontal();
        GUILayout.Label("floors");
        // Floor and prop counts are read live from Map each frame, unlike the type list below,
        // which comes from the last Refresh.
        GUILayout.Label("" + Map.GetItemCount(MapLayer.floor));
        GUILayout.EndHorizontal();
        GUILayout.BeginHorizontal();
        GUILayout.Label("props");
        GUILayout.Label("" + Map.GetItemCount(MapLayer.prop));
        GUILayout.EndHorizontal();

        GUILayout.Space(10);

        // Feeding the returned offset back into the static field is what keeps the scroll position
        // between frames.
        scrollPosition = GUILayout.BeginScrollView(scrollPosition);

        GUILayoutOption[] nameOption = new GUILayoutOption[] { GUILayout.MinWidth(200) };
        GUILayoutOption[] countOption = new GUILayoutOption[] { GUILayout.MinWidth(50) };

        foreach (Type t in list)
        {
            GUILayout.BeginHorizontal();

            GUILayout.Label(t.Name, nameOption);
            // This count comes from the last Refresh and does not change when components are
            // enabled or disabled.
            GUILayout.Label("" + count[t], countOption);

            // Each button re-queries the map, including inactive children, for every component of
            // this type. It then sets their enabled flag, so components added since Refresh are
            // affected as well.
            if (GUILayout.Button("Enable"))
            {
                foreach (MonoBehaviour mb in Map.Instance.GetComponentsInChildren(t, true))
                    mb.enabled = true;
            }

            if (GUILayout.Button("Disable"))
            {
                foreach (MonoBehaviour mb in Map.Instance.GetComponentsInChildren(t, true))
                    mb.enabled = false;
            }

            GUILayout.FlexibleSpace();
            
            GUILayout.EndHorizontal();
        }

        GUILayout.EndScrollView();

        // A plain button here would only play no sound. GUILayoutEx.Button also passes a sound
        // choice along with the press.
        if (GUILayoutEx.Button("CLOSE", ButtonSound.yes))
            result = DialogAction.Close;

        GUILayout.EndVertical();
        GUILayout.EndArea();

        return result;
    }

    /// <summary>
    /// True only on a mouse-down event whose position lies inside the rect of the control laid out
    /// just before the call. OnGUI runs for several event types each frame, so the event-type test
    /// keeps a single click from acting more than once.
    /// </summary>
    private static bool LastRectClicked()
    {
        // GetLastRect refers to the previous GUILayout control, so the caller must call this
        // directly after the label it wants to test.
        if (!GUILayoutUtility.GetLastRect().Contains(Event.current.mousePosition))
            return false;
        if (Event.current.type != EventType.MouseDown)
            return false;

        return true;
    }
}
