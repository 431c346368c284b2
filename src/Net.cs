/*
 * Central networking hub: one scene instance owns the RPC network view and drives connection
 * tests, server creation, joining, session registration, hello-based timeouts and disconnection.
 * Networked objects are spawned through Instantiate. It takes view IDs from a local pool, which
 * the server can top up, and announces the spawn to peers through batched NI RPCs or the compact
 * LI RPC. Receivers rebuild the object and bind the same IDs in sorted NetworkView order. Nearly
 * all state is static, so Awake must run before anything that touches instance or rpcNV. Around a
 * join, receiving is switched off until remote NetInstances and fresh reliable views arrive.
 * Sounds, remote messages, pings and debug flags travel over the same RPC view.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

using UnityEngine;

/// <summary>
/// Only the first instance to run Awake is kept; static accessors such as Players or VeryLowPing
/// read fields through instance and throw a NullReferenceException until that has happened.
/// </summary>
public class Net : MonoBehaviourEx {

	public const int MAX_RETRIES = 5;

	// NOTE: All our RPCs are using group 3. Group 0 and 1 are reserved by unity.

	// LOGIN & SESSION
	private static MapInfo loginMap;
	
	// SINGLETON
	
	private static Net instance;
	/// <summary>
	/// Network view that every RPC in this class goes through; Awake creates it from this component
	/// and puts it in group 3.
	/// </summary>
	private static NetworkViewEx rpcNV;

	/// <summary>
	/// Recomputed at the start of every Update from NetworkEx.isServer, so the disconnect callback
	/// can still tell whether this peer had been hosting.
	/// </summary>
	private static bool wasServer = false;

	/// <summary>
	/// Snapshot of NetworkEx.connections refreshed once per Update; NetworkGUI iterates this copy
	/// when listing peers in dev mode.
	/// </summary>
	private static NetworkPlayerEx[] connections = null;
	
	/// <summary>
	/// Master server host entries that NetworkGUI lists when UseMasterServerSessions is true;
	/// otherwise sessionData is listed.
	/// </summary>
	public static HostData[] hostData;

	/// <summary>
	/// When true, NetworkGUI draws TesterGUI under the server list.
	/// </summary>
	public bool showTesterGUI = false;
	public bool filterNATHosts = false;
	/// <summary>
	/// Lets TesterGUI run the NAT probe only once after a blocked-port result; the Retest button
	/// clears it.
	/// </summary>
	public bool doneProbingPublicIP = false;
	/// <summary>
	/// Latest result polled by TesterGUI on every GUI pass.
	/// </summary>
	public ConnectionTesterStatus natCapable;
	
	
	/// <summary>
	/// Last ID obtained fresh from NetworkEx.AllocateViewID; reused IDs never update it. Update
	/// parses its text to detect exhaustion, and ResetIDs returns it to unassigned.
	/// </summary>
	private static NetworkViewIDEx lastAllocatedViewID;

	/// <summary>
	/// Containers that OrganizeGameObject parents spawned objects under, and that NetPlayers, Teams
	/// and NetTeams search.
	/// </summary>
	public GameObject players;
	public GameObject playerCharacters;
	public GameObject enemyCharacters;
	public GameObject others;
	public GameObject teams;

	/// <summary>
	/// When true, Connect and OnSessionCreated replace any given room name with "game" followed by
	/// the session id; session 42 therefore uses room game42.
	/// </summary>
	public static bool USE_SESSION_ID_FOR_ROOM_NAME = true; // DEBUG???

	/// <summary>
	/// Ping thresholds exposed through VeryLowPing, LowPing and MediumPing; public fields on the
	/// scene instance, so they are set on the component.
	/// </summary>
	public int veryLowPing = 50;
	public int lowPing = 120;
	public int mediumPing = 250;

	/// <summary>
	/// Login-screen intent: whether to join or create a session, plus the session, mode, map and
	/// map session chosen there, kept until the flow that reads them runs.
	/// </summary>
	private static bool loginJoinSession = false;
	private static bool loginCreateSession = false;
	private static SessionInfo loginSession = new SessionInfo();
	private static int loginCreateMode = 0;
	private static MapSessionInfo loginMapSession = new MapSessionInfo();
	
	/// <summary>
	/// Only ever written through the CurrentSession property, whose setter closes the old session
	/// when null is assigned.
	/// </summary>
	private static SessionInfo currentSession = null;

	/// <summary>
	/// Human-readable progress of BeginNetworkTest, returned by NetworkTestStatus.
	/// </summary>
	private static string testStatus = "not started";
	/// <summary>
	/// Guards BeginNetworkTest against a second run; while true, the server, connect and disconnect
	/// callbacks return at once so the temporary test server does not start a game.
	/// </summary>
	private static bool testingConnection = false;
	
	/// <summary>
	/// Name copied into connectedHost by RegisterHost; InitializeServer and OnSessionCreated set
	/// it.
	/// </summary>
	private static string hostGameName = "Testing";
	
	// HOSTS
	
	public static string connectedHost = string.Empty;
	public static long currentHostSession = -1;
	/// <summary>
	/// Game type string used both to register with the master server and to request its host list,
	/// so OnServerRegisteredOnMasterServer can find this host's own entry.
	/// </summary>
	public static string HOST_GAME_TYPE = "Atmosphir";
	
	/// <summary>
	/// Master server address and ports that UpdateMasterServerConfig copies into MasterServer and
	/// NetworkEx on the Unity backend.
	/// </summary>
	private static string masterServerIp = string.Empty;
	public static int MasterServerPort = 25000;
	public static int NatFacilitatorPort = 50000;
	public static int ConnectionTesterPort = 55000;
	
	/// <summary>
	/// Earliest time a client may resend Net_MaxAllocatedIDReached; keeps it to one send every 10
	/// seconds.
	/// </summary>
	private static float nextMaxAllocatedIDReachedSendTime = 0;
	/// <summary>
	/// Earliest time Update may send another Net_InvalidateAllStreamDatas request after a missing
	/// initial state is flagged.
	/// </summary>
	private static float nextInitialStateRequestTime = 0;

	/// <summary>
	/// While hosting, Update calls RegisterHost whenever more than this many seconds have passed
	/// since registerHostTime.
	/// </summary>
	private static float registerHostFrequency = 10;
	private static float registerHostTime = 0; // DEBUG???
	

	/// <summary>
	/// Dev overlay flag, true only while Z and M are held in dev mode.
	/// </summary>
	private static bool showHelloMessageInfo = false;
	/// <summary>
	/// Set by Update when this peer's own hello is overdue; OnGUI then shows the red warning.
	/// </summary>
	private static bool showConnectionProblem = false;

	/// <summary>
	/// Hello timestamps on the realtime clock; lastHelloMineReceivedTime is the one Update compares
	/// against its 5 and 20 second limits.
	/// </summary>
	public static float lastHelloSendTime = 0;
	public static float lastHelloReceivedTime = 0;
	public static float lastHelloMineReceivedTime = 0;

	// CONNECTION
	private static string ip = "127.0.0.1";
	/// <summary>
	/// Index chosen in the game mode combo boxes; NetworkGUI uses it to index
	/// Lobby.availableGameModes.
	/// </summary>
	public static int selectedGameMode = 0;
	/// <summary>
	/// Chooses whether NetworkGUI lists master server hosts or sessions from the session service.
	/// </summary>
	public static bool UseMasterServerSessions = false;
	/// <summary>
	/// False while a server or session is still being set up; the join, create and disconnect
	/// callbacks set it back to true.
	/// </summary>
	private static bool isReady = true; // DEBUG???

	/// <summary>
	/// Counts OnFailedToConnectEx calls so each logged failure carries a running number.
	/// </summary>
	public static int onFailedToConnectCount = 0;
	
	// RPCs
	
	[RPC] // DEBUG???
	public static void Net_NPI(string userName, NetworkMessageInfo info) {
		// Plain Unity RPC entry point; it wraps the message info and forwards to the extended
		// overload, the pattern every RPC pair below follows.
		Net_NPI(userName, new NetworkMessageInfoEx(info));
	}
	
	[RPCEx]
	public static void Net_NPI(string userName, NetworkMessageInfoEx info) {
		NetworkPlayerEx info_sender = info.sender;
		// Names are only recorded for remote players.
		if (IsMe(info_sender))
			return;
		NetworkPlayerSyncData npsd = info_sender.SyncData;
		npsd.userName = userName;
		info_sender.SyncData = npsd;
	}
	
	// IDS
	
	public static bool REUSE_IDS = NetworkEx.Type==NetType.Unity;
	
	/// <summary>
	/// When true, clients do not allocate IDs themselves: they draw from IDs the server sends five
	/// at a time, and ownership becomes membership of allocatedIDsTable.
	/// </summary>
	public static bool SERVER_HANDLES_IDS = false;
	
	/// <summary>
	/// allocatedIDs and allocatedIDsTable hold the same in-use IDs, list for counting and table for
	/// lookup; unusedIDs is the pool AllocateViewID draws from first.
	/// </summary>
	private static Hashtable allocatedIDsTable = new Hashtable();
	private static List<NetworkViewIDEx> allocatedIDs = new List<NetworkViewIDEx>();
	private static List<NetworkViewIDEx> unusedIDs = new List<NetworkViewIDEx>();
	/// <summary>
	/// Server-side record of which IDs were handed to each client, so RemoveClientIDs can return
	/// them to the pool when that client leaves.
	/// </summary>
	private static Dictionary<NetworkPlayerEx, List<NetworkViewIDEx>> clientsIDs = new Dictionary<NetworkPlayerEx, List<NetworkViewIDEx>>();
	/// <summary>
	/// Clients with SERVER_HANDLES_IDS ask the server for more IDs whenever fewer than this many
	/// are pooled.
	/// </summary>
	private static int MIN_UNUSED_IDS = 50; // DEBUG???

	// INSTANTIATE
	
	private static float nextRequestIDsTime = 0;
	/// <summary>
	/// Timing stamp wrapped around each networked Instantiate call.
	/// </summary>
	private static Stamp instantiateStamp = Stamp.New("Net.Instantiate", true);

	private static bool LOG_IDS_TRAFFIC = false; // Logs the ID amounts reveived for each NI
	
	/// <summary>
	/// Per-sender buffer of view IDs between an NI1 that opens it and the NI3 that consumes and
	/// removes it.
	/// </summary>
	private static Dictionary<NetworkPlayerEx, List<NetworkViewIDEx> > instantiateCache = new Dictionary<NetworkPlayerEx, List<NetworkViewIDEx> >();

	/// <summary>
	/// Rate-limits the "viewID not found" warning in ND to one per 0.1 seconds.
	/// </summary>
	private static float lastNetDestroyWarningTime = 0; // DEBUG???
	
	// TRAFFIC MANAGER
	
	private static bool wasSendingDisabledOnThisFrame = false;
	
	// NAT & PUBLIC IP HOSTS
	
	public static string publicIp = string.Empty;
	/// <summary>
	/// Session list shown by NetworkGUI and exposed as SessionList; OnConnectedToServerEx clears
	/// it.
	/// </summary>
	public static SessionInfo[] sessionData = null;

	/// <summary>
	/// Makes OnServerInitializedEx set isReady at once in dev mode; NetworkGUI's Start Server
	/// button sets it and it is cleared once used.
	/// </summary>
	public static bool forceIsReadyRequest = false; // DEBUG???
	
	// RECEIVING
	
	private static bool isReceivingEnabled = true;
	
	// RECREATE REALIABLE
	
	private static Dictionary<NetworkPlayerEx, int> recreateNVcount = new Dictionary<NetworkPlayerEx, int>();
	
	// NETWORK VIEW MANAGER
	
	private static bool findObserverInChildrenWarnsIfNull = true;
	/// <summary>
	/// When true, EnsureObserverdByNetworkView logs an error for a found view that already has an
	/// ID.
	/// </summary>
	public static bool warnWhenNetworkViewFound = true; // DEBUG???
	
	// SOUNDS
	
	private static Dictionary<string, AudioClip> sounds = new Dictionary<string, AudioClip>();
	
	// CONNECTION TEST & SERVER CREATION TEST
	
	private static ConnectionTesterStatus cts = ConnectionTesterStatus.Undetermined;
	private static ConnectionTesterStatus ctsNAT = ConnectionTesterStatus.Undetermined;
	private static NetworkConnectionError nce = NetworkConnectionError.NoError;
	/// <summary>
	/// Keep a second copy of each coroutine from running; NetInfoDialog clears them before
	/// restarting.
	/// </summary>
	private static bool runningTestConnection = false;
	private static bool runningNatTestConnection = false;


	// DEBUG
	private static float nextServerSendTime = 0;
	private static float nextServerDisconnectTime = 0;
	
	// PING

	private static float nextRefreshPingTime = 0;
	/// <summary>
	/// Half round-trip time per peer, filled by Net_PingResponse and read by GetPing.
	/// </summary>
	private static Dictionary<NetworkPlayerEx, float> playerPing = new Dictionary<NetworkPlayerEx, float>();

	// DEBUG
	private static bool RECREATE_NV {
		// Debug switches read live from DebugEx.Instance, so they can change at runtime, also
		// through Net_SendDebugFlagBool.
		get {return DebugEx.Instance.debugRecreateNetworkViews;}
	}
	
	private static bool CHANGE_SENDING_AND_RECEIVING {
		get { return DebugEx.Instance.debugChangeSendingAndReceiving;}
	}
	
	private static bool CHANGE_SERVER_RECEIVING {
		get { return DebugEx.Instance.debugChangeServerReceiving;}
	}
	
	// PROPERTIES

	public static int VeryLowPing { get { return instance.veryLowPing; } }

	public static int LowPing { get { return instance.lowPing; } }

	public static int MediumPing { get { return instance.mediumPing; } }

	/// <summary>
	/// The setter strips newlines and only pushes the name to the character and NetPlayer when the
	/// cleaned value differs from the stored one.
	/// </summary>
	public static string LoginName {
		get { return Login.username; }

		set {
			string name = value.Replace("\n", string.Empty);
			if (name != Login.username) {
				Login.username = name;
				ApplyLoginName();
			}
		}
	}
	
	public static string LoginPassword {
		get { return Login.password; }
		
		set {
			// Newlines are stripped the same way; no other state depends on the password.
			string pass = value.Replace("\n", string.Empty);
			if (pass != Login.password) {
				Login.password = pass;
			}
		}
	}
	
	public static long LoginId {
		get { return Login.loginId; }
		
		set {
			Login.loginId = value;
			// Every assignment is logged as a warning.
			DebugEx.LogWarning("*** LoginId = " + value);
		}
    }

    public static bool LoggedIn {
        get {
            // A session counts as logged in only with a non-empty security token and a positive
            // login id; zero or negative ids count as logged out.
            return !String.IsNullOrEmpty(Request.SecurityToken) && LoginId > 0;
        }
    }

	/// <summary>
	/// Copies LoginName onto the nickname label of the last spawned character and onto the local
	/// NetPlayer; either step is skipped when that object does not exist.
	/// </summary>
	public static void ApplyLoginName() {
		// Apply name to current character.
		GameObject lastSpawn = NetPlayer.MyLastSpawn;
		if(lastSpawn) {
			CharacterUserInput usrInput = lastSpawn.GetComponent<CharacterUserInput>();
			if (usrInput && usrInput.Nick) {
				usrInput.Nick.Text = LoginName;
			}
		}
		
		// Apply to NetPlayer. // DEBUG???
		NetPlayer me = NetPlayer.Me;
		if(me) {
			me.Nick = LoginName;
		}
	}
	
	/// <summary>
	/// Plain accessors over the static login fields above, with no checks or side effects.
	/// </summary>
	public static bool IsJoiningSessionFromLogin {
		get { return loginJoinSession; }
		set { loginJoinSession = value; }
	}
	
	public static bool IsCreatingSessionFromLogin {
		get { return loginCreateSession; }
		set { loginCreateSession = value; }
	}
	
	public static SessionInfo LoginSession {
		get { return loginSession; }
		set { loginSession = value; }
	}
	
	public static int LoginCreateMode {
		get { return loginCreateMode; }
		set { loginCreateMode = value; }
	}
	
	public static MapInfo LoginMap {
		get { return loginMap; }
		set { loginMap = value; }
	}

	public static MapSessionInfo LoginMapSession {
		get { return loginMapSession; }
		set { loginMapSession = value; }
	}
	#region SINGLETON
	
	public static Net Instance {
		get { return instance; }
	}
	
	public static NetworkViewEx RPCNV {
		get { return rpcNV; }
	}
	
	/// <summary>
	/// A duplicate instance logs an error and returns without touching instance, so the first
	/// instance stays in charge.
	/// </summary>
	private void Awake() {
		if (instance != null) {
			DebugEx.LogError("There can be only one Net instance", this);
			return;
		}
		instance = this;
		
		// The login map starts as a fresh empty MapInfo each time the singleton initialises.
		loginMap = new MapInfo();
		
		// Builds the NetworkViewEx wrapper for this object under the fixed scene ID reserved for
		// Net, so every peer addresses the same RPC view.
		rpcNV = NetworkViewEx.Convert(this, NetworkViewEx.SceneIDs.Net);
		
		if (!rpcNV) {
			DebugEx.LogError("Net needs a NetworkView", this);
		}
		rpcNV.group = 3; // all our RPCs are using this group. Group 0 and 1 are reserved by unity
		
		// Sets NetworkEx.minimumAllocatableViewIDs to 100 at startup.
		NetworkEx.minimumAllocatableViewIDs = 100;
	}
	#endregion
	#region CONNECTION TEST
	public static string NetworkTestStatus {
		get { return testStatus; }
	}
	
	/// <summary>
	/// Runs BeginNetworkTest on the singleton; a call made while a test is running ends at once
	/// because of testingConnection.
	/// </summary>
	public static void StartConnectionTest() {
		instance.StartCoroutine(BeginNetworkTest());
	}
	
	public static bool TestingConnection { get { return testingConnection; }}
	
	/// <summary>
	/// Polls the connection tester each frame for up to 5 seconds. If the result says a public IP
	/// has no server, it starts a 2-player test server on MasterServerPort and polls again for up
	/// to 5 seconds. It then disconnects and stores the final status in cts. testingConnection is
	/// cleared on every exit path, including the early failure.
	/// </summary>
	private static IEnumerator BeginNetworkTest() {
		if(!testingConnection) {
			testingConnection = true;
			
			DebugEx.Log("BeginNetworkTest");
			testStatus = "starting";
			
			// Deadline on the realtime clock, so the 5 seconds pass even when game time is scaled
			// or paused.
			float timeOut = Time.realtimeSinceStartup+5;
			
			// Start/Poll the connection test, report the results in a label and 
			// react to the results accordingly
			cts = ConnectionTesterStatus.Undetermined;
			ConnectionTesterStatus ctsLocal = ConnectionTesterStatus.Undetermined;
			
			// The first TestConnection call happens after one frame has been yielded, not
			// immediately.
			while(ctsLocal == ConnectionTesterStatus.Undetermined && timeOut>Time.realtimeSinceStartup) {
				yield return new WaitForEndOfFrame();
				ctsLocal = NetworkEx.TestConnection();
				testStatus = "testing";
			}
			
			DebugEx.Log("Connection test result: " + ctsLocal);
			switch (ctsLocal) {
			case ConnectionTesterStatus.Error:
				DebugEx.Log("Error.");
				break;
				
			case ConnectionTesterStatus.Undetermined:
				DebugEx.Log("Undetermined.");
				break;
				
			// With a public address but nothing listening, the test cannot judge reachability, so
			// a throwaway server is started to give the tester something to probe.
			case ConnectionTesterStatus.PublicIPNoServerStarted:
				DebugEx.Log("Creating a server to continue testing.");
				testStatus = "creating server";
				
				NetworkConnectionError nceLocal = NetworkEx.InitializeServer(2, MasterServerPort, string.Empty);
				if(nceLocal == NetworkConnectionError.NoError) {
					timeOut = Time.realtimeSinceStartup + 5;
					// Only the first poll after starting the server forces a new test; later polls
					// read that same test's progress.
					bool forceNewTest = true;
					
					while (
						(
							ctsLocal == ConnectionTesterStatus.PublicIPNoServerStarted || 
							ctsLocal == ConnectionTesterStatus.Undetermined
						)
						&& 
						timeOut > Time.realtimeSinceStartup
				  		) {
						testStatus = "server created. Waiting.";
						ctsLocal = NetworkEx.TestConnection(forceNewTest);
						forceNewTest = false;
						yield return new WaitForEndOfFrame();
					}
					testStatus = "server created: " + ctsLocal;
					
					switch (ctsLocal) {
					case ConnectionTesterStatus.Error:
						DebugEx.Log("Error.");
						break;
						
					case ConnectionTesterStatus.Undetermined:
						DebugEx.Log("Undetermined.");
						break;
						
					case ConnectionTesterStatus.PublicIPIsConnectable:
						DebugEx.Log("Good to go without NAT.");
						break;
						
					case ConnectionTesterStatus.PublicIPPortBlocked:
						DebugEx.Log("Public IP port Blocked. Port opening needed.");
						break;
					}
					// The test server is always shut down after the second phase, whatever it
					// reported.
					NetworkEx.Disconnect();
				} else { // nceLocal != NetworkConnectionError.NoError
					DebugEx.LogWarning("NetworkTest reported a NetworkConnectionError: " + nceLocal);
					testStatus = "error: " + nceLocal;
					// On a failed server start, Error is stored and the flag cleared before yield
					// break, since the common tail below is skipped.
					cts = ConnectionTesterStatus.Error;
					testingConnection = false;
					
					yield break;
				}
				break;
			}
			
			// Error and Undetermined from the first phase fall through unchanged and are stored as
			// the final result.
			cts = ctsLocal;
			
			DebugEx.Log("EndNetworkTest");
			testStatus = "done: " + cts;
			testingConnection = false;
		}
	}
	
	#endregion
	#region SESSIONS
	public static SessionInfo[] SessionList {
		get { return sessionData; }
		set { sessionData = value; }
	}
	/// <summary>
	/// Default query: at most 30 sessions in the ACTIVE state, with no callbacks.
	/// </summary>
	public static void RequestSessionList() {
		SessionsFilterInfo filter = new SessionsFilterInfo();
		filter.maxResults = 30;
		filter.state = "ACTIVE";
		RequestSessionList(filter, null, null);
	}
	public static void RequestSessionList(SessionsFilterInfo filter, Request.RequestCallback success_cb, Request.RequestCallback error_cb) {
		Request.GetSessionsList(filter, success_cb, error_cb);
	}
	
	// LEGACY!!
	public static void RequestHostList() {
		RequestSessionList();
	}

	/// <summary>
	/// Only registers when there is a session and a saved map with a positive id. Each call also
	/// pushes the session as active through UpdateSession and restarts the registerHostTime
	/// countdown that Update uses.
	/// </summary>
	public static void RegisterHost() {
		DebugEx.LogVerbose("RegisterHost");
		
		if (CurrentSession!=null && Map.currentMap!=null && Map.currentMap.id>0) {
			connectedHost = hostGameName;
			UpdateSession(true);

			if(NetworkEx.Type==NetType.Unity)
				MasterServer.RegisterHost(HOST_GAME_TYPE, "uid:"+LoginId, "sid:"+CurrentSession.sessionId);
			
			registerHostTime = Time.realtimeSinceStartup;
		}
	}
	
	public static string MasterServerIp {
		get { return masterServerIp; }
		set {
			masterServerIp = value;
			DebugEx.Log("MasterServerIp: " + masterServerIp);
		}
	}
	
	/// <summary>
	/// On the Unity backend, points the master server, NAT facilitator and connection tester at the
	/// same MasterServerIp, each with its own port; it returns without doing anything on other
	/// backends.
	/// </summary>
	public static void UpdateMasterServerConfig() {
		if(NetworkEx.Type!=NetType.Unity) return;

		MasterServer.updateRate = 10;
		MasterServer.ipAddress = MasterServerIp;
		NetworkEx.connectionTesterIP = MasterServer.ipAddress;
		NetworkEx.natFacilitatorIP = MasterServer.ipAddress;
		MasterServer.port = MasterServerPort;
		NetworkEx.connectionTesterPort = ConnectionTesterPort;
		NetworkEx.natFacilitatorPort = NatFacilitatorPort;
		
		DebugEx.Log("MasterServer.ipAddress: " + MasterServer.ipAddress + ":" + MasterServer.port + "\nNetwork.natFacilitator: " + NetworkEx.natFacilitatorIP + ":" + NetworkEx.natFacilitatorPort + "\nNetwork.connectionTester: " + NetworkEx.connectionTesterIP + ":" + NetworkEx.connectionTesterPort);
	}
	
	/// <summary>
	/// Only an active client or server shows the dialog and disconnects; its OK button calls
	/// OnMasterServerError, which returns to the level browser.
	/// </summary>
	public void OnFailedToConnectToMasterServer(NetworkConnectionError error) {
	   if (NetworkEx.isClient || NetworkEx.isServer) {
	   		// An active connection is failing from this side to the master server.
			Interface.CreateCustomMessageDialog(
				Interface.Instance,
				new Rect(Screen.width / 2 - 115, Screen.height / 2 - 90, 230, 180),
				"Oops!",
				"Could not connect to master server: " + error,
				"OK",
				OnMasterServerError);
			Disconnect();
		} else {
			DebugEx.Log("OnFailedToConnectToMasterServer: you are not connected!");
		}
    }
	
	public void OnMasterServerError() {
		Game.SwitchToLevelBrowser(LevelBrowser.CurrentMode);
	}
	
	/// <summary>
	/// A successful registration with no current session starts the coroutine that creates the
	/// session from this host's entry. Any registration failure drops the network connection.
	/// </summary>
	public void OnMasterServerEvent(MasterServerEvent msEvent) {
		switch (msEvent) {
		case MasterServerEvent.RegistrationSucceeded:
			if(CurrentSession==null) {
				// Note: at this stage we already passed through Login
				StartCoroutine (OnServerRegisteredOnMasterServer ());
			}
			break;

		case MasterServerEvent.RegistrationFailedGameName:
		case MasterServerEvent.RegistrationFailedGameType:
		case MasterServerEvent.RegistrationFailedNoServer:
			NetworkEx.Disconnect();
			break;
		}			
	}
	
	/// <summary>
	/// Requests the host list, then polls it every frame until an entry named "uid:" plus this
	/// login id appears, and builds the session from that entry. While nothing matches, the request
	/// is repeated every 5 seconds; the loop has no other exit.
	/// </summary>
	public IEnumerator OnServerRegisteredOnMasterServer() {
		DebugEx.Log("OnServerRegisteredOnMasterServer");
		MasterServer.RequestHostList(HOST_GAME_TYPE);
		yield return new WaitForEndOfFrame();
		HostData[] hostList = MasterServer.PollHostList();
		bool hostFound = false;
		float requestHostListTimer = Time.realtimeSinceStartup + 5;
		while (!hostFound || hostList.Length == 0) {
			foreach (HostData hd in hostList) {
				if (hd.gameName == "uid:"+LoginId) {
					hostFound = true;
					this.CreateNewSession(hd);
					break;
				}
			}
			if (!hostFound) {
				hostList = MasterServer.PollHostList();
				if( Time.realtimeSinceStartup > requestHostListTimer ) {
					MasterServer.RequestHostList(HOST_GAME_TYPE);
					requestHostListTimer = Time.realtimeSinceStartup + 5;
				}
			} else {
				break;
			}
			yield return new WaitForEndOfFrame();
		}
	}
	#endregion
	#region MULTIPLAYER HELLOS & TIMEOUTS & DISABLE SENDING
	
	// Be carefull, do not log here
	void Update() {
		// Per-frame flags are cleared first so later code in this frame, including DisableSending,
		// starts from a clean state.
		wasSendingDisabledOnThisFrame = false;
		
		wasServer = false;
		if(NetworkEx.isServer) {
			wasServer = true;
			
			// The server re-registers periodically, which also refreshes the session record
			// through UpdateSession.
			if (Time.realtimeSinceStartup - registerHostTime > registerHostFrequency) { // DEBUG
				RegisterHost();
			}
		}
		
		// Only access the connections from the Net object, not from other scripts (due to integrity in relation to NetworkEx.*)
		connections = NetworkEx.connections;

		showConnectionProblem = false;
		if (NetworkEx.isClientOrServer) {
			// Every 2 seconds a hello goes to all peers including this one. If this peer's own
			// hello was last seen over 5 seconds ago, the warning shows; past 20 seconds it
			// disconnects. Example: last own hello at 100.0, now 106.0 shows the warning, now
			// 121.0 disconnects.
			if (Time.realtimeSinceStartup - lastHelloSendTime > 2f) {
				rpcNV.RPC("Net_Hello" , RPCMode.All);
				lastHelloSendTime = Time.realtimeSinceStartup;
			}

			if (Time.realtimeSinceStartup > lastHelloMineReceivedTime + 5f) {
				showConnectionProblem = true;
				if (Time.realtimeSinceStartup > lastHelloMineReceivedTime + 20f) {
					DebugEx.LogError("Disconnected due a connection problem.");
					Interface.ShowError("Disconnected due a connection problem.");
					Disconnect();
				}
			}
			
			// On the Unity backend, the last allocated ID's text is parsed when it has the form
			// "AllocatedID:<number>". The number after the colon is read, and one above 16000 ends
			// the session.
			if (NetworkEx.Type == NetType.Unity && lastAllocatedViewID != NetworkViewIDEx.unassigned) { // NOTE:??? is there a better way of doing this?
				try {
					string viewIDstring = lastAllocatedViewID.ToString();
					if (viewIDstring.StartsWith("AllocatedID")) {
						string[] vidParts = viewIDstring.Split(':');
						int vidNumber = 0;
						if (Int32.TryParse(vidParts[1], out vidNumber)) {
							if (vidNumber > 16000) {
								// The server disconnects itself directly; a client asks the server
								// to do it, at most once every 10 seconds.
								if(NetworkEx.isServer) {
									MaxAllocatedIDReachedLocal();
								} else if (Time.realtimeSinceStartup > nextMaxAllocatedIDReachedSendTime) {
									// we are connected, but not running as server, so we send a RPC to the server telling it to self disconnect.
									rpcNV.RPC("Net_MaxAllocatedIDReached", RPCMode.Others);
									nextMaxAllocatedIDReachedSendTime = Time.realtimeSinceStartup + 10;
								}
							}
						}
					}
				} catch (Exception e) {
					// lastAllocatedViewID is kept as it is after a parse failure, so the same
					// error can repeat each frame.
					DebugEx.LogError("Exception while parsing lastAllocatedViewID: " + e); // if this happens something is wrong... i will not reset the variable lastAllocatedViewID
				}
			}
		} else { // not connected, we can pass silently all connectionLostChecks
			// While offline, all hello times track the current time, so a new connection starts
			// with a full 5 and 20 second margin instead of timing out at once.
			lastHelloSendTime = Time.realtimeSinceStartup;
			lastHelloReceivedTime = Time.realtimeSinceStartup;
			lastHelloMineReceivedTime = Time.realtimeSinceStartup;
		}
		
		showHelloMessageInfo = Game.DevMode && Input.GetKey(KeyCode.Z) && Input.GetKey(KeyCode.M);
		
		// Called every frame; it only sends a request when a client is low on server-provided IDs.
		UpdateRequestIDs();
		
		// ID bookkeeping is wiped every frame while offline, so a new session starts with empty
		// pools.
		if (!NetworkEx.isClient && !NetworkEx.isServer) { // since everything is already disabled, reseting IDs cannot cause damages
			ResetIDs();
		}
		
		// When a missing initial stream state is flagged, peers are asked to invalidate their
		// stream data, at most once every 10 seconds; the flag is cleared before sending so it is
		// not handled twice.
		if( NetworkViewEx.noInitialStateError && Time.realtimeSinceStartup > nextInitialStateRequestTime ) {
			DebugEx.LogWarning("Requesting stream initial states");
			
			NetworkViewEx.noInitialStateError = false;
			
			rpcNV.RPC("Net_InvalidateAllStreamDatas", RPCMode.Others);
			
			nextInitialStateRequestTime = Time.realtimeSinceStartup + 10;
		}
		
		// Non-Unity backends: the server sends Net_Server every 5 seconds, and each one received
		// pushes the client's deadline 20 seconds ahead. While disconnected, the deadline is held
		// 30 seconds out so the first announcement has time to arrive after joining.
		if (NetworkEx.Type != NetType.Unity) {
			if (NetworkEx.isClientOrServer) {
				RefreshPing(false);
			}
			
			if(NetworkEx.isServer) {
				if (Time.realtimeSinceStartup > nextServerSendTime) {
					nextServerSendTime = Time.realtimeSinceStartup + 5;
					rpcNV.RPC("Net_Server", RPCMode.Others);
				}
			} else if(NetworkEx.isClient) {
				if (Time.realtimeSinceStartup > nextServerDisconnectTime) {
					NetworkEx.Disconnect();
					Interface.ShowError("No host found.");
				}
			} else { // !NetworkEx.isClientOrServer
				nextServerDisconnectTime = Time.realtimeSinceStartup + 30;
				nextServerSendTime = 0;
			}
		}
		
	}
	
	/// <summary>
	/// Draws the dev ID-pool overlay while Z and M are held, and the connection warning whenever
	/// own hellos are overdue, except while the loading screen is up.
	/// </summary>
	private void OnGUI() { // DEBUG????
		GUI.skin = Interface.Skin;
		// Lower GUI.depth draws on top, so this GUI sits over the rest of the interface.
		GUI.depth = -100; // this GUI must be in front of all other GUIs
		
		if (showHelloMessageInfo) {
			GUILayout.BeginArea(new Rect(0,0,Screen.width, Screen.height));
		
			GUILayout.BeginHorizontal();
			GUILayout.FlexibleSpace();
			
			GUILayout.BeginVertical();
			GUILayout.FlexibleSpace();
			
			GUILayoutEx.Label("lastHelloSendTime: " + lastHelloSendTime, Color.white, Color.black);
			GUILayoutEx.Label("lastHelloReceivedTime: " + lastHelloReceivedTime, Color.white, Color.black);
			GUILayoutEx.Label("lastHelloMineReceivedTime: " + lastHelloMineReceivedTime, Color.white, Color.black);
			GUILayout.Space(10);
			GUILayoutEx.Label("allocatedIDs: " + allocatedIDs.Count, Color.white, Color.black);
			GUILayoutEx.Label("unusedIDs: " + unusedIDs.Count, Color.white, Color.black);
			// Sum of in-use and pooled IDs on this peer.
			GUILayoutEx.Label("TOTAL: " + (allocatedIDs.Count+unusedIDs.Count), Color.yellow, Color.black);
			GUILayout.Space(10);
			// Only the server fills clientsIDs, so the per-client breakdown only appears there.
			if (clientsIDs.Count!=0) {
				int total = 0;
				foreach(KeyValuePair<NetworkPlayerEx, List<NetworkViewIDEx> > pair in clientsIDs) {
					GUILayoutEx.Label("client: " + pair.Key + " count: " + pair.Value.Count, Color.white, Color.black);
					total += pair.Value.Count;
				}
				GUILayoutEx.Label("TOTAL: " + total, Color.yellow, Color.black);
			}
			GUILayout.Space(10);
			GUILayoutEx.Label("lastAllocatedViewID: " + lastAllocatedViewID, Color.white, Color.black);

			GUILayout.FlexibleSpace();
			GUILayout.EndVertical();
		  
			GUILayout.FlexibleSpace();
			GUILayout.EndHorizontal();
			
			GUILayout.EndArea();
		}
		
		if (showConnectionProblem && !LoadingScreen.IsShown) {
			GUILayout.BeginArea(new Rect(0, Screen.height * 0.5f, Screen.width, Screen.height * 0.5f));
			
			GUILayout.BeginHorizontal();
			GUILayout.FlexibleSpace();
			
			GUILayout.BeginVertical();
			GUILayout.FlexibleSpace();
			
			GUILayoutEx.Label("Connection Problem", Color.red, Color.black);
		  
			GUILayout.FlexibleSpace();
			GUILayout.EndVertical();
		  
			GUILayout.FlexibleSpace();
			GUILayout.EndHorizontal();
			
			GUILayout.EndArea();
		}
	}
	
	// CLIENT SERVER DEBUG
	[RPC]
	void Net_Hello(NetworkMessageInfo info) { Net_Hello(new NetworkMessageInfoEx(info)); }
	/// <summary>
	/// Any hello refreshes lastHelloReceivedTime; a hello sent by this peer also refreshes
	/// lastHelloMineReceivedTime, the value Update's timeout checks use.
	/// </summary>
	[RPCEx] void Net_Hello(NetworkMessageInfoEx info) {
		lastHelloReceivedTime = Time.realtimeSinceStartup;
		
		if (IsMe(info.sender)) {
			lastHelloMineReceivedTime = Time.realtimeSinceStartup;
			return;
		}
	}
	#endregion
	#region IDs & MAX_VIEW_ID REACHED
	[RPCEx] // NOTE: this is called from Update() of the Net whe LocalAllocatedViewID.ix > 16000;
	[RPC]
	void Net_MaxAllocatedIDReached() { // Oh no!
		if (NetworkEx.isServer) {
			MaxAllocatedIDReachedLocal();
		}
	}
	
	/// <summary>
	/// Shows an error and disconnects through Disconnect, which also unregisters from the master
	/// server when hosting on Unity.
	/// </summary>
	private static void MaxAllocatedIDReachedLocal() {
		DebugEx.LogError("Disconnected due a connection problem. Too many allocated view IDs.");
		Interface.ShowError("Disconnected due a connection problem. Error code 2.");
		Disconnect();
	}
	#endregion
	#region CONNECTION
	/// <summary>
	/// Debug connection panel: status line, optional disconnect and kick buttons, a server list
	/// with connect buttons while disconnected, a start-server row with mode picker, and dev-only
	/// manual join fields. With showButtons false, only the status and the dev connection list are
	/// drawn.
	/// </summary>
	public static void NetworkGUI(bool showButtons) {
		GUI.skin = Interface.Skin;
		GUILayoutOption w1 = GUILayout.Width(150);

		// Check status
		GUILayout.BeginHorizontal();
		if (NetworkEx.peerType == NetworkPeerType.Disconnected) {
			GUILayout.Label("Status: Disconnected");
		} else if (NetworkEx.peerType == NetworkPeerType.Connecting) {
			GUILayout.Label("Status: Connecting...");
		} else if (NetworkEx.peerType == NetworkPeerType.Server) {
			GUILayout.Label("Status: Connected to "+connectedHost+" (as SERVER)");
		} else if (NetworkEx.peerType == NetworkPeerType.Client) {
			GUILayout.Label("Status: Connected to "+connectedHost+" (as CLIENT)");
		}
		if ((NetworkEx.isServer || NetworkEx.isClient)) {
			if (showButtons && GUILayout.Button("Disconnect", w1)) {
				Disconnect();
			}
		}
		GUILayout.EndHorizontal();
		
		if (Game.DevMode) { // DEBUG???
			GUILayout.Label("Connections: " + NetworkEx.connections.Length);
			// Iterates the per-frame snapshot, while the count label above reads
			// NetworkEx.connections directly.
			foreach (NetworkPlayerEx np in connections) {
				GUILayout.BeginHorizontal();
				string name = np.ipAddress + ":" + np.port;
				GUILayout.Label(name);
				if (showButtons && GUILayout.Button("KICK!")) {
					NetworkEx.CloseConnection(np, true);
				}
				GUILayout.EndHorizontal();
			}
		}
		GUILayout.Space(20);
		
		// Server list
		if (showButtons) {
			GUILayout.Label("SERVER LIST");
		
			string refreshText = "Refresh List";
			
			// Master server hosts show live player counts; session-service entries show "NA" in
			// place of the connected count.
			if (UseMasterServerSessions) {
				if (hostData == null || hostData.Length == 0) {
					GUILayout.Label("No public servers detected");
				} else {
					foreach (HostData hd in hostData) {
						GUILayout.BeginHorizontal();
						
						string hostInfo;
						hostInfo = hd.gameName + " " + hd.connectedPlayers + " / " + hd.playerLimit;
						
						GUILayout.Label(hostInfo);
						GUILayout.Space(5);
						
						if (Game.DevMode) {
							string details = "[";
							foreach (string s in hd.ip) {
								details += s + ":"+hd.port+" ";
							}
									
							details += "]";
							GUILayout.Label(details);
						}
						GUILayout.Space(5);
						
						GUILayout.Label(hd.comment);
							
						GUILayout.Space(5);
						
						GUILayout.FlexibleSpace();
						if (NetworkEx.peerType == NetworkPeerType.Disconnected) {
							if(GUILayout.Button("Connect", w1)) {
								// Join host.
								Connect(hd);
							}
						}
		
						GUILayout.EndHorizontal();
					}
				}
			} else {
				if (sessionData == null || sessionData.Length == 0) {
					GUILayout.Label("No public servers detected");
				} else {
					foreach (SessionInfo si in sessionData) {
						GUILayout.BeginHorizontal();
						
						string hostInfo;
						hostInfo = si.name + " " + "NA" + " / " + si.maxUsers;
						
						GUILayout.Label(hostInfo);
						GUILayout.Space(5);
						
						if (Game.DevMode) {
							string details = "["+si.ipAddressExternal+" "+si.ipAddressLocal+":"+si.port+"]";
							
							GUILayout.Label(details);
						}
						GUILayout.Space(5);
						
						GUILayout.Label(si.mode.ToString());
							
						GUILayout.Space(5);
						
						GUILayout.FlexibleSpace();
						if (NetworkEx.peerType == NetworkPeerType.Disconnected) {
							if(GUILayout.Button("Connect", w1)) {
								Connect(si);
							}
						}
		
						GUILayout.EndHorizontal();
					}
				}
			}
		
			// The refresh button goes through the legacy RequestHostList, which requests the
			// session-service list.
			if (GUILayout.Button(refreshText, w1)) {
				RequestHostList();
			}
			
			GUILayout.Space(20);
			// Start a new server
			GUILayout.BeginHorizontal();
			if (NetworkEx.peerType == NetworkPeerType.Disconnected) {
				// Clearing the current map makes OnServerInitializedEx switch to design mode
				// instead of loading a map.
				if (GUILayout.Button("Start Server", w1)) {
					Event.current.Use();
					Map.currentMap = null;
					forceIsReadyRequest = true; // DEBUG???
					
					// The mode must be set before InitializeServer because Lobby.GetMaxPlayers
					// sizes the server from Rulebook.GameMode; it is assigned again after the
					// call.
					Rulebook.GameMode = Lobby.GetGameMode(Lobby.availableGameModes[selectedGameMode]);
					InitializeServer(LoginName+"'s game", Lobby.GetMaxPlayers(Rulebook.GameMode));
					
					Rulebook.GameMode = Lobby.GetGameMode(Lobby.availableGameModes[selectedGameMode]);
				}
				
					// The combo box shows the selected mode's name; picking an entry in
					// ComboBoxDrawMode changes selectedGameMode.
					GUILayoutEx
					.ComboBox(
						Lobby.availableGameModes[selectedGameMode],
						Lobby.availableGameModes.Length, ComboBoxDrawMode, 
						Interface.Instance, 
						Skins.LevelBrowserSkin.ComboBoxLabel,
						Skins.LevelBrowserSkin.ComboBoxDropdownButton)
					;
				
			}
			GUILayout.EndHorizontal();
			
			// IP port Box and hardcoded join (hidden in public release)
			if (Game.DevMode) {
				GUILayout.BeginHorizontal();
					if (GUILayout.Button("Join IP:")) {
						Connect(ip, MasterServerPort);
					}
					
					ip = GUILayout.TextField(ip, 25);
				GUILayout.EndHorizontal();
				
				GUILayout.BeginHorizontal();
				GUILayout.Label("Hamachi:");
				HarcodedJoinIP("203.0.113.10", "Robin");
				HarcodedJoinIP("203.0.113.11", "Casey");
				GUILayout.EndHorizontal();
			}
			
			// GUI
			if(instance.showTesterGUI)instance.TesterGUI();
		}
	}
	
	/// <summary>
	/// Draws one button per available mode; pressing one stores its index and closes the popup.
	/// </summary>
	public static DialogAction ComboBoxDrawMode(Popup popup) {
		DialogAction sa = DialogAction.None;
		// We already know it has just one component for editing.
		
		int i = 0;
		foreach (string gm in Lobby.availableGameModes) {
			if (GUILayout.Button(gm, Skins.LevelBrowserSkin.ComboBoxDropdownOption)) {
				selectedGameMode = i;
				sa = DialogAction.Close;
			}
			i++;
		}
		
		return sa;
	}
	/// <summary>
	/// Only modes the selected map supports get a button, but i counts every entry, so
	/// selectedGameMode is a position in Lobby.coompetitiveGameModes. With no playable mode, the
	/// popup closes at once.
	/// </summary>
	public static DialogAction ComboBoxDrawCompetitiveMode(Popup popup) {
		DialogAction sa = DialogAction.None;
		// We already know it has just one component for editing.
		
		int i = 0;
		int options = 0;
		foreach (string gm in Lobby.coompetitiveGameModes) {
			if( LevelBrowser.selectedMap != null && 
			    Lobby.CanPlayMode(LevelBrowser.selectedMap, gm) ) {
				options++;
				if (GUILayout.Button(gm, Skins.LevelBrowserSkin.ComboBoxDropdownOption)) {
					selectedGameMode = i;
					sa = DialogAction.Close;
				}
			}
			i++;
		}
		
		if( options == 0 ) {
			// Director doesn't offer coop. Close game mode selection.
			sa = DialogAction.Close;
		}
		
		return sa;
	}
	
	public static bool IsReady { get { return isReady; } }
	
	/// <summary>
	/// Unregisters from the master server only when hosting on the Unity backend, drops the
	/// connection if one exists, and always resets per-connection variables, even when already
	/// offline.
	/// </summary>
	public static void Disconnect() {

		if( NetworkEx.isClientOrServer ) {

			if(NetworkEx.Type==NetType.Unity && NetworkEx.isServer)
				MasterServer.UnregisterHost();

			NetworkEx.Disconnect();
		}

		ResetVariables();
	}
	
	/// <summary>
	/// Clears the instantiate buffers, the missing-state counter, the host label, the current host
	/// session and the level-picking flag; connected callers get an error logged first.
	/// </summary>
	private static void ResetVariables() {
		if (NetworkEx.peerType != NetworkPeerType.Disconnected)
			DebugEx.LogError("ResetVariables should only be called while disconnected");

		instantiateCache.Clear();
		NetworkViewEx.noInitialStateErrorCount = 0;
		connectedHost = string.Empty;
		Game.CurrentHostSession = -1;

		LevelBrowser.IsPickingLevel = false;
	}
	
	/// <summary>
	/// Creates a server for the named session. Non-Unity backends try each configured server in
	/// order, stop at the first that accepts, then either register the session or, in offline
	/// builds, join the room directly. The Unity backend listens on MasterServerPort and registers
	/// with the master server when logged in live. Receiving is disabled and isReady cleared before
	/// any attempt.
	/// </summary>
	public static void InitializeServer(string sessionName, int maxNumberOfPlayers) {
		ResetVariables();
		
		// These checks apply only off the Unity backend: the backend must be idle, no session
		// creation may be running, and the name must not be empty. Each failure shows a message
		// and returns.
		if (NetworkEx.Type != NetType.Unity) { // NOTE: we cannot use Servers.IsBusy() because we do not want ConnectionTest to fail anymore
			if (NetworkEx.Type == NetType.Photon && !PhotonEx.Disconnected) {
				DebugEx.LogError("Photon must be disconnected to initialize a server.");
				NetworkEx.Disconnect();
				Interface.ShowError("Cannot create a session right now. Please wait.");
				return;
			}
			if (Request.IsCreatingSession) {
				DebugEx.LogError("Cannot initialize a server. Wait until the session creation ends.");
				Interface.ShowError("The session is being created. Please wait.");
				return;
			}
			if (sessionName == string.Empty) {
				DebugEx.LogError("Cannot use an empty session name.");
				Interface.ShowError("Please enter a session name.");
				return;
			}
		}
		// CreateNewSession later reads the name from here, not from this parameter.
		LevelBrowser.sessionName = sessionName; // the name CreateNewSession registers
		
		// NAT is chosen only when this peer can host and has no public address.
		NetworkEx.useNat = CanHost && !NetworkEx.HavePublicAddress(); // NOTE: this must be new server only... it must not be used inside JoinServer
		
		NetInstance.RemoveAll();

		SetReceivingEnabled(false);
		isReady = false;

		if (NetworkEx.Type != NetType.Unity) {
			NetworkEx.Disconnect();
			
			Servers.Data[] aux;
			
			// In dev mode, holding either Control key switches to the dev-only server list.
			if (Game.DevMode) {
				if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)) {
					DebugEx.LogWarning("Using Dev Servers!");
					aux = Servers.GetDatas(Servers.DataType.devOnly);
				} else {
					aux = Servers.GetDatas(Servers.DataType.release);
				}
			} else {
				aux = Servers.GetDatas(Servers.DataType.release);
			}
			
			Servers.Data sd = null;
			foreach (Servers.Data data in aux) {
				if (data.DevMode) {
					DebugEx.LogWarning("Trying to connect to DEV server: " + data);
				} else {
					DebugEx.Log("Trying to connect to: " + data);
				}
				
				// Port 0 is passed and the target comes from the server entry's address; the first
				// entry that reports NoError is kept in sd.
				if (NetworkEx.InitializeServer(maxNumberOfPlayers, 0, data.IPPort) == NetworkConnectionError.NoError) {
					sd = data;
					break;
				}
			}
			
			// If no server accepted, the peer is still disconnected, so the attempt is reported
			// and the level browser shown.
			if (NetworkEx.peerType == NetworkPeerType.Disconnected) {
				Interface.ShowError("The session could not be created. (Code 1)");
				Game.SwitchToLevelBrowser(LevelBrowser.CurrentMode);
				return;
			}
			
			// Live builds register a session with the chosen server's address and port; the room
			// is joined later in OnSessionCreated. Offline builds join a room named after the
			// session at once, and a join failure ends the attempt.
			if (Game.LiveLogin) {
				CreateNewSession(sd.IP, sd.Port, false);
			} else {
				DebugEx.LogWarning("Session not registered on the RENSADEX because this is an offline build.");
				if (!NetworkEx.JoinGame(sessionName, null, OnCreateGameFailed)) {
					Interface.ShowError("The session could not be created. (Code 2)");
					Game.SwitchToLevelBrowser(LevelBrowser.CurrentMode);
					return;
				}
				Servers.RegisterGameNameDelayed(sessionName, sd.IPPort, false);
			}
		} else {
			// Unity backend: a fresh server on MasterServerPort, announced to the master server
			// under hostGameName when logged in live.
			NetworkEx.InitializeServer(maxNumberOfPlayers, MasterServerPort, string.Empty);
			
			hostGameName = sessionName;
			if (Game.LiveLogin) {
				RegisterHost();
			}
		}
	}
	
	/// <summary>
	/// Failure callback for room joins made while creating a game; posts the failure event and
	/// frees the loading screen.
	/// </summary>
	public static void OnCreateGameFailed() {
		Interface.ShowError("Unable to create the game.");
		PostJoinGameError();
		isReady = true;
	}
	
	public static bool Connect(HostData host) {
		return Connect(host.ip, host.port, host.useNat, 0, host.gameName);
	}
	
	/// <summary>
	/// ipAddressLocal may be a comma-separated list, as built by CreateNewSession; empty pieces are
	/// dropped, so a leading comma does no harm. A positive natPort marks a NAT host.
	/// </summary>
	public static bool Connect(SessionInfo host) {
		DebugEx.Log("host: " + host.ipAddressLocal + " host.port: " + host.port + " host.id: " + host.sessionId);
		return Connect(host.ipAddressLocal.Split(new char[] {','}, StringSplitOptions.RemoveEmptyEntries), host.port, host.natPort>0, host.sessionId, host.name);
	}
	
	public static bool Connect(string ip, int port) {
		return Connect(new string[] {ip}, port, false, 0, string.Empty);
	}

	/// <summary>
	/// Join flow: resolves the room name, clears local map, instance and ID state, disables
	/// receiving, then connects. Non-Unity backends also have to join the room; a failed join drops
	/// the connection and returns false. On success the host session and a label such as
	/// "A,B:25000" are recorded.
	/// </summary>
	public static bool Connect(string[] ip, int port, bool useNat, long sessionId, string gameName) {
		if(USE_SESSION_ID_FOR_ROOM_NAME)
			gameName = "game"+sessionId;
			
		ResetVariables();
		string concatIps = "Connect ips: ";
		foreach (string s in ip) {
			concatIps += s + " ";
		}
		DebugEx.Log(concatIps + "port: " + port + " useNat: " + useNat + " sessionId: " + sessionId + " gameName: " + gameName);
		
		// Local map content and instances are discarded before connecting so that only the host's
		// state exists once replication starts.
		Map.EraseAllLocal();
		Map.InvalidateSynchronization();
		
		NetInstance.RemoveAll();
		
		SetReceivingEnabled(false);
		
		NetworkConnectionError nce = NetworkEx.Connect(ip, port);
		
		// On the Unity backend there is no room join to wait for, so readiness is set straight
		// after the connect attempt, whether or not it succeeded.
		if (NetworkEx.Type == NetType.Unity)
			isReady = true;
		
		if (nce != NetworkConnectionError.NoError)
			return false;
		
		if (NetworkEx.Type != NetType.Unity && !NetworkEx.JoinGame(gameName, OnJoinGameSuccessful, OnJoinGameError)) {
			NetworkEx.Disconnect();
			return false;
		}
		
		Game.CurrentHostSession = sessionId;
		connectedHost = string.Join(",", ip) + ":" + port;
		return true;
	}
	
	/// <summary>
	/// isReady lets the loading screen continue with the map load.
	/// </summary>
	private static void OnJoinGameSuccessful() {
		DebugEx.Log("OnJoinGameSuccessful");
		
		isReady = true; // unblocks LoadingScreen while loading map
	}
	
	private static void OnJoinGameError() {
		DebugEx.LogError("OnJoinGameError");
		
		// NOTE: this should only happen if the room is full
		PostJoinGameError();
		isReady = true; // unblocks LoadingScreen and switches to LevelBrowser, because race condition
	}
	
	/// <summary>
	/// Live builds post a "failed to join" session event carrying the login id and the numeric
	/// backend type.
	/// </summary>
	private static void PostJoinGameError() {
		if (Game.LiveLogin) {
			Hashtable response = new Hashtable();
			Hashtable props = new Hashtable();
			response.Add("uid", LoginId);
			response.Add("v1", "failed to join");
			response.Add("v2", "failed to join the game");
			response.Add("v3", 0);
			response.Add("type", "session");
			response.Add("props", props);
	        props.Add("netType", ((int)NetworkEx.Type).ToString());
			Request.PostEvent(response);
		}
	}
	
	/// <summary>
	/// Only counts and logs; it makes no state change.
	/// </summary>
	public override void OnFailedToConnectEx(NetworkConnectionError error) { // NOTE: do not merge with OnFailedToConnect (that will be triggered anyway)
		onFailedToConnectCount++;
		DebugEx.LogWarning("Could not connect to server error #" + onFailedToConnectCount + "\n->error: " + error);
	}
	
	public static void CancelJoiningSession() {
		Disconnect();
		Map.CancelLoading();
	}
	
	/// <summary>
	/// The pending create or update request is cancelled before disconnecting, then map loading is
	/// cancelled.
	/// </summary>
	public static void CancelCreateSession() {
		Request.CancelCreateUpdateSession();
		Disconnect();
		Map.CancelLoading();
	}
	
	private static void HarcodedJoinIP(string hip, string name) {
		if (GUILayout.Button("Join " + hip + " (" + name + ")"))
			Connect(hip, MasterServerPort);
	}
	
	
	/// <summary>
	/// Polls the connection tester on every GUI pass and shows what it reports. Results that prove
	/// a directly reachable or public address turn NAT off; a blocked port also starts a one-off
	/// NAT probe, whose status replaces natCapable.
	/// </summary>
	private void TesterGUI() {
		// Check connection capabilites
		natCapable = NetworkEx.TestConnection();
		
		
		if (natCapable == ConnectionTesterStatus.Error) {
			GUILayout.Label("Problem determining NAT capabilities");
			
		} else if (natCapable == ConnectionTesterStatus.Undetermined) {
			GUILayout.Label("Undetermined NAT capabilities");
			
		} else if(natCapable == ConnectionTesterStatus.PublicIPIsConnectable) {
			GUILayout.Label("Directly connectable public IP address.");
			NetworkEx.useNat = false; // stop using nat if needed, since we will have a good connection
			
		} else if(natCapable == ConnectionTesterStatus.PublicIPPortBlocked) {
			GUILayout.Label("Non-connectble public IP address (port " + NetworkEx.connectionTesterPort + " blocked), running a server is impossible.");
			NetworkEx.useNat = false;
			if(!doneProbingPublicIP) natCapable = NetworkEx.TestConnectionNAT();
			doneProbingPublicIP = true;
			
		} else if(natCapable == ConnectionTesterStatus.PublicIPNoServerStarted) {
			GUILayout.Label("Public IP address but server not initialized, it must be started to check server accessibility.");			
			NetworkEx.useNat = false;
		}
		
		// Forces a fresh test and allows the NAT probe to run again.
		if (GUILayout.Button("Retest connection")) {
			DebugEx.Log("Redoing connection test");
			doneProbingPublicIP = false;
			natCapable = NetworkEx.TestConnection(true);
		}
	}
	#endregion
	#region IDs
	public static int AllocatedIDs {
		get { return allocatedIDs.Count; }
	}
	public static int UnusedIDs {
		get { return unusedIDs.Count; }
	}
	
	public static NetworkViewIDEx AllocateViewID () {
		return AllocateViewID(true);
	}
	
	/// <summary>
	/// With pooling on, IDs come from the front of unusedIDs when allowed, otherwise fresh from
	/// NetworkEx. Either way they are recorded as in use only when reuseIfAvaileable is true. With
	/// pooling off, every call returns a fresh, untracked ID.
	/// </summary>
	public static NetworkViewIDEx AllocateViewID(bool reuseIfAvaileable) {
		if (REUSE_IDS) {
			NetworkViewIDEx nviVid;
			if (unusedIDs.Count!=0 && reuseIfAvaileable) {				
				nviVid = unusedIDs[0];
				unusedIDs.RemoveAt(0);
			} else {
				nviVid = NetworkEx.AllocateViewID();
				 if(SERVER_HANDLES_IDS && NetworkEx.isClient)
					 DebugEx.LogWarning("Allocating new view ID: " + nviVid); // DEBUG
				// Only fresh IDs update lastAllocatedViewID, the value Update checks against the
				// exhaustion threshold.
				lastAllocatedViewID = nviVid;
			}
			// IDs taken with reuseIfAvaileable false are never entered in allocatedIDsTable, so
			// MarkAsUnused will later ignore them and they never reach the pool.
			if(reuseIfAvaileable) {
				allocatedIDs.Add(nviVid);
				allocatedIDsTable[nviVid] = true;
			}
			return nviVid;
		} else {
			NetworkViewIDEx nvi = NetworkEx.AllocateViewID();
			lastAllocatedViewID = nvi;
			return nvi;
		}
	}
	
	/// <summary>
	/// Returns a tracked ID to the pool. Unassigned IDs, disabled pooling and IDs not in
	/// allocatedIDsTable are ignored, so a second call for the same ID has no effect.
	/// </summary>
	public static void MarkAsUnused(NetworkViewIDEx viewID) {
		if (viewID == NetworkViewIDEx.unassigned) return;
		if (!REUSE_IDS) return;
		if (!allocatedIDsTable.ContainsKey(viewID)) return;
		
		allocatedIDs.Remove(viewID);
		allocatedIDsTable.Remove(viewID);
		
		unusedIDs.Add(viewID);
	}
	
	/// <summary>
	/// Releases the NetInstance ID and every child NetworkViewEx ID, inactive ones included, and
	/// clears each to unassigned so a later release of the same object does nothing.
	/// </summary>
	public static void MarkAsUnused(GameObject go) {
		NetInstance ni = go.GetComponent<NetInstance>();
		if (ni) {
			MarkAsUnused(ni.viewID);
			ni.viewID = NetworkViewIDEx.unassigned;
		}
		
		foreach(NetworkViewEx nv in go.GetComponentsInChildren<NetworkViewEx>(true)) {
			MarkAsUnused(nv.viewID);
			nv.viewID = NetworkViewIDEx.unassigned;
		}
	}
	
	/// <summary>
	/// Clients on server-provided IDs request more while below MIN_UNUSED_IDS, at most once a
	/// second; Net_IDs clears the timer so the next request can go out as soon as a batch lands.
	/// </summary>
	private static void UpdateRequestIDs() {
		if (SERVER_HANDLES_IDS && NetworkEx.isClient && (Time.realtimeSinceStartup > nextRequestIDsTime) && unusedIDs.Count<MIN_UNUSED_IDS) {
			DebugEx.Log("I'm running low of IDs... requesting more...");
			rpcNV.RPC("Net_RequestIDs", RPCMode.Server);
			nextRequestIDsTime = Time.realtimeSinceStartup + 1;
		}
	}
	
	/// <summary>
	/// Always true unless this is a client on server-provided IDs, which needs strictly more pooled
	/// IDs than count: with count 5, six must be available.
	/// </summary>
	public static bool CanAllocate(int count) {
		return !SERVER_HANDLES_IDS || !NetworkEx.isClient || unusedIDs.Count>count;
	}
	
	/// <summary>
	/// Same gate against the fixed minimum: such a client may allocate only while at least
	/// MIN_UNUSED_IDS IDs are pooled.
	/// </summary>
	public static bool CanAllocate() {
		return !SERVER_HANDLES_IDS || !NetworkEx.isClient || !(unusedIDs.Count<MIN_UNUSED_IDS);
	}
	
	
	[RPC]
	private void Net_RequestIDs(NetworkMessageInfo info) { Net_RequestIDs(new NetworkMessageInfoEx(info)); }
	/// <summary>
	/// Server handler for a client's top-up request; it logs and ignores requests when server ID
	/// handling is off.
	/// </summary>
	[RPCEx] private void Net_RequestIDs(NetworkMessageInfoEx info) {
		if (!SERVER_HANDLES_IDS) {
			DebugEx.LogError("Net_RequestIDs received but Server Handling is disabled");
			return;
		}
		
		SendIDs(info.sender);
	}
	
	/// <summary>
	/// Server only: allocates five IDs, records them under the client, and sends them in one
	/// Net_IDs RPC. Through AllocateViewID they are also entered in the server's own in-use table.
	/// </summary>
	private void SendIDs(NetworkPlayerEx client) {
		if (!SERVER_HANDLES_IDS) return;
		
		if (!NetworkEx.isServer) {
			DebugEx.LogError("Trying to send IDs, but i'm not the server");
			return;
		}
		if (!clientsIDs.ContainsKey(client)) {
			clientsIDs.Add(client, new List<NetworkViewIDEx>());
		}
		List<NetworkViewIDEx> myIDs = clientsIDs[client];
		
		NetworkViewIDEx id1 = AllocateViewID();
		NetworkViewIDEx id2 = AllocateViewID();
		NetworkViewIDEx id3 = AllocateViewID();
		NetworkViewIDEx id4 = AllocateViewID();
		NetworkViewIDEx id5 = AllocateViewID();
		myIDs.Add(id1);
		myIDs.Add(id2);
		myIDs.Add(id3);
		myIDs.Add(id4);
		myIDs.Add(id5);
		
		DebugEx.Log ("Sending 5 IDs to: " + client.Info + " " + id1 + " " + id2 + " " + id3 + " " + id4 + " " + id5);
		
		rpcNV.RPC("Net_IDs", client, id1, id2, id3, id4, id5);
	}
	
	[RPC]
	private void Net_IDs(NetworkViewID vid1, NetworkViewID vid2, NetworkViewID vid3, NetworkViewID vid4, NetworkViewID vid5, NetworkMessageInfo info) {
		Net_IDs(new NetworkViewIDEx(vid1), new NetworkViewIDEx(vid2), new NetworkViewIDEx(vid3), new NetworkViewIDEx(vid4), new NetworkViewIDEx(vid5), new NetworkMessageInfoEx(info));
	}
	/// <summary>
	/// Client handler: adds the five IDs to the pool and clears the request timer. It is ignored
	/// when not a client or when server ID handling is off.
	/// </summary>
	[RPCEx] private void Net_IDs(NetworkViewIDEx vid1, NetworkViewIDEx vid2, NetworkViewIDEx vid3, NetworkViewIDEx vid4, NetworkViewIDEx vid5, NetworkMessageInfoEx info) {
		if (!NetworkEx.isClient) {
			DebugEx.LogError("Net_IDs received but i'm not a client");
			return;
		}
		if (!SERVER_HANDLES_IDS) {
			DebugEx.LogError("Net_IDs received but Server Handling is disabled");
			return;
		}
		
		AddAllocableViewID(vid1);
		AddAllocableViewID(vid2);
		AddAllocableViewID(vid3);
		AddAllocableViewID(vid4);
		AddAllocableViewID(vid5);
		
		nextRequestIDsTime = 0;
	}
	
	/// <summary>
	/// Rejects an ID that is already in use or already pooled, so the duplicate batch sent on
	/// connect does not add the same ID twice; only then is it pooled.
	/// </summary>
	private static void AddAllocableViewID(NetworkViewIDEx viewID) {
		if (allocatedIDsTable.ContainsKey(viewID)) {
			DebugEx.LogError("Trying to add a viewID already allocated: " + viewID);
			return;
		}
		if (unusedIDs.Contains (viewID)) {
			DebugEx.LogError("Trying to add a viewID already registered: " + viewID);
			return;
		}
		
		
		if (!SERVER_HANDLES_IDS) {
			DebugEx.LogError("AddAllocableViewID invoked but Server Handling is disabled");
			return;
		}
		
		unusedIDs.Add(viewID);
	}
	
	/// <summary>
	/// When a client leaves, the server returns every ID it handed that client to its own pool and
	/// forgets the client.
	/// </summary>
	private static void RemoveClientIDs(NetworkPlayerEx client) {
		if (!SERVER_HANDLES_IDS) return;
		
		if (clientsIDs.ContainsKey(client)) {
			List<NetworkViewIDEx> clientIDs = clientsIDs[client];
			foreach (NetworkViewIDEx nvie in clientIDs) {
				MarkAsUnused(nvie);
			}
			clientsIDs.Remove(client);
		} else {
			DebugEx.LogWarning("Trying to remove a client IDs of a client that does not exits: " + client + " Maybe no IDs has been sent to that client?");
		}
	}
	#endregion
	#region MULTIPLAYER
	
	// ONLY THE SERVER CAN ALLOCATE IDS
	
	public static NetworkViewIDEx LastAllocatedViewID {
		get { return lastAllocatedViewID; }
	}
	
	/// <summary>
	/// Clears every pool and table; Update calls it each frame while offline.
	/// </summary>
	private static void ResetIDs() {
		allocatedIDs.Clear();
		unusedIDs.Clear();
		allocatedIDsTable.Clear();
		clientsIDs.Clear();
		lastAllocatedViewID = NetworkViewIDEx.unassigned;
	}
	#endregion
	#region INSTANTIATE
	/// <summary>
	/// Looks up the prefab by resource name and spawns it; an unknown or unloaded name logs a
	/// warning and returns null.
	/// </summary>
	public static GameObject Instantiate(string resourceName, Vector3 position, Quaternion rotation, float scale, Vector3 velocity, string hints, NetInstance lite, NetworkPlayerEx requester) {
		GameObject prefab = AtmoResources.Get(resourceName);
		if (!prefab) {
			DebugEx.LogWarning("Trying to instantiate a resource that does not exist or was nos loaded yet: " + resourceName);
			return null;
		}
		return Instantiate(prefab, position, rotation, scale, velocity, hints, lite, requester);
	}
	
	/// <summary>
	/// Convenience overloads: scale 1, no hints, no lite source, and the local player as requester
	/// unless given.
	/// </summary>
	public static GameObject Instantiate(string resourceName, Vector3 position, Quaternion rotation, Vector3 velocity) {
		return Instantiate(resourceName, position, rotation, 1, velocity, string.Empty, null, NetworkEx.player);
	}
	
	public static GameObject Instantiate(string resourceName, Vector3 position, Quaternion rotation, float scale, Vector3 velocity) {
		return Instantiate(resourceName, position, rotation, scale, velocity, string.Empty, null, NetworkEx.player);
	}
	
	public static GameObject Instantiate(string resourceName, Vector3 position, Quaternion rotation) {
		return Instantiate(resourceName, position, rotation, 1, Vector3.zero, string.Empty, null, NetworkEx.player);
	}
	
	public static GameObject Instantiate(string resourceName) {
		return Instantiate(resourceName, Vector3.zero, Quaternion.identity, 1, Vector3.zero, string.Empty, null, NetworkEx.player);
	}
	
	/// <summary>
	/// Lite sources cross the network as view IDs. A client asks the server to spawn the object; a
	/// server or offline peer spawns it directly.
	/// </summary>
	public static void InstantiateOnServer(string resourceName, Vector3 position, Quaternion rotation, float scale, string hints, NetInstance lite, NetworkPlayerEx requester) {
		NetworkViewIDEx liteID = lite ? lite.viewID : NetworkViewIDEx.unassigned;
		if (NetworkEx.isClient) {
			rpcNV.RPC("Net_InstantiateOnServer", RPCMode.Server, resourceName, position, rotation, scale, hints, liteID, requester);
		} else {
			Instantiate(resourceName, position, rotation, scale, Vector3.zero, hints, lite, requester);
		}
	}
	
	[RPC] private void Net_InstantiateOnServer(string resourceName, Vector3 position, Quaternion rotation, float scale, string hints, NetworkViewID liteID, NetworkPlayer requester,  NetworkMessageInfo info) {
		Net_InstantiateOnServer(resourceName, position, rotation, scale, hints, new NetworkViewIDEx(liteID),  new NetworkPlayerEx(requester), new NetworkMessageInfoEx(info));
	}
	[RPCEx] private void Net_InstantiateOnServer(string resourceName, Vector3 position, Quaternion rotation, float scale, string hints, NetworkViewIDEx liteID, NetworkPlayerEx requester, NetworkMessageInfoEx info) {
		DebugEx.Log("Net_InstantiateOnServer received from: " + info.sender.Info);
		
		if (NetworkEx.isServer) {
			// The lite object is resolved from its view ID on the server before spawning.
			NetInstance lite = NetInstance.Find(liteID); // NOTE!! Refactor??
			
			Instantiate(resourceName, position, rotation, scale, Vector3.zero, hints, lite, requester);
		} else {
			DebugEx.LogWarning("Net_InstantiateOnServer received but i am not the server: " + resourceName + " from: " + info.sender.Info);
		}
	}
	
	
	/// <summary>
	/// Spawns locally, attaches hints, and when connected assigns the NetInstance ID and child view
	/// IDs, broadcasts the spawn and only then enables the object and its views. Map items are
	/// stripped of networking afterwards. The timing stamp is closed on both exit paths.
	/// </summary>
	private static GameObject Instantiate(GameObject prefab, Vector3 position, Quaternion rotation, float scale, Vector3 velocity, string hints, NetInstance lite, NetworkPlayerEx requester) {
		if (!prefab) {
			DebugEx.LogWarning("Trying to instantiate a null prefab");
			return null;
		}
		
		instantiateStamp.Start();
		
		NetInstance ni = InstatianteLocal(prefab, position, rotation, scale, velocity, lite, requester, true);
		if (ni == null || ni.gameObject == null) {
			DebugEx.LogWarning("Net.InstatianteLocal was not able to instantiate the prefab: " + prefab.name);
			instantiateStamp.End();
			return null;
		}
		GameObject go = ni.gameObject;
		GameObjectEx.SetHintsData(go, hints);
		
		// SendNetInstance reads the IDs from the views, so they must be allocated before the call;
		// enabling comes after so nothing streams before peers know the object.
		if (NetworkEx.isClient || NetworkEx.isServer) {
			ni.viewID = AllocateViewID ();
			ni.viewID.SetDescription(ni);
			ni.AllocateViewIDs();
			
			SendNetInstance(ni);
			
			ni.enabled = true; // we need this to trigger the DataSync
			ni.EnableNetworkViews();
		}
		
		PostOrganizeGameObject(go);
		
		instantiateStamp.End();
		return go;
	}
	
	/// <summary>
	/// Creates the local copy: uniform scale, initial velocity for non-kinematic bodies, particle
	/// self-destruction moved to a timer, lite link, a NetInstance with owner and mine flag, and
	/// freshly built reliable views that stay disabled. It then parents the object and broadcasts
	/// OnInstantiate with the mine flag.
	/// </summary>
	private static NetInstance InstatianteLocal(GameObject prefab, Vector3 position, Quaternion rotation, float scale, Vector3 velocity, NetInstance lite, NetworkPlayerEx requester, bool mine) {
		GameObject go = (GameObject)UnityEngine.Object.Instantiate(prefab, position, rotation);
		// Scale is uniform: 2 gives a localScale of (2,2,2).
		go.transform.localScale = Vector3.one * scale;
		
		Rigidbody rb = go.rigidbody;
		if (rb && !rb.isKinematic) {
			rb.velocity = velocity;
		}
		// We need to enable emission before every particle self-destruction
		ParticleAnimator pa = go.GetComponent<ParticleAnimator>(); 
		if (pa && pa.autodestruct) {
				ParticleEmitter pe = go.GetComponent<ParticleEmitter>();
				if (pe) {
					TimedDestructor td = go.AddComponent<TimedDestructor>();
					td.timeToDestroy = pe.maxEnergy;
				} else {
					DebugEx.LogError ("Particles using autodestruct without ParticleEmitter: " + prefab.name, prefab);
				}
			pa.autodestruct = false;
		}
		
		if (lite) {
			LiteInstantiate li = go.GetComponentInChildren<LiteInstantiate>();
			if (li) {
				li.lite = lite;
			}
		}
		NetInstance ni = (NetInstance)go.AddComponent(typeof(NetInstance));
		ni.requester = requester;
		ni.isMine = mine;
		
		RecreateRealiableNetworkView(go);
		
		// Views stay disabled until IDs are assigned, by Instantiate for local spawns or by the
		// RPC handlers for remote ones.
		ni.DisableNetworkViews();
		
		OrganizeGameObject(go, requester);
		
		ni.BroadcastMessage("OnInstantiate", mine, SendMessageOptions.DontRequireReceiver); // NOTE: rename, OnNetInstantiate is better
		
		return ni;
	}
	#endregion
	#region OLD SKOOL INSTANTIATE SYNC
	public static GameObject Players {
		get {
			return instance.players;
		}
	}
	
	public static Component[] NetPlayers {
		get {
			return Players.GetComponentsInChildren<NetPlayer>(true);
		}
	}
	/// <summary>
	/// Returns players whose team name matches exactly; players without a team are skipped, and no
	/// match yields an empty array.
	/// </summary>
	public static NetPlayer[] TeamNetPlayers(string team) {
		List<NetPlayer> np_list = new List<NetPlayer>();
		foreach (NetPlayer np in NetPlayers) {
			if (np.Team && np.Team.teamName == team) {
				np_list.Add(np);
			}
		}
		return np_list.ToArray();
	}
	
	public static GameObject PlayerCharacters {
		get {
			return instance.playerCharacters;
		}
	}

	public static GameObject EnemyCharacters {
		get {
			return instance.enemyCharacters;
		}
	}
	
	public static GameObject Others {
		get {
			return instance.others;
		}
	}

	public static GameObject Teams {
		get {
			if (instance) {
				return instance.teams;
			} else {
				return null;
			}
		}
	}
	
	/// <summary>
	/// Returns an empty array when no Net instance or teams container exists.
	/// </summary>
	public static Component[] NetTeams {
		get {
			GameObject go = Teams;
			if (go) {
				return go.GetComponentsInChildren<Team>(true);
			} else {
				return new Component[0];
			}
		}
	}
	
	public static void Restore() {
		instance.BroadcastMessage("Restore", SendMessageOptions.DontRequireReceiver);
	}
	
	/// <summary>
	/// The first match wins, in this order: enemy, character with user input, NetPlayer, team, map
	/// item, other. An object holding both Enemy and CharacterUserInput therefore goes under
	/// enemies. Map items are not reparented; they are handed to the map with a history type
	/// derived from the requester.
	/// </summary>
	private static void OrganizeGameObject(GameObject go, NetworkPlayerEx requester) {
		if (go.GetComponentsInChildren<Enemy>(true).Length>0) {
			go.transform.parent = instance.enemyCharacters.transform;
		} else if (go.GetComponentsInChildren<CharacterUserInput>(true).Length>0) {
			go.transform.parent = instance.playerCharacters.transform;
		} else if (go.GetComponentsInChildren<NetPlayer>(true).Length>0) {
			go.transform.parent = instance.players.transform;
		} else if (go.GetComponentsInChildren<Team>(true).Length>0) {
			go.transform.parent = instance.teams.transform;
		} else if (go.GetComponentsInChildren<MapItem>(true).Length>0) {
			// Ensure the current map can store MapItems, otherwise expand and synchronize states.
			Map.ExtendSynchronizedStateLocal();
			Map.SetLocalInternal(go, History.GetHistoryType(requester));
		} else {
			go.transform.parent = instance.others.transform;
		}
	}
	
	/// <summary>
	/// Map items are not kept as network instances: the NetInstance's ID goes back to the pool and
	/// the component is destroyed, along with any MapItemBuilder and GroupItem.
	/// </summary>
	private static void PostOrganizeGameObject(GameObject go) {
		if(go.GetComponentsInChildren(typeof(MapItem), true).Length>0) {
			NetInstance ni = NetInstance.FindInParents(go);
			if(ni) {
				MarkAsUnused(ni.viewID);
				ni.viewID = NetworkViewIDEx.unassigned;
				DestroyImmediate(ni);
			}
			MapItemBuilder mib = go.GetComponent<MapItemBuilder>();
			if (mib) {
				DestroyImmediate(mib);
			}
			GroupItem mig = go.GetComponent<GroupItem>();
			if (mig) {
				DestroyImmediate(mig);
			}
		}
	}
	#endregion
	#region DESTROY SYNC

	/// <summary>
	/// With server-provided IDs, ownership is membership of this peer's in-use table; otherwise the
	/// view's own isMine flag decides.
	/// </summary>
	public static bool IsMine(NetworkViewEx nv) {
		return SERVER_HANDLES_IDS ? allocatedIDsTable.ContainsKey(nv.viewID) : nv.isMine;
	}
	
	
	/// <summary>
	/// Broadcasts a NetInstance so other peers can rebuild it. The compact LI path carries
	/// position, forward direction, speed and a single DataSync ID. The general path opens a buffer
	/// with NI1, streams the child view IDs in chunks, and closes with one of the NI3 variants.
	/// </summary>
	public static void SendNetInstance(NetInstance ni) {
		if (!ni) {
			DebugEx.LogWarning ("Cannot send a null NetInstance");
			return; 
		}
		
		// A non-server may only announce instances it owns; ownership follows the same rule as
		// IsMine above.
		if (!NetworkEx.isServer) {
			if (SERVER_HANDLES_IDS && !ni.isMine) {
				DebugEx.LogError("Cannot send a NetInstance that is not mine if i am not the server: " + ni.gameObject.name + " ID: " + ni.viewID, ni);
				return;
			} else if (!SERVER_HANDLES_IDS && !ni.viewID.isMine) {
				DebugEx.LogError("Cannot send a NetInstance that is not mine if i am not the server: " + ni.gameObject.name + " ID: " + ni.viewID, ni);
				return;
			}
		}
		
		if (NetworkEx.isClientOrServer) {
			List<NetworkViewIDEx> ids = new List<NetworkViewIDEx>();
			string idsContained = string.Empty + ni.name + " ";
			// IDs are gathered in sorted view order, and receivers bind them in that same sorted
			// order, so both sides must sort the same way.
			foreach (NetworkViewEx nv in GameObjectEx.GetSortedNetworkViews(ni.gameObject)) {
				if (!IsMine(nv) && !NetworkEx.isServer) { // since sendind will be disabled for trafic optimization we need all ids to be mine, even if we are client
					DebugEx.LogError ("All contained NetworkViews must be mine! " + ni.gameObject.name + " ID: " + nv.viewID, ni);
				}
				ids.Add(nv.viewID);
				if (LOG_IDS_TRAFFIC) {
					idsContained += " " + nv.viewID + " ";
				}
			}
			if (LOG_IDS_TRAFFIC) {
				DebugEx.Log ("Sending IDs: " + idsContained);
			}
			
			bool isLite = ni.GetComponent<LiteInstantiate>();
			
			Rigidbody rb = ni.gameObject.rigidbody;
			
			Vector3 velocity = (rb) ? rb.velocity : Vector3.zero;
			
			LiteInstantiate li = ni.GetComponentInChildren<LiteInstantiate>();
			NetworkViewIDEx liteID = (li) ? li.liteID : NetworkViewIDEx.unassigned;
			
			
			// On the lite path, only the DataSync view of an object that uses gravity keeps its
			// ID; every other view is unassigned and disabled locally before sending.
			if (isLite && DebugEx.SyncLiteInstantiate) {
				NetworkViewIDEx dataSyncViewID = NetworkViewIDEx.unassigned;
				bool definitive = (Gravitable.UsesGravity(ni.gameObject));
				foreach(NetworkViewEx nv in GameObjectEx.GetSortedNetworkViews(ni.gameObject)) {
					if (nv.observed != null &&
					    nv.observed.GetType() == typeof(DataSync)
					    && definitive
					    ) {
						if (dataSyncViewID != NetworkViewIDEx.unassigned) {
							DebugEx.LogError ("LiteInstantiation must have only one DataSync");
						}
						dataSyncViewID = nv.viewID;
					} else {
						nv.viewID = NetworkViewIDEx.unassigned;
						nv.enabled = false;
					}
				}
			rpcNV.RPC (
					"LI"					,RPCMode.Others,
					ni.ResourceName				,ni.gameObject.transform.position,
							MathfEx.QuaternionForward(ni.gameObject.transform.rotation), // isolate forward Vector
					velocity.magnitude			,dataSyncViewID,
					liteID						,ni.requester,
					ni.viewID
					   );
			} else { // NOTE: this is the first implementation
				// Chunks are sent largest first. The five-ID loop leaves fewer than five, so each
				// smaller loop runs at most once. Example: 12 IDs go as NI25, NI25, NI22; 8 go as
				// NI25, NI23.
				rpcNV.RPC("NI1", RPCMode.Others, NetworkEx.player);
				
				while (ids.Count>=5) {
					rpcNV.RPC("NI25", RPCMode.Others, NetworkEx.player,
					  ids[0],ids[1],ids[2],ids[3],ids[4]
					);
					ids.RemoveRange(0,5);
				}
				while (ids.Count>=4) {
					rpcNV.RPC("NI24", RPCMode.Others, NetworkEx.player,
					  ids[0],ids[1],ids[2],ids[3]
					);
					ids.RemoveRange(0,4);
				}
				while (ids.Count>=3) {
					rpcNV.RPC("NI23", RPCMode.Others, NetworkEx.player,
					  ids[0],ids[1],ids[2]
					);
					ids.RemoveRange(0,3);
				}
				while (ids.Count>=2) {
					rpcNV.RPC("NI22", RPCMode.Others, NetworkEx.player,
					  ids[0],ids[1]
					);
					ids.RemoveRange(0,2);
				}
				foreach(NetworkViewIDEx idX in ids) {
					rpcNV.RPC("NI2", RPCMode.Others, NetworkEx.player,
						idX
						);
				}
				
				string hints = GameObjectEx.GetHintsData(ni.gameObject);
				float scale = MathfEx.Max(ni.gameObject.transform.localScale);
				
								
				// The shortest NI3 variant is used when the defaults allow it: NI3o with no
				// velocity, hints, scale or lite ID; NI3v when only velocity differs; NI3
				// otherwise.
				if (velocity == Vector3.zero
					&& hints == string.Empty
					&& scale == 1
					&& liteID == NetworkViewIDEx.unassigned
					) {
					rpcNV.RPC("NI3o", RPCMode.Others, NetworkEx.player, ni.ResourceName,ni.gameObject.transform.position, ni.gameObject.transform.rotation, ni.requester, ni.viewID);
				} else if (hints == string.Empty
					&& scale == 1
					&& liteID == NetworkViewIDEx.unassigned
						) {
					rpcNV.RPC("NI3v", RPCMode.Others, NetworkEx.player, ni.ResourceName,ni.gameObject.transform.position, ni.gameObject.transform.rotation, velocity, ni.requester, ni.viewID);
				} else {
					rpcNV.RPC("NI3", RPCMode.Others, NetworkEx.player, ni.ResourceName,ni.gameObject.transform.position, ni.gameObject.transform.rotation, scale, velocity, hints, liteID, ni.requester, ni.viewID);
				}
			}
		} else {
			DebugEx.LogWarning("Cannot send a NetInstance while disconnected: " + ni.gameObject.name, ni);
		}
	}
	
	[RPC]
	private void LI(string resourceName, Vector3 position, Vector3 direction, float velocity, NetworkViewID dataSyncViewID, NetworkViewID liteID, NetworkPlayer requester, NetworkViewID netInstanceViewID, NetworkMessageInfo info) {
		LI(resourceName, position, direction, velocity, new NetworkViewIDEx(dataSyncViewID), new NetworkViewIDEx(liteID), new NetworkPlayerEx(requester), new NetworkViewIDEx(netInstanceViewID), new NetworkMessageInfoEx(info));
	}
	/// <summary>
	/// Rebuilds a lite spawn from another peer. The rotation is random, then turned so its forward
	/// matches the sent direction, which leaves only the roll random. Velocity is direction times
	/// speed. Only the DataSync view is bound and enabled.
	/// </summary>
	[RPCEx] private void LI(string resourceName, Vector3 position, Vector3 direction, float velocity, NetworkViewIDEx dataSyncViewID, NetworkViewIDEx liteID, NetworkPlayerEx requester, NetworkViewIDEx netInstanceViewID, NetworkMessageInfoEx info) {
		if (IsMe(info.sender))
			return;
		GameObject go = AtmoResources.Get(resourceName);
		if (!go) {
			DebugEx.LogError("Trying to instantiate a resource that does not exist or was nos loaded yet: " + resourceName);
			return;
		}
			
		// An instance already carrying this view ID is left as it is and no second copy is made.
		NetInstance ni = NetInstance.Find(netInstanceViewID); // NOTE: maybe we should pool the netInstanceViewIDs instead
		if (ni) { // if this happens is something is wrong
			return;
		}
		Quaternion randRot = UnityEngine.Random.rotation;
		randRot = Quaternion.FromToRotation(MathfEx.QuaternionForward(randRot), direction) * randRot;
		NetInstance lite = NetInstance.Find(liteID);
		ni = InstatianteLocal(go, position, randRot, 1, direction * velocity, lite, requester, false);
		
		foreach(NetworkViewEx nv in GameObjectEx.GetSortedNetworkViews(ni.gameObject) ) {
			if (nv.observed != null &&
			    nv.observed.GetType() == typeof(DataSync)) {
			    nv.viewID = dataSyncViewID;
				nv.enabled = true;
				break;
			}
		}
		
		ni.viewID = netInstanceViewID;
		ni.enabled = true;
		
		PostOrganizeGameObject(ni.gameObject);
	}
	
	// OLD
	[RPC]
	private void NI1(NetworkPlayer from, NetworkMessageInfo info) {
		NI1(new NetworkPlayerEx(from), new NetworkMessageInfoEx(info));
	}
	/// <summary>
	/// Opens a fresh ID buffer for the sending player; an unfinished previous buffer is logged and
	/// replaced.
	/// </summary>
	[RPCEx] private void NI1(NetworkPlayerEx from, NetworkMessageInfoEx info) {
		if (IsMe(info.sender))
			return;
		if (instantiateCache.ContainsKey(from)) {
			DebugEx.LogError("instantiateCache already has a key for: " + from.Info);
		}
		instantiateCache[from] = new List<NetworkViewIDEx>();
	}
	
	[RPC]
	private void NI25(NetworkPlayer from, NetworkViewID vID1, NetworkViewID vID2, NetworkViewID vID3, NetworkViewID vID4, NetworkViewID vID5, NetworkMessageInfo info) {
		NI25(new NetworkPlayerEx(from), new NetworkViewIDEx(vID1), new NetworkViewIDEx(vID2), new NetworkViewIDEx(vID3), new NetworkViewIDEx(vID4), new NetworkViewIDEx(vID5), new NetworkMessageInfoEx(info));
	}
	/// <summary>
	/// Appends the chunk's IDs in order to the sender's open buffer; chunks with no preceding NI1
	/// are logged and dropped. The NI24, NI23, NI22 and NI2 handlers below do the same for smaller
	/// chunks.
	/// </summary>
	[RPCEx] private void NI25(NetworkPlayerEx from, NetworkViewIDEx vID1, NetworkViewIDEx vID2, NetworkViewIDEx vID3, NetworkViewIDEx vID4, NetworkViewIDEx vID5, NetworkMessageInfoEx info) {
		if (IsMe(info.sender))
			return;
		if (!instantiateCache.ContainsKey(from)) {
			DebugEx.LogError("instantiateCache has no key for: " + from.Info);
			return;
		}
		instantiateCache[from].Add(vID1);
		instantiateCache[from].Add(vID2);
		instantiateCache[from].Add(vID3);
		instantiateCache[from].Add(vID4);
		instantiateCache[from].Add(vID5);
	}
	
	[RPC]
	private void NI24(NetworkPlayer from, NetworkViewID vID1, NetworkViewID vID2, NetworkViewID vID3, NetworkViewID vID4, NetworkMessageInfo info) {
		NI24(new NetworkPlayerEx(from), new NetworkViewIDEx(vID1), new NetworkViewIDEx(vID2), new NetworkViewIDEx(vID3), new NetworkViewIDEx(vID4), new NetworkMessageInfoEx(info));
	}
	[RPCEx] private void NI24(NetworkPlayerEx from, NetworkViewIDEx vID1, NetworkViewIDEx vID2, NetworkViewIDEx vID3, NetworkViewIDEx vID4, NetworkMessageInfoEx info) {
		if (IsMe(info.sender))
			return;
		if (!instantiateCache.ContainsKey(from)) {
			DebugEx.LogError("instantiateCache has no key for: " + from.Info);
			return;
		}
		instantiateCache[from].Add(vID1);
		instantiateCache[from].Add(vID2);
		instantiateCache[from].Add(vID3);
		instantiateCache[from].Add(vID4);
	}
	
	[RPC]
	private void NI23(NetworkPlayer from, NetworkViewID vID1, NetworkViewID vID2, NetworkViewID vID3, NetworkMessageInfo info) {
		NI23(new NetworkPlayerEx(from), new NetworkViewIDEx(vID1), new NetworkViewIDEx(vID2), new NetworkViewIDEx(vID3), new NetworkMessageInfoEx(info));
	}
	[RPCEx] private void NI23(NetworkPlayerEx from, NetworkViewIDEx vID1, NetworkViewIDEx vID2, NetworkViewIDEx vID3, NetworkMessageInfoEx info) {
		if (IsMe(info.sender))
			return;
		if (!instantiateCache.ContainsKey(from)) {
			DebugEx.LogError("instantiateCache has no key for: " + from.Info);
			return;
		}
		instantiateCache[from].Add(vID1);
		instantiateCache[from].Add(vID2);
		instantiateCache[from].Add(vID3);
	}
	
	[RPC]
	private void NI22(NetworkPlayer from, NetworkViewID vID1, NetworkViewID vID2, NetworkMessageInfo info) {
		NI22(new NetworkPlayerEx(from), new NetworkViewIDEx(vID1), new NetworkViewIDEx(vID2), new NetworkMessageInfoEx(info));
	}
	[RPCEx] private void NI22(NetworkPlayerEx from, NetworkViewIDEx vID1, NetworkViewIDEx vID2, NetworkMessageInfoEx info) {
		if (IsMe(info.sender))
			return;
		if (!instantiateCache.ContainsKey(from)) {
			DebugEx.LogError("instantiateCache has no key for: " + from.Info);
			return;
		}
		instantiateCache[from].Add(vID1);
		instantiateCache[from].Add(vID2);
	}
	
	[RPC]
	private void NI2(NetworkPlayer from, NetworkViewID viewID, NetworkMessageInfo info) {
		NI2(new NetworkPlayerEx(from), new NetworkViewIDEx(viewID), new NetworkMessageInfoEx(info));
	}
	[RPCEx] private void NI2(NetworkPlayerEx from, NetworkViewIDEx viewID, NetworkMessageInfoEx info) {
		if (IsMe(info.sender))
			return;
		if (!instantiateCache.ContainsKey(from)) {
			DebugEx.LogError("instantiateCache has no key for: " + from.Info);
			return;
		}
		instantiateCache[from].Add(viewID);
	}
	
	[RPC]
	private void NI3o(NetworkPlayer from, string resourceName, Vector3 position, Quaternion rotation, NetworkPlayer requester, NetworkViewID viewID, NetworkMessageInfo info) {
		NI3o(new NetworkPlayerEx(from), resourceName, position, rotation, new NetworkPlayerEx(requester), new NetworkViewIDEx(viewID), new NetworkMessageInfoEx(info));
	}
	/// <summary>
	/// Expands the short form to a full NI3 with scale 1, zero velocity, no hints and no lite ID.
	/// </summary>
	[RPCEx] private void NI3o(NetworkPlayerEx from, string resourceName, Vector3 position, Quaternion rotation, NetworkPlayerEx requester, NetworkViewIDEx viewID, NetworkMessageInfoEx info) {
		NI3(from, resourceName, position, rotation, 1, Vector3.zero, string.Empty, NetworkViewIDEx.unassigned, requester, viewID, info);
	}
	
	[RPC]
	private void NI3v(NetworkPlayer from, string resourceName, Vector3 position, Quaternion rotation, Vector3 velocity, NetworkPlayer requester, NetworkViewID viewID, NetworkMessageInfo info) {
		NI3v(new NetworkPlayerEx(from), resourceName, position, rotation, velocity, new NetworkPlayerEx(requester), new NetworkViewIDEx(viewID), new NetworkMessageInfoEx(info));
	}
	/// <summary>
	/// Expands to a full NI3 with scale 1, no hints and no lite ID, keeping the sent velocity.
	/// </summary>
	[RPCEx] private void NI3v(NetworkPlayerEx from, string resourceName, Vector3 position, Quaternion rotation, Vector3 velocity, NetworkPlayerEx requester, NetworkViewIDEx viewID, NetworkMessageInfoEx info) {
		NI3(from, resourceName, position, rotation, 1, velocity, string.Empty, NetworkViewIDEx.unassigned, requester, viewID, info);
	}
	
	[RPC]
	private void NI3(NetworkPlayer from, string resourceName, Vector3 position, Quaternion rotation, float scale, Vector3 velocity, string hints, NetworkViewID liteID, NetworkPlayer requester, NetworkViewID viewID, NetworkMessageInfo info) {
		NI3(new NetworkPlayerEx(from), resourceName, position, rotation, scale, velocity, hints, new NetworkViewIDEx(liteID), new NetworkPlayerEx(requester), new NetworkViewIDEx(viewID), new NetworkMessageInfoEx(info));
	}
	/// <summary>
	/// Closes the sender's ID buffer and builds or updates the object. A known instance that is
	/// mine is left alone. A known remote one has its pose updated; otherwise a local copy is
	/// spawned. The NetInstance ID is then set and the buffered IDs bound to the sorted views in
	/// order.
	/// </summary>
	[RPCEx] private void NI3(NetworkPlayerEx from, string resourceName, Vector3 position, Quaternion rotation, float scale, Vector3 velocity, string hints, NetworkViewIDEx liteID, NetworkPlayerEx requester, NetworkViewIDEx viewID, NetworkMessageInfoEx info) {
		if (IsMe(info.sender))
			return;

		if (!instantiateCache.ContainsKey(from)) {
			DebugEx.LogError("NI3 received without Net_I1 for player: " + from.Info);
			return;
		}
		
		List<NetworkViewIDEx> ids = instantiateCache[from];
		
		if (LOG_IDS_TRAFFIC) {
			string idString = string.Empty;
			foreach (NetworkViewIDEx nvie in ids) {
				idString += " " + nvie;
			}
			DebugEx.Log("Received IDs: " + idString);
		}
		
		// The buffer is removed before the resource lookup, so a failed spawn leaves no stale
		// entry for the next NI1.
		instantiateCache[from] = null;
		instantiateCache.Remove(from);
		
		GameObject go = AtmoResources.Get(resourceName);
		
		if (!go) {
			DebugEx.LogError("Trying to instantiate a resource that does not exist or was nos loaded yet: " + resourceName);
			return;
		}
		
		NetInstance ni = NetInstance.Find(viewID);
		if (ni) { // A client cannot receive a spawn message for one of its objects.
			if (ni.isMine) {
				DebugEx.LogWarning("NI3 received with a viewID of one of my NetInstances: " + ni.gameObject.name + " from: " + from.Info + " ID: " + viewID, ni);
				return;
			} else {
				ni.gameObject.transform.position = position; // NOTE: maybe the position should not be updated?
				ni.gameObject.transform.rotation = rotation; // NOTE: maybe the rotation should not be updated?
			}
		} else {
			NetInstance lite = NetInstance.Find(liteID);
			ni = InstatianteLocal(go, position, rotation, scale, velocity, lite, requester, false);
		}
		ni.viewID = viewID;
		
		ni.enabled = true;
		
		// Binding follows the sorted order the sender used. More views than IDs leaves extra views
		// unbound; fewer views than IDs is reported after the loop.
		int i = 0;
		foreach(NetworkViewEx nv in GameObjectEx.GetSortedNetworkViews(ni.gameObject)) {
			if (i<ids.Count) {
				nv.viewID = ids[i++];
				nv.enabled = true;
			} else {
				DebugEx.LogError("There are no more viewIDs to assign!", ni);
			}
		}
		if (i != ids.Count) {
			DebugEx.LogError("Not all viewIDs where assigned!", ni);
		}
		
		GameObjectEx.SetHintsData(ni.gameObject, hints);
		
		PostOrganizeGameObject(ni.gameObject);
	}
	
	/// <summary>
	/// Only an owned NetInstance can be destroyed. Online, ND goes to all peers including this one,
	/// and this peer destroys the object when that RPC arrives. Objects without a NetInstance that
	/// sit in a map item erase the map cell instead; anything else has its IDs released and is
	/// destroyed locally.
	/// </summary>
	public static void Destroy(GameObject go) {
		Exportable e = Exportable.FindInParents(go);
		NetInstance ni = (e) ? e.GetComponent<NetInstance>() : null;
		if (ni) {
			if (!ni.isMine) {
				DebugEx.LogWarning("Trying to Destroy a GameObject that is not mine: " + ni.gameObject.name, ni);
				return;
			}
			if (NetworkEx.isClient || NetworkEx.isServer) {
				rpcNV.RPC("ND", RPCMode.All, ni.viewID);
			} else {
				ni.Destroy(true);
			}
		} else {
			MapItem mi = MapItem.FindInParents(go);
			if (mi) {
				Map.EraseCell(mi.CellPosition, (int)mi.layer);
			} else {
				MarkAsUnused(go);
				GameObjectEx.Destroy(go);
			}
		}
	}
	
	/// <summary>
	/// Logs an error and pauses the editor, then destroys the component's GameObject anyway.
	/// </summary>
	public static void Destroy(Component c) {
		DebugEx.LogError("You should call Destroy with a gameObject as parameter: " + c.name);
		Debug.Break();
		Destroy(c.gameObject);
	}
	
	[RPC]
	private void ND(NetworkViewID viewID) { ND(new NetworkViewIDEx(viewID)); }
	/// <summary>
	/// Destroys the instance with this view ID; a missing ID only logs a rate-limited warning.
	/// </summary>
	[RPCEx] private void ND(NetworkViewIDEx viewID) {
		NetInstance ni = NetInstance.Find(viewID); // NOTE: improve this using pools???
		if (ni) {
			ni.Destroy(true);
		} else if (Time.realtimeSinceStartup > lastNetDestroyWarningTime+.1f) { // DEBUG???
			DebugEx.LogWarning("Net_Destroy received but viewID was not found: " + viewID, instance);
			lastNetDestroyWarningTime = Time.realtimeSinceStartup;
		}
	}
	#endregion
	#region TRAFFIC MANAGER
	/// <summary>
	/// Server only, and only when the debug switch allows it: stops channel 0 sends to every client
	/// and tells each client, at most once per frame.
	/// </summary>
	public static void DisableSending() {
		if (!CHANGE_SENDING_AND_RECEIVING) return;
		
		if (!NetworkEx.isServer) {
			DebugEx.LogWarning("DisableSending should be only called on server.");
			return;
		}
		if (wasSendingDisabledOnThisFrame) return;
		wasSendingDisabledOnThisFrame = true; // to help calling this on every Map change
		foreach (NetworkPlayerEx np in NetworkEx.connections) {
			NetworkEx.SetSendingEnabled(np, 0, false);
			rpcNV.RPC("Net_SendingDisabled", np);
		}
	}
	
	[RPC]
	private void Net_SendingDisabled(NetworkMessageInfo info) {
		Net_SendingDisabled(new NetworkMessageInfoEx(info));
	}
	/// <summary>
	/// Clients answer by invalidating map synchronisation.
	/// </summary>
	[RPCEx] private void Net_SendingDisabled(NetworkMessageInfoEx info) {
		if (!NetworkEx.isClient) {
			DebugEx.LogWarning("Net_SendingDisabled received but i am not a client");
			return;
		}
		DebugEx.Log("Net_SendingDisabled received from: " + info.sender.Info);
		Map.InvalidateSynchronization();
	}
	#endregion
	#region SERVER & CLIENT HANDLING
	/// <summary>
	/// When a client connects and the debug switch is on, the server resends its own sync data,
	/// pauses channel 0 sends to the newcomer, re-registers, updates the session's peak player
	/// count, and hands the client its first IDs.
	/// </summary>
	public override void OnPlayerConnectedEx(NetworkPlayerEx player) {
		if (!NetworkEx.isServer) return;
		
		if (!CHANGE_SENDING_AND_RECEIVING) return;
		
		NetworkEx.player.SendSyncData(); // re-send server data [for server only]
		// Sending is paused before any reliable view data could reach the client, so streams do
		// not arrive before the client is ready for its initial state.
		NetworkEx.SetSendingEnabled(player, 0, false); // Need to have this before sending realiable views, otherwise the big DataSync could be trasmisiting some value before we can recieve the initial one
		RegisterHost();
		if (CurrentSession != null)
			CurrentSession.maxConnectedPlayers = Mathf.Max(CurrentSession.maxConnectedPlayers, NetworkEx.connections.Length);
		// Two batches are sent, so the client starts with ten IDs; AddAllocableViewID rejects any
		// ID it already holds.
		SendIDs(player);
		SendIDs(player); // if we send this twice there will be no package loss (since IDs are clientsteps, simple acknoweledge won't be a problem)
	}
	
	/// <summary>
	/// Server cleanup for a departed client: buffered RPCs and objects removed, connection closed,
	/// recreate counter and handed-out IDs dropped, and all other peers notified.
	/// </summary>
	public override void OnPlayerDisconnectedEx(NetworkPlayerEx player) {
		if (!NetworkEx.isServer) return;
		
		DebugEx.Log("OnPlayerDisconnected: " + player.Info);
		
		NetworkEx.RemoveRPCs(player);
		NetworkEx.DestroyPlayerObjects(player);
		NetworkEx.CloseConnection(player, false);
		
		if (recreateNVcount.ContainsKey(player)) {
			recreateNVcount.Remove(player);
		}
		
		rpcNV.RPC("Net_OnPlayerDisconnected", RPCMode.Others, player);
		
		RemoveClientIDs(player);
	}
	
	[RPC]
	private void Net_OnPlayerDisconnected(NetworkPlayer player) {
		Net_OnPlayerDisconnected(new NetworkPlayerEx(player));
	}
	/// <summary>
	/// Every peer destroys that player's instances; only the server posts the chat notice and
	/// re-registers. The notice uses the nickname, else the user name, else a generic text.
	/// </summary>
	[RPCEx] private void Net_OnPlayerDisconnected(NetworkPlayerEx player) {
		NetPlayer np = NetPlayer.Find(player);
		
		if(NetworkEx.isServer) {
			if (np && np.Nick != string.Empty) {
				Chat.SendMessage(string.Empty, np.Nick + " has left the game");
			} else if (!string.IsNullOrEmpty(player.UserName)) {
				Chat.SendMessage(string.Empty, player.UserName + " has left the game");
			} else {
				Chat.SendMessage(string.Empty, "Someone has left the game");
			}
		}
		
		foreach(NetInstance ni in NetInstance.FindAll(player)) {
			ni.Destroy(false);
		}
		
		if (NetworkEx.isServer)
			RegisterHost();
	}
	#endregion
	#region SESSION HANDLING
	
	// PROPERTIES
	public static SessionInfo CurrentSession {
		get { return currentSession; }
		
		// Assigning null first marks the old session as closed through UpdateSession while it is
		// still current; only then is it replaced.
		set {
			if(value==null) {
				UpdateSession(false);
			}
			currentSession = value;
		}
	}
	
	// METHODS
	public void CreateNewSession(HostData myHostData) {
		string hostIP = string.Empty;
		foreach (string ip in myHostData.ip) {
			hostIP += "," + ip;
		}
		if (hostIP.IndexOf(publicIp)<0) {
			hostIP = publicIp + hostIP;
		}
		if (hostIP.IndexOf(NetworkEx.player.ipAddress)<0) {
			hostIP = hostIP + "," + NetworkEx.player.ipAddress;
		}
		CreateNewSession(hostIP, myHostData.port, myHostData.useNat);
	}
	
	/// <summary>
	/// Fills a new SessionInfo from the host address, port, NAT flag, current map, player cap,
	/// owner, mode and the name saved in LevelBrowser.sessionName, makes it current, and asks the
	/// session service to create it. An empty name aborts through the creation error path.
	/// </summary>
	public static void CreateNewSession(string hostIP, int hostPort, bool useNat) {
		DebugEx.Log("CreateNewSession " + hostIP + ":" + hostPort);

		string sName = LevelBrowser.sessionName;
		if(string.IsNullOrEmpty(sName)) {
			DebugEx.LogError("Cannot create a session with empty name.");
			Net.OnSessionCreationError();
			return;
		}
		
		SessionInfo si = new SessionInfo();
		si.ipAddressLocal = hostIP;
		si.ipAddressExternal = "0.0.0.0";
		si.port = hostPort;
		si.ipAddressNat = "0.0.0.0";
		
		// Non-Unity backends store the host address in all three address fields; Unity keeps the
		// placeholder external and NAT addresses set just above.
		if(NetworkEx.Type!=NetType.Unity)
		{
			si.ipAddressLocal = hostIP;
			si.ipAddressExternal = hostIP;
			si.ipAddressNat = hostIP;
		}

		si.natPort = useNat ? 1 : 0; // When game is Based on Photon natPort is used to know if server is using NAT
								   // For compatibility issues with other clients (and RENSADEX status) it needs to be -> "0" or "1"
		si.levelId = Map.currentMap!=null ? Map.currentMap.id : 0;
		si.maxUsers = (int)LevelBrowser.maxNumberOfSessionPlayers;
		si.ownerId = LoginId;
		si.mode = Rulebook.GameMode;
		si.name = sName;
		si.state = "ACTIVE";
		si.created = 0;
		si.lastUpdated = 0;
		si.sessionId = 0;
		
		// The owner is listed straight away in the ",id," format that UpdateSession rebuilds and
		// searches.
		si.connectedPlayers = "," + LoginId + ","; // added here because we should not wait for the create session call to finish
		
		si.useNat = NetworkEx.useNat;
		
		CurrentSession = si;
		Request.CreateSession(CurrentSession, OnSessionCreated, OnSessionCreationError);
	}
	
	/// <summary>
	/// Success callback of session creation. Non-Unity backends now join the room named from the
	/// session, register it, and re-register the host. Then, when a session exists, the live "open"
	/// event is posted and Unity peers become ready.
	/// </summary>
	public static void OnSessionCreated() {
		DebugEx.Log("OnSessionCreated: " + (CurrentSession != null ? CurrentSession.ToString() : "null"));
		
		if(NetworkEx.Type!=NetType.Unity)
		{
			string gamename;
			// With USE_SESSION_ID_FOR_ROOM_NAME, session 42 joins room game42, the same name
			// Connect uses for joining clients.
			if (USE_SESSION_ID_FOR_ROOM_NAME) {
				gamename = "game" + CurrentSession.sessionId;
			} else {
				gamename = LevelBrowser.sessionName;
			}
			
			if (!NetworkEx.JoinGame(gamename, OnJoinGameSuccessful, OnCreateGameFailed)) {
				isReady = true;
				Interface.ShowError("The session could not be created.");
				Game.SwitchToLevelBrowser(LevelBrowser.CurrentMode);
				return;
			} else {
				Servers.RegisterGameNameDelayed(gamename, CurrentSession.ipAddressLocal, false);
				hostGameName = CurrentSession.name;
				RegisterHost();
			}
		}

		if (CurrentSession != null) {
			// The re-registration countdown restarts from here.
			registerHostTime = Time.realtimeSinceStartup;
			Game.CurrentHostSession = CurrentSession.sessionId;
			connectedHost = CurrentSession.ipAddressLocal;
			
			// Log live event: Session created.
			Hashtable response = new Hashtable();
			Hashtable props = new Hashtable();
			response.Add("uid", LoginId);
			response.Add("type", "session");
			response.Add("v1", "open");
			response.Add("v2", (CanHost ? "Public" : "LAN") + (NetworkEx.useNat ? " NAT" : string.Empty) + " host");
			response.Add("v3", CurrentSession.maxUsers);
			response.Add("props", props);
			props.Add("sid", CurrentSession.sessionId.ToString());
	    	props.Add("netType", ((int)NetworkEx.Type).ToString());
			Request.PostEvent(response);
			if(NetworkEx.Type==NetType.Unity)
				isReady = true;
		} else {
			DebugEx.LogWarning("No CurrentSession!");
		}
	}

	/// <summary>
	/// Shows an error and disconnects, which also resets the per-connection variables.
	/// </summary>
	public static void OnSessionCreationError() { // NOTE: do not merge this with the OnFailedToConnect because this could also be trigered by a failed attempt to create a session
		DebugEx.LogError("OnSessionCreationError");
		Interface.ShowError("Could not create the game session.");
		Disconnect();
	}
	
	// Logs out the session data
	public void OnSessionsListArrived () {
			for (int i=0; i<sessionData.Length; i++) {
				SessionInfo s = sessionData[i];
				DebugEx.Log((
				      "Session Id: " + s.sessionId + 
				      ", Name: " + s.name + 
				      ", Status: " + s.state + 
				      ", Mode: " + s.mode.ToString() + 
				      ", Owner Id: " + s.ownerId + 
				      ", Max Users: " + s.maxUsers + 
				      ", IP Address: " + s.ipAddressExternal + " " + s.ipAddressLocal
						)
				);
			}
	}
 
	/// <summary>
	/// Host-side session refresh, done only in live builds and never by clients. It needs a session
	/// with a positive id. connectedPlayers is rebuilt as ",owner," and each remote player's UID is
	/// appended; a UID already in the string gets that player kicked. Example: owner 7 with remote
	/// UIDs 9 and 9 gives ",7,9," and the second 9 is kicked.
	/// </summary>
	public static void UpdateSession(bool isActive) {
		DebugEx.LogVerbose("UpdateSession " + isActive);
		if (!Game.LiveLogin) return;
		if (NetworkEx.isClient) {
			DebugEx.LogError("The clients should not update sessions.");
			return;
		}
		
		if (CurrentSession != null && CurrentSession.sessionId>0) {
			CurrentSession.levelId = Map.currentMap!=null ? Map.currentMap.id : 0;
			CurrentSession.ownerId = LoginId;
			CurrentSession.mode = Rulebook.GameMode;
			CurrentSession.state = isActive ? "ACTIVE" : "CLOSED";
			CurrentSession.connectedPlayers = "," + LoginId + ",";
			CurrentSession.useNat = NetworkEx.useNat;
			
			// Update
			if (LevelBrowser.sessionName != string.Empty)
				CurrentSession.name = LevelBrowser.sessionName;
			
			foreach (NetworkPlayerEx npex in NetworkEx.connections) {
				NetPlayer np = NetPlayer.Find(npex);
				if (np && np != NetPlayer.Me) {
					if (CurrentSession.connectedPlayers.Contains("," + np.UID + ",")) {
						DebugEx.LogWarning("Kicking duplicated player:" + np.Nick + " UID: " + np.UID + " connected players: " + CurrentSession.connectedPlayers);
						NetworkEx.CloseConnection(npex, true);
					} else {
						CurrentSession.connectedPlayers += np.UID + ",";
					}
				}
			}
			
			Request.UpdateSession(CurrentSession, null, null);
		}
	}
	#endregion
	
	#region NET CALLBACKS
	/// <summary>
	/// Server start: clears recreate counters, removes the local player, allocates and enables IDs
	/// for all existing instances and the map clock, then loads the current map or falls back to
	/// design mode with the Test mode. Chat and pings are cleared and the user name is set. Returns
	/// early during a connection test.
	/// </summary>
	public override void OnServerInitializedEx() {
		if (TestingConnection) return;
		
		recreateNVcount.Clear();
		
		// Player
		NetPlayer.DestroyMe();
		
		// Net Instances
		NetInstance.AllocateAndEnableAllViewIDs();
		
		MapTime.AllocateID();
		
		if (Map.currentMap!=null && Map.currentMap.id>0) {
			Map.LoadCurrentMap();
			Game.SwitchToIngame();
			
			if(NetworkEx.Type==NetType.Unity)
				MasterServer.RegisterHost(HOST_GAME_TYPE, "uid:"+LoginId);
		} else {
			DebugEx.LogWarning("A server has been created, but there is no current map to load. Switching to design.");
			
			Game.SwitchToDesign();
			Rulebook.GameMode = GameMode.Test;
		}
		
		// Offline builds, or the dev Start Server button, do not wait for the session callback
		// before becoming ready.
		if (!Game.LiveLogin || (Game.DevMode && forceIsReadyRequest)) {
			forceIsReadyRequest=false;
			isReady = true; // we dont have to wait for callback
		}
		
		Chat.Clear();
		
		ClearPings();
		
		NetworkEx.player.SetUserName(LoginName);
	}
			
	/// <summary>
	/// Client join: receiving stays off and local instances are removed until the instance
	/// handshake runs. The client switches in-game, announces itself in chat, pushes its user name
	/// and sync data, and posts the live "join" event.
	/// </summary>
	public override void OnConnectedToServerEx() {
		if (TestingConnection) return;
		 
		DebugEx.Log("OnConnectedToServer");

		Chat.Clear();

		SetReceivingEnabled(false);
		NetInstance.RemoveAll();
		Game.SwitchToIngame();
		
		SessionList = null;
		IsJoiningSessionFromLogin = false;
		
		Chat.SendMessage(string.Empty, LoginName + " is joining the game.");
		
		NetworkEx.player.SetUserName(LoginName);
		NetworkEx.player.SendSyncData();
		
		// Log live event: Connect to server.
		Hashtable response = new Hashtable();
		Hashtable props = new Hashtable();
		response.Add("uid", LoginId);
		response.Add("type", "session");
		response.Add("v1", "join");
		response.Add("v2", (NetworkEx.useNat ? "NAT" : "NoNAT") + " client");
		
		NetworkPlayerEx[] netExs = NetworkEx.connections;
		if(netExs!=null)
			response.Add("v3", NetworkEx.GetLastPing(netExs[0]));
		
		props.Add("sid", CurrentSession.sessionId.ToString());
		response.Add("props", props);
    	props.Add("netType", ((int)NetworkEx.Type).ToString());
		Request.PostEvent(response);
		
		ClearPings();
	}
			
	/// <summary>
	/// Shows a disconnect message, posts the "close" event when this peer was hosting, resets
	/// readiness, instances, counters, chat, session and cursor, and returns to the level browser.
	/// </summary>
	public override void OnDisconnectedFromServerEx() {
		if (TestingConnection) return;
		
		DebugEx.Log("OnDisconnectedFromServer");
		
		if (!wasServer) {
			Interface.ShowMessage("Message", "You have been disconnected from server."); // NOTE: hardcoded message
		} else {
			string message = "Your server has been disconnected."; // NOTE: hardcoded message
			Interface.ShowMessage("Message", message);
			
			SessionInfo currentSession = Net.CurrentSession;
			if (currentSession != null) {
				// Log live event: Session closed.
				Hashtable response = new Hashtable();
				Hashtable props = new Hashtable();
				response.Add("uid", LoginId);
				response.Add("type", "session");
				response.Add("v1", "close");
				response.Add("v2", currentSession.GetConnectedPlayers().Length.ToString());
				response.Add("v3", currentSession.maxConnectedPlayers);
				response.Add("props", props);
				props.Add("sid", currentSession.sessionId.ToString());
				props.Add("netType", ((int)NetworkEx.Type).ToString());
				Request.PostEvent(response);
			} else {
				DebugEx.LogError("Send session disconnected event: CurrentSession is null");
			}
		}
		
		isReady = true; // this must be here, not in Upate, because the Disconnect will ocur just after this, and he will block Update to execute
		NetInstance.RemoveAll(); // DEBUG???
		
		recreateNVcount.Clear();
		Chat.Clear();
		CurrentSession = null;

		Cursor.Lock = false;
		Cursor.Show(CursorType.normal);

		// on startup we must go to login even if this is the server
		Game.SwitchToLevelBrowser(LevelBrowser.CurrentMode, wasServer);
	}

	#endregion
	#region RECEIVING
	/// <summary>
	/// Clients only, and only with the debug switch on. Turning off stops channel 0 reception from
	/// every connection. Turning back on, after being off, sends Net_InstancesRequest and this
	/// client's own instances, starting the handshake that ends with Net_SetReceivingEnabled.
	/// </summary>
	public static void SetReceivingEnabled(bool value) {
		if (NetworkEx.isServer || !CHANGE_SENDING_AND_RECEIVING) return;
		
		if (isReceivingEnabled != value) {
			DebugEx.Log("SetReceivingEnabled: " + value);
		}
		
		bool wasEnabled = isReceivingEnabled;
		isReceivingEnabled = value;
		
		if (!value) {
			// Disable receiving from server.
			foreach (NetworkPlayerEx np in NetworkEx.connections)
				NetworkEx.SetReceivingEnabled(np, 0, value);
		} else if (!wasEnabled && NetworkEx.isClient) {
			// Re-enable receiving from server.
			
			// server should respond with a RPC to tell us to disable sending on the server
			DebugEx.Log("Sending Net_InstancesRequest...");
			// The request goes to all other peers on non-Unity backends, and to the server alone
			// on Unity.
			if(NetworkEx.Type!=NetType.Unity)
				rpcNV.RPC("Net_InstancesRequest", RPCMode.Others);
			else
				rpcNV.RPC("Net_InstancesRequest", RPCMode.Server);

			// Send all NetInstances.
			SendAllNetInstances(true);
		}
	}
	
	[RPC]
	private void Net_InstancesRequest(NetworkMessageInfo info) { Net_InstancesRequest(new NetworkMessageInfoEx(info)); }
	/// <summary>
	/// Answers a peer that just re-enabled receiving. The Unity server sends every instance, other
	/// backends only their own. With the debug switch on it also resumes sends to that peer, tells
	/// it to resume receiving and rebuilds reliable views. On Unity it asks each client to rebuild
	/// too, counting the outstanding requests.
	/// </summary>
	[RPCEx] private void Net_InstancesRequest(NetworkMessageInfoEx info) {
		if (IsMe(info.sender))
			return;
		DebugEx.Log("Net_InstancesRequest received from: " + info.sender.Info);
		
		if (!NetworkEx.isServer && NetworkEx.Type==NetType.Unity) {
			DebugEx.LogWarning("Net_InstancesRequest but i am not the server!");
			return;
		}
		
		SendAllNetInstances(NetworkEx.Type!=NetType.Unity);

		if (!CHANGE_SENDING_AND_RECEIVING) return;
		
		NetworkEx.SetSendingEnabled(info.sender, 0, true);
		
		rpcNV.RPC("Net_SetReceivingEnabled", info.sender);
		
		RecreateNetInstancesReliableNetworkViews();
		
		if(NetworkEx.isServer) {
			MapNet.RecreateRealiableNetworkViews();
			MapNet.ReenableUnrealiableNetworkViews();
		}
		
		if(NetworkEx.Type==NetType.Unity) // WORKAROUND FOR NETWORK VIEW RECONSTRUCTION
		{
			foreach(NetworkPlayerEx player in NetworkEx.connections) {
				if (CHANGE_SERVER_RECEIVING) {
					// While a client rebuilds its views, the server can stop receiving from it;
					// Net_RecreateNVDone turns reception back on once that client's count reaches
					// zero.
					NetworkEx.SetReceivingEnabled(player, 0, false);
				}
				rpcNV.RPC("Net_RecreateNV", player);
				if (!recreateNVcount.ContainsKey(player)) {
					recreateNVcount[player] = 1;
				} else {
					recreateNVcount[player]++;
				}
				DebugEx.Log ("recreateNVcount for " + player.Info + " is: " + recreateNVcount[player]);
			}
		}
	}
	
	/// <summary>
	/// With onlyMines, only instances this peer owns are announced; otherwise every instance under
	/// the Net object is.
	/// </summary>
	private static void SendAllNetInstances(bool onlyMines) {
		foreach (NetInstance ni in instance.GetComponentsInChildren<NetInstance>(true)) {
			if (!onlyMines || ni.isMine)
				SendNetInstance(ni);
		}
	}
	
	[RPC]
	private void Net_RecreateNV(NetworkMessageInfo info) { Net_RecreateNV(new NetworkMessageInfoEx(info)); }
	/// <summary>
	/// Clients acknowledge first, then rebuild their reliable views.
	/// </summary>
	[RPCEx] private void Net_RecreateNV(NetworkMessageInfoEx info) {
		DebugEx.Log("Net_RecreateNV received from: " + info.sender.Info);
		
		if (!NetworkEx.isClient) {
			DebugEx.LogWarning("Net_RecreateNV can only be received by clients");
			return;
		}
			
		rpcNV.RPC("Net_RecreateNVDone", RPCMode.Server);
		
		RecreateNetInstancesReliableNetworkViews();
	}
	
	[RPC]
	private void Net_RecreateNVDone(NetworkMessageInfo info) { Net_RecreateNVDone(new NetworkMessageInfoEx(info)); }
	/// <summary>
	/// Decrements the sender's outstanding count and re-enables reception at zero; an unexpected
	/// acknowledgement only logs a warning.
	/// </summary>
	[RPCEx] private void Net_RecreateNVDone(NetworkMessageInfoEx info) {
		DebugEx.Log("Net_RecreateNVDone received from: " + info.sender.Info);
		
		if (!NetworkEx.isServer) {
			DebugEx.LogWarning("Net_RecreateNVDone can only be received by server");
			return;
		}
		
		if (recreateNVcount.ContainsKey(info.sender)) {
			recreateNVcount[info.sender]--;
			DebugEx.Log ("recreateNVcount for " + info.sender.Info + " :" + recreateNVcount[info.sender]);
			if (recreateNVcount[info.sender]==0) {
				recreateNVcount.Remove(info.sender);
				if (CHANGE_SERVER_RECEIVING) {
					NetworkEx.SetReceivingEnabled(info.sender, 0, true);
				}
				DebugEx.Log ("SetReceivingEnabled for " + info.sender.Info);
			}
		} else
			DebugEx.LogWarning("Net_RecreateNVDone received but was not expected from: " + info.sender.Info);
	}
	
	[RPC]
	private void Net_SetReceivingEnabled(NetworkMessageInfo info) { Net_SetReceivingEnabled(new NetworkMessageInfoEx(info)); }
	/// <summary>
	/// Reception from the server resumes only if this client has not switched receiving off locally
	/// in the meantime.
	/// </summary>
	[RPCEx] private void Net_SetReceivingEnabled(NetworkMessageInfoEx info) {
		DebugEx.Log("Net_SetReceivingEnabled received from: " + info.sender.Info);
		
		if (!NetworkEx.isClient) {
			DebugEx.LogWarning("Net_SetReceivingEnabled but i am not a client!");
			return;
		}
		
		// Make sure we were not forcibly disabled.
		if (isReceivingEnabled) {
			NetworkEx.SetReceivingEnabled(info.sender, 0, true);
			DebugEx.Log("ReceivingEnabled for player: " + info.sender.Info);
		}
	}
	
	[RPC]
	private void Net_ServerMustRecreateNV(NetworkMessageInfo info) { Net_ServerMustRecreateNV(new NetworkMessageInfoEx(info)); }
	/// <summary>
	/// A client that gets this asks the server to rebuild its reliable views.
	/// </summary>
	[RPCEx] private void Net_ServerMustRecreateNV(NetworkMessageInfoEx info) {
		// maybe the clients dont even need to receive this... they dont know witch rpcs are dissabled and the sever can tell the instances to recreate their NVs
		if (NetworkEx.isClient) {
			rpcNV.RPC("Net_RecreateAllRealiableNetworkView", RPCMode.Server);
		}	
	}
	
	[RPC]
	private void Net_RecreateAllRealiableNetworkView(NetworkMessageInfo info) { Net_RecreateAllRealiableNetworkView(new NetworkMessageInfoEx(info)); }
	[RPCEx] private void Net_RecreateAllRealiableNetworkView(NetworkMessageInfoEx info) {
		DebugEx.Log("Net_RecreateAllRealiableNetworkView received from: " + info.sender.Info);
		if (!NetworkEx.isServer) {
			DebugEx.LogWarning("Net_RecreateAllRealiableNetworkView should be only received by the server");
			return;
		}
		RecreateNetInstancesReliableNetworkViews();
	}
	
	// View IDs are reused for NetInstance
	public static void RecreateNetInstancesReliableNetworkViews() {
		RecreateNetInstancesReliableNetworkViews(false);
	}
	
	
	/// <summary>
	/// Non-Unity backends only invalidate stream data. Unity rebuilds the reliable views of every
	/// instance, or only owned ones when onlyMines is set.
	/// </summary>
	public static void RecreateNetInstancesReliableNetworkViews(bool onlyMines) {
		if (NetworkEx.Type!=NetType.Unity) {
			NetworkViewEx.InvalidateAllStreamDatas();
			return;
		}
		foreach (NetInstance ni in instance.GetComponentsInChildren<NetInstance>(true)) {
			if (ni.isMine || !onlyMines)
				RecreateRealiableNetworkView(ni.gameObject);
		}
	}
	/// <summary>
	/// Every reliable delta-compressed view with an observed component, on the object or also its
	/// children, is replaced or refreshed by CreateRealiableNetworkView. Afterwards every view
	/// under the object is put in scope for every connection.
	/// </summary>
	public static void RecreateRealiableNetworkView(GameObject go, bool inChildren) {
		List<NetworkViewEx> oldNVs = new List<NetworkViewEx>();
		
		if (inChildren) {
			foreach (NetworkViewEx nv in go.GetComponentsInChildren(typeof(NetworkViewEx), true)) {
				if (nv.stateSynchronization == NetworkStateSynchronization.ReliableDeltaCompressed && nv.observed) {
					oldNVs.Add(nv);
				}
			}
		} else {
			foreach (NetworkViewEx nv in go.GetComponents(typeof(NetworkViewEx))) {
				if (nv.stateSynchronization == NetworkStateSynchronization.ReliableDeltaCompressed && nv.observed) {
					oldNVs.Add(nv);
				}
			}
		}
		
		foreach (NetworkViewEx nv in oldNVs) {
			CreateRealiableNetworkView(nv.observed, nv);
		}
		
		// Makes clients dirty, will result in OnSerializeNetworkViewEx to be called on all players. ???
		foreach (NetworkViewEx nv in go.GetComponentsInChildren(typeof(NetworkViewEx), true)) {
			foreach (NetworkPlayerEx p in NetworkEx.connections)
				nv.SetScope(p, true);
		}
	}

	public static void RecreateRealiableNetworkView(GameObject go) {
		RecreateRealiableNetworkView(go, true);
	}
	
	
	/// <summary>
	/// With the debug switch on, the Unity backend adds a fresh NetworkView and wrapper observing
	/// the component. It takes over the old view's ID and group, and the old view is destroyed;
	/// with no old view the new one starts disabled. Other backends just invalidate the old view's
	/// stream data or add a wrapper. With the switch off, the old view is returned unchanged.
	/// </summary>
	public static NetworkViewEx CreateRealiableNetworkView(Component c, NetworkViewEx oldNV) {
		if (RECREATE_NV) {
			if (NetworkEx.Type!=NetType.Unity) {
				if (oldNV) {
					oldNV.InvalidateStreamData();
					return oldNV;
				} else {
					NetworkViewEx newNV = c.gameObject.AddComponent<NetworkViewEx>();
					newNV.observed = c;
					newNV.stateSynchronization = NetworkStateSynchronization.ReliableDeltaCompressed;
					return newNV;
				}
			}

			NetworkView nview = c.gameObject.AddComponent<NetworkView>();
			NetworkViewEx nv = c.gameObject.AddComponent<NetworkViewEx>();
			nv.nv = nview;
			nv.observed = c;
			nv.stateSynchronization = NetworkStateSynchronization.ReliableDeltaCompressed;
			if (oldNV) {
				nv.viewID = oldNV.viewID;
				nv.group = oldNV.group;
				DestroyImmediate(oldNV.nv);
				DestroyImmediate(oldNV);
			} else {
				nv.enabled = false; 
			}
			foreach(NetworkPlayerEx player in NetworkEx.connections) {
				nv.SetScope(player, true);
			}
			return nv;
		} else {
			if (oldNV) {
				return oldNV;
			}
			DebugEx.LogError("CreateRealiableNetworkView should be used on existing NetworkViews.", c);
			return null;
		}
	}
	#endregion
	#region NETWORKVIEW MANAGER
	
	/// <summary>
	/// A given previous view is returned as is; otherwise the first child view that observes the
	/// component, inactive ones included, is returned, else null.
	/// </summary>
	public static NetworkViewEx FindObserverInChildren(Component c, NetworkViewEx previousNV) {
		if (previousNV) return previousNV;
		
		foreach (NetworkViewEx nv in c.GetComponentsInChildren<NetworkViewEx>(true)) {
			if (nv.observed == c)
				return nv;
		}
		if (findObserverInChildrenWarnsIfNull) {
			DebugEx.LogWarning("FindObserverInChildren returned null on: " + c.name, c);
		}
		return null;
	}
	
	public static NetworkViewEx FindObserverInChildren(Component c) {
		return FindObserverInChildren(c, null);
	}
	
	public static NetworkViewEx EnsureObserverdByReliable(Component c) {
		return EnsureObserverdByNetworkView(c, NetworkStateSynchronization.ReliableDeltaCompressed);
	}
	
	public static NetworkViewEx EnsureObserverdByUnreliable(Component c) {
		return EnsureObserverdByNetworkView(c, NetworkStateSynchronization.Unreliable);
	}
	
	/// <summary>
	/// Returns the view observing the component, adding a disabled NetworkView of the requested
	/// type when none exists. A found view of the wrong type, or one that already has an ID, is
	/// logged as an error but still returned.
	/// </summary>
	public static NetworkViewEx EnsureObserverdByNetworkView(Component c, NetworkStateSynchronization syncType) {
		bool warns = findObserverInChildrenWarnsIfNull;
		// The warning flag is saved and restored around the search so a missing view here stays
		// silent.
		findObserverInChildrenWarnsIfNull = false;
		NetworkViewEx nv = FindObserverInChildren(c);
		findObserverInChildrenWarnsIfNull = warns;
		if (nv) {
			if (nv.stateSynchronization != syncType) {
				DebugEx.LogError("This component must be observed by a: " + syncType + " NetworView. " + c.gameObject.name, c);
			}
			if (warnWhenNetworkViewFound && nv.viewID!=NetworkViewIDEx.unassigned) {
				DebugEx.LogError("NetworkViews must not be declared on prefabs: " + c.gameObject.name, c);
			}
			return nv;
		} else {
			NetworkView nview = c.gameObject.AddComponent<NetworkView>();
			nview.observed = c;
			nview.stateSynchronization = syncType;
			nview.enabled = false;
			return NetworkViewEx.Convert(nview);
		}
	}

	public static bool IsMine(GameObject go) {
		return IsMine(go, false);
	}
	
	/// <summary>
	/// True when there is no NetInstance and none is required, when the object is a map item and
	/// this peer is the server, or when its NetInstance is owned here.
	/// </summary>
	public static bool IsMine(GameObject go, bool mustHaveNetInstance) {
		NetInstance ni = NetInstance.FindInParents(go);
		MapItem mi = MapItem.FindInParents(go);
		return (ni==null && !mustHaveNetInstance) // NOTE: this is an edge case, but could happen...
			|| (mi!=null && NetworkEx.isServer) // map items are always owned by the server unless declared inside Net prefabs
			|| (ni!=null && ni.isMine); // mine if it has NetInstance and we are the owners
	}
	#endregion
	#region PLAYER
	/// <summary>
	/// Other backends compare against the local player only. On Unity, a player with an empty
	/// ipAddress also counts as this peer.
	/// </summary>
	public static bool IsMe(NetworkPlayerEx player) {
		if( NetworkEx.Type!=NetType.Unity )
			return player == NetworkEx.player;

		return player == NetworkEx.player || player.ipAddress == string.Empty;
	}
	#endregion
	#region SOUNDS
	/// <summary>
	/// Clips are keyed by name; registering a second clip with the same name replaces the first.
	/// </summary>
	public static void RegisterClip(AudioClip clip) {
		if (clip) {
			sounds[clip.name] = clip;
		}
	}
	
	public static void RegisterClips(AudioClip[] clips) {
		if (clips != null) {
			foreach (AudioClip clip in clips) {
				RegisterClip(clip);
			}
		}
	}
	
	/// <summary>
	/// Registers every public instance field of type AudioClip or AudioClip[] found by reflection;
	/// null clips and arrays are skipped.
	/// </summary>
	public static void RegisterClips(object o) {
				Type t = o.GetType();
				foreach (FieldInfo field in t.GetFields()) {
					if (field.FieldType == typeof(AudioClip)) {
						RegisterClip((AudioClip)field.GetValue(o));
					} else if (field.FieldType == typeof(AudioClip[])) {
						AudioClip[] clips = (AudioClip[])field.GetValue(o);
						if (clips != null) {
							foreach (AudioClip clip in clips) {
								RegisterClip(clip);
							}
						}
					}
				}
	}
	
	public static void RegisterClips(GameObject go) {
		foreach (MonoBehaviour mb in go.GetComponentsInChildren<MonoBehaviour>(true)) {
			RegisterClips((object)mb);
		}
	}
	
	/// <summary>
	/// Picks one clip at random; Random.Range with integers excludes the upper bound, so every
	/// index is possible.
	/// </summary>
	public static void PlaySound(AudioSource source, AudioClip[] clips, bool oneShoot) {
		if (clips == null || clips.Length == 0) {
			return;
		}
		AudioClip clip = clips[UnityEngine.Random.Range(0, clips.Length)];
		if (clip) {
			PlaySound(source, clip.name, oneShoot);
		}
	}
	
	public static void PlaySound(AudioSource source, AudioClip clip, bool oneShoot = true) {
		if (clip) {
			PlaySound(source, clip.name, oneShoot);
		}
	}
	
	/// <summary>
	/// This overload always passes allowNotMine as true, whatever value it receives.
	/// </summary>
	public static void PlaySound(AudioSource source, AudioClip clip, bool oneShoot, bool allowNotMine) {
		if (clip) {
			PlaySound(source, clip.name, oneShoot, true);
		}
	}
	
	public static void PlaySound(AudioSource source, string soundName, bool oneShoot) {
		PlaySound(source, soundName, oneShoot, false);
	}
	
	/// <summary>
	/// Plays locally first. Then, if connected and sound sync is on, sends the name to others
	/// through the nearest NetInstance, which must be owned unless allowNotMine is set. An empty
	/// name passes the registration check and stops a looping source.
	/// </summary>
	public static void PlaySound(AudioSource source, string soundName, bool oneShoot, bool allowNotMine) {
		if (source == null) {
			DebugEx.LogWarning("Trying to play a sound with a null AudioSource: " + soundName);
			return;
		}
		if (soundName != string.Empty && !sounds.ContainsKey(soundName)) {
			DebugEx.LogWarning("Trying to play a sound that was not registered: " + soundName, source);
			return;
		}

		PlaySoundLocal(source, soundName, oneShoot);
		
		if (!NetworkEx.isClient && !NetworkEx.isServer) return;
		if (!DebugEx.Instance.debugSyncSounds) return;
		
		GameObject go = source.gameObject;
		NetInstance ni = NetInstance.FindInParents(source.gameObject);
		if (!ni) {
			DebugEx.LogWarning("Trying to play a sound from a GameObject without NetInstance: " + go.name + " sound: " + soundName, go);
			return;
		}
		if (!ni.isMine && !allowNotMine) {
			DebugEx.LogWarning("Trying to play a sound from a non owned GameObject: " + go.name + " sound: " + soundName, go);
			return;
		}
		
		rpcNV.RPC("NPS", RPCMode.Others, soundName, oneShoot, ni.viewID);
	}
	
	public static void PlaySoundLocal(AudioSource source, AudioClip clip, bool oneShoot = true) {
		if (clip) {
			PlaySoundLocal(source, clip.name, oneShoot);
		}
	}
	
	public static void PlaySoundLocal(AudioSource source, AudioClip[] clips, bool oneShoot) {
		if (clips == null || clips.Length == 0) {
			return;
		}
		AudioClip clip = clips[UnityEngine.Random.Range(0, clips.Length)];
		if (clip) {
			PlaySoundLocal(source, clip.name, oneShoot);
		}
	}
	
	/// <summary>
	/// An empty or null name means no clip: one-shots play nothing, while a looping source has its
	/// clip cleared and stops.
	/// </summary>
	public static void PlaySoundLocal(AudioSource source, string soundName, bool oneShoot) {
		if (!string.IsNullOrEmpty(soundName) && !sounds.ContainsKey(soundName)) {
			DebugEx.LogWarning("Trying to play a sound that was not registered: " + soundName, source);
			return;
		}
		
		AudioClip clip = (string.IsNullOrEmpty(soundName))?null:sounds[soundName];
		if (oneShoot) {
			if ((bool)clip) {
				AudioEx.PlayOneShot(source, clip);
			}
		} else {
			source.clip = clip;
			if ((bool)clip) {
				AudioEx.Play(source, clip);
			} else {
				source.Stop();
			}
		}
	}
	
	[RPC] private void NPS(string soundName, bool oneShoot, NetworkViewID viewID, NetworkMessageInfo info) {
		NPS(soundName, oneShoot, new NetworkViewIDEx(viewID), new NetworkMessageInfoEx(info));
	}
	/// <summary>
	/// Finds the instance by view ID and replays the named sound on its first AudioSource; an
	/// unknown instance, missing source or unregistered name only logs a warning.
	/// </summary>
	[RPCEx] private void NPS(string soundName, bool oneShoot, NetworkViewIDEx viewID, NetworkMessageInfoEx info) {
		if (IsMe(info.sender))
			return;
		
		NetInstance ni = NetInstance.Find(viewID);
		if (!ni) {
			DebugEx.LogWarning("Net_PlaySound received but the viewID was not found: " + viewID + " sound: " + soundName);
			return;
		}
		AudioSource source = ni.GetComponentInChildren<AudioSource>();
		if (!source) {
			DebugEx.LogWarning("Net_PlaySound received on a NetInstance that does not contain an AudioSource to play: " + soundName, ni);
			return;
		}
		if (soundName != string.Empty && !sounds.ContainsKey(soundName)) {
			DebugEx.LogWarning("Trying to play a sound that was not registered: " + soundName, source);
			return;
		}
		
		PlaySoundLocal(source, soundName, oneShoot);
	}
	
	public static void StopSoundIfPlaying(AudioSource source, AudioClip[] clips) {
		if (AudioEx.IsPlaying(source, clips)) {
			StopSound(source);
		}
	}
	
	public static void StopSoundIfPlaying(AudioSource source, AudioClip clip) {
		if (AudioEx.IsPlaying(source, clip)) {
			StopSound(source);
		}
	}
	
	/// <summary>
	/// Stops locally by the name of the clip in use, then, when sound sync is on and this peer is
	/// connected, asks others to stop it on the same owned instance.
	/// </summary>
	public static void StopSound(AudioSource source) {
		if (source == null) {
			DebugEx.LogWarning("Trying to stop a sound with a null AudioSource");
			return;
		}
		AudioClip clip = source.clip;
		string soundName = clip ? AudioEx.GetUsedAudioClip(clip).name : string.Empty;
		StopSoundLocal(source, soundName);
		
		if(!DebugEx.Instance.debugSyncSounds)return;

		if (!NetworkEx.isClient && !NetworkEx.isServer) return;
		
		GameObject go = source.gameObject;
		NetInstance ni = NetInstance.FindInParents(source.gameObject);
		if (!ni) {
			DebugEx.LogWarning("Trying to stop a sound from a GameObject without NetInstance: " + go.name + " sound: " + soundName, go);
			return;
		}
		if (!ni.isMine) {
			DebugEx.LogWarning("Trying to stop a sound from a non owned GameObject: " + go.name + " sound: " + soundName, go);
			return;
		}
		
		rpcNV.RPC("Net_StopSound", RPCMode.Others, soundName, ni.viewID);
	}
	
	/// <summary>
	/// An empty name stops whatever is playing; otherwise the source stops only when its clip in
	/// use has that name.
	/// </summary>
	private static void StopSoundLocal(AudioSource source, string soundName) {
		AudioClip clip = AudioEx.GetUsedAudioClip(source.clip);
		if (soundName == string.Empty || ((clip != null) && (clip.name == soundName))) {
			AudioEx.Stop(source);
		}
	}
	
	[RPC] private void Net_StopSound(string soundName, NetworkViewID viewID, NetworkMessageInfo info) {
		Net_StopSound(soundName, new NetworkViewIDEx(viewID), new NetworkMessageInfoEx(info));
	}
	[RPCEx] private void Net_StopSound(string soundName, NetworkViewIDEx viewID, NetworkMessageInfoEx info) {
		if (IsMe(info.sender))
			return;
		
		NetInstance ni = NetInstance.Find(viewID);
		if (!ni) {
			DebugEx.LogWarning("Net_StopSound received but the viewID was not found: " + viewID + " sound: " + soundName);
			return;
		}
		
		AudioSource source = ni.GetComponentInChildren<AudioSource>();
		if (!source) {
			DebugEx.LogWarning("Net_StopSound received on a NetInstance that does not contain an AudioSource to play: " + soundName, ni);
			return;
		}
		
		StopSoundLocal(source, soundName);
	}
	#endregion
	#region REMOTE MESSAGES
	/// <summary>
	/// Argument passed to the method named in a remote message: the sending object, which is null
	/// when the sender was not given or could not be resolved, and the text payload.
	/// </summary>
	public struct RemoteData {
		public MonoBehaviour sender;
		public string data;
	}
	
	// sent to everyone
	public static void BroadcastRemoteMessage(MonoBehaviour sender, MonoBehaviour receiver, string methodName, string data, bool toEveryone = false) {
		if (receiver == null) {
			DebugEx.LogWarning("Trying to BroadcastRemoteMessage to a null receiver.");
			return;
		}
		
		// Null data is rejected; an empty string is allowed.
		if (data == null) {
			DebugEx.LogWarning("BroadcastRemoteMessage: data must not be null or empty. Use \"\".");
			return;
		}
		
		bool isOnline = NetworkEx.isClient || NetworkEx.isServer;
		
		if (receiver as NetInstance) {
			NetInstance niReceiver = (NetInstance)receiver;
			if (niReceiver.isMine || toEveryone) {
				BroadcastRemoteMessageLocal(sender, niReceiver, methodName, data);
			}
			if (isOnline) {
				if (!niReceiver.isMine || toEveryone) {
					if (sender == null) {
						if (toEveryone) {
							rpcNV.RPC("Net_2N", RPCMode.Others, niReceiver.viewID, methodName, data);
						} else {
							rpcNV.RPC("Net_2N", niReceiver.requester, niReceiver.viewID, methodName, data);
						}
					} else if (sender as MapItem) {
						MapItem miSender = (MapItem)sender;
						if (toEveryone) {
							rpcNV.RPC("Net_M2N", RPCMode.Others, miSender.CellPosition, (int)miSender.layer, miSender.ResourceName, niReceiver.viewID, methodName, data);
						} else {
							rpcNV.RPC("Net_M2N", niReceiver.requester, miSender.CellPosition, (int)miSender.layer, miSender.ResourceName, niReceiver.viewID, methodName, data);
						}
					} else if (sender as NetInstance) {
						NetInstance niSender = (NetInstance)sender;
						if (toEveryone) {
							rpcNV.RPC("Net_N2N", RPCMode.Others, niSender.viewID, niReceiver.viewID, methodName, data);
						} else {
							rpcNV.RPC("Net_N2N", niReceiver.requester, niSender.viewID, niReceiver.viewID, methodName, data);
						}
					}
				}
			}
		} else if (receiver as MapItem) {
			MapItem miReceiver = (MapItem)receiver;
			if (!NetworkEx.isClient || toEveryone) {
				BroadcastRemoteMessageLocal(sender, receiver, methodName, data);
			}
		
			// toEveryone sends to all others; otherwise a server sends buffered to others so later
			// joiners also get it, and a client sends to the server.
			RPCMode rpcMode = (toEveryone) ?
					 RPCMode.Others : (NetworkEx.isServer) ?
					RPCMode.OthersBuffered : RPCMode.Server;

			if (isOnline) {
				if (NetworkEx.isClient || toEveryone) {
					if (sender == null) {
						rpcNV.RPC("Net_2M", rpcMode, miReceiver.CellPosition, (int)miReceiver.layer, miReceiver.ResourceName, methodName, data);
					} else if (sender as MapItem) {
						MapItem miSender = (MapItem)sender;
						rpcNV.RPC("Net_M2M", rpcMode, miSender.CellPosition, (int)miSender.layer, miSender.ResourceName, miReceiver.CellPosition, (int)miReceiver.layer, miReceiver.ResourceName, methodName, data);
					} else if (sender as NetInstance) {
						NetInstance niSender = (NetInstance)sender;
						rpcNV.RPC("Net_N2M", rpcMode, niSender.viewID, miReceiver.CellPosition, (int)miReceiver.layer, miReceiver.ResourceName, methodName, data);
					}
				}
			}
		} else {
			DebugEx.LogWarning("Receiver type must be a NetInstance or a MapItem.", receiver);
		}
	}
	
	/// <summary>
	/// Overloads that resolve GameObjects to their nearest NetInstance, else their nearest MapItem,
	/// then call the main overload; a null sender means an anonymous message.
	/// </summary>
	public static void BroadcastRemoteMessage(MonoBehaviour receiver, string methodName, string data = "", bool toEveryone = false) {
		MonoBehaviour sender = null; // NOTE: since unity does not support optional params we use his little trick
		BroadcastRemoteMessage(sender, receiver, methodName, data, toEveryone);
	}
	
	public static void BroadcastRemoteMessage(GameObject receiver, string methodName, string data, bool toEveryone) {
		MonoBehaviour sender = null; // NOTE: since unity does not support optional params we use his little trick
		BroadcastRemoteMessage(sender, receiver, methodName, data, toEveryone);
	}
	
	public static void BroadcastRemoteMessage(GameObject sender, MonoBehaviour receiver, string methodName, string data = "", bool toEveryone = false) {
		MonoBehaviour oSender = NetInstance.FindInParents(sender);
		if (oSender == null) {
			oSender = MapItem.FindInParents(sender);
		}
		BroadcastRemoteMessage(oSender, receiver, methodName, data, toEveryone);
	}
	
	public static void BroadcastRemoteMessage(MonoBehaviour sender, GameObject receiver, string methodName, string data, bool toEveryone) {
		MonoBehaviour oReceiver = NetInstance.FindInParents(receiver);
		if (oReceiver == null) {
			oReceiver = MapItem.FindInParents(receiver);
		}
		BroadcastRemoteMessage(sender, oReceiver, methodName, data, toEveryone);
	}
	
	public static void BroadcastRemoteMessage(GameObject sender, GameObject receiver, string methodName, string data, bool toEveryone = false) {
		MonoBehaviour oSender = NetInstance.FindInParents(sender);
		if (oSender == null) {
			oSender = MapItem.FindInParents(sender);
		}
		MonoBehaviour oReceiver = NetInstance.FindInParents(receiver);
		if (oReceiver == null) {
			oReceiver = MapItem.FindInParents(receiver);
		}
		BroadcastRemoteMessage(oSender, oReceiver, methodName, data, toEveryone);
	}
	
	
	/// <summary>
	/// Owned NetInstances and any MapItem receive the call through BroadcastMessage. That call does
	/// not pass DontRequireReceiver, so a missing method is reported by Unity. A remote NetInstance
	/// is refused with a warning.
	/// </summary>
	private static void BroadcastRemoteMessageLocal(MonoBehaviour sender, MonoBehaviour receiver, string methodName, string data) {
		RemoteData remoteData = new RemoteData();
		remoteData.sender = sender;
		remoteData.data = data;
		
		if (receiver as NetInstance) {
			NetInstance niReceiver = (NetInstance)receiver;
			// DEBUG NOTE: causes errors on CarVsCarLite scene (executed on client). Temporal hotfix adopted.
			if (!niReceiver.isMine) {
				DebugEx.LogWarning("Tying to BroadcastRemoteMessageLocal on a NetInstance that is not mine", niReceiver);
				return;
			}
			niReceiver.BroadcastMessage(methodName, remoteData);
		} else if (receiver as MapItem) {
			MapItem miReceiver = (MapItem)receiver;
			miReceiver.BroadcastMessage(methodName, remoteData);
		} else {
			DebugEx.LogWarning("Receiver type must be a NetInstance or a MapItem.", receiver);
		}
	}
	

	
	/// <summary>
	/// Overload chosen for NetInstance receivers; it skips the ownership check and tolerates
	/// objects without the named method.
	/// </summary>
	private static void BroadcastRemoteMessageLocal(MonoBehaviour sender, NetInstance ni, string methodName, string data) {
		RemoteData remoteData = new RemoteData();
		remoteData.sender = sender;
		remoteData.data = data;
		ni.gameObject.BroadcastMessage(methodName, remoteData, SendMessageOptions.DontRequireReceiver);
	}
	
	[RPC] private void Net_2N(NetworkViewID receiverViewID, string methodName, string data, NetworkMessageInfo info) {
		Net_2N(new NetworkViewIDEx(receiverViewID), methodName, data, new NetworkMessageInfoEx(info));
	}
	/// <summary>
	/// Network message handlers: NetInstances are found by view ID, and MapItems by cell position
	/// and layer, accepted only when the resource name also matches. Any miss drops the message
	/// with a warning.
	/// </summary>
	[RPCEx] private void Net_2N(NetworkViewIDEx receiverViewID, string methodName, string data, NetworkMessageInfoEx info) {
		if (IsMe(info.sender))
			return;
		
		NetInstance receiver = NetInstance.Find(receiverViewID);
		if (!receiver) {
			DebugEx.LogWarning("Net_2N: receiver not found: " + receiverViewID);
			
			return;
		}
		
		BroadcastRemoteMessageLocal(null, receiver, methodName, data);
	}
	
	[RPC] private void Net_M2N(Vector3 senderPosition, int senderLayer, string senderResourceName, NetworkViewID receiverViewID, string methodName, string data, NetworkMessageInfo info) {
		Net_M2N(senderPosition, senderLayer, senderResourceName, new NetworkViewIDEx(receiverViewID), methodName, data, new NetworkMessageInfoEx(info));
	}
	[RPCEx] private void Net_M2N(Vector3 senderPosition, int senderLayer, string senderResourceName, NetworkViewIDEx receiverViewID, string methodName, string data, NetworkMessageInfoEx info) {
		if (IsMe(info.sender))
			return;
		
		MapItem sender = Map.GetAtCell(senderPosition, (MapLayer)senderLayer);
		if (!sender || sender.ResourceName != senderResourceName) {
			DebugEx.LogWarning("Net_M2N: sender not found", this);
			
			return;
		}
		
		NetInstance receiver = NetInstance.Find(receiverViewID);
		if (!receiver) {
			DebugEx.LogWarning("Net_M2N: receiver not found: " + receiverViewID);
			
			return;
		}
		
		BroadcastRemoteMessageLocal(sender, receiver, methodName, data);
	}
	
	[RPC] private void Net_N2N(NetworkViewID senderViewID, NetworkViewID receiverViewID, string methodName, string data, NetworkMessageInfo info) {
		Net_N2N(new NetworkViewIDEx(senderViewID), new NetworkViewIDEx(receiverViewID), methodName, data, new NetworkMessageInfoEx(info));
	}
	[RPCEx] private void Net_N2N(NetworkViewIDEx senderViewID, NetworkViewIDEx receiverViewID, string methodName, string data, NetworkMessageInfoEx info) {
		if (IsMe(info.sender))
			return;
		
		NetInstance sender = NetInstance.Find(senderViewID);
		if (!sender) {
			DebugEx.LogWarning("Net_N2N: sender not found: " + senderViewID);
			
			return;
		}
		NetInstance receiver = NetInstance.Find(receiverViewID);
		if (!receiver) {
			DebugEx.LogWarning("Net_N2N: receiver not found: " + receiverViewID);
			
			return;
		}
		BroadcastRemoteMessageLocal(sender, receiver, methodName, data);
	}
	
	[RPC] private void Net_2M(Vector3 receiverPosition, int receiverLayer, string receiverResourceName, string methodName, string data, NetworkMessageInfo info) {
		Net_2M(receiverPosition, receiverLayer, receiverResourceName, methodName, data, new NetworkMessageInfoEx(info));
	}
	[RPCEx] private void Net_2M(Vector3 receiverPosition, int receiverLayer, string receiverResourceName, string methodName, string data, NetworkMessageInfoEx info) {
		if (IsMe(info.sender))
			return;
		
		MapItem receiver = Map.GetAtCell(receiverPosition, (MapLayer)receiverLayer);
		if (!receiver || receiver.ResourceName != receiverResourceName) {
			DebugEx.LogWarning("Net_2M: receiver not found", this);
			
			return;
		}
		
		BroadcastRemoteMessageLocal(null, receiver, methodName, data);
	}
	
	[RPC] private void Net_M2M(Vector3 senderPosition, int senderLayer, string senderResourceName, Vector3 receiverPosition, int receiverLayer, string receiverResourceName, string methodName, string data, NetworkMessageInfo info) {
		Net_M2M(senderPosition, senderLayer, senderResourceName, receiverPosition, receiverLayer, receiverResourceName, methodName, data, new NetworkMessageInfoEx(info));
	}
	[RPCEx] private void Net_M2M(Vector3 senderPosition, int senderLayer, string senderResourceName, Vector3 receiverPosition, int receiverLayer, string receiverResourceName, string methodName, string data, NetworkMessageInfoEx info) {
		if (IsMe(info.sender))
			return;
		
		MapItem sender = Map.GetAtCell(senderPosition, (MapLayer)senderLayer);
		if (!sender || sender.ResourceName != senderResourceName) {
			DebugEx.LogWarning("Net_M2M: sender not found", this);
			
			return;
		}
		MapItem receiver = Map.GetAtCell(receiverPosition, (MapLayer)receiverLayer);
		if (!receiver || receiver.ResourceName != receiverResourceName) {
			DebugEx.LogWarning("Net_M2M: receiver not found", this);
			
			return;
		}
		
		BroadcastRemoteMessageLocal(sender, receiver, methodName, data);
	}
	
	[RPC] private void Net_N2M(NetworkViewID senderViewID, Vector3 receiverPosition, int receiverLayer, string receiverResourceName, string methodName, string data, NetworkMessageInfo info) {
		Net_N2M(new NetworkViewIDEx(senderViewID), receiverPosition, receiverLayer, receiverResourceName, methodName, data, new NetworkMessageInfoEx(info));
	}
	[RPCEx] private void Net_N2M(NetworkViewIDEx senderViewID, Vector3 receiverPosition, int receiverLayer, string receiverResourceName, string methodName, string data, NetworkMessageInfoEx info) {
		if (IsMe(info.sender))
			return;
		
		NetInstance sender = NetInstance.Find(senderViewID);
		if (!sender) {
			DebugEx.LogWarning("Net_N2N: sender not found: " + senderViewID);
			
			return;
		}
		
		MapItem receiver = Map.GetAtCell(receiverPosition, (MapLayer)receiverLayer);
		if (!receiver || receiver.ResourceName != receiverResourceName) {
			DebugEx.LogWarning("Net_N2M: receiver not found", this);
			
			return;
		}
		
		BroadcastRemoteMessageLocal(sender, receiver, methodName, data);
	}
	#endregion
	#region CONNECTION TEST
	
	// READ ONLY
	public static string ConnectionStatus {
		get {
			switch(cts) {
			case ConnectionTesterStatus.Error: return "Error determining connection.";
			case ConnectionTesterStatus.Undetermined: return "Undetermined connection.";
			case ConnectionTesterStatus.PublicIPIsConnectable: return "Public server. Anyone can connect.";
			case ConnectionTesterStatus.PublicIPPortBlocked: return "Game port is blocked. Can't host.";
			}
			DebugEx.Log("cts: " + cts);
			return "Please wait";
		}
	}
	
	/// <summary>
	/// Hosting is allowed when the backend cannot test connections, or when the last test found the
	/// public IP connectable.
	/// </summary>
	public static bool CanHost {
		get { return !NetworkEx.CanTestConnection() || cts == ConnectionTesterStatus.PublicIPIsConnectable; }
	}
	
	/// <summary>
	/// Polls the tester every frame until a result other than Undetermined arrives; only the first
	/// poll forces a new test. While the flag is set, later calls exit at once.
	/// </summary>
	public static IEnumerator TestConnection(bool force) {
		if(!runningTestConnection) {
			DebugEx.Log("Starting Test connection");
			runningTestConnection = true;
			while (true) {
				cts = NetworkEx.TestConnection(force);
				force = false;
				if (cts != ConnectionTesterStatus.Undetermined) {
					break;
				}
				yield return new WaitForEndOfFrame(); // to prevent a crash
			}
			runningTestConnection = false;
		}
	}
	
	/// <summary>
	/// Same polling loop for the NAT test, with its own result and flag.
	/// </summary>
	public static IEnumerator TestConnectionNAT() {
		if(!runningNatTestConnection) {
			DebugEx.Log("Starting Nat Test connection");
			runningNatTestConnection = true;
			while (true) {
				ctsNAT = NetworkEx.TestConnectionNAT();
				if (ctsNAT != ConnectionTesterStatus.Undetermined) {
					break;
				}
				yield return new WaitForEndOfFrame(); // to prevent a crash
			}
			runningNatTestConnection = false;
		}
	}
	#endregion
	#region NET INFO DIALOG
	// NET INFO diaolg
	public static DialogAction NetInfoDialog(Popup popup) {
		DialogAction sa = DialogAction.None;
		
		GUILayoutEx.DrawTitle(popup.area, "Net info");
		GUILayoutEx.BeginDialog(popup.area);
		
		GUILayout.Label("Public ip? " + NetworkEx.HavePublicAddress() + " Do i need NAT? " + !NetworkEx.HavePublicAddress());

		NetworkEx.useNat = GUILayout.Toggle(NetworkEx.useNat, "Use NAT in test: ");

		GUILayout.Label("MasterServer IP: " + MasterServer.ipAddress + ":" + MasterServer.port + "\nNatIp: " + NetworkEx.natFacilitatorIP + ":" + NetworkEx.natFacilitatorPort + " TesterIp: " + NetworkEx.connectionTesterIP + ":" + NetworkEx.connectionTesterPort);
		
		GUILayout.BeginHorizontal();
		GUILayout.Label("Test connection result? " + cts);
		if (GUILayout.Button("Rerun Test:" + (runningTestConnection ? "Running" : "Done"))) {
			// The running flag is cleared before restarting so the new coroutine does not exit
			// early.
			runningTestConnection = false;
			instance.StopCoroutine("TestConnection");
			instance.StartCoroutine(Net.TestConnection(true));
		}
		GUILayout.EndHorizontal();
		
		GUILayout.BeginHorizontal();
		GUILayout.Label("NAT Test connection result? " + ctsNAT);
		if (GUILayout.Button("Rerun Nat Test:" + (runningNatTestConnection ? "Running" : "Done"))) {
			runningNatTestConnection = false;
			instance.StopCoroutine("TestConnectionNAT");
			instance.StartCoroutine(TestConnectionNAT());
		}
		GUILayout.EndHorizontal();

		string useNatString = string.Empty;
		string canHostString = string.Empty;
		
		switch(cts) {
		case ConnectionTesterStatus.Error: 
		case ConnectionTesterStatus.PublicIPIsConnectable:
			useNatString = "No need to. You have public ip.";
			canHostString = "Yes.";
			break;
		case ConnectionTesterStatus.Undetermined:
			canHostString = useNatString = "Maybe.";
			break;
		case ConnectionTesterStatus.PublicIPPortBlocked:
			useNatString = "No need to. You have public ip.";
			canHostString = "No. Your port is blocked.";
			break;
		case ConnectionTesterStatus.PublicIPNoServerStarted:
			useNatString = "No need to. Start a server to continue testing.";
			canHostString = "Yes.";
			break;
		default:
			canHostString = useNatString = "Can't really say.";
			break;
		}

		if (NetworkEx.isServer || NetworkEx.isClient) {
			if (GUILayout.Button("Disconnect Test Server")) {
				NetworkEx.Disconnect();
			}
		} else {
			if (GUILayout.Button("Create Test Server")) {
				runningTestConnection = false;
				nce = NetworkEx.InitializeServer(2, MasterServerPort, string.Empty);
				instance.StopCoroutine("TestConnection");
				instance.StartCoroutine(Net.TestConnection(true));
			}
		}

		GUILayout.Label("TestConnection");
		GUILayout.Label("->Can I Use Nat? " + useNatString + " Can I host? " + canHostString + " Test server: " + nce);


		switch(ctsNAT) {
		case ConnectionTesterStatus.Error: 
		case ConnectionTesterStatus.PublicIPIsConnectable:
			useNatString = "No need to. You have public ip.";
			canHostString = "Yes.";
			break;
		case ConnectionTesterStatus.Undetermined:
			canHostString = useNatString = "Maybe.";
			break;
		case ConnectionTesterStatus.PublicIPPortBlocked:
			useNatString = "No need to. You have public ip.";
			canHostString = "No. Your port is blocked.";
			break;
		case ConnectionTesterStatus.PublicIPNoServerStarted:
			useNatString = "No need to. You have public ip.";
			canHostString = "Yes.";
			break;
		default:
			canHostString = useNatString = "Can't really say.";
			break;
		}
		
		GUILayout.Label("TestConnectionNAT");
		GUILayout.Label("->Can I Use Nat? " + useNatString + " Can I host? " + canHostString);
		
		GUILayout.Label("NetworkEx.player.ipAddress: " + NetworkEx.player.ipAddress + " port: " + NetworkEx.player.port);
		GUILayout.Label("NetworkEx.player.externalIP: " + NetworkEx.player.externalIP + " port: " + NetworkEx.player.externalPort);
		
		GUILayoutEx.DrawHorizontalSeparator();
		GUILayout.Label("Public Ip: " + publicIp);
		GUILayout.FlexibleSpace();
		
		GUILayoutEx.DrawHorizontalSeparator();
		GUILayout.BeginHorizontal();
		GUILayout.FlexibleSpace();
		if (GUILayoutEx.Button("CLOSE", ButtonSound.yes)) {
			instance.StopCoroutine("TestConnection");
			instance.StopCoroutine("TestConnectionNAT");
			sa = DialogAction.Close;
		}
		GUILayout.EndHorizontal();
		
		GUILayoutEx.EndDialog(false);
		
		return sa;
	}
	#endregion
	#region INVOKERS
	/// <summary>
	/// Sends the value of a public bool field of DebugEx to other peers; other field types are only
	/// logged. Does nothing while offline.
	/// </summary>
	public static void SendDebugFlag(string fieldName) {
		if (!NetworkEx.isClient && !NetworkEx.isServer) return;
		
		FieldInfo fi = DebugEx.Instance.GetType().GetField(fieldName);
		if (fi.FieldType == typeof(bool)) {
			rpcNV.RPC("Net_SendDebugFlagBool", RPCMode.Others, fieldName, (bool)fi.GetValue(DebugEx.Instance));
		} else {
			DebugEx.LogError("SendDebugFlag: field type not supported: " + fieldName);
		}
	}
	
	[RPC]
	private void Net_SendDebugFlagBool(string fieldName, bool value, NetworkMessageInfo info) {
		Net_SendDebugFlagBool(fieldName, value, new NetworkMessageInfoEx(info));
	}
	
	/// <summary>
	/// Applied only in dev mode and only from another peer; unknown fields and non-bool fields are
	/// logged and skipped.
	/// </summary>
	[RPCEx] private void Net_SendDebugFlagBool(string fieldName, bool value, NetworkMessageInfoEx info) {
		DebugEx.Log("Net_SendDebugFlagBool received: " + value);
		
		if (IsMe(info.sender))
			return;
		if (!Game.DevMode)
			return;
			
		FieldInfo fi = DebugEx.Instance.GetType().GetField(fieldName);
		if (fi==null) {
			DebugEx.LogError("Net_SendDebugFlagBool: field not found: " + fieldName);
			return;
		}
		
		if (fi.FieldType == typeof(bool)) {
			fi.SetValue(DebugEx.Instance, value);
		} else {
			DebugEx.LogError("Net_SendDebugFlagBool: field type not supported: " + fieldName);
		}
	}
	
	public static void SendInvokeDebugEx(string methodName) {
		if (!NetworkEx.isClient && !NetworkEx.isServer) return;
		
		DebugEx.Log("Sending DebugEx invoke request: " + methodName);
		rpcNV.RPC("Net_InvokeDebugEx", RPCMode.Others, methodName);
	}
	
	[RPCEx]
	[RPC]
	public static void Net_InvokeDebugEx(string methodName, NetworkMessageInfoEx info) {
		if (IsMe(info.sender))
			return;
		if (!Game.DevMode)
			return;
		
		DebugEx.Log("DebugEx invoke received: " + methodName);
		
		MethodInfo mi = DebugEx.Instance.GetType().GetMethod(methodName);
		if (mi != null) {
			mi.Invoke(DebugEx.Instance, null);
		} else {
			DebugEx.LogError("Method not found: " + methodName);
		}
	}
	
	/// <summary>
	/// Logs locally as a warning and, when connected, sends the text to other peers, who log it
	/// with the sender.
	/// </summary>
	public static void Log(string text) {
		DebugEx.LogWarning("Net.Log sent: " + text);
		if (NetworkEx.isClientOrServer) {
			rpcNV.RPC("Net_Log", RPCMode.Others, text);
		}
	}
		
	[RPC]
	[RPCEx]
	public static void Net_Log(string text, NetworkMessageInfoEx info) {
		if (IsMe(info.sender))
			return;
		DebugEx.LogWarning("Net_Log received: " + text + " from: " + info.sender);
	}
	
	[RPCEx]
	[RPC]
	public static void Net_Server(NetworkMessageInfoEx info) {
		if (IsMe(info.sender))
			return;
		nextServerDisconnectTime = Time.realtimeSinceStartup + 20; 
	}
	#endregion
	#region PING
	
	/// <summary>
	/// Sends the current time to others at most every 2 seconds unless forced; each peer echoes it
	/// back.
	/// </summary>
	public static void RefreshPing(bool force){
		if (Time.realtimeSinceStartup > nextRefreshPingTime || force) {
			nextRefreshPingTime = Time.realtimeSinceStartup + 2;
			rpcNV.RPC("Net_Ping", RPCMode.Others, Time.realtimeSinceStartup);	
		}
	}
	
	[RPCEx]
	[RPC]
	public static void Net_Ping(float time, NetworkMessageInfoEx info) {
		if (IsMe(info.sender))
			return;
		rpcNV.RPC("Net_PingResponse", info.sender, time);	
	}
	
	[RPCEx]
	[RPC]
	public static void Net_PingResponse(float time, NetworkMessageInfoEx info) {
		float myPing = (Time.realtimeSinceStartup - time) *.5f;
		UpdatePing(info.sender, myPing);
	}
	
	private static void UpdatePing(NetworkPlayerEx np, float ping) {
		if (playerPing.ContainsKey(np)) {
			playerPing[np] = ping;
		} else {
			playerPing.Add(np, ping);
		}
	}
	
	/// <summary>
	/// Peers with no measurement yet report 0.
	/// </summary>
	public static float GetPing(NetworkPlayerEx np) {
		return playerPing.ContainsKey(np) ? playerPing[np] : 0;
	}
	
	private static void ClearPings() {
		playerPing.Clear();
	}
	#endregion
	#region DISCONNECT CLIENT && VIEW ID TEST
	public static void SendDisconnnectMessage(NetworkPlayerEx np) {
		rpcNV.RPC("Net_Disconnect", np);
	}
	
	[RPCEx()]
	[RPC()]
	public static void Net_Disconnect(NetworkMessageInfoEx info) {
		Disconnect();
		Interface.ShowError("You have been disconnected.");
	}
	
	[RPCEx]
	[RPC]
	public static void Net_InvalidateAllStreamDatas(NetworkMessageInfoEx info) {
		if (IsMe(info.sender)) return;
		DebugEx.LogWarning("Net_InvalidateAllStreamDatas received from " + info.sender);
		NetworkViewEx.InvalidateAllStreamDatas();
	}
	#endregion
	#region VIEW ID DEBUG
	/// <summary>
	/// Sends this ID's description text to others, who store it on their matching ID.
	/// </summary>
	public static void SendViewIDDescription(NetworkViewIDEx id) {
		rpcNV.RPC("Net_ViewIDDescription", RPCMode.Others, id, id.Description);
	}
	
	[RPC]
	public static void Net_ViewIDDescription(NetworkViewID id, string description, NetworkMessageInfo info) {
		Net_ViewIDDescription(new NetworkViewIDEx(id), description, new NetworkMessageInfoEx(info));
	}
	[RPCEx]
	public static void Net_ViewIDDescription(NetworkViewIDEx id, string description, NetworkMessageInfoEx info) {
		if (IsMe(info.sender)) return;
		id.SetDescription(description);
	}
	
	/// <summary>
	/// In dev mode with the debug option on, IDs without a description are queried from other
	/// peers.
	/// </summary>
	public static void AskForViewIDDescription(NetworkViewIDEx id) {
		if (!Game.DevMode || DebugEx.Instance == null || !DebugEx.Instance.debugAskForVIDDescriptions) return;
		if (System.String.IsNullOrEmpty(id.Description)) {
			DebugEx.Log("Asking for viewIDDescription of: " + id);
			rpcNV.RPC("Net_AskViewIDDescription", RPCMode.Others, id);
		}
	}
	
	[RPC]
	public static void Net_AskViewIDDescription(NetworkViewID id, NetworkMessageInfo info) {
		Net_AskViewIDDescription(new NetworkViewIDEx(id), new NetworkMessageInfoEx(info));
	}
	[RPCEx]
	public static void Net_AskViewIDDescription(NetworkViewIDEx id, NetworkMessageInfoEx info) {
		if (IsMe(info.sender)) return;
		string desc = id.Description;
		if (!System.String.IsNullOrEmpty(desc)) {
			SendViewIDDescription(id);
			Log("AskViewIDDescription response: " + id.ToString());
		}
	}

	/// <summary>
	/// Clients ask the server to start the match; a server or offline peer starts it directly.
	/// </summary>
	public static void RequestStartTheMatch() {
		if (NetworkEx.isClient) {
			rpcNV.RPC("Net_StartTheMatch", RPCMode.Server);
		} else {
			Rulebook.StartTheMatch();
		}
	}
	
	[RPC]
	public static void Net_StartTheMatch(NetworkMessageInfo info) {
		Net_StartTheMatch(new NetworkMessageInfoEx(info));
	}
	[RPCEx]
	public static void Net_StartTheMatch(NetworkMessageInfoEx info) {
		if (IsMe(info.sender)) return;
		Rulebook.StartTheMatch();
	}
	#endregion
}
