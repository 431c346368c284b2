/*
 * Identifies a network peer either by a Unity NetworkPlayer or by an integer actor number, and
 * NetworkEx.Type chooses which of the two drives equality, hashing, text and the address
 * properties. Per-player sync data, here a user name, sits in a static dictionary keyed by the
 * player itself, so it uses that same Type-dependent hash and equality. Entries stored under one
 * Type are only found again under the same Type, and ClearSyncData empties them.
 */
using System.Collections.Generic;
using UnityEngine;

public struct NetworkPlayerEx {

    /// <summary>
    /// The reserved targets use negative actor numbers, so they differ from each other only when
    /// equality goes by actor number; under Unity all four hold the same default NetworkPlayer.
    /// </summary>
    public static NetworkPlayerEx Invalid 	= new NetworkPlayerEx(-1);
	public static NetworkPlayerEx All 		= new NetworkPlayerEx(-2);
	public static NetworkPlayerEx Server 	= new NetworkPlayerEx(-3);
	public static NetworkPlayerEx Clients 	= new NetworkPlayerEx(-4);
	// Dummy network player used for players identified by actor number
	private static NetworkPlayer dummyNetworkPlayer = new NetworkPlayer();
	private static Dictionary<NetworkPlayerEx, NetworkPlayerSyncData> playerToSyncData
		= new Dictionary<NetworkPlayerEx, NetworkPlayerSyncData>();
	// Values - either Unity or ours
	private NetworkPlayer _np;
	private int _actorNr;

	public NetworkPlayer np {
		get { return _np; }
		set { _np = value; }
	}

	public int actorNr {
		get { return _actorNr; }
		set { _actorNr = value; }
	}

	public NetworkPlayerEx(NetworkPlayer networkPlayer) {
		_np = networkPlayer;
		_actorNr = 0;
	}

	public NetworkPlayerEx(string ip, int port) {
		if (NetworkEx.Type != NetType.Unity) {
			DebugEx.LogError("Creating a NetworkPlayerEx from an ip without Unity Networking");
		}
		_np = new NetworkPlayer(ip, port);
		_actorNr = 0;
	}

	/// <summary>
	/// Players built this way share one dummy NetworkPlayer, so under Unity they all compare equal
	/// whatever their actor number.
	/// </summary>
	public NetworkPlayerEx(int actor) {
		_np = dummyNetworkPlayer;
		_actorNr = actor;
	}

	public string externalIP {
		get {
			if (NetworkEx.Type != NetType.Unity) {
				DebugEx.LogWarning("Using externalIP without Unity Networking");
				// Other backends get a string made from the actor number, so actor 7 gives "eip7".
				return "eip" + _actorNr;
			}
			return _np.externalIP;
		}
	}

	public int externalPort {
		get {
			if (NetworkEx.Type != NetType.Unity) {
				DebugEx.LogWarning("Using externalPort without Unity Networking");
				// Other backends get the actor number itself in place of a port.
				return _actorNr;
			}
			return _np.externalPort;
		}
	}

	public string ipAddress {
		get {
			if (NetworkEx.Type != NetType.Unity) {
				DebugEx.LogWarning("Using ipAddress without Unity Networking");
				return "ip_" + _actorNr;
			}
			return _np.ipAddress;
		}
	}

	public int port {
		get {
			if (NetworkEx.Type != NetType.Unity) {
				DebugEx.LogWarning("Using port without Unity Networking");
				return _actorNr;
			}
			return _np.port;
		}
	}

	public override bool Equals(object other) {
		if (other is NetworkPlayerEx) {
			NetworkPlayerEx otherx = (NetworkPlayerEx)other;
			switch (NetworkEx.Type) {
				case NetType.Unity: return _np.Equals(otherx._np);
				default: return _actorNr.Equals(otherx._actorNr);
			}
		} else {
			// Any argument that is not a NetworkPlayerEx, null included, logs this error and
			// yields false.
			DebugEx.LogError("Comparing NetworkPlayerEx with other object");
		}
		return false;
	}

	public override int GetHashCode() {
		switch (NetworkEx.Type) {
			case NetType.Unity: return _np.GetHashCode();
			default: return _actorNr.GetHashCode();
		}
	}

	public override string ToString() {
		switch (NetworkEx.Type) {
			case NetType.Unity: return _np.ToString();
			default: return _actorNr.ToString();
		}
	}


	public string Info {
		get {
			switch (NetworkEx.Type) {
				case NetType.Unity: return _np.ipAddress;
				// Non-Unity text joins the actor number and the user name, so actor 3 named "host"
				// gives "3:host", and an unnamed actor 3 gives "3:".
				default: return _actorNr.ToString() + ":" + UserName;
			}
		}
	}

	public static void ClearSyncData() {
		playerToSyncData.Clear();
	}

	public NetworkPlayerSyncData SyncData {
		// When no entry exists, a default value is returned and nothing is added to the
		// dictionary.
		get { return playerToSyncData.ContainsKey(this) ? playerToSyncData[this] : default (NetworkPlayerSyncData); }
		set { playerToSyncData[this] = value; }
	}

	/// <summary>
	/// Broadcasts this player's stored user name to all peers through the Net_NPI RPC, and only
	/// warns and returns when no entry has been stored yet.
	/// </summary>
	public void SendSyncData() {
		if (!playerToSyncData.ContainsKey(this)) {
			DebugEx.LogWarning("NetPlayerInfo not set yet. Cannot send it.");
			return;
		}
		NetworkPlayerSyncData thisSyncData = playerToSyncData[this];
		Net.RPCNV.RPC("Net_NPI", RPCMode.All,
			thisSyncData.userName);
	}

	public string UserName {
		get {
			NetworkPlayerSyncData thisSyncData = SyncData;
			return thisSyncData.userName != null ? thisSyncData.userName : string.Empty;
		}
	}

	/// <summary>
	/// The value is read, changed and stored back under this player, which also creates the entry
	/// that SendSyncData requires.
	/// </summary>
	public void SetUserName(string value) {
		NetworkPlayerSyncData thisSyncData = SyncData;
		thisSyncData.userName = value;
		SyncData = thisSyncData;
	}


	public static bool operator !=(NetworkPlayerEx lhs, NetworkPlayerEx rhs) {
		switch (NetworkEx.Type) {
			case NetType.Unity: return lhs._np != rhs._np;
			default: return lhs._actorNr != rhs._actorNr;
		}
	}

	/// <summary>
	/// Follows the same Type switch as Equals: Unity players compare by NetworkPlayer, and all
	/// others by actor number.
	/// </summary>
	public static bool operator ==(NetworkPlayerEx lhs, NetworkPlayerEx rhs) {
		switch (NetworkEx.Type) {
			case NetType.Unity: return lhs._np == rhs._np;
			default: return lhs._actorNr == rhs._actorNr;
		}
	}

}
