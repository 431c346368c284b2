/*
 * Keeps a shared map clock that advances each physics step while the map isn't paused and follows
 * the network host through one synchronised network view. With non-Unity network types the host
 * sends a start stamp, and clients derive the time from network time minus that stamp and their
 * ping; with Unity networking the host sends the clock itself and clients ease toward it.
 * restoreCount, raised by the host on each Restore, tells clients when a reset has reached them,
 * which IsReady reports. Awake must run before the static members that use timeNetworkView.
 */
using UnityEngine;

public class MapTime : MonoBehaviourEx {
	static float worldTime = 0;
	static double networkTimeStart = 0;

	static NetworkViewEx timeNetworkView;
	
	static MapTime instance;
	/// <summary>
	/// Both are set to -1 on allocation and on connect; a client that restores records the current
	/// count as invalidated.
	/// </summary>
	static int
		restoreCount = 0,
		lastInvalidatedRestoreCount = -1;
	
	public static int RestoreCount { get { return restoreCount; } }
	public static NetworkViewEx NVEx { get { return timeNetworkView; } }
	public static float WorldTime { get { return Mathf.Max(worldTime, 0); } }


	float lastUpdatedTime = 0;
	NetworkPlayerEx owner = NetworkPlayerEx.Invalid;
	
	/// <summary>
	/// The host raises restoreCount so clients see a new value, while a client marks its current
	/// count stale and waits for the host's next one.
	/// </summary>
	public void Restore() {
		worldTime = 0;
		if(UseNetworkTime) {
			networkTimeStart = NetworkEx.time;
		}
		
		if(NetworkEx.isClient) {
			lastInvalidatedRestoreCount = restoreCount;
		} else {
			restoreCount++;
		}
	}
	
	public static bool UseNetworkTime {
		get {
			return NetworkEx.Type != NetType.Unity;
		}
	}
	
	/// <summary>
	/// A client whose restore recorded 3 stays not ready until the host sends 4; the host is always
	/// ready.
	/// </summary>
	public static bool IsReady {
		get {
			return !NetworkEx.isClient || (restoreCount 
				> lastInvalidatedRestoreCount);
		}
	}
	
	public static int LastInvalidatedRestoreCount {
		get {
			return lastInvalidatedRestoreCount;
		}
	}
	
	/// <summary>
	/// The previous ID is released through Net.MarkAsUnused before the new one is adopted.
	/// </summary>
	public static void SetViewID(NetworkViewIDEx viewID) {
		Net.MarkAsUnused(timeNetworkView.viewID);
		timeNetworkView.viewID = viewID;
		timeNetworkView.enabled = true;
	}
	
	public static NetworkViewIDEx GetViewID() {
		return timeNetworkView.viewID;
	}
	
	/// <summary>
	/// Latest timestamp accepted in Unity mode; older packets are ignored, and it is reset to 0 on
	/// connect.
	/// </summary>
	public static double maxTimeStampReceived = 0;
	public static double lastTimeStampReceived = 0;
	
	void Awake() {
		instance = this;
		
		timeNetworkView = NetworkViewEx.Create(this.gameObject);
		timeNetworkView.observed = instance;
		timeNetworkView.stateSynchronization = 
			UseNetworkTime ? NetworkStateSynchronization.ReliableDeltaCompressed : 
			NetworkStateSynchronization.Unreliable;
	}
	
	
	
	
	public static void RecreateNetworkViews() {
		if(UseNetworkTime) {
			timeNetworkView = Net.CreateRealiableNetworkView(instance, timeNetworkView);
		}
	}

	/// <summary>
	/// In network-time mode the target is network time minus the start stamp, minus ping on
	/// clients; a gap above 0.3 s snaps to it, otherwise the clock blends 10% toward it, so 10.0
	/// with target 10.2 becomes 10.02.
	/// </summary>
	void FixedUpdate() {
		if(!Map.IsPaused) worldTime += Time.deltaTime;
		
		if(Game.DevMode && worldTime < 0) {
			DebugEx.LogError("Negative world Time: " + worldTime);
			DebugEx.LogWarning("(*) networkTimeStart: " + networkTimeStart);
			DebugEx.LogWarning("(*) NetworkEx.time: " + NetworkEx.time);
			DebugEx.LogWarning("(*) rensadexTime: " + NetworkEx.RENSADEXTime);
		}
		if(worldTime < 0) worldTime = 0;
		
		
		if(UseNetworkTime && NetworkEx.peerType != NetworkPeerType.Disconnected) {
			float newTime = Mathf.Max ((float)(NetworkEx.time - networkTimeStart), 0);
			float newPing = 0;
			if(NetworkEx.isClient && owner != NetworkPlayerEx.Invalid) {
				newPing = Net.GetPing(owner);
				newTime -= newPing;
			}
			
			if(newTime < 0) newTime = 0;
			var diff = Mathf.Abs(worldTime - newTime);
			if(diff > 0.3f) {
				worldTime = newTime;
			} else {
				float speed = 0.1f; 
				worldTime = newTime*speed + worldTime*(1-speed);
			}
		}
	}
	
	/// <summary>
	/// Only the server allocates; the counters are reset to -1 so clients see the first Restore as
	/// new.
	/// </summary>
	public static void AllocateID() {
		if(!NetworkEx.isServer) {
			DebugEx.LogError("Only the server can allocate ID for MapTime");
			return;
		}
		Net.MarkAsUnused(timeNetworkView.viewID);
		timeNetworkView.viewID = Net.AllocateViewID();
		timeNetworkView.viewID.SetDescription("MapTime");
		timeNetworkView.enabled = true;
		
		restoreCount = -1;
		lastInvalidatedRestoreCount = -1;
	}
	
	public override void OnConnectedToServerEx() {
		DebugEx.Log("MapTime.OnConnectedToServer");
		timeNetworkView.viewID = NetworkViewIDEx.unassigned;
		timeNetworkView.enabled = false;
		maxTimeStampReceived = 0;
		
		restoreCount = -1;
		lastInvalidatedRestoreCount = -1;
	}

	
	/// <summary>
	/// Serialize by ref writes on the sender and reads on the receiver, so the same calls serve
	/// both sides. In Unity mode the values are read before the stale-packet check, so the stream
	/// is consumed even when the packet is ignored.
	/// </summary>
	public override void OnSerializeNetworkViewEx(BitStreamEx stream, 
		NetworkMessageInfoEx info) {
		if(stream.isReading) owner = info.sender;
		
		if(UseNetworkTime) {
			stream.Serialize(ref networkTimeStart);
			stream.Serialize(ref restoreCount);
			if(stream.isReading) {
				worldTime = Mathf.Max((float)(NetworkEx.time - networkTimeStart), 0);
				worldTime -= Net.GetPing(owner);
			}
		} else {
			lastTimeStampReceived = info.timestamp;
			if(stream.isWriting) {
				stream.Serialize(ref worldTime);
				stream.Serialize(ref restoreCount);
			} else if(stream.isReading) {
				float serializedWorldTime = 0;
				int serializedRestoreCount = 0;
				stream.Serialize(ref serializedWorldTime);
				stream.Serialize(ref serializedRestoreCount);
					
				if(info.timestamp < maxTimeStampReceived) {
					return;
				} else {
					maxTimeStampReceived = info.timestamp;
				} 
				
				var newTime = serializedWorldTime;
				restoreCount = serializedRestoreCount;
				
				// Average ping in milliseconds becomes seconds, clamped to 0..1; 120 ms gives
				// 0.12.
				float newPing = Mathf.Clamp((float) NetworkEx.GetAveragePing(info.sender) * 0.001f, 0, 1);
				newTime -= newPing;
				
				var diff = newTime - worldTime;
				// Gaps above 0.1 s snap; smaller ones close a tenth of the way, so a 0.05 s gap
				// adds 0.005.
				if(Mathf.Abs(diff) > 0.1f) {
					worldTime = newTime;
				} else {
					worldTime += (diff) * 0.1f;
				}						
				
			}
		}
		
		if(worldTime < 0) {
			DebugEx.LogError("Negative WorldTime. End Safety Check: " + worldTime 
				+ " rc: " + restoreCount
				+ " lirc: " + lastInvalidatedRestoreCount);
			worldTime = 0;
		}
	}
}
