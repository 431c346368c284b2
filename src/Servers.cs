#if true
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using Random = UnityEngine.Random;
using UnityEngine;
using Object = UnityEngine.Object;

using Color = UnityEngine.Color;

public class Servers : MonoBehaviour, ExitGames.Client.Photon.IPhotonPeerListener
{
	public enum DataType
	{
		all,
		release,
		devOnly
	}

	static Servers instance;

	public static string APP_ID = "Lite";
	public static string LOCAL_HOST_IP_PORT = "127.0.0.1:5055";
    static bool ALLOW_REGISTER = false;
	public static string DEMO_SERVER_IP_PORT = ExitGames.Client.Photon.PhotonPeer.PhotonDemoServerUrlPort;

    static List<Data> servers = new List<Data>();

	void Awake()
	{
        instance = this;

        if (NetworkEx.Type == NetType.Photon)
        {
            string port = PhotonEx.USE_TCP ? "4530" : "5055";
            servers.Add(new Data("USA", "usa.server.example:" + port, false));
            servers.Add(new Data("AMAZON", "cloud.server.example:" + port, true));
        }
        else if (NetworkEx.Type == NetType.Electroserver)
        {
            servers.Add(new Data("MSA", "electro.server.example:5055", true));
        }
		
		instance = this;

		if (ALLOW_REGISTER)
		{
			peer = new ExitGames.Client.Photon.LitePeer(instance, false);
			peer.DebugOut = ExitGames.Client.Photon.DebugLevel.INFO;
		}
	}

    public static Data[] GetDatas(DataType t)
    {
        if (t == 0)
        {
            return servers.ToArray();
        }

        bool devOnly = t == DataType.devOnly;
        List<Data> list = new List<Data>();
        foreach (Data d in servers)
        {
            if (devOnly == d.DevMode)
            {
                list.Add(d);
            }
        }

        return list.ToArray();
    }

#region RefreshServers

	static float nextRefreshTime = 0;
	static bool refreshing = false;

	void Update()
	{
		// Found server for you
		if (Time.realtimeSinceStartup > nextRefreshTime && !IsRefreshing)
		{
			nextRefreshTime = Time.realtimeSinceStartup + 10;
			RefreshServers();
		}

        if (!ALLOW_REGISTER)
        {
            return;
        }

		UpdateRegisterGameName();
		UpdateFillGameNames();
	}

	public static void RefreshServers()
	{
		if (instance == null)
		{
			DebugEx.LogError("PhotonServers was not awakened yet");
			return;
		}

		if (refreshing)
		{
			DebugEx.LogWarning("Already refreshing servers. Please wait.");
			return;
		}

		instance.StartCoroutine(RefreshServersInternal());
	}
	
	public static bool IsRefreshing
	{
		get { return refreshing; }
	}

	static IEnumerator RefreshServersInternal()
	{
		refreshing = true;

		foreach (Data sd in servers)
		{
		    sd.RefreshPing();
		}

		float timeOut = Time.realtimeSinceStartup + 10;
		int pendingPings;
		do
		{
			pendingPings = 0;
			foreach (Data sd in servers)
			{
			    if (!sd.IsDone)
			    {
			        pendingPings++;
			    }
			}
			yield return new WaitForEndOfFrame();
		} while (pendingPings != 0 && Time.realtimeSinceStartup <= timeOut);

		servers.Sort(ServerDataComparer);

		refreshing = false;
	}

	public static int ServerDataComparer(Data sd1, Data sd2)
	{
		if (sd1 == null && sd2 == null)
		{
			return 0;
		}

		if (sd1 == null)
		{
			return 1;
		}

		if (sd2 == null)
		{
			return -1;
		}

		if (sd1.Time > sd2.Time)
		{
			return 1;
		}
		if (sd1.Time < sd2.Time)
		{
			return -1;
		}

		return 0;
	}

#endregion

#region RegisterGameNames

	public class Data
	{
		Ping ping;
        bool devMode;
		string name = string.Empty;
		string ipPort = string.Empty;
        protected List<string> gameNames = new List<string>();

		public Data(string name, string ipPort, bool devModeOnly)
		{
			this.name = name;
			this.ipPort = ipPort;
			this.ping = null;
            this.devMode = devModeOnly;
		}

		public string Name { get { return name; } }

		public string IPPort { get { return ipPort; } }
		public string IP
		{
			get
			{
                string[] split = ipPort.Split(':');
				if (split.Length == 0)
				{
					return string.Empty;
				}

				return split[0];
			}
		}
		public int Port
		{
			get
			{
                string[] split = ipPort.Split(':');
				if (split.Length < 2)
				{
					return 0;
				}

				int val = 0;
				int.TryParse(split[1], out val);
				return val;
			}
		}

        public bool DevMode { get { return devMode; } }
		public float Time { get { return ping != null && ping.isDone ? ping.time : Mathf.Infinity; } }
		public bool IsDone { get { return ping == null || ping.isDone; } }

		public string[] GameNames
		{
			get
			{
				return gameNames.ToArray();
			}
			set
			{
				gameNames.Clear();
				gameNames.AddRange(value);
			}
		}

		public void RefreshPing()
		{
			ping = new Ping(IP);
		}

		public override string ToString()
		{
			return "(" + name + "," + ipPort + "," + Time + ")";
		}
	}

	static float nextRegisterUpdateTime = 0;
	static string gameNameToRegister = string.Empty;
	static string serverIPToRegister = string.Empty;
    static bool eraseRegister = false;
	static ExitGames.Client.Photon.LitePeer peer;
	static List<int> actorList = new List<int>();
	static int myActorNr = 0;
	static float timeOut = 0;
	static Data serverToRegister = null;
	static RegisterStep registerStep = RegisterStep.disconnected;
	static Hashtable gameProperties = new Hashtable();

	public static string Info
	{
		get { return registerStep + " " + serverIPToRegister + " " + gameNameToRegister; }
	}

	public static bool RegisterGameName(string gameName, string serverIP, bool erase)
	{
        if (!ALLOW_REGISTER)
        {
            return false;
        }

		if (IsRegistering)
		{
			DebugEx.LogError("Already trying to register a game name. Please wait.");
			return false;
		}

		DebugEx.Log("RegisterGameName " + gameName + " " + serverIP + " " + erase);
		gameNameToRegister = gameName;
		serverIPToRegister = serverIP;
        eraseRegister = erase;
		serverToRegister = null;
		return true;
	}

	public static void RegisterGameNameDelayed(string gameName, string serverIP, bool erase)
	{
        if (!ALLOW_REGISTER)
        {
            return;
        }

		if (instance == null)
		{
			DebugEx.LogError("PhotonServers was not awakened yet");
			return;
		}

		instance.StartCoroutine(RegisterGameNameDelayedInternal(gameName, serverIP, erase));
	}

	static IEnumerator RegisterGameNameDelayedInternal(string gameName, string serverIP, bool erase)
	{
		float timeOut = Time.realtimeSinceStartup + 10;
		while(IsRegistering)
		{
			if (Time.realtimeSinceStartup > timeOut)
			{
				DebugEx.LogError("Delayed registration timed out: " + gameName);
				yield break;
			}

			yield return new WaitForEndOfFrame();
		}

		RegisterGameName(gameName, serverIP, erase);
	}

	static bool ReadGameNames(Data server)
	{
		if (IsRegistering)
		{
			DebugEx.LogError("Already trying to register a game name. Please wait.");
			return false;
		}

		DebugEx.Log("ReadGameNames " + server);
		gameNameToRegister = string.Empty;
		serverIPToRegister = server.IPPort;
		serverToRegister = server;
		return true;
	}
	
	public static bool IsRegistering
	{
		get { return !string.IsNullOrEmpty(serverIPToRegister); }
	}

	void UpdateRegisterGameName()
	{
		if (Time.realtimeSinceStartup < nextRegisterUpdateTime)
		{
			return;
		}
		nextRegisterUpdateTime = Time.realtimeSinceStartup + 0.1f;

		switch (registerStep)
		{
		case (RegisterStep.disconnected):
			if (!string.IsNullOrEmpty(serverIPToRegister))
			{
				actorList.Clear();
				DebugEx.Log("Connecting to: " + serverIPToRegister);
				if (peer.Connect(serverIPToRegister, APP_ID))
				{
					registerStep = RegisterStep.connecting;
				}
				else
				{
					DebugEx.LogError("Could not connect to: " + serverIPToRegister);
					gameNameToRegister = string.Empty;
					serverIPToRegister = string.Empty;
				}
			}
			break;
		case (RegisterStep.connecting):
			if (peer.PeerState == (byte)ExitGames.Client.Photon.PhotonPeer.PeerStateValue.Connected)
			{
				DebugEx.Log("Joining game list room 1");
				peer.OpJoin("gamelistroom");
				DebugEx.Log("Joining game list room 2"); 
				timeOut = Time.realtimeSinceStartup + 5f;
				registerStep = RegisterStep.joining;
			}
			else if (peer.PeerState == (byte)ExitGames.Client.Photon.PhotonPeer.PeerStateValue.Disconnected)
			{
				registerStep = RegisterStep.disconnected;
			}
			else
			{
				nextRegisterUpdateTime += 0.5f;
				DebugEx.Log("Waiting to connect... " + (ExitGames.Client.Photon.PhotonPeer.PeerStateValue)peer.PeerState);
			}
			break;
		case (RegisterStep.joining):
			if (Time.realtimeSinceStartup > timeOut)
			{
				DebugEx.LogError("Could not join the game to register");
				Disconnect();
			}
			break;
		case (RegisterStep.gettingProperties):
			peer.OpGetProperties(0);
			timeOut = Time.realtimeSinceStartup + 5f;
			registerStep = RegisterStep.waitingForProperties;
			break;
		case (RegisterStep.waitingForProperties):
			if (Time.realtimeSinceStartup > timeOut)
			{
				DebugEx.LogError("Could not get properties of the game");
				Disconnect();
			}
			break;
		case (RegisterStep.parsingProperties):
			bool firstActor = true;
			foreach (int actor in actorList)
			{
				if (actor < myActorNr)
				{
					firstActor = false;
					break;
				}
			}

			if (firstActor)
			{
				if (serverToRegister != null)
				{
					List<string> l = new List<string>();
					if (gameProperties != null)
					{
						foreach (string s in gameProperties.Keys)
						{
							l.Add(s);
						}
					}

					serverToRegister.GameNames = l.ToArray();
					Disconnect();
				}
				else
				{
					if (gameProperties == null)
					{
						gameProperties = new Hashtable();
					}

					if (eraseRegister)
					{
						if (gameProperties.ContainsKey(gameNameToRegister))
						{
							gameProperties.Remove(gameNameToRegister);
						} 
						else
						{
							DebugEx.LogWarning("The game you want to erase does not exist: " + gameNameToRegister);
							Disconnect();
							break;
						}
					}
					else
					{
						if (gameProperties.ContainsKey(gameNameToRegister))
						{
							DebugEx.LogWarning("The game you want to register, already exists: " + gameNameToRegister);
							Disconnect();
							break;
						}
						else
						{
							gameProperties.Add(gameNameToRegister, true);
						}
					}

					peer.OpSetPropertiesOfGame(gameProperties, false, 0);
					timeOut = Time.realtimeSinceStartup + 5f;
					registerStep = RegisterStep.settingProperties;
				}
			}
			else
			{
				Debug.Log("Waiting for my turn to update the game names");
				registerStep = RegisterStep.gettingProperties;
				timeOut = Time.realtimeSinceStartup + 1;
			}

			break;
		case (RegisterStep.settingProperties):
			if (Time.realtimeSinceStartup > timeOut)
			{
				DebugEx.LogError("Could not set properties of the game");
				Disconnect();
			}
			break;
		}
	}

	static void Disconnect()
	{
		DebugEx.Log("Disconnecting");
		gameNameToRegister = string.Empty;
		serverIPToRegister = string.Empty;
		peer.Disconnect();
		registerStep = RegisterStep.disconnected;
	}

	public enum RegisterStep
	{
		disconnected,
		connecting,
		joining,
		gettingProperties,
		waitingForProperties,
		parsingProperties,
		settingProperties
	}

#endregion

#region FillGameNames

	static float nextUpdateFillGameNamesTime = 0;
	static int currentFillNameIndex = 0;

	void UpdateFillGameNames()
	{
		if (Time.realtimeSinceStartup < nextUpdateFillGameNamesTime)
		{
			return;
		}
		nextUpdateFillGameNamesTime = Time.realtimeSinceStartup + 2;

		if (!IsRegistering && NetworkEx.peerType == NetworkPeerType.Disconnected)
		{
			Data sd = servers[currentFillNameIndex];
			ReadGameNames(sd);
			currentFillNameIndex++;
			
			if (currentFillNameIndex >= servers.Count)
			{
				currentFillNameIndex = 0;
				nextUpdateFillGameNamesTime = Time.realtimeSinceStartup + 10;
			}
		}
	}

#endregion
	
	public void DebugReturn(ExitGames.Client.Photon.DebugLevel level, string debug) 
	{
		DebugEx.Log(debug);
	}
	
	/// <summary>
	/// Called when the connection status of the peer changes.
	/// </summary>
	public void PeerStatusCallback(ExitGames.Client.Photon.StatusCode returnCode)
	{
		DebugReturn(ExitGames.Client.Photon.DebugLevel.INFO, "PeerStatusCallback: " + returnCode.ToString());
		
		switch (returnCode)
		{
			case (ExitGames.Client.Photon.StatusCode.TimeoutDisconnect):
			case (ExitGames.Client.Photon.StatusCode.DisconnectByServer):
			case (ExitGames.Client.Photon.StatusCode.DisconnectByServerUserLimit):
			case (ExitGames.Client.Photon.StatusCode.DisconnectByServerLogic):
			case (ExitGames.Client.Photon.StatusCode.Connect):
			case (ExitGames.Client.Photon.StatusCode.Disconnect):
				PhotonTest.AddMessage("PeerStatusCallback: " + returnCode.ToString());
				break;
			case (ExitGames.Client.Photon.StatusCode.ExceptionOnConnect):
			case (ExitGames.Client.Photon.StatusCode.Exception):
				PhotonTest.AddMessage("PeerStatusCallback: " + returnCode.ToString());
				break;
			case (ExitGames.Client.Photon.StatusCode.InternalReceiveException):
				PhotonTest.AddMessage("PeerStatusCallback: " + returnCode.ToString());
				break;
			default:
				break;
		}
	}

	/// <summary>
	/// Called when the server sent a response to a previously sent operation request, either successful or not.
	/// </summary>
	public void OperationResult(byte _opCode, int _returnCode, Hashtable returnValues, short invocID)
	{
		ExitGames.Client.Photon.LiteOpCode opCode = (ExitGames.Client.Photon.LiteOpCode)_opCode;
		ExitGames.Client.Photon.StatusCode returnCode = (ExitGames.Client.Photon.StatusCode)_returnCode;

		if (_returnCode != 0)
		{
			DebugReturn(ExitGames.Client.Photon.DebugLevel.INFO, "OperationResult: opCode: " + opCode.ToString() + " returnCode: " + returnCode.ToString() + " returnValues: " + returnValues.Count + " invocID: " + invocID);
			return;
		}
		
		switch (opCode)
		{
		case (ExitGames.Client.Photon.LiteOpCode.Join):
			myActorNr = (int)returnValues[(byte)9];
			registerStep = RegisterStep.gettingProperties;
			break;
		case (ExitGames.Client.Photon.LiteOpCode.GetProperties):
			UpdateActorList((Hashtable)returnValues[(byte)14]);
			gameProperties = (Hashtable)returnValues[(byte)15];
			registerStep = RegisterStep.parsingProperties;
			break;

		case (ExitGames.Client.Photon.LiteOpCode.SetProperties):
			if (registerStep == RegisterStep.settingProperties)
			{
				DebugEx.Log("Game name registration successful: " + gameNameToRegister);
				Disconnect();
			}
			break;
		}
	}
	
	/// <summary>
	/// Called when we receive an event from the server.
	/// </summary>
	public void EventAction(byte eventCode, Hashtable neutronEvent)
	{
	}
	
	static void UpdateActorList(Hashtable actorsHT)
	{
		actorList.Clear();
		if (actorsHT == null)
		{
			return;
		}
		
		foreach (var actorId in actorsHT.Keys)
		{
			actorList.Add((int)actorId);
		}
	}

}
#endif
