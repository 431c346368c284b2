/*
 * Provides an in-game IMGUI test console for Photon messaging, plus a connect dialog that lists
 * servers and joins or creates games. The console keeps a shared, capped message list: sends are
 * echoed into it through Send and AddMessage, and incoming text arrives through MessageReceived,
 * which checks that numbered "auto" messages arrive in order. Both dialogs are static draw
 * callbacks that a Popup calls every GUI pass, so they read the static fields and write them
 * straight back. Awake must run before either dialog is created, because both rely on the stored
 * instance. The connect path runs as a coroutine on that instance and closes its popup when it
 * finishes.
 */
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public class PhotonTest : MonoBehaviourEx
{
  public PhotonTest()
  {
  }

  /// <summary>
  /// Starts at the demo server address and is edited live in the Custom URL field of the console.
  /// </summary>
  static string ipPort = Servers.DEMO_SERVER_IP_PORT;
  static string gameID = "atmo";
  static PhotonTest instance;
  static NetworkViewEx nvRPC;
  static Popup popup;
  static List<string> messages = new List<string>();
  static Vector2 scrollPosition;
  /// <summary>
  /// The default "10" parses as a number, so pressing SEND at once fires a numbered burst of ten
  /// messages rather than sending literal text.
  /// </summary>
  static string text = "10";
  static bool reliable = true;
  static bool autoScroll = true;

  static public bool printUnhandledMessages = false;
  static string connectionsString = string.Empty;
  /// <summary>
  /// Holds the number of the last "auto N" message received; 0 means the next one expected is "auto
  /// 1".
  /// </summary>
  static int lastAutoMessageReceived = 0;
  /// <summary>
  /// These are public static fields, so every instance, and the network view observing this object,
  /// share one copy.
  /// </summary>
  static public int streamInt = 0;
  static public string streamString = "string";
  static public Vector3 streamVector = Vector3.one;

  void Awake()
  {
    // Both dialog factories and the connect coroutine reach the scene object through this field,
    // so it has to be set before they run.
    instance = this;
  }

  static public void CreateDialog()
  {
    // The dialog covers 90% of the screen and is centred; on a 1000x800 screen it is 900x720 at
    // (50, 40).
    float width = Screen.width * 0.9f;
    float height = Screen.height * 0.9f;
    Rect r = new Rect((Screen.width - width) / 2, (Screen.height - height) / 2, width, height);

    popup = Popup.Create(instance, DrawPhotonTestDialog, r);

    // The network view is added to the instance's game object only once, however often the dialog
    // is opened, and it observes this component so that OnSerializeNetworkViewEx is called.
    if (nvRPC == null)
    {
      nvRPC = instance.gameObject.AddComponent<NetworkViewEx>();
      nvRPC.observed = instance;
      nvRPC.stateSynchronization = NetworkStateSynchronization.ReliableDeltaCompressed;
    }
  }

  /// <summary>
  /// Runs on every GUI pass, so each Begin call has to be matched by its End on every branch, or
  /// IMGUI layout breaks.
  /// </summary>
  static public DialogAction DrawPhotonTestDialog(Popup popup)
  {
    DialogAction action = DialogAction.None;
    Rect r = popup.area;
    GUILayoutEx.DrawTitle(r, "Photon Test");
    GUILayoutEx.BeginDialog(r);
    GUILayout.BeginVertical();
    GUILayoutEx.DrawHorizontalSeparator();
    GUILayout.BeginHorizontal();
    GUILayout.Label("Messages:", GUILayout.Width(120));
    GUILayout.FlexibleSpace();
    autoScroll = GUILayout.Toggle(autoScroll, "Auto Scroll", GUILayout.Width(120));
    if (GUILayoutEx.Button("CLEAR", ButtonSound.yes, GUILayout.Width(80)))
    {
      messages.Clear();
    }

    GUILayout.EndHorizontal();
    scrollPosition = GUILayout.BeginScrollView(scrollPosition);
    foreach (string message in messages)
    {
      GUILayout.Label(message);
    }
    GUILayout.EndScrollView();
    GUILayout.FlexibleSpace();
    GUILayoutEx.DrawHorizontalSeparator();
    // When connected, it shows the game and message controls; otherwise it shows server choices
    // for connecting.
    if (PhotonEx.Connected)
    {
      GUILayout.BeginHorizontal();
      GUILayout.Label("Game to Join:", GUILayout.Width(120));
      gameID = GUILayout.TextField(gameID, GUILayout.Width(200));

      if (GUILayoutEx.Button("JOIN", ButtonSound.yes, GUILayout.Width(80)))
      {
        NetworkEx.ShouldBecomeServer();
        PhotonEx.JoinGame(gameID, new NetworkEx.JoinGameCallback(OnJoinGameSuccessful), new NetworkEx.JoinGameCallback(OnJoinGameError));
      }

      if (GUILayoutEx.Button("LEAVE", ButtonSound.yes, GUILayout.Width(80)))
      {
        PhotonEx.Leave(gameID);
      }

      GUILayout.Label("Current Game: " + PhotonEx.GameName, GUILayout.Width(200));

      GUILayout.EndHorizontal();

      GUILayout.BeginHorizontal();
      GUILayout.Label("Message to send:", GUILayout.Width(120));
      text = GUILayout.TextField(text);
      reliable = GUILayout.Toggle(reliable, "Reliable", GUILayout.Width(100));
      // Enter counts only when the current event is already marked used and its key is Return or
      // keypad Enter.
      bool enter = (Event.current.type == EventType.Used) && (Event.current.keyCode == KeyCode.KeypadEnter || Event.current.keyCode == KeyCode.Return);
      if (GUILayoutEx.Button("SEND", ButtonSound.yes, GUILayout.Width(60)) || enter)
      {
        int count = 0;
        // Numeric text sends a reliable header, then numbered messages; for "3" that is "Sending 3
        // messages" followed by "auto 1", "auto 2" and "auto 3" with the chosen reliability.
        if (int.TryParse(text, out count))
        {
          Send("Sending " + count + " messages", true);
          for (int i = 0; i < count; i++)
          {
            Send("auto " + (i + 1), reliable);
          }
        }
        else
        {
          Send(text, reliable);

          // Only free text sent with Enter clears the field, so a numeric burst can be resent at
          // once.
          if (enter)
            text = string.Empty;
        }

        if (autoScroll)
        {
          // Setting an infinite offset makes the scroll view clamp to its bottom on the next
          // layout, which shows the newest line.
          scrollPosition.y = Mathf.Infinity;
        }
      }
      GUILayout.EndHorizontal();
    }
    else
    {
      GUILayout.FlexibleSpace();

      GUILayout.BeginHorizontal();
      GUILayout.Label("Photon server:");
      bool demoServerFound = false;
      // Offers one button per configured server; the demo server gets its own button only when no
      // listed server already has its address.
      foreach (Servers.Data server in Servers.GetDatas(Servers.DataType.all))
      {
        if (GUILayoutEx.Button(string.Empty + server.Name, ButtonSound.yes))
        {
          PhotonEx.Connect(server.IPPort);
        }

        if (server.IPPort == Servers.DEMO_SERVER_IP_PORT)
        {
          demoServerFound = true;
        }
      }

      if (!demoServerFound)
      {
        if (GUILayoutEx.Button("DEMO SERVER", ButtonSound.yes))
        {
          PhotonEx.Connect(Servers.DEMO_SERVER_IP_PORT);
        }

      }

      GUILayout.FlexibleSpace();

      GUILayout.Label("Custom URL:");
      ipPort = GUILayout.TextField(ipPort, GUILayout.Width(200));
      if (GUILayoutEx.Button("CONNECT", ButtonSound.yes))
      {
        PhotonEx.Connect(ipPort);
      }

      GUILayout.FlexibleSpace();

      GUILayout.EndHorizontal();
    }

    GUILayout.EndVertical();
    GUILayoutEx.EndDialog();
    GUILayoutEx.BeginDialogButtonArea(r, false, false);
    GUILayout.FlexibleSpace();
    if (PhotonEx.Connected)
    {
      if (GUILayoutEx.Button("DISCONNECT", ButtonSound.no))
      {
        PhotonEx.Disconnect();
      }
    }
    else if (GUILayoutEx.Button("CLOSE", ButtonSound.no))
    {
      action = DialogAction.Close;
    }
    GUILayoutEx.EndDialogButtonArea();


    // Stores the rect back so the popup keeps its area, and loading in the background is switched
    // off on every draw.
    popup.area = r;
    AtmoResources.Instance.backgroundLoading = false;

    return action;
  }

  static public bool IsPopupActive
  {
    get
    {
      return popup != null;
    }
  }

  /// <summary>
  /// Rebuilds the comma-separated list of connections on every frame, for example "p1, p2",
  /// starting from empty so no entries pile up.
  /// </summary>
  void Update()
  {
    connectionsString = string.Empty;
    foreach (NetworkPlayerEx connection in NetworkEx.connections)
    {
      if (connectionsString != string.Empty)
        connectionsString += ", ";
      connectionsString += connection;
    }
  }

  /// <summary>
  /// Logs the message locally and raises it to the room as a message event, keyed by the custom
  /// message index.
  /// </summary>
  static public void Send(string msg, bool isSendReliable)
  {
    AddMessage(msg);
    Hashtable h = new Hashtable();
    // The key is cast to byte, matching the byte keys that AddHastableMessage can turn back into
    // enum names.
    h.Add((byte)ParameterIndex.CustomMessageList, msg);
    PhotonEx.Peer.OpRaiseEvent(PhotonEx.EV_MESSAGE, h, isSendReliable);
  }

  static public void AddMessage(string msg)
  {
    messages.Add(msg);
    // Keeps at most 150 lines; adding the 151st drops the oldest.
    while (messages.Count > 150)
      messages.RemoveAt(0);
  }

  /// <summary>
  /// Lists a result's or an event's values, one line each, named by the key enum type; a table
  /// inside goes on its own lines, indented.
  /// </summary>
  static public void AddHastableMessage(Hashtable ht, string preString, Type type)
  {
    foreach (DictionaryEntry entry in ht)
    {
      // A byte key defined in the enum shows as its name; any other key falls back to ToString.
      string key = entry.Key is byte && Enum.IsDefined(type, entry.Key) ? Enum.GetName(type, entry.Key) : entry.Key.ToString();
      if (entry.Value is Hashtable)
      {
        AddMessage(preString + key + ":");
        // Each nested level adds two spaces, so {A: {B: 4}} is listed as "A:" and then "  B: 4".
        AddHastableMessage((Hashtable)entry.Value, preString + "  ", type);
      }
      else
        AddMessage(preString + key + ": " + entry.Value);
    }
  }

  static public void MessageReceived(string msg, int actorNr)
  {
    string res = msg + " (received from: " + actorNr + ")";

    // Checks ordering: "auto 2" gives Substring(5) = "2", which is accepted only when the last
    // number was 1; a mismatch is flagged and logged, and the counter still moves to 2.
    if (msg.StartsWith("auto"))
    {
      int i = 0;
      if (msg.Length > 5 && int.TryParse(msg.Substring(5).Trim(), out i))
      {
        if (i != lastAutoMessageReceived + 1)
        {
          res += " !!!!!!!!!!!!!";
          DebugEx.LogError("Order not preserved!");
        }
        lastAutoMessageReceived = i;
      }
      else
      {
        lastAutoMessageReceived = 0;
      }
    }
    else
    {
      // Any other message, such as the "Sending N messages" header, resets the counter so that the
      // next burst has to start at 1.
      lastAutoMessageReceived = 0;
    }

    messages.Add(res);

    if (autoScroll)
    {
      scrollPosition.y = Mathf.Infinity;
    }
  }

  public override void OnSerializeNetworkViewEx(BitStreamEx stream, NetworkMessageInfoEx info)
  {
    // The two values are handled in this order, so sender and receiver have to use the same order.
    stream.Serialize(ref streamInt);
    stream.Serialize(ref streamString);
  }

  [RPCEx]
  public void TestRPC(string message, NetworkViewIDEx id, NetworkMessageInfoEx info)
  {
    AddMessage("RPC received: message: " + message + " id: " + id + " from: " + info.sender + " at: " + info.timestamp);

    if (nvRPC != null)
    {
      // The view id that arrives with the RPC is put onto the local RPC view, if one has been
      // created.
      nvRPC.viewID = id;
    }
  }

  public override void OnPlayerConnectedEx(NetworkPlayerEx player)
  {
  }

  public override void OnPlayerDisconnectedEx(NetworkPlayerEx player)
  {

  }

  public override void OnServerInitializedEx()
  {
    // A new session, whether hosted or joined, starts with an empty log scrolled to the top.
    messages.Clear();
    scrollPosition = Vector2.zero;
  }

  public override void OnConnectedToServerEx()
  {
    messages.Clear();
    scrollPosition = Vector2.zero;
  }

  public override void OnDisconnectedFromServerEx()
  {
  }

  public override void OnFailedToConnectEx(NetworkConnectionError error)
  {
  }

  #region photon test connection

  /// <summary>
  /// When true, a server that lists no games still gets a JOIN button, which uses the typed game
  /// name.
  /// </summary>
  static bool JOIN_BUTTON_WHEN_EMPTY = true;
  static bool OLD_BUTTONS = false;
  static string photonServerIP = "192.168.1.116:5055";
  static string gameName = "testGame";

  static bool testPhotonConnectionInProgress = false;

  static public void CreateConnectionDialog()
  {
    if (instance == null)
      return;

    float width = 600;
    float height = 400;

    Popup.Create(instance, TestPhotonDialog, new Rect((Screen.width - width) / 2, (Screen.height - height) / 2, width, height));
  }

  /// <summary>
  /// Set by the draw callback on each pass so that the connect coroutine can close the popup.
  /// </summary>
  static Popup testPhotonPopup = null;

  static DialogAction TestPhotonDialog(Popup popup)
  {
    testPhotonPopup = popup;

    DialogAction action = DialogAction.None;

    Rect r = popup.area;
    GUILayoutEx.DrawTitle(r, "Photon Connect");
    GUILayoutEx.BeginDialog(r);

    if (testPhotonConnectionInProgress)
    {
      GUILayout.BeginVertical();

      GUILayout.Label("Connecting...");

      GUILayout.FlexibleSpace();

      GUILayout.EndVertical();
    }
    else
    {
      GUILayout.BeginVertical();

      Servers.Data[] allServers = Servers.GetDatas(Servers.DataType.all);
      foreach (Servers.Data server in allServers)
      {
        GUILayout.BeginVertical();

        GUILayout.BeginHorizontal();
        GUILayout.Label(server.Name, GUILayout.Width(100));
        GUILayout.Label(server.IPPort, GUILayout.Width(250));
        // A time of infinity shows as "-"; any other value is cut down to a whole number, so 37.8
        // shows as 37.
        GUILayout.Label(string.Empty + (server.Time == Mathf.Infinity ? "-" : ((int)server.Time).ToString()), GUILayout.Width(50));
        GUILayout.EndHorizontal();

        if (server.GameNames.Length == 0 && JOIN_BUTTON_WHEN_EMPTY)
        {
          if (GUILayoutEx.Button("JOIN", ButtonSound.yes, GUILayout.Width(80)))
          {
            Net.Connect(new string[] { server.IP }, server.Port, false, 0, gameName);
          }
        }
        else
        {
          // This loop variable hides the static gameName, so each JOIN uses the listed game while
          // CREATE below uses the typed one.
          foreach (string gameName in server.GameNames)
          {
            GUILayout.BeginHorizontal();
            GUILayout.Space(10);
            GUILayout.Label(gameName);
            GUILayout.FlexibleSpace();

            if (GUILayoutEx.Button("JOIN", ButtonSound.yes, GUILayout.Width(80)))
            {
              Net.Connect(new string[] { server.IP }, server.Port, false, 0, gameName);
            }
            GUILayout.EndHorizontal();
          }
        }

        GUILayout.EndVertical();
      }

      // The preset and custom-address buttons are drawn only when OLD_BUTTONS is set.
      if (OLD_BUTTONS)
      {
        if (GUILayoutEx.Button("LOCAL HOST", ButtonSound.yes))
        {
          TestPhotonConnect(Servers.LOCAL_HOST_IP_PORT, gameName);
        }

        if (GUILayoutEx.Button("MORGAN", ButtonSound.yes))
        {
          TestPhotonConnect("192.168.1.116:5055", gameName);
        }

        if (GUILayoutEx.Button("DEMO SERVER", ButtonSound.yes))
        {
          TestPhotonConnect(Servers.DEMO_SERVER_IP_PORT, gameName);
        }

        GUILayout.BeginHorizontal();
        GUILayout.Label("Custom IP:", GUILayout.Width(80));
        photonServerIP = GUILayout.TextField(photonServerIP);
        if (GUILayoutEx.Button("CONNECT", ButtonSound.yes, GUILayout.Width(100)))
        {
          TestPhotonConnect(photonServerIP, gameName);
        }
        GUILayout.EndHorizontal();
      }

      GUILayout.BeginHorizontal();
      GUILayout.Label("Game Name:", GUILayout.Width(80));
      gameName = GUILayout.TextField(gameName);
      if (GUILayoutEx.Button("CREATE", ButtonSound.yes))
      {
        // Hosts the typed game name with 16 passed as the count argument.
        Net.InitializeServer(gameName, 16);
      }
      GUILayout.EndHorizontal();

      GUILayout.FlexibleSpace();

      GUILayout.EndVertical();
    }

    GUILayoutEx.EndDialog(true);
    GUILayoutEx.BeginDialogButtonArea(r, false, false);
    GUILayout.FlexibleSpace();
    if (GUILayoutEx.Button("CLOSE", ButtonSound.no))
    {
      action = DialogAction.Close;
    }
    GUILayoutEx.EndDialogButtonArea();

    popup.area = r;
    AtmoResources.Instance.backgroundLoading = false;
    // Once this client is a client or a server, the dialog returns Close no matter what button was
    // pressed.
    if (NetworkEx.isClientOrServer)
    {
      action = DialogAction.Close;
    }
    return action;
  }

  static void TestPhotonConnect(string ip, string gameName)
  {
    // Only one connect attempt can run at a time; a second request is logged and dropped.
    if (testPhotonConnectionInProgress)
    {
      DebugEx.LogError("Already trying to connect, please wait.");
      return;
    }
    instance.StartCoroutine(TestPhotonConnectCoroutine(ip, gameName));
  }

  static IEnumerator TestPhotonConnectCoroutine(string ip, string gameName)
  {
    // The flag makes the dialog show "Connecting..." and is cleared again on every exit path
    // below.
    testPhotonConnectionInProgress = true;
    PhotonEx.Disconnect();
    if (!PhotonEx.Connect(ip))
    {
      Interface.ShowError("Photon could not be connected to: " + ip);
      testPhotonConnectionInProgress = false;
      yield break;
    }

    // Waits at most 5 seconds of real time, which does not depend on time scale, for the
    // connection to come up.
    float timeout = Time.realtimeSinceStartup + 5;

    while (!PhotonEx.Connected)
    {
      if (Time.realtimeSinceStartup > timeout)
      {
        Interface.ShowError("Photon connect timed out");
        testPhotonConnectionInProgress = false;
        yield break;
      }

      // Checks again once per frame, at the end of the frame.
      yield return new WaitForEndOfFrame();
    }

    // Joining is asynchronous, and both callbacks only log, so the flow continues without waiting
    // for the result.
    PhotonEx.JoinGame(gameName, new NetworkEx.JoinGameCallback(OnJoinGameSuccessful), new NetworkEx.JoinGameCallback(OnJoinGameError));

    Game.SwitchToDesign();

    testPhotonConnectionInProgress = false;

    if (testPhotonPopup != null)
    {
      testPhotonPopup.Close();
      testPhotonPopup = null;
    }
  }

  static void OnJoinGameSuccessful()
  {
    DebugEx.Log("OnJoinGameSuccessful");
  }

  static void OnJoinGameError()
  {
    DebugEx.LogWarning("OnJoinGameError");
  }

  #endregion //photon test connection

}
