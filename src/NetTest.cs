/*
 * Runs an on-screen test harness for Unity's built-in networking. A disconnected peer can host on
 * a fixed port or join an address typed into the field. Once connected, the server adds test
 * instances, each with a freshly allocated view ID, and announces those IDs by RPC so every client
 * builds a matching local instance. All state is static, so the instance list, log and send toggle
 * are shared by every NetTest, and RPCs go through the one NetworkView stored in Awake.
 */
using System.Collections.Generic;
using UnityEngine;

public class NetTest : MonoBehaviour {
  private const string DEF_SERVER_IP = "127.0.0.1";
  private const int DEF_SERVER_PORT = 25000;
  
  static string labelIp = string.Empty;
  static string logger = string.Empty;
  static Vector2 scrollPos = Vector2.zero;
  static List<NetTestInstance> list = new List<NetTestInstance>();
  
  static bool autoSend = true;
  
  static NetworkView rpcNV;
  
  void Awake()
  {
    // Kept static so the static SendInstance can issue RPCs without needing an instance reference.
    rpcNV = networkView;
    labelIp = PlayerPrefs.GetString("netTestIp", DEF_SERVER_IP);
    // Raises the number of view IDs kept ready for Network.AllocateViewID, which each press of Add
    // consumes.
    Network.minimumAllocatableViewIDs = 1000;
    // Keeps the application and its networking updating while the window is unfocused.
    Application.runInBackground = true;
  }
  
  void StartServer()
  {
    logger = string.Empty;
    // Destroys instances left from an earlier session so the new one starts with an empty list.
    ClearList();
    // Accepts up to 10 connections on the fixed port; the last argument asks for NAT punchthrough.
    Network.InitializeServer(10, DEF_SERVER_PORT, true);
  }
  
  void JoinGame()
  {
    logger = string.Empty;
    ClearList();
    // An empty address never connects, and only an address that was actually tried is saved for
    // the next Awake to load.
    if (labelIp != string.Empty)
    {
      Network.Connect(labelIp, DEF_SERVER_PORT);
      PlayerPrefs.SetString("netTestIp", labelIp);
    }
  }
  
  void ClearList()
  {
    foreach (NetTestInstance item in list)
    {
      Destroy(item.gameObject);
    }
    list.Clear();
  }
  
  void OnGUI()
  {  
    GUILayout.BeginArea(new Rect(0f, 0f, Screen.width, Screen.height));
    GUILayout.BeginHorizontal();
    GUILayout.FlexibleSpace();
    GUILayout.BeginVertical();
    GUILayout.FlexibleSpace();
    
    if (Network.peerType == NetworkPeerType.Disconnected)
    {
      // Not Connected
      if (GUILayout.Button("Start Server")) StartServer();      
      GUILayout.BeginHorizontal();
      if (GUILayout.Button("Join Game")) JoinGame();
      labelIp = GUILayout.TextField(labelIp, GUILayout.MinWidth(200f));
      GUILayout.EndHorizontal();
    }
    else if (Network.peerType == NetworkPeerType.Connecting)
    {
      // Connecting
      GUILayout.Label("Connecting...");
    }
    else
    {
      // Show server menu
      if (Network.isServer)
      {
        GUILayout.BeginHorizontal();
        if (GUILayout.Button("Add", GUILayout.MinWidth(50f)))
        {
          // Server side: allocate a fresh view ID for the new instance, then announce it if Auto
          // Send is on; otherwise the Send button on its row announces it later.
          var ins = AddLocalInstance();
          ins.nv.viewID = Network.AllocateViewID();          
          if (autoSend) ins.Send();
        }
        autoSend = GUILayout.Toggle(autoSend, "Auto Send", GUILayout.MinWidth(100f));
        GUILayout.FlexibleSpace();        
        GUILayout.EndHorizontal();
      }
      
      // Show instances
      foreach (NetTestInstance item in list)
      {
        item.DrawGUI();
      }

      // Show log
      scrollPos = GUILayout.BeginScrollView(scrollPos);      
      // The log is an editable text area, so edits typed into it stay until the next Log call
      // appends after them.
      logger = GUILayout.TextArea(logger, GUILayout.MinHeight(200f));
      GUILayout.EndScrollView();
      
      if (GUILayout.Button("Disconnect")) Network.Disconnect();
    }

    GUILayout.FlexibleSpace();
    GUILayout.EndVertical();
    GUILayout.FlexibleSpace();
    GUILayout.EndHorizontal();
    GUILayout.EndArea();
  }
  
  /** LOG **/

  public static void Log(string msg)
  {	
    DebugEx.Log(msg);
    // Appends to the shared log shown under the connected menu; it grows without bound until
    // StartServer or JoinGame empties it.
    logger = logger + msg + "\n";
	}
	
  void OnServerInitialized()
  {
	  Log("OnServerInitialized");
	}
	
	void OnConnectedToServer()
  {
	  Log("OnConnectedToServer");
	}
	
	void OnPlayerConnected(NetworkPlayer player)
  {
	  Log("OnPlayerConnected " + player.ipAddress);
    // Re-announces every instance so a newly joined client learns of those created before it;
    // clients that already have them ignore the repeats in RPC_AddInstance.
    if (autoSend)
    {
      foreach (NetTestInstance item in list)
      {
        item.Send();
      }
    }
	}
	
	void OnPlayerDisconnected(NetworkPlayer player)
  {
	  Log("OnPlayerDisconnected " + player.ipAddress);
	}
	
	void OnDisconnectedFromServer(NetworkDisconnection info)
  {
	  Log("OnDisconnectedFromServer " + info);
	}
	
	void OnFailedToConnect(NetworkConnectionError info)
  {
	  Log("OnFailedToConnect " + info);
	}
  
  /** RPC **/
  
  public static void SendInstance(NetworkViewID viewID)
  {
    // Only the server announces; RPCMode.Others sends to every peer except this one.
    if (Network.isServer)
    {
      Log("SendInstance " + viewID);
      rpcNV.RPC("RPC_AddInstance", RPCMode.Others, viewID);
    }
  }
  
  [RPC]
  void RPC_AddInstance(NetworkViewID viewID, NetworkMessageInfo info)
  {
    // Announcements repeat on each new connection, so an ID already present in the list is
    // skipped.
    foreach (NetTestInstance item in list)
    {
      // Avoid existing instances with the same viewID
      if (item.nv && item.nv.viewID == viewID)
      {
        return;
      }
    }
    var ins = AddLocalInstance();
    ins.nv.viewID = viewID;
    Log("RPC_AddInstance " + viewID);
  }
  
  NetTestInstance AddLocalInstance()
  {
    // The new object is parented under this one; NetTestInstance's Awake adds its NetworkView as
    // the component is attached, so nv is already set when this returns.
    var go = new GameObject();
    go.transform.parent = gameObject.transform;
    var ins = (NetTestInstance)go.AddComponent(typeof(NetTestInstance));
    list.Add(ins);
    return ins;    
  }
}
