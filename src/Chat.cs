/*
 * Keeps a shared chat log, takes typed input and shows fading message lines over the game, level
 * browser or design screen. Update reads keys to open, cancel or submit the line held in the
 * static chatMessage, which ChatField edits. SendMessage sends it by RPC to every peer, or
 * straight to LocalMessage when offline, and the RPC handler also ends in LocalMessage.
 * LocalMessage trims the log to the current mode's cap, colours names and inserts the newest line
 * at index 0. OnGUI sets the static area that ChatField places its input under and draws the log
 * bottom-up, while Update fades the oldest line away.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

public class Chat : MonoBehaviour
{
  /// <summary>
  /// One log line with its own fade state; the timer starts on the line's first Update, and
  /// Chat.Update only ticks the oldest line, so display time counts from when a line becomes the
  /// oldest.
  /// </summary>
  public class Message
  {
    public string message;
    float endTime;
    float fadeoutVelocity;
    float alpha;

    public Message(string p_message)
    {
      message = p_message;
      fadeoutVelocity = 0;
      alpha = 1;
    }

    public float Alpha
    {
      get { return alpha; }
    }

    public void InitializeTimer()
    {
      // The division is integer division before the float conversion: 45 characters give 4
      // seconds, and anything under 30 characters gets the 2 second floor.
      endTime = Time.realtimeSinceStartup + Mathf.Max(message.Length / MAX_INGAME_LOG, 2f);
    }

    public bool IsInitialized
    {
      // Zero doubles as the not-started marker, since the constructor leaves endTime at its
      // default.
      get { return endTime != 0; }
    }

    public bool IsFading
    {
      get
      {
        return Time.realtimeSinceStartup > endTime;
      }
    }

    /// <summary>
    /// After endTime passes, SmoothDamp with a one second smooth time eases alpha toward zero;
    /// returning false once alpha is below 0.01 tells the caller to drop the line.
    /// </summary>
    public bool Update()
    {
      if (!IsInitialized)
        InitializeTimer();

      if (IsFading)
        alpha = Mathf.SmoothDamp(alpha, 0, ref fadeoutVelocity, 1f);

      return alpha > 0.01f;
    }
  }

  public float fadeoutTimer = 15.0f;

  public const int MAX_LEVELBROWSER_LOG = 3;
  public const int MAX_INGAME_LOG = 10;
  static Chat instance;

  public static Rect area;

  public Color myColor = Color.gray;
  public Color spectatorColor = new Color(0.45f, 0.45f, 0.15f);
  public Color readTeamColor = new Color(0.9f, 0.3f, 0.3f);
  public Color blueTeamColor = new Color(0.3f, 0.9f, 0.3f);
  public Color serverColor = Color.white;

  public Color textColor = Color.white;

  /// <summary>
  /// Static input state shared with ChatField: writting shows the input field, teamMessage picks
  /// the team prefix, and clearMessage asks ChatField to wipe its text once after opening.
  /// </summary>
  static bool writting = false;
  static bool teamMessage = false;
  public static bool clearMessage = false;
  public static string chatMessage = string.Empty;
  public static List<Message> chatLog = new List<Message>();
  public static int maxChatLength = 100;
  static NetworkViewEx rpcNV = null;
  static bool emulateEnter = false;
  public static int depht = 0;

  public static float FadeoutTimer
  {
    get
    {
      return instance.fadeoutTimer;
    }
  }

  public static bool CanChat
  {
    get
    {
      return NetworkEx.isClientOrServer;
    }
  }

  public static bool IsWritting
  {
    get
    {
      return writting && CanChat;
    }
  }

  public static bool CanInputText
  {
    get
    {
      return CanChat && (Ingame.IsActive || CanChatInLevelBrowser || CanChatInDesign);
    }
  }

  public static bool CanChatInLevelBrowser
  {
    get
    {
      return LevelBrowser.IsActive && LevelBrowser.IsPickingLevel;
    }
  }

  public static bool CanChatInDesign
  {
    get { return Design.IsActive && NetworkEx.isClientOrServer; }
  }

  public static bool IsWrittingTeam
  {
    get
    {
      return IsWritting && teamMessage;
    }
  }

  public static Color ServerColor
  {
    get { return instance.serverColor; }
  }
  public static Color MyColor
  {
    get { return instance.myColor; }
  }
  public static Color BlueColor
  {
    get { return instance.blueTeamColor; }
  }
  public static Color RedColor
  {
    get { return instance.readTeamColor; }
  }
  public static Color SpectatorColor
  {
    get { return instance.spectatorColor; }
  }
  public static Color TextColor { get { return instance.textColor; } }
  public static Chat Instance { get { return instance; } }

  void Awake()
  {
    // Only the first Chat becomes the static instance; a later one logs an error and leaves the
    // RPC view untouched.
    if (instance != null)
    {
      DebugEx.LogError("There can be only one Chat instance", this);
      return;
    }

    instance = this;

    rpcNV = NetworkViewEx.Convert(this, NetworkViewEx.SceneIDs.Chat);
    if (!rpcNV)
      DebugEx.LogError("Chat needs a NetworkView", this);
    rpcNV.group = 4;
  }

  public static void ForceHide()
  {
    writting = false;
  }

  public static void Clear()
  {
    chatLog.Clear();
  }

  public static void StaticUpdate()
  {
    // Deactivating the object also stops this component's Update and OnGUI while not networked.
    if (instance)
      instance.gameObject.active = CanChat;
  }

  void Update()
  {
    // Enter or any mouse button submits, so a click also sends whatever was typed; emulateEnter is
    // the Enter that OnGUI caught.
    if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter) || Input.GetMouseButtonDown(0) || Input.GetMouseButtonDown(1) || Input.GetMouseButtonDown(2) || emulateEnter)
    {
      emulateEnter = false;

      chatMessage = chatMessage.Trim();
      if (chatMessage.Length > 0)
      {
        // Set when a dev-mode slash command was consumed, so the command text is not also
        // broadcast.
        bool propSent = false;

        var spawn = NetPlayer.MyLastSpawn;
        if (spawn)
        {
          ChatBubble cb = spawn.GetComponentInChildren<ChatBubble>();
          if (cb)
            cb.Text = chatMessage;

          if (Game.DevMode && chatMessage.StartsWith("/"))
          {
            propSent = true;
            // A line such as "/a b" yields the tokens a and b, each played as a character
            // animation on the last spawn.
            string[] tokens = chatMessage.Substring(1, chatMessage.Length - 1).Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            Customizer customizer = spawn.GetComponent<Customizer>();
            foreach (string t in tokens)
              customizer.PlayCharAnimation(t, false);
          }
        }

        // normal chat
        if (!propSent)
        {
          SendMessage(Net.LoginName, chatMessage);
        }

        teamMessage = false;
        chatMessage = string.Empty;
      }

      // The input closes on every Enter or click, even when the trimmed text was empty and nothing
      // was sent.
      writting = false;
    }

    if (Input.GetKeyUp(KeyCode.T) || Input.GetKeyUp(KeyCode.Y))
    {
      if (!writting)
      {
        // Releasing Y opens a team message and T a normal one; both are ignored while the input is
        // already open.
        teamMessage = Input.GetKeyUp(KeyCode.Y);
        clearMessage = true;
        chatMessage = string.Empty;
        writting = true;
      }
    }

    if (Input.GetKeyDown(KeyCode.Escape) && CanInputText)
    {
      teamMessage = false;
      chatMessage = string.Empty;
      writting = false;
    }

    if (chatLog.Count != 0)
    {
      // Only the last entry, the oldest because new lines go in at 0, is ticked, so lines fade one
      // at a time from the top of the stack.
      Chat.Message msg = chatLog[chatLog.Count - 1];
      if (!msg.Update())
      {
        chatLog.Remove(msg);
      }
    }

    emulateEnter = false;
  }

  public void OnGUI()
  {
    // emulate enter on android --> needs gui to access keyboard input
    if (Event.current.type == EventType.keyDown || Event.current.type == EventType.keyUp || Event.current.type == EventType.used)
    {
      // The key is not handled here; it only sets emulateEnter, which the next Update treats like
      // Enter, and only while the input is open.
      if ((int)Event.current.keyCode == 271 || Event.current.keyCode == KeyCode.Return)
      {
        if (writting)
          emulateEnter = true;
      }
    }

    if (LoadingScreen.IsShown || !CanChat)
      return;

    // Depth defaults to one below Popup.Depth; with a profile popup open in game it becomes one
    // above it and the area moves to the screen bottom.
    depht = Popup.Depth - 1;

    // HACK
    if (Ingame.IsActive)
    {
      if (PlayerProfile.ProfilePopup != null)
      {
        area = new Rect(15, Screen.height - 250, Screen.width * 0.75f, 200.0f);
        depht = Popup.Depth + 1;
      }
      else
      {
        // When paused, the height leaves room for the bottom bar plus 133 pixels instead of the
        // fixed 200.
        area = new Rect(Ingame.CurrentViewport.x + 15.0f, Ingame.CurrentViewport.y + 100, Ingame.CurrentViewport.width * 0.75f, Ingame.CurrentViewport.height - (Ingame.GameIsPaused ? Skins.InGameSkin.BottomBar.fixedHeight + 133 : 200));
      }
    }
    else if (CanChatInLevelBrowser)
    {
      area = new Rect(15, Screen.height - 100, Screen.width * 0.4f, 67);
    }
    else if (CanChatInDesign)
    {
      area = new Rect(Ingame.CurrentViewport.x + 15.0f, Screen.height - 100, Screen.width * 0.4f, 200);
    }
    else
    {
      // Outside game, level browser and design nothing is drawn and area keeps its last value.
      return;
    }

    GUI.depth = depht;
    GUILayout.BeginArea(area);

    GUI.skin = Interface.Skin;

    GUILayout.BeginHorizontal();
    GUILayout.Space(10.0f);
    GUILayout.BeginVertical();

    float offset = 0.0f;
    foreach (Message msg in chatLog)
    {
      string full_message = msg.message;

      float width_min, width_max;
      Skins.AtmoSkin.LabelChat.CalcMinMaxWidth(new GUIContent(full_message), out width_min, out width_max);
      // The width is the text's preferred width capped at the area width, so a long line wraps and
      // CalcHeight grows to match.
      width_max = Mathf.Min(width_max, area.width);

      float y = area.height;
      float h = Skins.AtmoSkin.LabelChat.CalcHeight(new GUIContent(full_message), width_max);
      Rect r = new Rect(0, y - h - offset, width_max, h + 5);
      GUILayout.BeginArea(r);

      GUILayoutEx.DrawColoredText(r, full_message, msg.Alpha, Color.black, Skins.AtmoSkin.LabelInformer);

      GUILayout.FlexibleSpace();
      GUILayout.EndArea();

      offset += h;
    }

    GUILayout.EndVertical();
    GUILayout.EndHorizontal();
    GUILayout.EndArea();
  }

  public static void SendMessage(string senderName, string message)
  {
    // When networked, the RPC goes to all peers including this one, so the sender's own log is
    // filled through Chat_Message rather than directly.
    if (NetworkEx.isClient || NetworkEx.isServer)
    {
      if (rpcNV)
      {
        Team team = NetPlayer.MyTeam;
        // A team message gets the team colour string in front of the sender name; LocalMessage on
        // each receiver uses that prefix to show it only to the same team.
        if (team && !string.IsNullOrEmpty(senderName) && teamMessage && team)
          senderName = Team.GetTeamColorString(team.teamName) + senderName;

        rpcNV.RPC("Chat_Message", RPCMode.All, senderName, StringUtils.ProfanityReplace(message));
      }
      else
      {
        DebugEx.LogError("Chat has no NV");
      }
    }
    else
    {
      LocalMessage(senderName, StringUtils.ProfanityReplace(message));
    }
  }

  [RPCEx, RPC]
  void Chat_Message(string senderName, string message)
  {
    LocalMessage(senderName, message);
  }

  public static void LocalMessage(string senderName, string message)
  {
    if (Ingame.IsActive)
    {
      // Trimming removes the oldest lines from the end until one slot is free: in game the cap is
      // 10 lines, in level browser and design 3, and in other modes the log is not trimmed.
      while (chatLog.Count >= MAX_INGAME_LOG)
        chatLog.RemoveAt(chatLog.Count - 1);
    }
    else if (LevelBrowser.IsActive || Design.IsActive)
    {
      while (chatLog.Count >= MAX_LEVELBROWSER_LOG)
        chatLog.RemoveAt(chatLog.Count - 1);
    }

    if (senderName.Length > 0)
    {
      string color = senderName == Net.LoginName ? "^1" : "^2";
      // A name starting with ^ carries a team prefix from SendMessage; it is shown, tagged as a
      // team message and coloured with its first two characters, only if it matches this player's
      // team, and is otherwise dropped.
      if (senderName.StartsWith("^"))
      {
        // if team message
        if (NetPlayer.MyTeam && senderName.StartsWith(Team.GetTeamColorString(NetPlayer.MyTeam.teamName)))
        {
          color = senderName.Substring(0, 2);
          senderName = senderName.Remove(0, 2) + " Team Message";
        }
        else
        {
          return;
        }
      }

      senderName = color + "<" + senderName + ">^^ ";
    }
    else
    {
      // check for nick
      foreach (NetPlayer np in Net.NetPlayers)
      {
        if (!string.IsNullOrEmpty(np.Nick))
        {
          Regex r = new Regex("\\b" + Regex.Escape(np.Nick) + "\\b", RegexOptions.Singleline);
          if (r.IsMatch(message))
          {
            message = r.Replace(message, ColorizeName);
          }
        }
      }

    }

    // The newest line goes to index 0, which OnGUI draws lowest and Update fades last.
    chatLog.Insert(0, new Message(senderName + message));
  }

  static string ColorizeName(Match match)
  {
    return (match.ToString() == Net.LoginName ? "^1" : "^2") + match.ToString() + "^^";
  }
}
