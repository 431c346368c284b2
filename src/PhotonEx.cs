/*
 * Drives a Photon LitePeer as the transport when NetworkEx.Type is Photon: one MonoBehaviour
 * instance creates the peer in Awake, pumps it from Update and FixedUpdate, and receives its
 * callbacks as IPhotonPeerListener. Static fields track the address, the requested and current
 * game, the local actor number and the room's actor list. Joining takes two steps: JoinGame stores
 * the requested name and starts a coroutine that waits for Connected before OpJoin, keeping
 * callbacks under the returned invocation ID for OperationResult to fire. Game data travels as
 * raised events whose Data hashtable holds raw or compressed bytes, handed to Packages on receipt,
 * and peer status codes are counted and posted every ten seconds.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using ExitGames.Client.Photon;

public class PhotonEx : MonoBehaviourEx, IPhotonPeerListener {
	
	/// <summary>
	/// Status codes appended by PeerStatusCallback and drained, counted and cleared in
	/// UpdateInternal.
	/// </summary>
	private List<int> codesToReport = new List<int>();
	
	/// <summary>
	/// Custom event codes; EventAction switches on the same values, so sender and receiver must
	/// agree on them.
	/// </summary>
	internal const byte EV_MESSAGE = 110;
	internal const byte EV_CLOSE_CONNECTION = 111;
	internal const byte EV_PACKAGE_STREAM_RELIABLE = 112;
	internal const byte EV_PACKAGE_STREAM_UNRELIABLE = 113;
	internal const byte EV_PACKAGE_RPC = 114;
	
	
	/// <summary>
	/// Keys inside an event's Data hashtable; a package carries exactly one of the two data keys,
	/// chosen by compression.
	/// </summary>
	internal const byte TABLE_MESSAGE = 66;
	internal const byte TABLE_ACTOR = 67;
	internal const byte TABLE_PACKAGE_DATA = 68;
	internal const byte TABLE_PACKAGE_DATA_COMPRESSED = 69;
	
	static string connectedIP=string.Empty;
	static string currentGame=string.Empty;
	static string currentRequestedGame=string.Empty;
	static int myActorNr=-1;
	
	public static bool USE_TCP = true;
	 
	public static int BytesIn{get{
		if(Peer!=null) return Peer.BytesIn;
		return 0;
	}}
	
	public static int BytesOut{get{
		if(Peer!=null) return Peer.BytesOut;
		return 0;
	}}
	
	private static LitePeer peer;
	
	public static LitePeer Peer{get{return peer;}}
	private static PhotonEx instance=null;
	
	
	private static Stamp serviceStamp = Stamp.New("PhotonEx.Service", false);
	
	public static int RoundTripTime{get{return Peer.RoundTripTime;}}
	public static double ServerTimeInMilliSeconds{get{return Peer.ServerTimeInMilliSeconds;}}
	public static string ConnectedIP{get{return connectedIP;}}
	public static string GameName{get{return currentGame;}}
	
	public static bool IsJoiningGame{get{return !string.IsNullOrEmpty(currentRequestedGame);}}

	public static int MyActorNr{get{return myActorNr;}}
	public static ushort PeerID{get{
			if(peer!=null)return peer.PeerID;
			return 0;
		}
	}
	
	/// <summary>
	/// Guards the copy made by ActorNumbers and the status-code drain in UpdateInternal.
	/// </summary>
	static object lockObject = new object();	
	
	static List<int> actorNumbers = new List<int>();
	/// <summary>
	/// Returns a copy, so callers such as IsHost can iterate while the list is replaced.
	/// </summary>
	public static int[] ActorNumbers{
		get{
			lock(lockObject){
				return actorNumbers.ToArray();
			}
		}
	}
		
	
	
	/// <summary>
	/// Must run before Connect or JoinGame, which use peer and instance; USE_TCP is read only here,
	/// so later changes do not affect the existing peer.
	/// </summary>
	private void Awake(){
		instance = this;
		peer = new LitePeer(instance, USE_TCP);
		peer.DebugOut = Game.DevMode?DebugLevel.ERROR:DebugLevel.OFF;
	}
	
	
	
	private void Update(){
		UpdateInternal();
	}
	
	private void FixedUpdate(){

		//just in case update stops being called while we have locked pending object requests
		UpdateInternal();
	}
	
	private void UpdateInternal(){
		// The peer is only pumped when Photon is the active backend, and Service is skipped while
		// disconnected; exceptions are logged so the report step below still runs.
		if (NetworkEx.Type != NetType.Photon) return;
		
		serviceStamp.Start();
		if(peer != null){
			try{
				if(!Disconnected){
					peer.Service();
				}
			}catch(System.Exception ex){
				DebugEx.LogError("Exception on peer.Service(): "+ex);
			}
		}else{
			DebugEx.LogError("peer is null");
		}
		serviceStamp.End();
		
		lock(lockObject){
			// Every ten real seconds the collected codes are grouped, e.g. Connect, Connect,
			// Disconnect becomes two ReportStatus calls with counts 2 and 1, and the list is
			// emptied.
			if(Time.realtimeSinceStartup > nextReportStatusTime){
				nextReportStatusTime = Time.realtimeSinceStartup + 10f;
				Dictionary<int, int> counts = new Dictionary<int, int>();
				foreach(int code in codesToReport){
					if(!counts.ContainsKey(code)){
						counts.Add(code, 0);
					}
					counts[code]++;
				}
				codesToReport.Clear();
				foreach(var pair in counts){
					ReportStatus(pair.Key, pair.Value);
				}
			}
		}
		
	}

	
	/// <summary>
	/// Posts only when Game.LiveLogin is set, with the status code as v3 and the backend type and
	/// count as string properties.
	/// </summary>
	private void ReportStatus(int rc, int count){
		if (Game.LiveLogin)
		{
			Hashtable logData = new Hashtable();
			
			logData.Add("uid", Net.LoginId);
			logData.Add("v1", "Photon");			
			logData.Add("v2", "PeerStatusCallback");			
			logData.Add("v3", rc);			
			logData.Add("type", "session");
			
			Hashtable props = new Hashtable();
			props.Add("netType", ((int)NetworkEx.Type).ToString());

			props.Add("count", count.ToString());
			logData.Add("props", props);
			
			Request.PostEvent(logData);
		}
	}
	

	
	/// <summary>
	/// Refuses unless fully disconnected, then Reset clears game state; a true result means
	/// peer.Connect accepted the request, while the Connected state only arrives later through
	/// Service, which is why the join coroutine waits for it.
	/// </summary>
	public static bool Connect(string ipPort){
		if(!Disconnected){
			return false;
		}
		Reset();
		try{
			DebugEx.Log("Connect: "+ipPort);
			bool ok = peer.Connect(ipPort, Servers.APP_ID);
			if(!ok){
				instance.DebugReturn(DebugLevel.ERROR, "not connected");
				DebugEx.LogError("Could not connect to: "+ipPort);
				return false;
			}
		}catch(System.Exception ex){
			DebugEx.LogError("Exception: "+ex);
			return false;
		}
		connectedIP = ipPort;
		DebugEx.Log("Connected! ipPort: "+ipPort+" PeerState: "+PeerState);

		return true;
	}
	
	public static bool Connected{get{return peer.PeerState == LitePeer.PeerStateValue.Connected;}}
	public static bool Connecting{get{return peer.PeerState == LitePeer.PeerStateValue.Connecting;}}
	public static bool Disconnected{get{return peer.PeerState == LitePeer.PeerStateValue.Disconnected;}}
	
	/// <summary>
	/// Converts between the two enums by numeric value.
	/// </summary>
	public static PhotonPeer.PeerStateValue PeerState{get{return (PhotonPeer.PeerStateValue)(int)peer.PeerState;}}

	public static bool JoinGame(string gameName, NetworkEx.JoinGameCallback successCallBack, NetworkEx.JoinGameCallback errorCallBack){
		if(instance == null){
			DebugEx.LogError("Photon was not awakened yet");
			return false;
		}
		if(Disconnected){
			DebugEx.LogError("Can't join a game while disconnected");
			return false;
		}
		// Only one game at a time: either a joined game or a pending request blocks a new join.
		if(currentGame!=string.Empty || currentRequestedGame != string.Empty){
			DebugEx.LogError("Already in a game: "+currentGame);
			return false;
		}
		DebugEx.Log("Joining game request: "+gameName);
		currentRequestedGame = gameName;
		instance.StartCoroutine(DelayedJoin(gameName, successCallBack, errorCallBack));
		
		return true;
	}
	

	private static IEnumerator DelayedJoin(string gameName, NetworkEx.JoinGameCallback successCallBack, NetworkEx.JoinGameCallback errorCallBack){
		// Polls once per frame for up to ten real seconds; on timeout the request is cleared so a
		// later JoinGame is allowed, and the error callback runs.
		float timeOut = Time.realtimeSinceStartup + 10f;
		while(!Connected){
			if(Disconnected){
				DebugEx.LogError("Delayed join game cancelled. Photon is Disconnected: "+gameName);
				if(errorCallBack!=null)errorCallBack();
				yield break;
			}
			if(Time.realtimeSinceStartup > timeOut){
				DebugEx.LogError("Delayed join game timed out: "+gameName);
				currentRequestedGame = string.Empty;
				if(errorCallBack!=null)errorCallBack();
				yield break;				
			}
			yield return new WaitForEndOfFrame();
		}
		// OpJoin returns an invocation ID; the join result later reaches OperationResult with the
		// same ID, where these callbacks are looked up.
		short id = peer.OpJoin(gameName);
		joinSuccessCallbacks[id] = successCallBack;
		joinErrorCallbacks[id] = errorCallBack;
		DebugEx.Log("DelayedJoin done: "+gameName);
		
	}
	
	private static Dictionary<short, NetworkEx.JoinGameCallback> joinSuccessCallbacks = new Dictionary<short, NetworkEx.JoinGameCallback>();
	private static Dictionary<short, NetworkEx.JoinGameCallback> joinErrorCallbacks = new Dictionary<short, NetworkEx.JoinGameCallback>();
	
	/// <summary>
	/// Game state is cleared only when the Leave result reaches OperationResult.
	/// </summary>
	public static void Leave(){
		peer.OpLeave(currentGame);
	}
	
	public static void Leave(string gameName){
		if(currentRequestedGame!=string.Empty){
			DebugEx.LogWarning("Leaving while still requesting to join: "+currentRequestedGame);
		}
		peer.OpLeave(gameName);
	}
	
	/// <summary>
	/// Disconnects and stops the peer thread only if the peer was not already disconnected;
	/// exceptions are logged rather than thrown.
	/// </summary>
	public static void Disconnect(){
		bool didDisconnect = false;
		try{
			PhotonPeer.PeerStateValue state = peer.PeerState;
			if(state!=PhotonPeer.PeerStateValue.Disconnected){
				peer.Disconnect();
				didDisconnect = true;
			}
		}catch(System.Exception ex){DebugEx.LogError("Exception while disconnecting: "+ex);}
		if(didDisconnect){
			StopThread();
		}
	}
	
	public static void StopThread(){
		try{
			if(peer!=null)
			peer.StopThread();
		}catch(System.Exception ex){DebugEx.LogWarning("Exception while stopping thread: "+ex);}
	}
	
	/// <summary>
	/// Disconnect does nothing when already disconnected, so Reset also serves to clear state after
	/// the peer has dropped.
	/// </summary>
	private static void Reset(){
		Disconnect();
		currentGame = string.Empty;
		currentRequestedGame = string.Empty;
		myActorNr = -1;
	}
	

	public void DebugReturn(DebugLevel level, string debug){
		DebugEx.Log(debug);
	}
	static float nextReportStatusTime = 0;
	/// <summary>
	/// Disconnect and exception codes reset all game state, InternalReceiveException only logs, and
	/// every code, listed or not, is queued for reporting.
	/// </summary>
	public void PeerStatusCallback(StatusCode returnCode){
		switch(returnCode){
		case StatusCode.Connect:
			break;
		case StatusCode.TimeoutDisconnect:
		case StatusCode.DisconnectByServer:
		case StatusCode.DisconnectByServerUserLimit:
		case StatusCode.DisconnectByServerReasonUnknown:
		case StatusCode.Disconnect:
			DebugEx.LogError("PeerStatusCallback: "+returnCode);
			PhotonTest.AddMessage("PeerStatusCallback: "+returnCode);
			Reset();
			break;
		case StatusCode.ExceptionOnConnect:
		case StatusCode.Exception:
			DebugEx.LogError("PeerStatusCallback: "+returnCode);
			PhotonTest.AddMessage("PeerStatusCallback: "+returnCode);
			Reset();
			break;
		case StatusCode.InternalReceiveException:
			DebugEx.LogError("PeerStatusCallback: "+returnCode);
			PhotonTest.AddMessage("PeerStatusCallback: "+returnCode);	
			break;
		}
		codesToReport.Add((int)returnCode);
	}
	
	public void OperationResult(byte _opCode, int _returnCode, Hashtable returnValues, short invocID){
		LiteOpCode opCode = (LiteOpCode)_opCode;
		StatusCode returnCode = (StatusCode)_returnCode;
		if(returnCode != StatusCode.Ok){
			DebugReturn(DebugLevel.ERROR, "OperationResult: opCode: "+opCode+" returnCode: "+returnCode+" returnValues: "+returnValues.Count+" invocID: "+invocID);
		}
		switch (opCode){
			
		case LiteOpCode.Join:
			// Join Room
			PhotonTest.AddMessage("Handling Join. Return Code: "+returnCode);
			// On success the pending request becomes the current game; either way the request is
			// cleared so JoinGame can run again.
			if (returnCode != StatusCode.Ok){
				DebugEx.LogError ("Join Operation was not OK: "+returnCode);
				currentGame = string.Empty;
			}else{
				currentGame = currentRequestedGame;
			}
			currentRequestedGame = string.Empty;
			PhotonTest.AddHastableMessage(returnValues, string.Empty, typeof(LiteOpKey));
			// The actor number is taken only if the returned value is an int, otherwise -1.
			myActorNr = returnValues[(byte)LiteOpKey.ActorNr] is int ? (int)returnValues[(byte)LiteOpKey.ActorNr] : -1;
			

			
			// The success callback fires only on Ok and the error callback only otherwise, but
			// both entries for this ID are removed in every case.
			if(joinSuccessCallbacks.ContainsKey(invocID)){
				if(returnCode == StatusCode.Ok){
					NetworkEx.JoinGameCallback callback = joinSuccessCallbacks[invocID];
					if(callback!=null){
						callback();
					}
				}
				joinSuccessCallbacks.Remove(invocID);
			}
			if(joinErrorCallbacks.ContainsKey(invocID)){
				if(returnCode != StatusCode.Ok){
					NetworkEx.JoinGameCallback callback = joinErrorCallbacks[invocID];
					if(callback!=null){
						callback();
					}
				}
				joinErrorCallbacks.Remove(invocID);
			}
			break;
			
		case LiteOpCode.Leave:
			// Leave Room
			PhotonTest.AddMessage("Handling Leave");
			PhotonTest.AddHastableMessage(returnValues, string.Empty, typeof(LiteOpKey));
			// Clears the game and actor list, then lets Packages refresh which senders it accepts.
			currentGame = string.Empty;
			currentRequestedGame = string.Empty;
			actorNumbers.Clear();
			Packages.UpdateReceivingEnabledReferences();
			break;

		case LiteOpCode.GetProperties:
			PhotonTest.AddMessage("Handling GetProperties");
			PhotonTest.AddHastableMessage(returnValues, string.Empty, typeof(LiteOpKey));
			// The ActorProperties hashtable is keyed by actor number.
			UpdateActorList((Hashtable)returnValues[(byte)LiteOpKey.ActorProperties]);
			break;
			
		default:
			if(PhotonTest.printUnhandledMessages){
				PhotonTest.AddMessage("Unhandled OperationResult: "+opCode+" returnCode: "+returnCode+" returnValues: "+returnValues.Count);
				PhotonTest.AddHastableMessage(returnValues, string.Empty, typeof(LiteOpKey));
			}
			break;
		}

	}
	
	public void EventAction(byte eventCode, Hashtable neutronEvent){
		// The sender's actor number is read from every event before dispatch.
		int actorNr = (int)neutronEvent[(byte)LiteEventKey.ActorNr];
		switch((LiteEventCode)eventCode){
		
		case LiteEventCode.Join:
			// refresh players list
			UpdateActorList((int[])neutronEvent[(byte)LiteEventKey.ActorList]);
			break;
			
		case LiteEventCode.Leave:
			// refresh players list
			actorNumbers.Remove(actorNr);
			Packages.UpdateReceivingEnabledReferences();
			break;
			
		case (LiteEventCode)EV_MESSAGE:
			Hashtable props = (Hashtable)neutronEvent[(byte)LiteEventKey.Data];
			string message = (string)props[TABLE_MESSAGE];
			PhotonTest.MessageReceived(message, actorNr);
			break;
			
			
		// The close request reaches every client in the room; each compares the target with its
		// own actor number and only the match disconnects.
		case (LiteEventCode)EV_CLOSE_CONNECTION:
			Hashtable apps = (Hashtable)neutronEvent[(byte)LiteEventKey.Data];
			int closeActorNr = (int)apps[TABLE_ACTOR];
			if(myActorNr == closeActorNr){
				DebugEx.LogWarning("Closing Connection by request");
				Disconnect();
			}
			break;	
			
		case (LiteEventCode)EV_PACKAGE_STREAM_RELIABLE:
		case (LiteEventCode)EV_PACKAGE_STREAM_UNRELIABLE:
			// Reliability is recovered from the event code, since both stream codes share this
			// branch.
			bool reliable = eventCode == EV_PACKAGE_STREAM_RELIABLE;
			try{
				Hashtable ppas = (Hashtable)neutronEvent[(byte)LiteEventKey.Data];
				byte[] bytes = (byte[])ppas[TABLE_PACKAGE_DATA];
				byte[] bytesCompressed = (byte[])ppas[TABLE_PACKAGE_DATA_COMPRESSED];
				// Raw bytes are used when present, otherwise the compressed entry, matching the
				// single key SendPackage writes.
				if(bytes != null){
					Packages.AddToReceive(bytes, false, reliable, false);
				}else{
					Packages.AddToReceive(bytesCompressed, true, reliable, false);
				}
				
			}catch(System.Exception ex){
				DebugEx.LogError("Exception receiving STREAM: "+ex);
			}
			break;
		
		case (LiteEventCode)EV_PACKAGE_RPC:
			try{
				Hashtable ppa = (Hashtable)neutronEvent[(byte)LiteEventKey.Data];
				byte[] bytes = (byte[])ppa[TABLE_PACKAGE_DATA];
				byte[] bytesCompressed = (byte[])ppa[TABLE_PACKAGE_DATA_COMPRESSED];
				if(bytes != null){
					// RPC packages are always passed as reliable and as RPC.
					Packages.AddToReceive(bytes, false, true, true);
				}else{
					Packages.AddToReceive(bytesCompressed, true, true, true);
				}
				
			}catch(System.Exception ex){
				DebugEx.LogError("Exception receiving RPC: "+ex);
			}
			break;
		default:
			if(PhotonTest.printUnhandledMessages){
				PhotonTest.AddMessage("Unhandled EventAction: "+(LiteEventCode)eventCode+" neutronEvents: "+neutronEvent.Count);
				PhotonTest.AddHastableMessage(neutronEvent, string.Empty, typeof(LiteEventKey));
			}
			break;
		}
	}

	private static void PrintBytes(byte[] bytes){
		Debug.Log("Begin print of "+bytes.Length+" bytes");
		for(int i=0;i<bytes.Length;i++){
			Debug.Log((""+i+". "+bytes[i]+" ("+((char)bytes[i])+")"));
		}
		Debug.Log("End print of "+bytes.Length+" bytes");
	}
	
	/// <summary>
	/// Packages is refreshed both before and after the list is replaced, so it sees the old and the
	/// new set of actors.
	/// </summary>
	private static void UpdateActorList(Hashtable actorsHT){
		if(actorsHT == null){
			DebugEx.LogError("Actors Hashtable is null");
			return;
		}
		DebugEx.Log("updating actor list");
		Packages.UpdateReceivingEnabledReferences();
		actorNumbers.Clear();
		foreach(object k in actorsHT.Keys){
			actorNumbers.Add((int)k);
		}
		Packages.UpdateReceivingEnabledReferences();
	}
	
	private static void UpdateActorList(int[] actors){
		if(actors == null){
			DebugEx.LogError("Actors is null");
			return;
		}
		DebugEx.Log("updating actor list");
		Packages.UpdateReceivingEnabledReferences();
		actorNumbers.Clear();
		actorNumbers.AddRange(actors);
		Packages.UpdateReceivingEnabledReferences();
	}
	
	/// <summary>
	/// Raises the close event reliably with the target actor number under TABLE_ACTOR.
	/// </summary>
	public static void CloseConnection(int actorNr){
		if(!Connected){
			DebugEx.LogWarning("Cannot close a connection while disconnected");
			return;
		}
		Hashtable ht = new Hashtable();
		ht.Add(TABLE_ACTOR, actorNr);
		peer.OpRaiseEvent(EV_CLOSE_CONNECTION, ht, true);
	}

	/// <summary>
	/// RPCs always go reliable. Streams pick the event code from reliable, while the channel is
	/// reliable if either reliable or forceReliable is set, so a forced unreliable stream still
	/// arrives marked unreliable.
	/// </summary>
	public static void SendPackage(byte[] bytes, bool compress, bool reliable, bool rpc){
		try{
			Hashtable props = new Hashtable();
			if(rpc){
				props.Add(compress?TABLE_PACKAGE_DATA_COMPRESSED:TABLE_PACKAGE_DATA, bytes);
				peer.OpRaiseEvent(EV_PACKAGE_RPC, props, true);
			}else{
				props.Add(compress?TABLE_PACKAGE_DATA_COMPRESSED:TABLE_PACKAGE_DATA, bytes);
				peer.OpRaiseEvent(reliable?EV_PACKAGE_STREAM_RELIABLE:EV_PACKAGE_STREAM_UNRELIABLE, props, reliable || forceReliable);
			}
		}catch(System.Exception ex){
			DebugEx.LogError("Exception sending package: "+ex);
		}
	}
	public static bool forceReliable = false;
	public static bool HasPlayer(NetworkPlayerEx player){
		return actorNumbers.Contains(player.actorNr);
	}
	
	/// <summary>
	/// The host is the lowest actor number: with actors 3, 5 and 7, actor 3 gets true and actor 5
	/// false; an empty list also yields true.
	/// </summary>
	public static bool IsHost{
		get{
			foreach(int num in ActorNumbers){
				if(num < MyActorNr){
					return false;
				}
			}
			return true;
		}
	}
	
}
