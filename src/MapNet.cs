/*
 * Keeps the editable map consistent between a host and its clients over Unity's legacy networking,
 * routing every edit through the server. Public static entry points each pick a path: the server
 * applies the change and broadcasts it, a client forwards the request to the server, and an
 * offline game applies it directly. Each RPC handler comes as a pair: a thin UnityEngine.RPC
 * overload wraps the engine types into their Ex counterparts and calls an RPCEx overload that does
 * the work. On joining, a client gets the version, the map's view IDs and the map id, then
 * requests the view IDs of every map item, which both sides match by walking items and network
 * views in the same sorted order. Bundles are later checked by hash rounds, with the server
 * sending outgoing bursts through a timed queue that Update drains.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public class MapNet : MonoBehaviourEx
{
	/// <summary>
	/// Shared view that every static method sends through; it is set in Awake, so the static entry
	/// points must not run before the instance has awoken.
	/// </summary>
	private static NetworkViewEx rpcNetworkView;
	static MapNet instance;
	
	/// <summary>
	/// Per sender, the view IDs collected between Map_BundleDataStart and Map_BundleDataEnd; Start
	/// replaces the list, each Step appends one ID, and End hands them out in order.
	/// </summary>
	Dictionary<NetworkPlayerEx, List<NetworkViewIDEx>> bundleDataCache	= new Dictionary<NetworkPlayerEx, List<NetworkViewIDEx>>();
	
	void Awake()
	{
		// A second instance only logs an error and then takes over the static fields, so the last
		// one to wake is the one used.
		if (instance != null) 
			DebugEx.LogError("There can be only one MapNet", this);
		instance = this;
		rpcNetworkView = NetworkViewEx.Convert(this,NetworkViewEx.SceneIDs.MapNet);
		rpcNetworkView.group = 3;
	}
	
	#region prefabs
	
	
	/// <summary>
	/// Turns the prefab into its resource name and asks the server to instantiate it on behalf of
	/// the local player.
	/// </summary>
	public static void Set(GameObject prefab, Vector3 worldPosition, Quaternion worldRotation, float scale, string hints)
	{
		if (!prefab)
		{
			DebugEx.LogWarning("MapNet: Trying to set a null GameObject", instance);
			return;
		}
		string resourceName = AtmoResources.GetResourceName(prefab);
		Net.InstantiateOnServer(resourceName, worldPosition, worldRotation, scale, hints, null, NetworkEx.player);
	}
	
	#endregion
	
	#region map erasing
	
	/// <summary>
	/// On a client the erase is not applied here; the client only sees it when the server echoes
	/// Map_EraseCell back to it.
	/// </summary>
	public static void EraseCell(Vector3 cellPosition, int layerMask)
	{
		if (NetworkEx.isServer)
			EraseRemoteCell(cellPosition, layerMask, NetworkEx.player);
		else if (NetworkEx.isClient)
			rpcNetworkView.RPC("Map_EraseCell", RPCMode.Server, cellPosition, layerMask, NetworkEx.player);
		else
			Map.EraseLocalCell(cellPosition, layerMask, HistoryType.update);
	}
	
	/// <summary>
	/// Server-only step: applies the erase with a history type taken from the sender, then relays
	/// it to every other peer, including the client that asked.
	/// </summary>
	static void EraseRemoteCell(Vector3 cellPosition, int layerMask, NetworkPlayerEx playerSender)
	{
		if (!NetworkEx.isServer)
		{
			DebugEx.LogWarning("Map: Trying to EraseRemote from a non Server", instance);
			return;
		}
		Map.EraseLocalCell(cellPosition, layerMask, History.GetHistoryType(playerSender));
		rpcNetworkView.RPC("Map_EraseCell", RPCMode.Others, cellPosition, layerMask, playerSender);
	}
	
	[RPC] void Map_EraseCell(Vector3 cellPosition, int layerMask, NetworkPlayer playerSender)
		{Map_EraseCell(cellPosition, layerMask, new NetworkPlayerEx(playerSender));}
	
	/// <summary>
	/// A server receiving this is handling a client request and relays it; a client receiving it is
	/// getting the server's broadcast and also rebuilds the affected bundle.
	/// </summary>
	[RPCEx] void Map_EraseCell(Vector3 cellPosition, int layerMask, NetworkPlayerEx playerSender)
	{
		if (NetworkEx.isServer)
		{
			EraseRemoteCell(cellPosition, layerMask, playerSender);
		}
		else if (NetworkEx.isClient)
		{
			Map.EraseLocalCell(cellPosition, layerMask, History.GetHistoryType(playerSender));
			Bundle bundle = Map.GetBundleAtCell(cellPosition);	//Rebuild affected bundle
			bundle.DelayedRebuild();
		}
	}
	
	/// <summary>
	/// Same three-way routing as EraseCell, but for the whole map and with no sender or history
	/// type.
	/// </summary>
	public static void EraseAll()
	{
		if (NetworkEx.isServer)
			EraseAllRemote();
		else if (NetworkEx.isClient)
			rpcNetworkView.RPC("Map_EraseAll", RPCMode.Server);
		else
			Map.EraseAllLocal();
	}
	
	static void EraseAllRemote()
	{
		if (!NetworkEx.isServer)
		{
			DebugEx.LogWarning("Map: Trying to EraseAllRemote from a non Server", instance);
			return;
		}
		Map.EraseAllLocal();
		rpcNetworkView.RPC("Map_EraseAll", RPCMode.Others);
	}
	
	/// <summary>
	/// The server re-enters EraseAllRemote, which broadcasts to every peer; a client just clears
	/// its local map.
	/// </summary>
	[UnityEngine.RPC][RPCEx]
	void Map_EraseAll()
	{
		if (NetworkEx.isServer)
		{
			EraseAllRemote();
		}
		else if (NetworkEx.isClient)
		{
			Map.EraseAllLocal();
		}
	}
	
	#endregion
	
	#region map restoring
	
	
	/// <summary>
	/// Only the server path also rebuilds the map's network views; a restore that reaches the
	/// server through Map_Restore does not.
	/// </summary>
	public static void Restore()
	{
		if (NetworkEx.isServer)
		{
			RestoreRemote();
			RecreateMapNetworkViews();
		}
		else if (NetworkEx.isClient)
		{
			rpcNetworkView.RPC("Map_Restore", RPCMode.Server);
		}
		else
		{
			Map.RestoreLocal();
		}
	}
	
	public static void RestoreRemote()
	{
		if (!NetworkEx.isServer)
		{
			DebugEx.LogWarning("Map: Trying to RestoreRemote from a non Server", instance);
			return;
		}
		Map.RestoreLocal();
		rpcNetworkView.RPC("Map_Restore", RPCMode.Others);
	}
	
	[RPCEx,UnityEngine.RPC]
	public void Map_Restore()
	{
		// A server receiving this restores and rebroadcasts; clients only restore locally.
		if (NetworkEx.isServer)
		{
			RestoreRemote();
		}
		else if (NetworkEx.isClient)
		{
			Map.RestoreLocal();
		}
	}
	
	#endregion
	
	#region map request
	
	/// <summary>
	/// Non-null while the server is fetching map info for a client's load request, which blocks a
	/// second request until the fetch succeeds or fails.
	/// </summary>
	static MapInfo requestedMapInfo = null;
	
	public static void InvalidateLoadedMap()
	{
	}
		
	
	/// <summary>
	/// Sends the map id as a string; the server parses it back to a long.
	/// </summary>
	public static void LoadRequestToHost(MapInfo mapInfo)
	{
		if (!NetworkEx.isClient)
		{
			DebugEx.LogError("Only clients can request to load a level");
			return;
		}
		string mapId = mapInfo.id.ToString();
		DebugEx.LogError("LoadRequestToHost: "+mapId);
		rpcNetworkView.RPC("Map_LoadRequestToHost", RPCMode.Server, mapId);
	}
	
	[UnityEngine.RPC][RPCEx]
	void Map_LoadRequestToHost(string mapId)
	{
		DebugEx.Log("(!) Map_LoadRequestToHost: "+mapId);
		if (requestedMapInfo!=null)
		{
			DebugEx.LogError("Map_LoadRequestToHost already in progress, please wait");
			return;
		}
		if (mapId!=null && mapId!=string.Empty)
		{
			long mapIdLong = long.Parse(mapId);
			requestedMapInfo = new MapInfo();
			Request.GetMap(mapIdLong, requestedMapInfo, new Request.RequestCallback(Map_LoadRequestToHost_OnMapInfoLoaded), new Request.RequestCallback(Map_LoadRequestToHost_OnMapInfoLoadFailed));
		}
		else
		{
			DebugEx.LogWarning("Map_LoadRequestToHost received, but the mapId is null");
		}
	}
	
	void Map_LoadRequestToHost_OnMapInfoLoaded()
	{
		DebugEx.Log("Map_LoadRequestToHost_OnMapInfoLoaded");
		// Loads without the fallback map, so a data failure shows the error dialog instead of the
		// hardcoded map.
		MapNet.Load(requestedMapInfo, false);	//<- We should have a map (filterout nulls)
		requestedMapInfo = null;
	}
	
	void Map_LoadRequestToHost_OnMapInfoLoadFailed()
	{
		requestedMapInfo = null;
		DebugEx.LogWarning("Map_LoadRequestToHost_OnMapInfoLoadFailed");
	}
	
	#endregion
	
	#region map loading
	
	static bool isLoading = false;
	static bool useFallbackMap = false;
	
	public static bool IsLoading
	{
		get { return isLoading; }
	}
	
	/// <summary>
	/// Clients are refused and get false. The server tells the others to load by id before loading
	/// itself, and an offline game just loads locally; both return true.
	/// </summary>
	public static bool Load(MapInfo mapInfo, bool useFallbackMap)
	{
		if (NetworkEx.isClient)
		{
			DebugEx.LogWarning("Only the server can load a map");
			return false;
		}
		if (NetworkEx.isServer)
		{
			rpcNetworkView.RPC("Map_Load",RPCMode.Others, mapInfo.id.ToString());
		}
		MapNet.LoadLocal(mapInfo, useFallbackMap);
		return true;
	}
	

	/// <summary>
	/// Only one load at a time: a second call while isLoading is set is dropped. Auto-save is
	/// turned off and synchronization invalidated before the data request starts; the request ends
	/// in one of the three callbacks below.
	/// </summary>
	public static void LoadLocal(MapInfo mapInfo, bool useFallbackMap)
	{
		if (isLoading)
		{
			DebugEx.LogError("Already loading!");
			return;
		}
		DebugEx.Log("LoadLocal mapInfo.id: "+mapInfo.id.ToString());
		MapNet.useFallbackMap = useFallbackMap;
		Design.allowAutoSave = false;
		isLoading = true;
		Map.InvalidateSynchronization();
		Request.GetMapDataAndLoadLocal(mapInfo,
			new Request.RequestParamCallback(MapNet.OnMapLoadDataSucceed),
			new Request.RequestCallback(MapNet.OnMapLoadDataFailed),
			new Request.RequestCallback(MapNet.OnGetMapDataLoadCanceled)
		);
	}
	
	/// <summary>
	/// Expects args[0] to be the map data stream and args[1] its MapInfo; with fewer args or other
	/// types nothing is done.
	/// </summary>
	public static void OnMapLoadDataSucceed(params object[] args)
	{
		if (args!=null && args.Length>1 && args[0]is MemoryStream && args[1]is MapInfo)
		{
			MemoryStream memStream = args[0] as MemoryStream;
			MapInfo mapInfo = args[1] as MapInfo;
			// The current map is cleared before deserializing, and OnMapLoadDataFailed is passed
			// as the deserializer's error callback, so it runs for both download and parse
			// failures.
			Map.EraseAllLocal();
			isLoading = false;
			MapSerializer.Deserialize(memStream, mapInfo.isOld, true, true, true, new Request.RequestCallback(MapNet.OnMapLoadDataFailed));
		}
	}
	
	/// <summary>
	/// Marks the map as loaded with error and ends loading, then either loads the hardcoded map
	/// (when the caller asked for a fallback) or shows a dialog whose Close button returns to the
	/// level browser.
	/// </summary>
	public static void OnMapLoadDataFailed()
	{
		DebugEx.Log("OnMapLoadDataFailed");
		Map.loadedWithError = true;
		isLoading = false;
		if (useFallbackMap)
		{
			DebugEx.LogWarning("Loading hardcoded map");
			Map.LoadHardcodedMap();
		}
		else
		{
			// A 300 by 200 dialog centred on the screen: on a 1920 by 1080 screen its corner is at
			// 810, 440.
			Interface.CreateCustomMessageDialog(MapNet.instance, new Rect(Screen.width/2-150, Screen.height/2-100, 300,200), "Oops!", "Sorry, the level data couldn't be loaded. Please try again later", "Close", new Interface.MessageCallback(OnMapFailed), true);
		}
	}

	private static void OnMapFailed()
	{
		Game.SwitchToLevelBrowser(LevelBrowser.CurrentMode);
	}

	static void OnGetMapDataComplete(MemoryStream memStream, bool isOld, Request.RequestCallback errorCallback)
	{
	}
	
	/// <summary>
	/// Besides ending the load, clears the current map.
	/// </summary>
	public static void OnGetMapDataLoadCanceled()
	{
		DebugEx.Log("OnGetMapDataLoadCanceled");
		isLoading = false;
		Map.currentMap = null;
	}
	
	
	#endregion
	
	#region rpc waiting
	
	/// <summary>
	/// Set on connect and cleared by CancelWaitingForRPC or an empty Map_Load; it only counts as
	/// waiting while the debug load-RPC sync flag is on.
	/// </summary>
	static bool isWaitingForLoadRPC = false;
	/// <summary>
	/// Set when Map_Load arrives and cleared only when Map_VID_End has assigned every map view ID.
	/// </summary>
	static bool isWaitingForViewIDs = false;
	/// <summary>
	/// Real-time deadline after which Update asks the server for view IDs again; each received
	/// packet pushes it back.
	/// </summary>
	static float nextRequestForViewIDs = 0;
	static List<NetworkViewIDEx> receivedIDs = new List<NetworkViewIDEx>();
	static float timeMap_VID_Start = 0;
	
	public static bool IsWaitingForLoadRPC
	{
		get
		{
			// All three must hold, so a server, an offline game or a disabled debug flag never
			// reports waiting.
			return isWaitingForLoadRPC && NetworkEx.isClient && DebugEx.Instance.debugMapSynchronizesLoadRPC;
		}
	}
	
	public static void CancelWaitingForRPC()
	{
		DebugEx.Log("CancelWaitingForRPC * * * * * * * * * * *");
		isWaitingForLoadRPC = false;
	}
	
	[UnityEngine.RPC][RPCEx]
	void Map_Load(string mapId)
	{
		DebugEx.Log("/////** RPC LOAD MAP: "+mapId+" **/////");
		if (mapId!=null && mapId!=string.Empty)
		{
			//notice: this doesn't receive the mapInfo, just the id, we should request the live mapInfo in LoadLocal()
			Map.LoadLocal(long.Parse(mapId));
			totalReceivingVIDCount = 0;
			isWaitingForViewIDs = true;
		}
		else
		{
			DebugEx.LogWarning("Map_Load received, but the mapId is null");
			// An empty id means the host has no current map, so the client stops waiting for a
			// load.
			isWaitingForLoadRPC = false;
		}
	}
	
	public static bool IsWaitingForViewIDs
	{
		get
		{
			return isWaitingForViewIDs && NetworkEx.isClient && DebugEx.Instance.debugMapSynchronizesViewIDs;
		}
	}
	
	[UnityEngine.RPC][RPCEx]
	private void Map_GameVersion(string gameVersion)
	{
		DebugEx.Log("Host GameVersion: "+gameVersion);
		if (gameVersion != Game.VersionSync)
		{
			if (Game.DevMode && (Game.IsEditor || !Game.LiveLogin))
			{
				DebugEx.LogWarning("Client version differs from server. Ignored... Received: "+gameVersion);
			}
			else
			{
				DebugEx.LogError("Client version differs from server. Received: "+gameVersion);
				// A host version ending in ".dev" gets the developers-only message instead of the
				// generic one.
				if (gameVersion.EndsWith(".dev"))
				{
					Interface.ShowError("The session you are attempting to join is restricted to developers.");
				}
				else
				{
					Interface.ShowError("Your game version differs from the host: "+gameVersion);
				}
				Net.Disconnect();
				return;
			}
		}
	}
	
	[UnityEngine.RPC]
	void Map_RequestViewIDs(NetworkMessageInfo info)
		{Map_RequestViewIDs(new NetworkMessageInfoEx(info));}
	
	[RPCEx]
	void Map_RequestViewIDs(NetworkMessageInfoEx info)
	{
		if (NetworkEx.isServer)
		{
			if (!Map.IsReady)
			{
				DebugEx.LogWarning("Map_RequestViewIDs received, but i'm not ready yet. Please wait.");
				return;
			}
			List<NetworkViewIDEx> resultIDs = new List<NetworkViewIDEx>();
			MapItem[] items = MapItem.GetSortedMapItems(Map.Instance.gameObject);
			foreach (MapItem mapItem in items)
			{
				NetworkViewEx[] networkViews = mapItem.GetSortedNetworkViews();
				foreach (NetworkViewEx networkView in networkViews)
				{
					resultIDs.Add(networkView.viewID);
				}
			}
			DebugEx.Log("Map_RequestViewIDs received from "+info.sender+" sending "+resultIDs.Count+" IDs");

			// Sends the total first, then batches of ten, then the remainder one by one, then the
			// end marker. For example, 23 IDs go out as two Map_VID10 calls and three Map_VID
			// calls.
			rpcNetworkView.RPC("Map_VID_Start", info.sender, resultIDs.Count);
			while (resultIDs.Count>=10)
			{
				rpcNetworkView.RPC("Map_VID10", info.sender, 
					resultIDs[0],resultIDs[1],resultIDs[2],resultIDs[3],resultIDs[4],
					resultIDs[5],resultIDs[6],resultIDs[7],resultIDs[8],resultIDs[9]);
				resultIDs.RemoveRange(0,10);
			}
			foreach (NetworkViewIDEx id in resultIDs)
			{
				rpcNetworkView.RPC("Map_VID", info.sender, id);
			}
			rpcNetworkView.RPC("Map_VID_End",info.sender);
		}
	}

	/// <summary>
	/// Count announced by Map_VID_Start, used only to compute the progress ratio.
	/// </summary>
	static int	totalReceivingVIDCount	= 0;
	public static float ReceivingVIDProgress
	{
		get
		{
			// Reports complete whenever nothing is being received, and zero until the count is
			// known; for example 50 of 200 received IDs gives 0.25.
			if (!NetworkEx.isClient || Map.IsReady || !IsWaitingForViewIDs)
				return 1;
			if (totalReceivingVIDCount<=0)
				return 0;
			return Mathf.Clamp01((float)receivedIDs.Count/(float)totalReceivingVIDCount);
		}
	}

	
	[RPCEx][UnityEngine.RPC]
	void Map_VID_Start(int count)
	{
		// A new transfer restarts the list, so IDs left over from an earlier try are dropped.
		totalReceivingVIDCount = count;
		DebugEx.Log("Map_VID_Start received. Count: "+count);
		receivedIDs.Clear();
		nextRequestForViewIDs = Time.realtimeSinceStartup+10;
		timeMap_VID_Start = Time.realtimeSinceStartup;
	}
	
	[UnityEngine.RPC]
	void Map_VID(NetworkViewID id)
		{Map_VID(new NetworkViewIDEx(id));}
	
	[RPCEx]
	void Map_VID(NetworkViewIDEx id)
	{
		receivedIDs.Add(id);
		// Each single ID gives the server another 10 seconds before the client requests again.
		nextRequestForViewIDs = Time.realtimeSinceStartup+10;
	}
	
	[UnityEngine.RPC]
	void Map_VID10(NetworkViewID id1,NetworkViewID id2,NetworkViewID id3,NetworkViewID id4,NetworkViewID id5,
		NetworkViewID id6,NetworkViewID id7,NetworkViewID id8,NetworkViewID id9,NetworkViewID id10)
		{Map_VID10(new NetworkViewIDEx(id1), new NetworkViewIDEx(id2),new NetworkViewIDEx(id3),
			new NetworkViewIDEx(id4),new NetworkViewIDEx(id5),new NetworkViewIDEx(id6),new NetworkViewIDEx(id7),
			new NetworkViewIDEx(id8),new NetworkViewIDEx(id9),new NetworkViewIDEx(id10));}
		
	[RPCEx]
	void Map_VID10(NetworkViewIDEx id1, NetworkViewIDEx id2, NetworkViewIDEx id3, NetworkViewIDEx id4, NetworkViewIDEx id5, NetworkViewIDEx id6, NetworkViewIDEx id7, NetworkViewIDEx id8, NetworkViewIDEx id9, NetworkViewIDEx id10)
	{
		receivedIDs.Add(id1);
		receivedIDs.Add(id2);
		receivedIDs.Add(id3);
		receivedIDs.Add(id4);
		receivedIDs.Add(id5);
		receivedIDs.Add(id6);
		receivedIDs.Add(id7);
		receivedIDs.Add(id8);
		receivedIDs.Add(id9);
		receivedIDs.Add(id10);
		nextRequestForViewIDs = Time.realtimeSinceStartup+30;	//give more time to the next packet
	}
	
	[RPCEx][UnityEngine.RPC]
	void Map_VID_End()
	{
		// Assigns the received IDs to the local views in the same sorted item and view order the
		// server used, enabling each view and invalidating the bundle hash of every item that got
		// at least one.
		int count = 0;
		MapItem[] items = MapItem.GetSortedMapItems(Map.Instance.gameObject);
		foreach (MapItem mapItem in items)
		{
			bool allocateBundle = false;
			NetworkViewEx[] networkViews = mapItem.GetSortedNetworkViews();
			foreach (NetworkViewEx networkView in networkViews)
			{
				if (count >= receivedIDs.Count)
				{
					// Returning here leaves isWaitingForViewIDs set, so Update asks for the IDs
					// again once the deadline passes.
					DebugEx.LogError("I have not received all the map's viewIDs or I have a different map.");
					return;
				}
				networkView.viewID = receivedIDs[count++];
				networkView.enabled = true;
				allocateBundle = true;
			}
			if (allocateBundle)
			{
				mapItem.InvalidateBundleHash();
			}
		}
		DebugEx.Log("Map ViewIDs received: "+receivedIDs.Count+" in "+(Time.realtimeSinceStartup-timeMap_VID_Start)+" seconds");

		// The list is cleared and waiting ends only after every view has been assigned.
		receivedIDs.Clear();
		isWaitingForViewIDs = false;
	}
	#endregion

	#region server init
	/// <summary>
	/// Skipped for connection tests. Resets the bundle-hash state and the RPC queue, gives the map
	/// view a fresh ID, rebuilds and re-enables the items' network views and allocates their IDs
	/// before restoring the map.
	/// </summary>
	public override void OnServerInitializedEx()
	{
		if (Net.TestingConnection)
			return;
		
		bundleHashRequested	= false;
		queuedRPCs.Clear();
		Map.mapNetworkView.viewID = Net.AllocateViewID();
		Map.mapNetworkView.viewID.SetDescription("Map");
		RecreateRealiableNetworkViews();
		ReenableUnrealiableNetworkViews();
		AllocateViewIDs();
		Map.Restore();
	}
	
	/// <summary>
	/// Runs when this peer takes over as host: allocates new map and time view IDs, sends them to
	/// everyone else, rebuilds the item views and announces the new host in chat.
	/// </summary>
	public override void OnBecomeServerEx()
	{
		Map.mapNetworkView.viewID = Net.AllocateViewID();
		Map.mapNetworkView.viewID.SetDescription("Map");
		MapTime.AllocateID();
		rpcNetworkView.RPC("Map_SetMapViewID", RPCMode.Others, Map.mapNetworkView.viewID, MapTime.GetViewID());
		RecreateRealiableNetworkViews();
		ReenableUnrealiableNetworkViews();
		AllocateViewIDs();
		Map.InvalidateSynchronization();
		
		Chat.SendMessage(string.Empty, Net.LoginName+" is the new host");
	}

	/// <summary>
	/// Only views with unreliable state synchronization are enabled here; reliable ones are rebuilt
	/// by RecreateRealiableNetworkViews.
	/// </summary>
	public static void ReenableUnrealiableNetworkViews()
	{
		NetworkViewEx[] nvs = Map.GetComponentsInItems<NetworkViewEx>();
		foreach (NetworkViewEx nv in nvs)
		{
			if (nv.stateSynchronization == NetworkStateSynchronization.Unreliable)
			{
				nv.enabled = true;
			}
		}
	}

	/// <summary>
	/// Server-only; rebuilds the reliable network view on every map item's GameObject.
	/// </summary>
	public static void RecreateRealiableNetworkViews()
	{
		if (!NetworkEx.isServer)
		{
			DebugEx.LogWarning("Trying to RecreateRealiableNetworkView on a non Server");
			return;
		}
		DebugEx.Log("MapNet.RecreateRealiableNetworkViews");
		//Recrete normal NVs
		foreach (MapItem mapItem in Map.GetComponentsInItems(typeof(MapItem)))
		{
			Net.RecreateRealiableNetworkView(mapItem.gameObject);
		}
	}
	
	/// <summary>
	/// Server-only; allocates view IDs for every map item, which Map_RequestViewIDs later reads and
	/// sends to clients.
	/// </summary>
	public static void AllocateViewIDs()
	{
		if (!NetworkEx.isServer)
		{
			DebugEx.LogWarning("Trying to allocate Map's ViewIDs from a non server.");
			return;
		}
		foreach (MapItem mapItem in Map.GetComponentsInItems(typeof(MapItem)))
		{
			NetInstance.AllocateViewIDs(mapItem.gameObject);
		}
	}
	#endregion

	#region method init
	float lastHelloTime;
	/// <summary>
	/// Client work runs first (hello every 10 seconds, view ID requests, deferred recreate
	/// requests), then the scheduled view recreation on any connected peer, then on the server
	/// either the RPC queue or a pending bundle-hash round.
	/// </summary>
	public void Update()
	{
		if (NetworkEx.isClient)
		{
			if (Time.realtimeSinceStartup-lastHelloTime>10)
			{
				lastHelloTime = Time.realtimeSinceStartup;
				rpcNetworkView.RPC("Map_Hello", RPCMode.Server, "hello");
			}
			// Only asks once the load RPC has been handled, the map is not busy and the deadline
			// has passed; the new deadline keeps one request from going out every frame.
			if (IsWaitingForViewIDs && !IsWaitingForLoadRPC && !Map.IsBusyWithoutRPC && Time.realtimeSinceStartup>nextRequestForViewIDs)
			{
				DebugEx.Log("Requesting map ViewIDs at: "+Time.realtimeSinceStartup);
				nextRequestForViewIDs = Time.realtimeSinceStartup+10;	//force cooldown for next request
				rpcNetworkView.RPC("Map_RequestViewIDs", RPCMode.Server);
			}
			if (nextRequestRecreateMapNetworkViewsTime != 0 && Time.realtimeSinceStartup>nextRequestRecreateMapNetworkViewsTime)
			{
				nextRequestRecreateMapNetworkViewsTime = 0;
				RequestRecreateMapNetworkViewsInternal();
			}
		}
		if (NetworkEx.isClientOrServer)
		{
			if (recreateMapNetworkViewsTime>0 && Time.realtimeSinceStartup>recreateMapNetworkViewsTime)
			{
				recreateMapNetworkViewsTime = 0;
				RecreateMapNetworkViews();
			}
		}
		if (NetworkEx.isServer)
		{
			//Distributed queued RPCs
			if (queuedRPCs.Count>0)
			{
				if (Time.realtimeSinceStartup>nextUnqueueTime)
				{
					// Each sent entry's time becomes the delay before the next send. Entries with
					// zero time go out together in one frame, so a bundle's Start, all its Steps
					// and its End leave at once, and the End's 0.3 then holds back what follows;
					// hash entries with 0.2 go out one every 0.2 seconds.
					while (true)
					{
						RPCQueuedData rpcq = queuedRPCs[0];
						nextUnqueueTime = Time.realtimeSinceStartup+rpcq.time;
						queuedRPCs.RemoveAt(0);
						if (rpcq.args==null)
						{
							rpcNetworkView.RPC(rpcq.name, rpcq.mode);
						}
						else
						{
							rpcNetworkView.RPC(rpcq.name, rpcq.mode, rpcq.args);
						}
						if (rpcq.time>0 || queuedRPCs.Count==0) break;
					}
				}
			}
			else if (bundleHashRequested && Time.realtimeSinceStartup>nextBundleHashSend)
			{
				bundleHashRequested = false;	//Avoid reentrancy
				nextBundleHashSend = Time.realtimeSinceStartup + 10;
				DoBundlesHashRequest();
			}
		}
	}
	#endregion method init
	
	#region client init
	
	/// <summary>
	/// A newly connected client drops its local map and disables the map view until
	/// Map_SetMapViewID and Map_Load arrive from the server.
	/// </summary>
	public override void OnConnectedToServerEx()
	{
		DebugEx.Log("isWaitingForLoadRPC = true");
		isWaitingForLoadRPC = true;
		Map.InvalidateSynchronization();
		Map.mapNetworkView.viewID = NetworkViewIDEx.unassigned;
		Map.mapNetworkView.enabled = false;
		Map.EraseAllLocal();
	}
	
	[UnityEngine.RPC]
	void Map_Hello(string message, NetworkMessageInfo info)
		{Map_Hello(message, new NetworkMessageInfoEx(info));}
	
	[RPCEx]
	void Map_Hello(string message, NetworkMessageInfoEx info)
	{
		if (NetworkEx.isServer)
		{
			rpcNetworkView.RPC("Map_Hello", info.sender, "how are you?");
		}
	}
	#endregion
	
	#region players
	
	/// <summary>
	/// Runs on the server for every other player, in this order: version check, map and time view
	/// IDs, then the current map id, or an empty id when no map is loaded, only while the debug
	/// load-RPC sync flag is on.
	/// </summary>
	public override void OnPlayerConnectedEx(NetworkPlayerEx player)
	{
		if (NetworkEx.isServer && player != NetworkEx.player)
		{
			rpcNetworkView.RPC("Map_GameVersion", player, Game.VersionSync);
			rpcNetworkView.RPC("Map_SetMapViewID", player, Map.mapNetworkView.viewID, MapTime.GetViewID());
			if (DebugEx.Instance.debugMapSynchronizesLoadRPC)
			{
				if (Map.currentMap != null)
				{
					DebugEx.Log("MapNet: Sending Map ID to the player...");
					rpcNetworkView.RPC("Map_Load", player, Map.currentMap.id.ToString());
				}
				else
				{
					DebugEx.Log("MapNet: Sending empty Map ID to the player...");
					rpcNetworkView.RPC("Map_Load", player, string.Empty);
				}
			}
		}
	}
	
	/// <summary>
	/// Server-only: frees the old map view ID, allocates and broadcasts a new one, then rebuilds
	/// the map views locally.
	/// </summary>
	public static void ReallocateMapViewID()
	{
		if (!NetworkEx.isServer)
		{
			DebugEx.LogWarning("Trying to ReallocateMapViewID on a non server.");
			return;
		}
		Net.MarkAsUnused(Map.mapNetworkView.viewID);
		Map.mapNetworkView.viewID = Net.AllocateViewID();
		Map.mapNetworkView.viewID.SetDescription("Map");
		rpcNetworkView.RPC("Map_SetMapViewID", RPCMode.Others, Map.mapNetworkView.viewID, MapTime.GetViewID());
		RecreateMapNetworkViews();
	}

	[UnityEngine.RPC]
	void Map_SetMapViewID(NetworkViewID mapViewID, NetworkViewID timeViewID)
		{Map_SetMapViewID(new NetworkViewIDEx(mapViewID), new NetworkViewIDEx(timeViewID));}
	
	[RPCEx]
	void Map_SetMapViewID(NetworkViewIDEx mapViewID, NetworkViewIDEx timeViewID)
	{
		DebugEx.Log("Map_SetMapViewID: "+mapViewID+" timeID: "+timeViewID);
		Map.InvalidateSynchronization();
		RecreateMapNetworkViews();
		Map.mapNetworkView.viewID = mapViewID;
		Map.mapNetworkView.enabled = true;
		MapTime.SetViewID(timeViewID);
	}
	
	/// <summary>
	/// Real time at which Update rebuilds the map views; zero means nothing is scheduled.
	/// </summary>
	static float recreateMapNetworkViewsTime = 0;
	[UnityEngine.RPC]
	void Map_RecreateMapNetworkViews(NetworkMessageInfo info)
		{Map_RecreateMapNetworkViews(new NetworkMessageInfoEx(info));}
	
	[RPCEx]
	void Map_RecreateMapNetworkViews(NetworkMessageInfoEx info)
	{
		DebugEx.Log("Map_RecreateMapNetworkViews received from: "+info.sender.Info);
		
		if (recreateMapNetworkViewsTime==0)
			recreateMapNetworkViewsTime = Time.realtimeSinceStartup+1.0f;
	}
	
	/// <summary>
	/// Non-zero while a client's recreate request is delayed; Update sends it when the time passes
	/// and resets it to zero.
	/// </summary>
	static float nextRequestRecreateMapNetworkViewsTime = 0; 
	public static bool IsRequestRecreateMapNetworkViewsPending
	{
		get {return nextRequestRecreateMapNetworkViewsTime!=0;}
	}
	
	public static void RequestRecreateMapNetworkViews()
	{
		DebugEx.Log("RequestRecreateMapNetworkViews");
		// Only delays the request by half a second; Update then calls the internal method, which
		// sends it.
		nextRequestRecreateMapNetworkViewsTime = Time.realtimeSinceStartup + 0.5f;
	}
	
	static void RequestRecreateMapNetworkViewsInternal()
	// Please use this *ONLY* after FINISHING a level nodes modifications
	{
		DebugEx.Log("RequestRecreateMapNetworkViewsInternal");

		if (!NetworkEx.isClient)
		{
			DebugEx.LogWarning("RequestRecreateMapNetworkViews should be called only from clients");
			return;
		}

		rpcNetworkView.RPC("Map_RecreateMapNetworkViews", RPCMode.Server);

		Map.WaitForOnSerializeNetworkView();
		//RecreateMapNetworkNiews will be called from server
	}

	//Queued RPCs
	
	public class RPCQueuedData
	{
		public float time;
		public string name;
		public RPCMode mode;
		public object[] args;
		
		public RPCQueuedData(float time, string name, RPCMode mode)
		{
			this.time = time;
			this.name = name;
			this.mode = mode;
			this.args = null;
		}
		
		public RPCQueuedData(float time, string name, RPCMode mode, params object[] args)
		{
			this.time = time;
			this.name = name;
			this.mode = mode;
			this.args = args;
		}
	}
	
	static List<RPCQueuedData> queuedRPCs	= new List<RPCQueuedData>();
	static float nextUnqueueTime = 0;	
	
	/// <summary>
	/// Rebuilds the reliable views of the map, the rulebook and the map time, storing the returned
	/// views back in their static fields.
	/// </summary>
	public static void RecreateMapNetworkViews()
	{
		Map.mapNetworkView = Net.CreateRealiableNetworkView(Map.Instance, Map.mapNetworkView);
		Rulebook.nv = Net.CreateRealiableNetworkView(Rulebook.Instance, Rulebook.nv);
		MapTime.RecreateNetworkViews();
	}
	
	/// <summary>
	/// Clears the disconnected player's buffered RPCs and destroys the objects it owned.
	/// </summary>
	public override void OnPlayerDisconnectedEx(NetworkPlayerEx player)
	{
		NetworkEx.RemoveRPCs(player);
		NetworkEx.DestroyPlayerObjects(player);
	}
	
	public static int QueuedRPCs
	{
		get {return queuedRPCs.Count;}
	}
	
	#endregion players	
	
	#region bundle synchronization
	/// <summary>
	/// Clears every bundle's sync flag to '\0', which the server never sends, so bundles the next
	/// hash round does not name keep a mismatched flag and are erased by Map_EraseBundles.
	/// </summary>
	public static void RequestBundlesHash()
	{
		//Invalidate sync flags
		foreach (DictionaryEntry de in Map.Bundles)
		{
			Bundle bundle = (Bundle)de.Value;
			bundle.syncFlag = '\0';
		}
		rpcNetworkView.RPC("Map_BundleHashRequest", RPCMode.Server);
	}

	static bool	bundleHashRequested	= false;
	static float	nextBundleHashSend	= 0;
	[UnityEngine.RPC]
	void Map_BundleHashRequest(NetworkMessageInfo info)
		{Map_BundleHashRequest(new NetworkMessageInfoEx(info));}
	
	[RPCEx]
	void Map_BundleHashRequest(NetworkMessageInfoEx info)
	{
		// The request only sets a flag; Update sends the round later, so several requests in quick
		// succession lead to a single round.
		if (NetworkEx.isServer)
		{
			bundleHashRequested = true;
		}
	}
	
	static void DoBundlesHashRequest()
	{
		// The flag cycles from 1 to 100 and back to 1 (for example 100 gives 1), never '\0', and
		// every hash and the closing erase of one round share it.
		nextBundleSyncFlag = (char)((nextBundleSyncFlag%100)+1);	//We should send confirm for every bundle sent, but this is more effective (and apparently safe)
		foreach(DictionaryEntry de in Map.Bundles)
		{
			Vector3 position = (Vector3)de.Key;
			Bundle bundle = (Bundle)de.Value;
			string hash = bundle.Hash;
			// Broadcast to all other peers, one hash every 0.2 seconds through the queue.
			queuedRPCs.Add(new RPCQueuedData(0.2f,"Map_BundleHash", RPCMode.Others, position, hash, nextBundleSyncFlag));
		}
		queuedRPCs.Add(new RPCQueuedData(0.2f,"Map_EraseBundles", RPCMode.Others, nextBundleSyncFlag));
	}
	
	static char nextBundleSyncFlag = '\0';
	[RPCEx][UnityEngine.RPC]
	void Map_BundleHash(Vector3 bundlePosition, string bundleHash, char syncFlag)
	{
		// Marks the bundle as present in this round and, when its hash differs from the server's,
		// disables receiving and asks the server for that bundle's data.
		if (NetworkEx.isClient)
		{
			Map.nextBundleRequestTime = Time.realtimeSinceStartup+10;
			Bundle bundle = Map.GetBundle(bundlePosition);
			bundle.syncFlag = syncFlag;
			
			if (bundle.Hash != bundleHash)
			{
				Net.SetReceivingEnabled(false);
				rpcNetworkView.RPC("Map_BundleDataRequest", RPCMode.Server, bundlePosition, syncFlag);
			}
		}
	}
	
	[UnityEngine.RPC][RPCEx]
	void Map_EraseBundles(char syncFlag)
	{
		// The round's end marker: any bundle the server did not name in this round is emptied
		// locally.
		if (NetworkEx.isClient)
		{
			foreach(DictionaryEntry de in Map.Bundles)
			{
				Bundle bundle = (Bundle)de.Value;
				if (bundle.syncFlag != syncFlag)
					bundle.EraseLocalContent();
			}
		}		
	}
	
	[UnityEngine.RPC]
	void Map_BundleDataRequest(Vector3 bundlePosition, char syncFlag, NetworkMessageInfo info)
		{Map_BundleDataRequest(bundlePosition, syncFlag, new NetworkMessageInfoEx(info));}
	
	[RPCEx]
	void Map_BundleDataRequest(Vector3 bundlePosition, char syncFlag, NetworkMessageInfoEx info)
	{
		// The flag check sends each bundle at most once per round, and since the data is broadcast
		// to all others, one send also answers other clients that asked for it in the same round.
		if (NetworkEx.isServer)
		{
			Bundle bundle = Map.GetBundle(bundlePosition);
			if (bundle.syncFlag == syncFlag)
			{
				DebugEx.Log("Already sending bundle data "+bundlePosition+" Please wait: "+info.sender);
				return;
			}
			bundle.syncFlag = syncFlag;
			string dataString = bundle.Data;
			int longestString = 4000;
			DebugEx.Log("Sending bundle data "+bundlePosition+" to "+info.sender+" data length: "+dataString.Length, bundle);

			// The data is cut into four parts of up to 4000 characters. For example, 9500
			// characters give parts of 4000, 4000 and 1500 plus an empty fourth; past 16000
			// characters the fourth part holds 4000 characters, the rest is not sent, and a
			// warning is logged.
			string[] dataStrings = new string[4];
			for (int i=0; i<dataStrings.Length; ++i)
			{
				int startIndex = i * longestString;
				if (startIndex >= dataString.Length)
				{
					dataStrings[i] = string.Empty;
					continue;
				} 
				else if (startIndex+longestString >= dataString.Length)
				{
					dataStrings[i] = dataString.Substring(startIndex);
				}
				else
				{
					dataStrings[i] = dataString.Substring(startIndex, longestString);
					if (i == (dataStrings.Length-1))
					{
						DebugEx.LogWarning("BundleData is too big! Increase the bundle data parts.");
					}
				}
			}
			
			GameObject bundleGameObject = bundle.gameObject;
			Net.RecreateRealiableNetworkView(bundleGameObject);
			NetInstance.DisableNetworkViews(bundleGameObject);
			
			queuedRPCs.Add(new RPCQueuedData(0.0f,"Map_BundleDataStart", RPCMode.Others));
			// Queues Start, one Step per view ID in sorted order, then End with the data; all go
			// out in one frame with a 0.3 second pause after End.
			MapItem[] mapItems = MapItem.GetSortedMapItems(bundle.gameObject);
			foreach (MapItem mapItem in mapItems)
			{
				NetworkViewEx[] networkViews = mapItem.GetSortedNetworkViews();
				foreach (NetworkViewEx networkView in networkViews)
				{
					if (!Net.IsMine(networkView))
					{
						DebugEx.LogWarning("All contained NetworkViews must be mine! "+networkView.gameObject.name, networkView);
					}
					queuedRPCs.Add(new RPCQueuedData(0.0f,"Map_BundleDataStep", RPCMode.Others, networkView.viewID));
				}
			}
			queuedRPCs.Add(new RPCQueuedData(0.3f,"Map_BundleDataEnd", RPCMode.Others, bundlePosition, dataStrings[0], dataStrings[1], dataStrings[2], dataStrings[3]));
			
			NetInstance.EnableNetworkViews(bundleGameObject);
		}
	}
	
	[UnityEngine.RPC]
	void Map_BundleDataStart(NetworkMessageInfo info)
		{Map_BundleDataStart(new NetworkMessageInfoEx(info));}
	
	[RPCEx]
	void Map_BundleDataStart(NetworkMessageInfoEx info)
	{
		bundleDataCache[info.sender] = new List<NetworkViewIDEx>();
	}
	
	[UnityEngine.RPC]
	void Map_BundleDataStep(NetworkViewID viewID, NetworkMessageInfo info)
		{Map_BundleDataStep(new NetworkViewIDEx(viewID), new NetworkMessageInfoEx(info));}
	
	[RPCEx]
	void Map_BundleDataStep(NetworkViewIDEx viewID, NetworkMessageInfoEx info)
	{
		bundleDataCache[info.sender].Add(viewID);
	}
	
	[UnityEngine.RPC]
	void Map_BundleDataEnd(Vector3 bundlePosition, string bundleDataPart1, string bundleDataPart2, string bundleDataPart3, string bundleDataPart4, NetworkMessageInfo info)
		{Map_BundleDataEnd(bundlePosition,  bundleDataPart1,  bundleDataPart2,  bundleDataPart3,  bundleDataPart4, new NetworkMessageInfoEx(info));}
	
	[RPCEx]
	void Map_BundleDataEnd(Vector3 bundlePosition, string bundleDataPart1, string bundleDataPart2, string bundleDataPart3, string bundleDataPart4, NetworkMessageInfoEx info)
	{
		// Clients that are already synchronized or busy ignore the data.
		if (NetworkEx.isClient)
		{
			if (Map.IsSynchronized)
			{
				DebugEx.Log("Map_BundleDataEnd received at "+bundlePosition+" but i'm already synchronized. Ignoring it.");
				return;
			}
			if (Map.IsBusyWithoutRPC)
			{
				DebugEx.LogWarning("Map_BundleDataEnd received at "+bundlePosition+" but the map is busy. Ignoring it.");
				return;
			}
			Bundle bundle = Map.GetBundle(bundlePosition);
			DebugEx.Log("Map_BundleDataEnd received at "+bundlePosition, bundle);
			// Empty parts add nothing, so joining the four rebuilds the data exactly as it was
			// split.
			bundle.Data = bundleDataPart1+bundleDataPart2+bundleDataPart3+bundleDataPart4;
			
			int count = 0;
			MapItem[] mapItems = MapItem.GetSortedMapItems(bundle.gameObject);
			foreach (MapItem mapItem in mapItems)
			{
				NetworkViewEx[] networkViews = mapItem.GetSortedNetworkViews();
				foreach (NetworkViewEx networkView in networkViews)
				{
					// IDs are handed out in sorted order, matching the order the server queued its
					// Steps; views beyond the list only log a warning, and leftover IDs log an
					// error after the loop.
					if (count < bundleDataCache[info.sender].Count)
					{
						networkView.viewID = bundleDataCache[info.sender][count++];
						networkView.enabled = true;
					}
					else
					{
						DebugEx.LogWarning("There are no more viewIDs to assign!", bundle);
					}
				}
			}
			if (count != bundleDataCache[info.sender].Count)
			{
				DebugEx.LogError("Not all viewIDs where assigned!", bundle);
			}
		}
	}
	#endregion
	
	#region rulebook sync
	/// <summary>
	/// Real time before which the server will not send the rulebook again.
	/// </summary>
	static float nextRulebookSendTime	= 0;
	public static void RequestRulebook()
	{
		if (NetworkEx.isClient)
		{
			DebugEx.Log("RequestRulebook");
			rpcNetworkView.RPC("Map_MapRulebookRequest", RPCMode.Server);
		}
		else
		{
			DebugEx.LogWarning("Requesting Map Rulebook from a non client", instance);
		}
	}

	[UnityEngine.RPC]
	void Map_MapRulebookRequest(NetworkMessageInfo info)
		{Map_MapRulebookRequest(new NetworkMessageInfoEx(info));}
	
	[RPCEx]
	void Map_MapRulebookRequest(NetworkMessageInfoEx info)
	{
		DebugEx.Log("Map_MapRulebookRequest");
		if (NetworkEx.isServer)
		{
			// At most one send every 6 seconds, and it goes to all other peers, so one send
			// answers every client asking in that window.
			if (Time.realtimeSinceStartup>nextRulebookSendTime)
			{
				rpcNetworkView.RPC("Map_MapRulebook", RPCMode.Others, Map.RulebookData);
				nextRulebookSendTime = Time.realtimeSinceStartup+6;
			}
			else
			{
				DebugEx.LogWarning("Rulebook was recently sent, please wait.");
			}
		}
	}
	
	[UnityEngine.RPC][RPCEx]
	void Map_MapRulebook(string data)
	{
		// Synchronized or busy clients ignore it, otherwise the server's data replaces the local
		// rulebook data.
		if (NetworkEx.isClient)
		{
			if (Map.IsSynchronized)
			{
				DebugEx.Log("I'm already synchronized, ignoring Rulebook data.");
				return;
			}
			if (Map.IsBusyWithoutRPC)
			{
				DebugEx.Log("Ignoring received Rulebook data. I'm busy.");
				return;
			}
			DebugEx.Log("Map_MapRulebook..server: "+data);
			DebugEx.Log("Map_MapRulebook....mine: "+Map.RulebookData);
			Map.RulebookData = data;
		}
	}
	#endregion
	
	#region rulebook/ItemField gameplay data sync
	
	/// <summary>
	/// Server broadcasts, client sends to the server for relaying, and offline calls the handler
	/// directly with the same string.
	/// </summary>
	public static void SetItemField(FieldInstance fi)
	{
		if (NetworkEx.isServer)
			rpcNetworkView.RPC("Map_SetItemField",RPCMode.Others, fi.ToString());
		else if (NetworkEx.isClient)
			rpcNetworkView.RPC("Map_SetItemField", RPCMode.Server, fi.ToString());
		else
			instance.Map_SetItemField(fi.ToString());
	}	
	
	[UnityEngine.RPC]
	[RPCEx]
	void Map_SetItemField(string value)
	{
		// A parse that returns null only logs a warning; the value is still relayed and the
		// synchronized state still extended.
		if (FieldBase.Parse(value) == null)
		{
			DebugEx.LogWarning("Map_SetItemField: parse returned null: "+value, this);
		}
		if (NetworkEx.isServer)
		{
			rpcNetworkView.RPC("Map_SetItemField",RPCMode.Others, value);
		}
		if (NetworkEx.isClient)
		{
			Map.ExtendSynchronizedStateLocal();
		}
	}
	
	public static void SetRulebookField(FieldValue fv)
	{
		if (NetworkEx.isServer)
			rpcNetworkView.RPC("Map_SetRulebookField",RPCMode.Others, fv.ToString());
		else if (NetworkEx.isClient)
			rpcNetworkView.RPC("Map_SetRulebookField", RPCMode.Server, fv.ToString());
		else
			instance.Map_SetRulebookField(fv.ToString());
	}

	[RPCEx]
	[UnityEngine.RPC]
	void Map_SetRulebookField(string value)
	{
		// Without a Rulebook component on this GameObject nothing happens; a parse failure stops
		// before relaying, so bad values never reach other peers.
		Rulebook rb = GetComponent<Rulebook>();
		if (rb)
		{
			bool ok = rb.Parse(value);
			if (!ok)
			{
				DebugEx.LogWarning("Map_SetRulebookField: could not parse: "+value,this);
				return;
			}
			if (NetworkEx.isServer)
			{
				rpcNetworkView.RPC("Map_SetRulebookField",RPCMode.Others, value);
			}
			if (NetworkEx.isClient)
			{
				Map.ExtendSynchronizedStateLocal();
			}
		}
	}
	
	public static void AddExtraTime(float value)
	{
		// The server and an offline game add to the timer directly; only a client sends the value
		// to the server.
		if (NetworkEx.isServer || !NetworkEx.isClient)
			Rulebook.vTimer += value;
		else
			rpcNetworkView.RPC("Map_AddExtraTime", RPCMode.Server, value);
	}
	
	[UnityEngine.RPC]
	[RPCEx]
	void Map_AddExtraTime(float value)
	{
		// Adds on the server only; the value is not relayed to other peers.
		Rulebook.vTimer += value;
	}	

	/// <summary>
	/// Local state is extended on every path, including offline, where no RPC is sent.
	/// </summary>
	public static void ExtendSynchronizedState()
	{
		if (NetworkEx.isClient)
			rpcNetworkView.RPC("Map_ExtendSS", RPCMode.Server);
		else if (NetworkEx.isServer)
			rpcNetworkView.RPC("Map_ExtendSS", RPCMode.Others);
		Map.ExtendSynchronizedStateLocal();
	}
	
	[RPCEx]
	[UnityEngine.RPC]
	void Map_ExtendSS()
	{
		// A server receiving a client's request relays it to all other peers before extending its
		// own state.
		if (NetworkEx.isServer)
			rpcNetworkView.RPC("Map_ExtendSS", RPCMode.Others);
		Map.ExtendSynchronizedStateLocal();
	}
	
	#endregion rulebook/gameplay data sync
}
