/*
 * Wraps three networking back ends, Unity's built-in networking, Photon and Electroserver, behind
 * one static API, and each member switches on the static Type field. One MonoBehaviour instance,
 * registered in Awake, drives Update every frame. Update polls Request.GetPing for a server
 * timestamp that feeds RENSADEXTime and smooths a local estimate of Photon server time. For Photon
 * and Electroserver it also derives the client or server role from the back end, compares it with
 * the previous frame, and raises connect, join, leave and disconnect events that are forwarded to
 * every MonoBehaviourEx from NetworkViewEx.GetObservedMonoBehaviours. The roles live in _isClient
 * and _isServer, which isClient, isServer and peerType read; shouldBecomeServer, set by
 * InitializeServer, ShouldBecomeServer or the multi-address Connect, decides whether a connected
 * session is kept.
 */
using System;
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

/// <summary>
/// Classes should call methods from this class
/// instead of calling directly methods from UnityEngine.Network or PhotonNetwork classes,
/// to avoid problems where you don't know which synchronization
/// method is currently used.
/// </summary>
public class NetworkEx : MonoBehaviourEx
{
    /// <summary>
    /// Callback type that JoinGame passes unchanged to the Photon or Electroserver join call, one
    /// for success and one for error.
    /// </summary>
    public delegate void JoinGameCallback();

    /// <summary>
    /// Every member reads this on each call, so changing it switches the back end for later calls,
    /// while _isClient, _isServer and lastConnections still hold values derived from the previous
    /// back end until Update runs again.
    /// </summary>
    public static NetType Type = NetType.Photon;
    /// <summary>
    /// Set in Awake; if a second NetworkEx wakes, it replaces the first one here.
    /// </summary>
    private static NetworkEx instance;
    /// <summary>
    /// False is the only value this class gives it. While false, a change of role, or a role that
    /// differs from shouldBecomeServer, ends the session. If it were true, Update would raise
    /// OnBecomeServerEx when a client becomes server.
    /// </summary>
    private static bool ALLOW_HOST_SWITCH = false;




    //  RENSADEX timestamp system - SERVER
    private static long rensadexTimeStamp = 0;
    /// <summary>
    /// Time.realtimeSinceStartup when the last timestamp arrived; RENSADEXTime adds the time
    /// elapsed since then.
    /// </summary>
    private static float rensadexTimeStampReceivedTime = 0;
    /// <summary>
    /// Seconds; stays zero until the first successful request.
    /// </summary>
    private static float rensadexDelay = 0;
    /// <summary>
    /// Realtime at which the pending request was sent, or zero when none is pending. Update only
    /// sends while this is zero, so at most one request is outstanding.
    /// </summary>
    private static float rensadexTimeStampRequestStart = 0;
    /// <summary>
    /// Starts at zero, so the first request goes out on the first Update that has a live login.
    /// </summary>
    private static float nextRensadexTimeStampRequestTime = 0;

    //  Connection System
    private bool wasConnecting;
    /// <summary>
    /// Previous frame's connected value; used only to log transitions.
    /// </summary>
    private bool wasConnected;
    /// <summary>
    /// Deadline set 8 seconds after connecting first becomes true; each new connecting phase sets
    /// it again.
    /// </summary>
    private float connectingTimeOut;

    /// <summary>
    /// Players seen on the previous connected frame, compared with the current list to raise join
    /// and leave events. It is cleared on every frame that is not connected, so after reconnecting
    /// every current player is reported as newly connected.
    /// </summary>
    private List<NetworkPlayerEx> lastConnections = new List<NetworkPlayerEx>();

    /// <summary>
    /// Ping samples whose CountMin, CountMax and CountAverage are reported; Update calls Restore
    /// and ClearHistory after each report and on each frame without a role.
    /// </summary>
    private static Stamp pingStamp = Stamp.New("Ping", Stamp.Type.MinMaxAvg, 0);
    /// <summary>
    /// While there is no role, each frame pushes this 10 seconds ahead. The first report therefore
    /// comes more than 10 seconds after a role is gained, and later reports follow every 30
    /// seconds.
    /// </summary>
    private float nextPingSendTime;
    /// <summary>
    /// While this is non-null, OnGetPingError opens no further outage popup.
    /// </summary>
    private static Popup serverErrorPopup = null;
    private static float lastTimePingErrorAppeared = 0;
    /// <summary>
    /// Failed timestamp requests since the last success, or since the count last reached five; both
    /// reset it to zero.
    /// </summary>
    private static int consecutivePingErrors = 0;

    /// <summary>
    /// Registers this component as the shared instance returned by Instance.
    /// </summary>
    private void Awake()
    {
        instance = this;
    }

    public static NetworkEx Instance
    {
        get { return NetworkEx.instance; }
    }

    /// <summary>
    /// Raw value of the last successful timestamp, in milliseconds since RENSADEXTime divides it by
    /// 1000; zero before the first success.
    /// </summary>
    public static long RENSADEXTimeStamp
    {
        get { return rensadexTimeStamp; }
    }

    public static float RENSADEXDelay
    {
        get { return rensadexDelay; }
    }

    /// <summary>
    /// Makes the next Update send a request, unless one is already pending or there is no live
    /// login; it does not cancel an outstanding request.
    /// </summary>
    public static void ForceRENSADEXTimestampRefresh()
    {
        nextRensadexTimeStampRequestTime = 0;
    }

    /// <summary>
    /// The role this side is meant to take. InitializeServer and ShouldBecomeServer set it true and
    /// the multi-address Connect sets it false. The single-address Connect and Disconnect leave it
    /// as it was.
    /// </summary>
    private static bool shouldBecomeServer = false;
    /// <summary>
    /// Takes the seconds value of rensadexTimeStamp on the first frame that peerType is not
    /// Disconnected, and is zeroed while it is Disconnected.
    /// </summary>
    private static double connectedTime = 0;
    private static double nextNeighborBestConnectedTimeReset = 0;


    /// <summary>
    /// Runs in this order: timestamp polling, then for Photon and Electroserver only the Photon
    /// time smoothing, connection tracking and events, then ping sampling and reporting. Roles are
    /// cleared and recomputed on each run, so isClient and isServer report this pass's result until
    /// the next Update.
    /// </summary>
    private void Update()
    {
        // The success and error handlers both clear the start time and schedule the next request,
        // so polling continues whichever way a request ends.
        if (rensadexTimeStampRequestStart == 0 && Time.realtimeSinceStartup > nextRensadexTimeStampRequestTime && Game.LiveLogin)
        {
            rensadexTimeStampRequestStart = Time.realtimeSinceStartup;
            Request.GetPing(OnGetPingSuccess, OnGetPingError);
        }

        // Unity networking keeps its own roles and events, so everything in this block is for
        // Photon and Electroserver only.
        if (Type != NetType.Unity)
        {
            // These are zeroed on every disconnected frame. The Photon block below then skips its
            // advance step that frame, and if server time is more than 3 seconds from zero it
            // snaps straight to it.
            if (NetworkEx.peerType == NetworkPeerType.Disconnected)
            {
                connectedTime = 0;
                lastPhotonTime = 0;
                lastUpdateTime = 0;
            }
            else if (connectedTime == 0)
            {
                // Until the first timestamp arrives rensadexTimeStamp is zero, so this stays zero
                // and is set again on each frame.
                connectedTime = rensadexTimeStamp / 1000.0;
            }

            if (Type == NetType.Photon)
            {
                // lastPhotonTime is a local estimate of Photon server time. Each frame it moves
                // forward by 90% of the real elapsed time and is then pulled toward the server
                // value; for example, 0.1 s elapsed adds 0.09 s.
                float netTime = Time.realtimeSinceStartup;
                float nextTime = netTime - lastUpdateTime;
                if (lastUpdateTime != 0)
                {
                    float lastWasTooMuch = nextTime * 0.1f; // slow down 10%
                    nextTime -= lastWasTooMuch;
                    lastPhotonTime += nextTime;
                }
                lastUpdateTime = netTime;

                // The target is server time in seconds plus two round trips; for example, 120000
                // ms with a 100 ms round trip gives 120.2 s.
                float realPhotonTime = (float)(PhotonEx.ServerTimeInMilliSeconds / 1000.0);
                realPhotonTime += PhotonEx.RoundTripTime * 2 / 1000f;

                // A gap over 3 seconds in either direction snaps the estimate to the target. A
                // smaller gap with the target ahead closes by 20% per frame, so a 0.5 s gap closes
                // by 0.1 s. An estimate that runs ahead is never pulled back; the 10% slowdown
                // lets the target catch up.
                if (Mathf.Abs(realPhotonTime - lastPhotonTime) > 3.0f)
                {
                    lastPhotonTime = realPhotonTime;
                }
                else if (realPhotonTime > lastPhotonTime)
                {
                    float delta = realPhotonTime - lastPhotonTime;
                    lastPhotonTime += delta * 0.2f;
                }
            }

            // reset best time every N seconds
            if (Time.realtimeSinceStartup > nextNeighborBestConnectedTimeReset)
            {
                nextNeighborBestConnectedTimeReset = Time.realtimeSinceStartup + 5;
            }


            // Process depending on the connection state
            bool connecting = false;
            bool connected = false;
            // Photon only counts as connected once MyActorNr is not -1. Electroserver also
            // requires being in a room and having a player actor number other than -1.
            if (Type == NetType.Photon)
            {
                connecting = PhotonEx.Connecting;
                connected = PhotonEx.Connected && PhotonEx.MyActorNr != -1;
            }
            // Only Photon sets connecting here, so the 8-second timeout below never fires for
            // Electroserver.
            if (Type == NetType.Electroserver)
            {
                connected = Electro.Connected && Electro.InRoom && Electro.player.actorNr != -1;
            }

            // connecting state
            if (connecting)
            {
                if (!wasConnecting)
                {
                    // The deadline is taken only on the frame connecting turns true. Past it, the
                    // branch below disconnects and shows the error on each frame for as long as
                    // Photon still reports Connecting.
                    connectingTimeOut = Time.realtimeSinceStartup + 8f;
                }
                if (Time.realtimeSinceStartup > connectingTimeOut)
                {
                    string msg = "Connecting timeout.";
                    if (Game.NeedsToQuitBrowserToAvoidTimeoutMessages)
                        msg += " You unfortunately need to QUIT and restart your browser to fix this. We apologize for the inconvenience and are working on a better solution for this.";
                    DebugEx.LogError(msg);
                    PhotonEx.Disconnect();
                    Interface.ShowError( msg );
                }
             }
            wasConnecting = connecting;


            // connected 
            bool lastClient = _isClient;
            bool lastServer = _isServer;

            _isClient = false;
            _isServer = false;
            if (connected != wasConnected)
            {
                DebugEx.Log((connected ? "Connected" : "Disconnected") + " at " + Time.realtimeSinceStartup);
            }

            // we are just connected
            if (connected)
            {
                // Server is the default once connected; each back end below then overrides it.
                _isServer = true;
                if (Type == NetType.Photon)
                {
                   _isServer = PhotonEx.IsHost;
                }
                else if (Type == NetType.Electroserver)
                {
                    // The second assignment replaces the first, so on Electroserver the role
                    // equals shouldBecomeServer and the later mismatch check cannot end the
                    // session.
                    _isServer = Electro.IsHost;
                    _isServer = shouldBecomeServer;
                }

                // While connected exactly one role is true; while not connected both stay false.
                _isClient = !_isServer;

                // call connected events
                if (!lastClient && !lastServer)
                {
                    if (!lastClient && _isClient)
                    { 
                        OnConnectedToServerEx(); 
                    }
                    if (!lastServer && _isServer)
                    { 
                        OnServerInitializedEx(); 
                    }
                }

                // clone current connections so they are not modified while calling events
                List < NetworkPlayerEx> currentConnections = new List<NetworkPlayerEx>();
                // List.Contains below compares with NetworkPlayerEx equality, and for Photon and
                // Unity connections builds new wrapper objects on each read, so the join and leave
                // detection depends on how NetworkPlayerEx compares.
                currentConnections.AddRange(connections);

                // a new player connected
                foreach (NetworkPlayerEx player in currentConnections)
                {
                    if (!lastConnections.Contains(player))
                    {
                        OnPlayerConnectedEx(player);

                        // On the server, a newcomer that takes the count above the session's
                        // maxUsers is closed right after its connected event; with maxUsers 4 and
                        // 5 connections, the new player is kicked. Every newcomer in the same
                        // frame is checked against the same total, so all of them are kicked.
                        if (isServer && Net.CurrentSession != null && currentConnections.Count > Net.CurrentSession.maxUsers)
                        {
                            CloseConnection(player, true);
                            DebugEx.LogWarning("Kicking player: " + player.UserName + "(" + player.actorNr + ") cause the server is full. " + currentConnections.Count + "/" + Net.CurrentSession.maxUsers);
                        }
                    }
                }

                // a player disconnected
                foreach (NetworkPlayerEx player in lastConnections)
                {
                    if (!currentConnections.Contains(player))
                    {
                        OnPlayerDisconnectedEx(player);
                    }
                }
                // The snapshot becomes next frame's baseline; it is a separate list, so the two
                // never share edits.
                lastConnections = currentConnections;

                // our side lost the battle (happens on multiple disconnections, or when 1 client leaves)
                if (_isServer != shouldBecomeServer && !ALLOW_HOST_SWITCH)
                {
                    Disconnect();
                    // True here means this side was meant to host but the back end made it a
                    // client; false means it was meant to join but was made host.
                    if (shouldBecomeServer)
                        Interface.ShowError("There was a problem creating the session. Please try again later.");
                    else
                        Interface.ShowError("The host has left the game.");
                }
                else if (Design.IsActive && !Game.DevMode)
                {
                    // Only reached when the role matches shouldBecomeServer. Design mode outside
                    // DevMode ends any multiplayer session.
                    Disconnect();
                    Interface.ShowError("There was a synchronization issue: You should not be able to enter Design mode on multiplayer.");
                }
                else if (isServer && Rulebook.GameState == GameState.Undefined)
                {
                    // Only the server checks the rulebook state; a client with an undefined state
                    // stays connected.
                    Disconnect();
                    Interface.ShowError("There was a synchronization issue: Undefined game state.");
                }
            }
            else
            {
                // cleanup
                lastConnections.Clear();
            }

            // Runs when this side had a role last frame. With host switching off, any role change,
            // including losing the role on disconnection, calls Disconnect and then raises
            // OnDisconnectedFromServerEx.
            if (lastClient || lastServer)
            {
                // With host switching on, a client that becomes server raises OnBecomeServerEx,
                // losing the role raises the disconnect event, and a server that becomes client
                // raises nothing.
                if (ALLOW_HOST_SWITCH)
                {
                    if (lastClient && _isServer)
                    {
                        OnBecomeServerEx();
                    }
                    // if neither client nor server, notify the disconnection
                    else if (!_isClient && !_isServer)
                    {
                        DebugEx.LogWarning("OnDisconnectedFromServerEx");
                        OnDisconnectedFromServerEx();
                    }
                }
                else if (lastClient != _isClient || lastServer != _isServer)
                {
                    DebugEx.LogWarning("Allow Host Switch not allowed. Disconnecting.");
                    Disconnect();

                    DebugEx.LogWarning("OnDisconnectedFromServerEx");
                    OnDisconnectedFromServerEx();
                }
            }






            wasConnected = connected;
        }

        // Disabled each frame; this method calls Restore itself after each report and on each
        // frame without a role.
        pingStamp.allowAutoRestore = false;
        if (isClientOrServer)
        {
            NetworkPlayerEx[] pingTargets = connections;
            // Samples only the first connection's ping, or 0 when there are none. For Photon,
            // GetAveragePing ignores the player and returns the round-trip time.
            int avgPing = pingTargets.Length > 0 ? GetAveragePing(pingTargets[0]) : 0;
            pingStamp.Add(avgPing);
            // Reports at most once every 30 seconds and only with a live login. The v1 field is
            // always the text Photon, and netType carries the actual back-end value.
            if (Time.realtimeSinceStartup > nextPingSendTime && Game.LiveLogin)
            {
                nextPingSendTime = Time.realtimeSinceStartup + 30;

                Hashtable data = new Hashtable();
                data.Add("uid", Net.LoginId);
                data.Add("v1", "Photon");
                data.Add("v2", "Ping");
                data.Add("v3", 0);
                data.Add("type", "session");
                Hashtable props = new Hashtable();
                props.Add("netType", ((int)Type).ToString());
                // The counts are cut to whole numbers and sent as strings.
                props.Add("avg", ((int)pingStamp.CountAverage).ToString());
                props.Add("min", ((int)pingStamp.CountMin).ToString());
                props.Add("max", ((int)pingStamp.CountMax).ToString());
                data.Add("props", props);

                Request.PostEvent(data);

                // Starts a new sampling window after each report.
                pingStamp.Restore();
                pingStamp.ClearHistory();
            }
        }
        else
        {
            // Without a role, each frame moves the next report to 10 seconds from now and adds a
            // zero sample before the Stamp is restored and cleared.
            nextPingSendTime = Time.realtimeSinceStartup + 10.0f;
            pingStamp.Add(0);
            pingStamp.Restore();
            pingStamp.ClearHistory();
        }
    }

    //
    //  Server Ping
    //
    private static void OnGetPingSuccess(long timeStamp)
    {
        // Stores the timestamp together with its local arrival time so RENSADEXTime can
        // extrapolate from it, then clears the pending request, schedules the next one and resets
        // the failure count. A request sent at 100.0 and answered at 100.4 gives a delay of 0.4 s.
        rensadexTimeStamp = timeStamp;
        rensadexTimeStampReceivedTime = Time.realtimeSinceStartup;
        // Round trip of the timestamp request. RENSADEXTime adds half of it to allow for the one-way
        // delay.
        rensadexDelay = Time.realtimeSinceStartup - rensadexTimeStampRequestStart;
        rensadexTimeStampRequestStart = 0;
        nextRensadexTimeStampRequestTime = Time.realtimeSinceStartup + 30;     // once every 30 seconds
        consecutivePingErrors = 0;
    }

    private static void OnGetPingError()
    {
        // Clearing the start time lets Update retry; the retry interval drops from 30 to 5 seconds
        // while requests fail.
        rensadexTimeStampRequestStart = 0;
        nextRensadexTimeStampRequestTime = Time.realtimeSinceStartup + 5;     // once every 5 seconds when error
        consecutivePingErrors++;

        // The fifth failure in a row resets the count and may open the popup. With retries 5
        // seconds apart, that takes about 25 seconds of failures, and the cycle then starts again.
        if (consecutivePingErrors > 4)
        {
            consecutivePingErrors = 0;

            // Skipped only when the build is standalone and in offline mode.
            if (!Game.IsStandAlone || Game.OfflineMode == false)
            {
                // max once a minute
                if (serverErrorPopup == null && Time.realtimeSinceStartup - lastTimePingErrorAppeared >= 60)
                {
                    lastTimePingErrorAppeared = Time.realtimeSinceStartup;

                    string msg = "We are really sorry, but Atmosphir's servers are not available right now due to maintenance issues. We apologize for the inconveniences. Please try again later.";
                    serverErrorPopup = Interface.ShowError(msg);
                }
            }
        }
    }

    /////////////////////////////////////////////////////////////////
    // 
    //      WRAPPED VALUES AND PROPERTIES & METHODS
    /// 


    public static NetworkPlayerEx[] connections
    {
        get
        {
            // Builds a new array on every read: one wrapper per Unity connection, one per Photon
            // actor number, or Electro's own player objects. Any other Type gives an empty array.
            List<NetworkPlayerEx> list = new List<NetworkPlayerEx>();

            if (Type == NetType.Unity)
            {
                foreach (NetworkPlayer np in UnityEngine.Network.connections)
                    list.Add(new NetworkPlayerEx(np));
            }
            else if (Type == NetType.Photon)
            {
                foreach (int actorNumber in PhotonEx.ActorNumbers)
                    list.Add(new NetworkPlayerEx(actorNumber));
            }
            else if (Type == NetType.Electroserver)
            {
                list.AddRange(Electro.connections);
            }

            return list.ToArray();
        }
    }

    /// <summary>
    /// Unity
    /// </summary>
    public static string connectionTesterIP
    {
        // This and the other Unity-only settings below return an empty string, zero or false on
        // other back ends and ignore writes, most of them with a logged warning.
        get
        {
            if (Type != NetType.Unity)
            {
                DebugEx.LogWarning("connectionTesterIP not implemented");
                return string.Empty;
            }
            return UnityEngine.Network.connectionTesterIP;
        }
        set 
        { 
            if (Type != NetType.Unity)
            {
                DebugEx.LogWarning("connectionTesterIP not implemented");
                return;
            }
            UnityEngine.Network.connectionTesterIP = value;
        } 
    }

    /// <summary>
    /// Unity
    /// </summary>
    public static int connectionTesterPort
    {
        get
        {
            if (Type != NetType.Unity)
            {
                DebugEx.LogWarning("connectionTesterPort not implemented");
                return 0;
            }
            return UnityEngine.Network.connectionTesterPort;
        }
        set
        {
            if (Type != NetType.Unity)
            {
                DebugEx.LogWarning("connectionTesterPort not implemented");
                return;
            }
            UnityEngine.Network.connectionTesterPort = value;
        }
    }

    /// <summary>
    /// Unity
    /// </summary>
    public static string incomingPassword
    {
        get 
        { 
            if (Type != NetType.Unity)
            {
                DebugEx.LogWarning("incomingPassword not implemented");
                return string.Empty;
            }
            return UnityEngine.Network.incomingPassword; 
        }
        set 
        { 
            if (Type != NetType.Unity)
            {
                DebugEx.LogWarning("incomingPassword not implemented");
                return;
            }
            UnityEngine.Network.incomingPassword = value; 
        }
    }

    private static bool _isClient = false;
    /// <summary>
    /// For Unity this is Unity's own flag. Otherwise it is the value from the last Update, so it
    /// can trail the back end by a frame.
    /// </summary>
    public static bool isClient
    {
        get 
        { 
            if (Type == NetType.Unity)
            {
                return UnityEngine.Network.isClient;
            }
            return _isClient;
        }
    }

    /// <summary>
    /// For Photon and Electroserver this stays false while connecting, because Update only assigns
    /// a role once connected.
    /// </summary>
    public static bool isClientOrServer
    {
        get
        {
            return isClient || isServer;
        }
    }

    /// <summary>
    /// Unity
    /// </summary>
    public static bool isMessageQueueRunning
    {
        get
        {
            if (Type != NetType.Unity)
            {
                DebugEx.LogWarning("isMessageQueueRunning not implemented");
                return false;
            }
            return UnityEngine.Network.isMessageQueueRunning;
        }
        set
        {
            if (Type != NetType.Unity)
            {
                DebugEx.LogWarning("isMessageQueueRunning not implemented");
                return;
            }
            UnityEngine.Network.isMessageQueueRunning = value;
        }
    }

    private static bool _isServer = false;
    public static bool isServer
    {
        get 
        {
            if (Type == NetType.Unity)
            {
                return UnityEngine.Network.isServer;
            }
            return _isServer;
        }
    }

    /// <summary>
    /// Unity
    /// </summary>
    public static int maxConnections
    {
        get
        {
            if (Type != NetType.Unity)
            {
                DebugEx.LogWarning("maxConnections not implemented");
                return 0;
            }
            return UnityEngine.Network.maxConnections;
        }
        set
        {
            if (Type != NetType.Unity)
            {
                DebugEx.LogWarning("maxConnections not implemented");
                return;
            }
            UnityEngine.Network.maxConnections = value;
        }
    }

    /// <summary>
    /// Unity
    /// </summary>
    public static int minimumAllocatableViewIDs
    {
        get { 
            if (Type != NetType.Unity)
            {
                DebugEx.LogWarning("minimumAllocatableViewIDs not implemented");
                return 0;
            }
            return UnityEngine.Network.minimumAllocatableViewIDs; }
        set { 
            if (Type != NetType.Unity)
            {
                return;
            }
            UnityEngine.Network.minimumAllocatableViewIDs = value; }
    }

    /// <summary>
    /// Unity
    /// </summary>
    public static string natFacilitatorIP
    {
        get
        {
            if (Type != NetType.Unity)
            {
                return string.Empty;
            }
            return UnityEngine.Network.natFacilitatorIP;
        }
        set
        {
            if (Type != NetType.Unity)
            {
                return;
            }
           UnityEngine.Network.natFacilitatorIP = value;
        }
    }

    /// <summary>
    /// Unity
    /// </summary>
    public static int natFacilitatorPort
    {
        get
        {
            if (Type != NetType.Unity)
            {
                return 0;
            }
            return UnityEngine.Network.natFacilitatorPort;
        }
        set
        {
            if (Type != NetType.Unity)
            {
                return;
            }
            UnityEngine.Network.natFacilitatorPort = value;
        }
    }

    /// <summary>
    /// For Photon and Electroserver this combines the back end's Disconnected flag with Update's
    /// roles. A session that is not disconnected but has no role yet reports Connecting.
    /// </summary>
    public static UnityEngine.NetworkPeerType peerType
    {
        get { 
            if (Type == NetType.Photon)
            {
                if (PhotonEx.Disconnected)
                {
                    return NetworkPeerType.Disconnected;
                }
                else if (isServer)
                {
                    return NetworkPeerType.Server;
                }
                else if (isClient)
                {
                    return NetworkPeerType.Client;
                }
                else
                {
                    return NetworkPeerType.Connecting;
                }
            }
            if (Type == NetType.Unity)
            {
                return UnityEngine.Network.peerType;
            }
            if (Type == NetType.Electroserver)
            {
                if (Electro.Disconnected)
                {
                    return NetworkPeerType.Disconnected;
                }
                else if (isServer)
                {
                    return NetworkPeerType.Server;
                }
                else if (isClient)
                {
                    return NetworkPeerType.Client;
                }
                else
                {
                    return NetworkPeerType.Connecting;
                }
            }
                
            DebugEx.LogWarning("peerType not implemented");
            return UnityEngine.NetworkPeerType.Disconnected; }
    }

    /// <summary>
    /// For Photon and Unity this returns a new wrapper on each read. Before Photon assigns an actor
    /// number the wrapper carries MyActorNr as given; AllocateViewID rejects any value below zero.
    /// </summary>
    public static NetworkPlayerEx player
    {
        get {
            if (Type == NetType.Photon)
            {
                return new NetworkPlayerEx(PhotonEx.MyActorNr);
            }
            if (Type == NetType.Unity)
            {
                return new NetworkPlayerEx(UnityEngine.Network.player);
            }
            if (Type == NetType.Electroserver)
            {
                return Electro.player;
            }
            DebugEx.LogWarning("player not implemented");
            return new NetworkPlayerEx(UnityEngine.Network.player);
        }
    }

    /// <summary>
    /// Unity
    /// </summary>
    public static string proxyIP
    {
        get
        {
            if (Type != NetType.Unity)
            {
                return string.Empty;
            }
            return UnityEngine.Network.proxyIP;
        }
        set
        {
            if (Type != NetType.Unity)
            {
                return;
            }
            UnityEngine.Network.proxyIP = value;
        }
    }

    /// <summary>
    /// Unity
    /// </summary>
    public static string proxyPassword
    {
        get
        {
            if (Type != NetType.Unity)
            {
                DebugEx.LogWarning("proxyPassword not implemented");
                return string.Empty;
            }
            return UnityEngine.Network.proxyPassword;
        }
        set
        {
            if (Type != NetType.Unity)
            {
                DebugEx.LogWarning("proxyPassword not implemented");
                return;
            }
            UnityEngine.Network.proxyPassword = value;
        }
    }

    /// <summary>
    /// Unity
    /// </summary>
    public static int proxyPort
    {
        get
        {
            if (Type != NetType.Unity)
            {
                DebugEx.LogWarning("proxyPort not implemented");
                return 0;
            }
            return UnityEngine.Network.proxyPort;
        }
        set
        {
            if (Type != NetType.Unity)
            {
                DebugEx.LogWarning("proxyPort not implemented");
                return;
            }
            UnityEngine.Network.proxyPort = value;
        }
    }

    /// <summary>
    /// Unity
    /// </summary>
    public static float sendRate
    {
        get
        {
            if (Type != NetType.Unity)
            {
                DebugEx.LogWarning("sendRate not implemented");
                return 0;
            }
            return UnityEngine.Network.sendRate;
        }
        set
        {
            if (Type != NetType.Unity)
            {
                DebugEx.LogWarning("sendRate not implemented");
                return;
            }
            UnityEngine.Network.sendRate = value;
        }
    }

    private static float lastPhotonTime = 0;

    /// <summary>
    /// Photon returns raw server time rather than the smoothed lastPhotonTime; Electroserver uses
    /// RENSADEXTime.
    /// </summary>
    public static double time
    {
        get { 
            if (Type == NetType.Photon)
            {
                return PhotonEx.ServerTimeInMilliSeconds / 1000.0;
            }
            if (Type == NetType.Unity)
            {
                return UnityEngine.Network.time;
            }
            if (Type == NetType.Electroserver)
            {
                return RENSADEXTime;
            }
            DebugEx.LogWarning("time not implemented");
            return 0;
        }
    }

    /// <summary>
    /// Extrapolates from the last timestamp: milliseconds turned to seconds, plus the time since it
    /// arrived, plus half the round trip. For example, 1000000 ms received 2 s ago with a 0.4 s
    /// delay gives 1000 + 2 + 0.2 = 1002.2 s. Before any success this is just the time since
    /// startup.
    /// </summary>
    public static double RENSADEXTime
    {
        get 
        { 
            return rensadexTimeStamp / 1000.0 + (Time.realtimeSinceStartup - rensadexTimeStampReceivedTime) + (rensadexDelay * 0.5f);
        }
    }



    /// <summary>
    /// Realtime of the previous Photon smoothing step; zero means the next step only records the
    /// time.
    /// </summary>
    private float lastUpdateTime = 0;

    /// <summary>
    /// Photon round-trip time converted to seconds; every other back end logs a warning and returns
    /// 0.
    /// </summary>
    public static float delay 
    {
        get
        {
            if (Type == NetType.Photon)
            {
                return PhotonEx.RoundTripTime / 1000.0f;
            }
            DebugEx.LogWarning("delay not implemented");
            return 0;
        }
    }

    /// <summary>
    /// Unity
    /// </summary>
    public static bool useNat
    {
        get
        {
            return false;
        }
        set
        {
        }
    }

    /// <summary>
    /// Unity
    /// </summary>
    public static bool useProxy
    {
        get
        {
            if (Type != NetType.Unity)
            {
                DebugEx.LogWarning("useProxy not implemented");
                return false;
            }
            return UnityEngine.Network.useProxy;
        }
        set
        {
            if (Type != NetType.Unity)
            {
                DebugEx.LogWarning("useProxy not implemented");
                return;
            }
            UnityEngine.Network.useProxy = value;
        }
    }

    /// <summary>
    /// Returns the back end's raw flag. Update's idea of connected also requires an actor number
    /// for Photon. Unity logs an error and returns false.
    /// </summary>
    public static bool Connected
    {
        get
        {
            if (Type == NetType.Photon)
            {
                return PhotonEx.Connected;
            }
            else if (Type == NetType.Electroserver)
            {
                return Electro.Connected;
            }

            DebugEx.LogError("Connected not implemented");
            return false;
        }
    }

    public static bool Disconnected
    {
        get
        {
            if (Type == NetType.Photon)
            {
                return PhotonEx.Disconnected;
            }
            else if (Type == NetType.Electroserver)
            {
                return Electro.Disconnected;
            }

            DebugEx.LogError("Disconnected not implemented");
            return false;
        }
    }

    /// <summary>
    /// Counter for non-Unity view IDs. It grows by one per allocation, starting at 1, and nothing
    /// in this class resets it, not even Disconnect.
    /// </summary>
    private static int lastAllocatedViewID = 0;
    public static NetworkViewIDEx AllocateViewID()
    {
        if (Type != NetType.Unity)
        {
            // An actor number below zero means there is no player yet; allocation then returns
            // unassigned without using a number.
            int actorID = player.actorNr;
            if (actorID < 0)
            {
                DebugEx.LogError("Cannot AllocateViewID if you don't have a player yet (probably disconnected)");
                return NetworkViewIDEx.unassigned;
            }

            lastAllocatedViewID++;
            return new NetworkViewIDEx(lastAllocatedViewID, actorID);
        }
        return new NetworkViewIDEx(UnityEngine.Network.AllocateViewID());
    }

    private static List<int> allocatedSceneViewIDs = new List<int>();
    /// <summary>
    /// Scene IDs are created with actor -1, and each id can be allocated only once because nothing
    /// in this class clears the list; asking again, even after reconnecting, fails. Under Unity
    /// networking this always fails.
    /// </summary>
    public static NetworkViewIDEx AllocateSceneViewID(int id)
    {
        if (Type != NetType.Unity)
        {
            if (allocatedSceneViewIDs.Contains(id))
            {
                DebugEx.LogError("Scene ViewID already allocated! " + id);
                return NetworkViewIDEx.unassigned;
            }

            allocatedSceneViewIDs.Add(id);
            return new NetworkViewIDEx(id, -1);
        }
        DebugEx.LogError("Cannot AllocateSceneViewID without using Photon");
        return NetworkViewIDEx.unassigned;
    }

    /// <summary>
    /// sendDisconnectionNotification only reaches Unity networking; Electroserver instead sends a
    /// disconnect message through Net.
    /// </summary>
    public static void CloseConnection(NetworkPlayerEx target, bool sendDisconnectionNotification)
    {
        if (Type == NetType.Photon)
        {
            PhotonEx.CloseConnection(target.actorNr);
        }
        else if (Type == NetType.Unity)
        {
            UnityEngine.Network.CloseConnection(target.np, sendDisconnectionNotification);
        }
        else if (Type == NetType.Electroserver)
        {
            Net.SendDisconnnectMessage(target);
        }
        else
        {
            DebugEx.LogWarning("close connection not implemented");
        }
    }

    public static NetworkConnectionError Connect(string IP, int remotePort)
    {
        if (Type != NetType.Unity)
        {
            return Connect(IP, remotePort, string.Empty);
        }
        return UnityEngine.Network.Connect(IP, remotePort );
    }

    /// <summary>
    /// Clears shouldBecomeServer, then tries the addresses in order and stops at the first whose
    /// call returns NoError. An empty array returns ConnectionFailed.
    /// </summary>
    public static NetworkConnectionError Connect(string[] IPs, int remotePort)
    {
        if (Type != NetType.Unity)
        {
            shouldBecomeServer = false;
            for (int i = 0; i < IPs.Length; ++i)
            {
                if (Connect(IPs[i], remotePort, string.Empty) == NetworkConnectionError.NoError)
                {
                    return NetworkConnectionError.NoError;
                }
            }
            return NetworkConnectionError.ConnectionFailed;
        }

        return UnityEngine.Network.Connect(IPs, remotePort);
    }

    public static NetworkConnectionError Connect(string IP, int remotePort, string password)
    {
        if (Type == NetType.Photon)
        {
            // Refuses to start unless Photon reports Disconnected, so a second call during a
            // connect attempt fails.
            if (!PhotonEx.Disconnected)
            {
                return NetworkConnectionError.ConnectionFailed;
            }

            // The address is passed as text in the form IP:port, such as IP and 5055 giving
            // IP:5055; the password is not used by Photon or Electroserver.
            if (!PhotonEx.Connect(IP + ":" + remotePort))
            {
                return NetworkConnectionError.ConnectionFailed;
            }

            return NetworkConnectionError.NoError;
        }
        else if (Type == NetType.Unity)
        {
            return UnityEngine.Network.Connect(IP, remotePort, password);
        }
        else if (Type == NetType.Electroserver)
        {
            if (!Electro.Connect(IP + ":" + remotePort))
            {
                return NetworkConnectionError.ConnectionFailed;
            }

            return NetworkConnectionError.NoError;
        }

        DebugEx.LogWarning("Connect not implemented");
        return NetworkConnectionError.ConnectionFailed;
    }

    /// <summary>
    /// Returns whatever the back end's JoinGame returns. Under Unity networking it logs an error
    /// and returns false without calling either callback.
    /// </summary>
    public static bool JoinGame(string gameName, JoinGameCallback successCallBack, JoinGameCallback errorCallBack)
    {
        DebugEx.Log("JoinGame " + gameName);
        if (Type == NetType.Photon)
        {
            return PhotonEx.JoinGame(gameName, successCallBack, errorCallBack);
        }
        else if (Type == NetType.Electroserver)
        {
            return Electro.JoinGame(gameName, successCallBack, errorCallBack);
        }

        DebugEx.LogError("JoinGame not implemented");
        return false;
    }

    /// <summary>
    /// Unity
    /// </summary>
    public static void Destroy(GameObject gameObject)
    {
        if (Type != NetType.Unity)
        {
            DebugEx.LogError("Destroy should not be called without using Unity Networking");
            return;
        }
        UnityEngine.Network.Destroy(gameObject);
    }

    /// <summary>
    /// Unity
    /// </summary>
    public static void Destroy(NetworkViewIDEx viewID)
    {
        if (Type != NetType.Unity)
        {
            DebugEx.LogError("Destroy should not be called without using Unity Networking");
            return;
        }
        UnityEngine.Network.Destroy(viewID.nvid);
    }

    /// <summary>
    /// Outside Unity, gathers every NetInstance under Net.Instance, inactive ones included, whose
    /// requester equals playerID, then destroys each one.
    /// </summary>
    public static void DestroyPlayerObjects(NetworkPlayerEx playerID)
    {
        if (Type != NetType.Unity)
        {
            DebugEx.Log("DestroyPlayerObjects: " + playerID);
            List<NetInstance> instances = new List<NetInstance>();
            foreach (NetInstance ni in Net.Instance.GetComponentsInChildren<NetInstance>(true))
            {
                if (ni.requester == playerID)
                {
                    instances.Add(ni);
                }
            }

            foreach (NetInstance ni in instances)
            {
                ni.Destroy(true);
            }
            return;
        }
        UnityEngine.Network.DestroyPlayerObjects(playerID.np);
    }

    /// <summary>
    /// Clears NetworkPlayerEx sync data and view ID descriptions first, for every Type. It leaves
    /// shouldBecomeServer and the role fields alone; Update clears the roles on its next run.
    /// </summary>
    public static void Disconnect()
    {
        NetworkPlayerEx.ClearSyncData();
        NetworkViewIDEx.ClearDescriptions();
        if (Type == NetType.Photon)
        {
            PhotonEx.Disconnect();
        }
        else if (Type == NetType.Unity)
        {
            UnityEngine.Network.Disconnect();
        }
        else if (Type == NetType.Electroserver)
        {
            Electro.Disconnect();
        }
        else
        {
            DebugEx.LogWarning("Disconnect not implemented");
        }
    }

    /// <summary>
    /// Unity
    /// </summary>
    public static void Disconnect(int timeout)
    {
        if (Type != NetType.Unity)
        {
            DebugEx.LogWarning("Disconnect by timeout not implemented");
            return;
        }
        UnityEngine.Network.Disconnect(timeout);
    }

    /// <summary>
    /// Photon returns its round-trip time for any player. Electroserver scales Net.GetPing by 100,
    /// so 0.35 becomes 35.
    /// </summary>
    public static int GetAveragePing(NetworkPlayerEx p)
    {
        if (Type == NetType.Photon)
        {
            return PhotonEx.RoundTripTime;
        }
        if (Type == NetType.Unity)
        {
            return UnityEngine.Network.GetAveragePing(player.np);
        }
        if (Type == NetType.Electroserver)
        {
            return (int)(Net.GetPing(p) * 100);
        }
        DebugEx.LogWarning("GetAveragePing not implemented");
        return 0;
    }

    /// <summary>
    /// Follows the same rules per back end as GetAveragePing.
    /// </summary>
    public static int GetLastPing(NetworkPlayerEx p)
    {
        if (Type == NetType.Photon)
        {
            return PhotonEx.RoundTripTime;
        }
        if (Type == NetType.Unity)
        {
            return UnityEngine.Network.GetLastPing(player.np); 
        }
        if (Type == NetType.Electroserver)
        {
            return (int)(Net.GetPing(p) * 100);
        }
        DebugEx.LogWarning("GetLastPing not implemented");
        return 0;
    }

    /// <summary>
    /// Unity
    /// </summary>
    public static bool HavePublicAddress()
    {
        if (Type != NetType.Unity)
        {
            DebugEx.LogWarning("HavePublicAddress not implemented");
            return false;
        }
        return UnityEngine.Network.HavePublicAddress();
    }

    /// <summary>
    /// Unity
    /// </summary>
    public static void InitializeSecurity()
    {
        if (Type != NetType.Unity)
        {
            DebugEx.LogWarning("InitializeSecurity not implemented");
            return;
        }
        UnityEngine.Network.InitializeSecurity();
    }

    /// <summary>
    /// Marks this side as the intended host without connecting. On Photon, Update then ends the
    /// session if the back end makes this side a client.
    /// </summary>
    public static void ShouldBecomeServer()
    {
        DebugEx.LogWarning("It should become the server");
        shouldBecomeServer = true;
    }

    /// <summary>
    /// Sets shouldBecomeServer before connecting, for every Type. Unity is given one connection
    /// fewer, so 8 becomes 7. Photon and Electroserver connect to ipPort as a client would, and the
    /// host role only appears later through Update.
    /// </summary>
    public static NetworkConnectionError InitializeServer(int connections, int listenPort, string ipPort)
    {
        shouldBecomeServer = true;
        if (Type == NetType.Unity)
        {
            return UnityEngine.Network.InitializeServer(connections - 1, listenPort, true);
        }
        else if (Type == NetType.Photon)
        {
            if (!PhotonEx.Connect(ipPort))
            {
                return NetworkConnectionError.ConnectionFailed;
            }

            return NetworkConnectionError.NoError;
        }
        else if (Type == NetType.Electroserver)
        {
            if (!Electro.Connect(ipPort))
            {
                return NetworkConnectionError.ConnectionFailed;
            }

            return NetworkConnectionError.NoError;
        }
        DebugEx.LogWarning("InitializeServer not implemented");
        return NetworkConnectionError.ConnectionFailed;
    }

    /// <summary>
    /// Unity
    /// </summary>
    public static UnityEngine.Object Instantiate(UnityEngine.Object prefab, Vector3 position, Quaternion rotation, int group)
    {
        if (Type != NetType.Unity)
        {
            DebugEx.LogError("Instantiate cannot be used using Photon");
            return null;
        }
        return UnityEngine.Network.Instantiate(prefab, position, rotation, group);
    }

    /// <summary>
    /// Outside Unity, removes the packages kept for that player through
    /// Packages.RemovePackagesFrom.
    /// </summary>
    public static void RemoveRPCs(NetworkPlayerEx playerID)
    {
        if (Type == NetType.Unity)
        {
            UnityEngine.Network.RemoveRPCs(playerID.np);
            return;
        }

        Packages.RemovePackagesFrom(playerID);
    }

    /// <summary>
    /// Unity
    /// </summary>
    public static void RemoveRPCs(NetworkViewIDEx viewID)
    {
        if (Type != NetType.Unity)
        {
            DebugEx.LogError("RemoveRPCs cannot be used without Unity Networking");
            return;
        }
        UnityEngine.Network.RemoveRPCs(viewID.nvid);
    }

    /// <summary>
    /// Unity
    /// </summary>
    public static void RemoveRPCs(NetworkPlayerEx playerID, int group)
    {
        if (Type != NetType.Unity)
        {
            DebugEx.LogError("RemoveRPCs cannot be used without Unity Networking");
            return;
        }
        UnityEngine.Network.RemoveRPCs(playerID.np, group);
    }

    /// <summary>
    /// Unity
    /// </summary>
    public static void RemoveRPCsInGroup(int group)
    {
        if (Type != NetType.Unity)
        {
            DebugEx.LogError("RemoveRPCsInGroup cannot be used without Unity Networking");
            return;
        }
        UnityEngine.Network.RemoveRPCsInGroup(group);
    }


    /// <summary>
    /// Unity
    /// </summary>
    public static void SetLevelPrefix(int prefix)
    {
        if (Type != NetType.Unity)
        {
            DebugEx.LogError("SetLevelPrefix cannot be used without Unity Networking");
            return;
        }
        UnityEngine.Network.SetLevelPrefix(prefix);
    }

    /// <summary>
    /// Outside Unity the group is cast to byte, so only 0 to 255 keep their value; 256 becomes 0.
    /// </summary>
    public static void SetReceivingEnabled(NetworkPlayerEx player, int group, bool enabled)
    {
        if (Type == NetType.Unity)
        {
            UnityEngine.Network.SetReceivingEnabled(player.np, group, enabled);
            return;
        }

        Packages.SetReceivingEnabled(player, (byte)group, enabled);
    }

    /// <summary>
    /// Unity
    /// </summary>
    public static void SetSendingEnabled(int group, bool enabled)
    {
        if (Type != NetType.Unity)
        {
            return;
        }
        UnityEngine.Network.SetSendingEnabled(group, enabled);
    }

    /// <summary>
    /// Unity
    /// </summary>
    public static void SetSendingEnabled(NetworkPlayerEx player, int group, bool enabled)
    {
        if (Type != NetType.Unity)
        {
            return;
        }
        UnityEngine.Network.SetSendingEnabled(player.np, group, enabled);
    }

    /// <summary>
    /// Unity
    /// </summary>
    public static bool CanTestConnection()
    {
        // True only for Unity networking, where the tester settings above are active.
        return Type == NetType.Unity;
    }

    /// <summary>
    /// Unity
    /// </summary>
    public static ConnectionTesterStatus TestConnection()
    {
        if (Type != NetType.Unity)
        {
            return UnityEngine.Network.TestConnection(false);
        }
        return UnityEngine.Network.TestConnection();
    }

    /// <summary>
    /// Unity
    /// </summary>
    public static ConnectionTesterStatus TestConnection(bool forceTest)
    {
        // Other back ends get Error without running a test.
        if (Type != NetType.Unity)
        {
            return ConnectionTesterStatus.Error;
        }
        return UnityEngine.Network.TestConnection(forceTest);
    }

    /// <summary>
    /// Unity
    /// </summary>
    public static ConnectionTesterStatus TestConnectionNAT()
    {
        if (Type != NetType.Unity)
        {
            DebugEx.LogWarning("TestConnectionNAT not implemented");
            return ConnectionTesterStatus.Error;
        }
        return UnityEngine.Network.TestConnectionNAT();
    }

    /*** events ***/
    public override void OnPlayerConnectedEx(NetworkPlayerEx player)
    {
        // Each event handler below does nothing under Unity networking. Otherwise it logs the
        // event and forwards it to every observed MonoBehaviourEx; Update raises all of them
        // except OnFailedToConnectEx.
        if (Type == NetType.Unity) return;
        DebugEx.Log("OnPlayerConnectedEx " + player);

        // The receiver list is fetched again for each event, so it reflects whichever behaviours
        // are observed at that moment.
        MonoBehaviourEx[] observedList = NetworkViewEx.GetObservedMonoBehaviours();
        foreach (MonoBehaviourEx mb in observedList)
        {
            mb.OnPlayerConnectedEx(player);
        }
    }

    public override void OnPlayerDisconnectedEx(NetworkPlayerEx player)
    {
        if (Type == NetType.Unity) return;
        DebugEx.Log("OnPlayerDisconnectedEx " + player);

        MonoBehaviourEx[] observedList = NetworkViewEx.GetObservedMonoBehaviours();
        foreach (MonoBehaviourEx mb in observedList)
        {
            mb.OnPlayerDisconnectedEx(player);
        }
    }

    public override void OnServerInitializedEx()
    {
        if (Type == NetType.Unity) return;
        DebugEx.Log("OnServerInitializedEx");

        MonoBehaviourEx[] observedList = NetworkViewEx.GetObservedMonoBehaviours();
        foreach (MonoBehaviourEx mb in observedList)
        {
            mb.OnServerInitializedEx();
        }
    }

    public override void OnConnectedToServerEx()
    {
        if (Type == NetType.Unity) return;
        DebugEx.Log("OnConnectedToServerEx");

        MonoBehaviourEx[] observedList = NetworkViewEx.GetObservedMonoBehaviours();
        foreach (MonoBehaviourEx mb in observedList)
        {
            mb.OnConnectedToServerEx();
        }
    }

    public override void OnBecomeServerEx()
    {
        if (Type == NetType.Unity) return;
        DebugEx.Log("OnBecomeServerEx");

        MonoBehaviourEx[] observedList = NetworkViewEx.GetObservedMonoBehaviours();
        foreach (MonoBehaviourEx mb in observedList)
        {
            mb.OnBecomeServerEx();
        }
    }

    public override void OnDisconnectedFromServerEx()
    {
        if (Type == NetType.Unity) return;
        DebugEx.Log("OnDisconnectedFromServerEx");

        MonoBehaviourEx[] observedList = NetworkViewEx.GetObservedMonoBehaviours();
        foreach (MonoBehaviourEx mb in observedList)
        {
            mb.OnDisconnectedFromServerEx();
        }
    }

    /// <summary>
    /// Forwards the connection error unchanged to each observed behaviour; nothing in this class
    /// calls it.
    /// </summary>
    public override void OnFailedToConnectEx(NetworkConnectionError error)
    {
        if (Type == NetType.Unity) return;
        DebugEx.Log("OnFailedToConnectEx");

        MonoBehaviourEx[] observedList = NetworkViewEx.GetObservedMonoBehaviours();
        foreach (MonoBehaviourEx mb in observedList)
        {
            mb.OnFailedToConnectEx(error);
        }
    }
}
