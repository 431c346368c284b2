// The multiplayer jobs: the game (this process, the startup scene) and a second player (a raw LitePeer of
// stubs/Photon driven by the test with the game's own wire codes and package classes) in one room of the
// server stand-in's relay, with the lobby session on its web API.
using System;
using System.Collections;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using UnityEngine;
using Xunit;

public class MultiplayerTests : IDisposable
{
    // PhotonEx's event codes and data keys (internal there)
    const byte EV_PACKAGE_STREAM_RELIABLE = 112, EV_PACKAGE_STREAM_UNRELIABLE = 113, EV_PACKAGE_RPC = 114;
    const byte TABLE_PACKAGE_DATA = 68;
    const byte EV_MESSAGE = 110, TABLE_MESSAGE = 66;

    /// The second player: a LitePeer whose callbacks are kept for the test to look at.
    sealed class OtherPlayer : IPhotonPeerListener
    {
        public readonly LitePeer Peer;
        public bool Connected;
        public int ActorNr = -1;
        public int[] Actors = new int[0];
        public readonly List<int> Left = new List<int>();
        public readonly List<Packages.RPCPackage> Rpcs = new List<Packages.RPCPackage>();
        public readonly List<Packages.StreamDataPackage> Streams = new List<Packages.StreamDataPackage>();
        public readonly List<string> Messages = new List<string>();

        public OtherPlayer(GameServerProcess server)
        {
            PhotonPeer.RelayAddress = "127.0.0.1:" + server.RelayPort;
            Peer = new LitePeer(this, true);
            Assert.True(Peer.Connect("usa.server.example:4530", "Lite"));
            Pump(() => Connected, "the second player's connection");
        }

        /// Runs the game's frames while serving this peer too.
        public void Pump(Func<bool> cond, string what)
        {
            bool done = EngineHost.RunUntil(() => { Peer.Service(); return cond(); }, 15f);
            Assert.True(done, "timed out waiting for " + what + " [events " + string.Join(",", Events) + " rpcs " + string.Join(",", Rpcs.ConvertAll(r => r.name)) + "]");
        }

        public void Join(string room)
        {
            Peer.OpJoin(room);
            Pump(() => ActorNr != -1, "the second player's join");
        }

        /// Sends an RPC as the game's Packages do (event 114, Data{68: bytes}).
        public void SendRpc(string name, NetworkPlayerEx target, byte group, params object[] args)
        {
            Packages.RPCPackage p = new Packages.RPCPackage();
            p.group = group;
            p.sender = new NetworkPlayerEx(ActorNr);
            p.target = target;
            p.name = name;
            p.parameters = args;
            Hashtable data = new Hashtable();
            data[TABLE_PACKAGE_DATA] = p.ToByteArray(false);
            Peer.OpRaiseEvent(EV_PACKAGE_RPC, data, true);
        }

        public void DebugReturn(DebugLevel level, string debug) { }

        public void PeerStatusCallback(StatusCode returnCode)
        {
            Connected = returnCode == StatusCode.Connect;
        }

        public void OperationResult(byte opCode, int returnCode, Hashtable returnValues, short invocID)
        {
            if (opCode == (byte)LiteOpCode.Join) ActorNr = (int)returnValues[(byte)LiteOpKey.ActorNr];
        }

        public readonly List<byte> Events = new List<byte>();
        public void EventAction(byte eventCode, Hashtable ev)
        {
            Events.Add(eventCode);
            int actor = (int)ev[(byte)LiteEventKey.ActorNr];
            Hashtable data = ev[(byte)LiteEventKey.Data] as Hashtable;
            switch (eventCode)
            {
                case (byte)LiteEventCode.Join: Actors = (int[])ev[(byte)LiteEventKey.ActorList]; break;
                case (byte)LiteEventCode.Leave: Left.Add(actor); break;
                case EV_MESSAGE: Messages.Add((string)data[TABLE_MESSAGE]); break;
                case EV_PACKAGE_RPC:
                    Packages.RPCPackage rpc = new Packages.RPCPackage();
                    try { rpc.Parse((byte[])data[TABLE_PACKAGE_DATA], false); } catch (Exception e) { throw new Exception(BitConverter.ToString((byte[])data[TABLE_PACKAGE_DATA]), e); }
                    Rpcs.Add(rpc);
                    break;
                case EV_PACKAGE_STREAM_RELIABLE:
                case EV_PACKAGE_STREAM_UNRELIABLE:
                    Packages.StreamDataPackage s = new Packages.StreamDataPackage();
                    s.reliable = eventCode == EV_PACKAGE_STREAM_RELIABLE;
                    s.Parse((byte[])data[TABLE_PACKAGE_DATA], false);
                    Streams.Add(s);
                    break;
            }
        }
    }

    static void StartAndLogIn(GameServerProcess server)
    {
        // RPC names stay registered to the previous test's (destroyed) views: the game has one scene per process
        ((IDictionary)typeof(NetworkViewEx).GetField("rpcNameToNV", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null)).Clear();
        Harness.StartGame(server);
        Harness.Until(() => Request.Instance != null, 5f, "the Request instance");
        Assert.True(Harness.Call((ok, err) => Request.GetLogin("tester", "secret1", false, ok, err)));
        // the login screen's own steps (profile, red carpet) settle before the player goes to the coop browser
        Harness.Until(() => User.LocalProfile != null && User.LocalProfile.id > 0, 20f, "the player's profile");
        EngineHost.RunUntil(() => false, 1f);
        Game.SwitchToLevelBrowser(LevelBrowserMode.Coop);
    }

    /// Hosts a session on level 10 (Coop unless told) as the level browser's "Create Now!" does.
    static void HostSession(string name, GameMode mode = GameMode.Coop)
    {
        MapInfo map = new MapInfo();
        Assert.True(Harness.Call((ok, err) => Request.GetMap(10, map, ok, err)));
        Map.currentMap = map;
        Rulebook.GameMode = mode;
        Net.InitializeServer(name, 4);
        Harness.Until(() => NetworkEx.isServer && Net.CurrentSession != null && Net.CurrentSession.sessionId > 0, 20f, "the hosted session");
    }
    /// The lobby's session list as the level browser asks for it.
    static SessionInfo FindSession(long sessionId)
    {
        Assert.True(Harness.Call((ok, err) => Request.GetSessionsList(new SessionsFilterInfo { maxResults = 30, state = "ACTIVE" }, ok, err)));
        return Array.Find(Net.SessionList, s => s.sessionId == sessionId);
    }

    /// The game hosting, the second player in its room.
    static OtherPlayer HostWithSecondPlayer(GameServerProcess server)
    {
        StartAndLogIn(server);
        HostSession("coop two");
        OtherPlayer other = new OtherPlayer(server);
        other.Join("game" + Net.CurrentSession.sessionId);
        other.Pump(() => NetworkEx.connections.Length == 2, "the host to see the second player");
        return other;
    }

    static T Rpc<T>(OtherPlayer other, string name, int index)
    {
        Packages.RPCPackage p = other.Rpcs.Find(r => r.name == name);
        return (T)p.parameters[index];
    }

    /// Leaves the room so the next test's game starts disconnected (the networking classes are static).
    public void Dispose()
    {
        if (PhotonEx.Peer == null) return;   // the game ran in the Player only
        Net.Disconnect();
        PhotonEx.Disconnect();
    }

    [Fact]
    public void Host_CoopSession_TheSecondPlayerJoinsChatsBothWays_AndTheSessionOutlastsTheHelloCheck()
    {
        using GameServerProcess server = new GameServerProcess();
        StartAndLogIn(server);
        HostSession("coop one");
        Assert.Equal("game" + Net.CurrentSession.sessionId, PhotonEx.GameName);
        Assert.Equal(1, PhotonEx.MyActorNr);
        SessionInfo found = FindSession(Net.CurrentSession.sessionId);
        Assert.Equal("coop one", found.name);
        Assert.Equal(GameMode.Coop, found.mode);
        Assert.Equal(",1,", found.connectedPlayers);

        OtherPlayer other = new OtherPlayer(server);
        other.Join("game" + found.sessionId);
        Assert.Equal(2, other.ActorNr);
        other.Pump(() => other.Actors.Length == 2 && NetworkEx.connections.Length == 2, "the host to see the second player");
        // the rulebook's state (game mode, lives) streams to the second player
        other.Pump(() => other.Streams.Exists(p => p.networkViewID == Rulebook.nv.viewID), "the rulebook's stream");

        // a joiner's RPCs to Others (as Net sends its instances request, hello and ping under Photon) reach the host
        other.SendRpc("Net_Ping", NetworkPlayerEx.Clients, (byte)Net.RPCNV.group, 12.5f);
        other.Pump(() => other.Rpcs.Exists(r => r.name == "Net_PingResponse"), "the ping's answer");
        Assert.Equal(12.5f, Rpc<float>(other, "Net_PingResponse", 0));
        Assert.Equal(2, other.Rpcs.Find(r => r.name == "Net_PingResponse").target.actorNr);

        Chat.SendMessage("tester", "hello two");
        other.Pump(() => other.Rpcs.Exists(r => r.name == "Chat_Message" && (string)r.parameters[1] == "hello two"), "the host's chat line");
        other.SendRpc("Chat_Message", NetworkPlayerEx.All, 4, "second", "hello host");
        other.Pump(() => Chat.chatLog.Exists(m => m.message.Contains("hello host")), "the second player's chat line");
        // a line typed in the chat field (T, the line, Return) goes to the other player; an empty one sends nothing
        EngineHost.PressKey(KeyCode.T);
        other.Pump(() => Harness.Screen("Message:"), "the chat field");
        EngineHost.TypeText(ChatField.chatFieldControlName, "typed line");
        other.Pump(() => Chat.chatMessage == "typed line", "the typed line in the field");
        EngineHost.PressKey(KeyCode.Return);
        other.Pump(() => other.Rpcs.Exists(r => r.name == "Chat_Message" && (string)r.parameters[1] == "typed line"), "the typed chat line");
        EngineHost.PressKey(KeyCode.T);
        other.Pump(() => Harness.Screen("Message:"), "the chat field again");
        EngineHost.PressKey(KeyCode.Return);
        other.Pump(() => !Harness.Screen("Message:"), "the chat field to close");
        int lines = other.Rpcs.FindAll(r => r.name == "Chat_Message").Count;

        // past the 20 s hello check: the host is still hosting, and the second player keeps getting its hellos
        Assert.False(EngineHost.RunUntil(() => { other.Peer.Service(); return !NetworkEx.isServer; }, 21f), "the host still hosting after 21 s");
        Assert.Equal(lines, other.Rpcs.FindAll(r => r.name == "Chat_Message").Count);
        other.Rpcs.Clear();
        other.Pump(() => other.Rpcs.Exists(r => r.name == "Net_Hello"), "the host's hello");
        Assert.Empty(other.Left);
    }

    // The developers' PHOTON TEST dialog (main menu, dev mode) in the Player with the launcher's argument: it
    // connects to the relay from its address field and JOINs its room as the host; the second player, here,
    // joins once the session has started and sends 30 messages: with Auto Scroll on, the newest shows at the bottom
    // of the dialog's list, on the screen, and the dialog's SEND, clicked at its place below the list, reaches the
    // second player; with Auto Scroll off, the wheel over the list brings the first message back.
    [Fact]
    public void PhotonTestDialog_JoinsTheRoom_ShowsTheMessageItReceives_AndSendsOne()
    {
        using GameServerProcess server = new GameServerProcess();
        EngineHost.Reset();
        OtherPlayer other = new OtherPlayer(server);
        bool hostIn = false, done = false;
        System.Threading.Tasks.Task peer = System.Threading.Tasks.Task.Run(() =>
        {
            bool joinAsked = false, messageSent = false;
            while (!done)
            {
                other.Peer.Service();
                if (hostIn && !joinAsked) { other.Peer.OpJoin("atmo"); joinAsked = true; }
                if (other.ActorNr != -1 && !messageSent)
                {
                    for (int i = 1; i <= 30; i++)
                    {
                        Hashtable message = new Hashtable();
                        message[TABLE_MESSAGE] = "hi from the other " + i;
                        other.Peer.OpRaiseEvent(EV_MESSAGE, message, true);
                    }
                    messageSent = true;
                }
                System.Threading.Thread.Sleep(10);
            }
        });
        List<string> script = new List<string> { "1:wait:PLAY AS A GUEST", "2:wait:!Now Loading" };
        int frame = 10;
        foreach (char c in "QWEPOIZXCMNB") script.Add((frame += 2) + ":key:" + c);   // the dev mode's key sequence
        script.AddRange(new[] { "40:click:Dev OFF", "41:wait:Dev ON", "42:click:PLAY AS A GUEST", "43:wait:!PLAY AS A GUEST",
            "44:click:Main Menu", "45:wait:PHOTON TEST", "46:click:PHOTON TEST", "47:wait:Custom URL", "48:click:CONNECT",
            "49:wait:Game to Join", "50:click:JOIN", "51:wait:Current Game: atmo", "52:wait:hi from the other 30 (received from: ",
            "53:type:Message to send:=hello dialog", "54:print", "55:clickat:417,470", "56:wait:hello dialog", "57:click:Auto Scroll",
            "58:move:200,250", "59:wheel:50", "60:wait:hi from the other 1 (received from: ", "61:print" });
        // the session's loading shows once the session has started, after the dialog cleared its log for it
        List<string> places = new List<string>();
        List<StartTests.Shown> shown = StartTests.Run(line =>
        {
            if (line.Contains("Configuring Session")) hostIn = true;
            if (line.StartsWith("[screen] ")) places.Add(line);
        },
            server.ServiceURL, server.AssetsURL, "--relay 127.0.0.1:" + server.RelayPort + " --dev-build", StartTests.NewData(), 120, script.ToArray());
        bool received = System.Threading.SpinWait.SpinUntil(() => other.Messages.Contains("hello dialog"), 5000);
        done = true;
        peer.Wait();
        Assert.True(StartTests.First(shown, 0, "hi from the other 30 (received from: " + other.ActorNr + ")") > 0, "the messages received");
        Assert.True(received, "the dialog's message");
        // with Auto Scroll on, the list is scrolled to its bottom: the newest message is drawn within the 900x600 screen,
        // above SEND, the first one is scrolled out of the list; the wheel up, with Auto Scroll off, brings it back there
        Assert.Equal(2, places.Count);
        Vector2 newest = StartTests.Place(places[0], "hi from the other 30 (received from: " + other.ActorNr + ")");
        Vector2 send = StartTests.Place(places[0], "SEND");
        Assert.InRange(newest.y, 0f, send.y);
        Assert.InRange(send.y, 0f, 600f - 20f);
        Assert.DoesNotContain("hi from the other 1 (", places[0]);
        Assert.InRange(StartTests.Place(places[1], "hi from the other 1 (received from: " + other.ActorNr + ")").y, 0f, newest.y);
    }

    // Free Combat spawns at the level's start flags of no team (level 10 has two), not at the map's centre.
    [Fact]
    public void Host_FreeCombatSession_TheCharacterSpawnsAtAFreeCombatStart()
    {
        using GameServerProcess server = new GameServerProcess();
        StartAndLogIn(server);
        HostSession("free one", GameMode.FC);
        Harness.Until(() => NetPlayer.MyLastSpawn != null, 30f, "the host's character");
        Vector3 at = NetPlayer.MyLastSpawn.transform.position;
        Assert.Contains(Map.GetComponentsInItems<FlagTeamStart>(), f => Vector3.Distance(f.transform.position, at) < Map.CellSize * 1.5f);
    }

    [Fact]
    public void Sync_AStateChangeReachesTheOtherPlayer()
    {
        using GameServerProcess server = new GameServerProcess();
        OtherPlayer other = HostWithSecondPlayer(server);

        // the host's map clock state (sent whole on the player's request, as a joining client asks), then its change
        NetworkViewIDEx time = MapTime.GetViewID();
        other.SendRpc("Net_InvalidateAllStreamDatas", NetworkPlayerEx.All, (byte)Net.RPCNV.group);
        other.Pump(() => other.Streams.Exists(p => p.networkViewID == time), "the map time stream");
        Packages.StreamDataPackage whole = other.Streams.Find(p => p.networkViewID == time);
        Assert.True(whole.reliable);
        Assert.Equal(0, whole.data[0]);
        byte[] state = whole.data[1..];
        Assert.Equal(MapTime.RestoreCount, ReadMapTime(state).restoreCount);

        other.Streams.Clear();
        Map.MapTime.Restore();
        other.Pump(() => other.Streams.Exists(p => p.networkViewID == time), "the changed map time stream");
        Packages.StreamDataPackage delta = other.Streams.Find(p => p.networkViewID == time);
        Assert.Equal(1, delta.data[0]);
        byte[] changed = ApplyDelta(state, delta.data[1..]);
        Assert.Equal(MapTime.RestoreCount, ReadMapTime(changed).restoreCount);
    }

    /// MapTime's stream: the network time it started at and its restore count.
    static (double start, int restoreCount) ReadMapTime(byte[] data)
    {
        BitStreamEx reader = new BitStreamEx(false);
        reader.Data = data;
        double start = 0;
        int count = 0;
        reader.Serialize(ref start);
        reader.Serialize(ref count);
        return (start, count);
    }

    /// A reliable stream's delta on the wire: item count, then per item start, deleted, inserted and the inserted bytes.
    static byte[] ApplyDelta(byte[] last, byte[] delta)
    {
        List<byte> result = new List<byte>();
        int i = 0, at = 1;
        for (int n = 0; n < delta[0]; n++)
        {
            int start = delta[at++], deleted = delta[at++], inserted = delta[at++];
            while (i < start) result.Add(last[i++]);
            i += deleted;
            for (int j = 0; j < inserted; j++) result.Add(delta[at++]);
        }
        while (i < last.Length) result.Add(last[i++]);
        return result.ToArray();
    }

    [Fact]
    public void HostLeaves_TheOtherPlayerIsDisconnected()
    {
        using GameServerProcess server = new GameServerProcess();
        StartAndLogIn(server);
        SessionInfo session = new SessionInfo { name = "their game", mode = GameMode.Coop, levelId = 10, maxUsers = 4, ownerId = Net.LoginId, state = "ACTIVE",
            ipAddressLocal = "usa.server.example", ipAddressExternal = "usa.server.example", ipAddressNat = "usa.server.example", port = 4530, connectedPlayers = ",4," };
        Assert.True(Harness.Call((ok, err) => Request.CreateSession(session, ok, err)));
        OtherPlayer host = new OtherPlayer(server);
        host.Join("game" + session.sessionId);

        SessionInfo found = FindSession(session.sessionId);
        Assert.True(Net.Connect(found));
        host.Pump(() => NetworkEx.isClient, "the game to join as a client");
        Assert.Equal(2, PhotonEx.MyActorNr);

        host.Peer.Disconnect();
        Harness.Until(() => !NetworkEx.isClientOrServer && PhotonEx.Disconnected, 10f, "the game to see the host leave");
        Harness.Until(() => LevelBrowser.IsActive, 10f, "the level browser");
    }

    [Fact]
    public void BitStreamEx_PacksEachValueTypeWithItsTag_AndReadsItBack()
    {
        object[] sent = { true, 'x', "plain text", (short)-3, 70000, 1.5f, new Vector3(1, 2, 3), new Quaternion(0, 0.5f, 0, 1),
            new NetworkViewIDEx(2, 7), new NetworkPlayerEx(5), null };
        BitStreamEx writer = new BitStreamEx(true);
        writer.Serialize(ref sent);
        object[] got = null;
        BitStreamEx reader = new BitStreamEx(false);
        reader.Data = writer.Data;
        reader.Serialize(ref got);
        Assert.Equal(sent, got);

        // a null string goes as length 0 and comes back empty
        string none = null;
        writer = new BitStreamEx(true);
        writer.Serialize(ref none);
        reader = new BitStreamEx(false);
        reader.Data = writer.Data;
        reader.Serialize(ref none);
        Assert.Equal(string.Empty, none);

        // a corrupt length is refused before reading past the end
        reader = new BitStreamEx(false);
        reader.Data = new byte[] { 100, 0, 0, 0, 65 };
        Assert.Throws<System.IO.EndOfStreamException>(() => reader.Serialize(ref none));
    }

    [Fact]
    public void BitStreamEx_PacksFloatsIntoOneChar()
    {
        Assert.Equal(127, (int)BitStreamEx.FloatToChar(0.5f, 0f, 1f));
        Assert.Equal(255, (int)BitStreamEx.FloatToChar(2f, 0f, 1f));
        Assert.Equal(10f + 20f * 127 / 256f, BitStreamEx.CharToFloat((char)127, 10f, 30f), 4);

        // [-1, 1] on 0..254: the reader gets the quantized value, the writer keeps its own
        float f = 0.5f;
        BitStreamEx writer = new BitStreamEx(true);
        writer.SerializeAsCharMax1(ref f);
        Assert.Equal(0.5f, f);
        float read = 0f;
        BitStreamEx reader = new BitStreamEx(false);
        reader.Data = writer.Data;
        reader.SerializeAsCharMax1(ref read);
        Assert.Equal(63f / 127f, read, 5);
    }

    [Fact]
    public void Packages_CompressOnlyWhenAllowed_AndParseTheirOwnCompression()
    {
        Harness.StartGame(null, false);
        Packages.RPCPackage rpc = new Packages.RPCPackage();
        rpc.sender = new NetworkPlayerEx(3);
        rpc.target = NetworkPlayerEx.All;
        rpc.name = "Chat_Message";
        rpc.parameters = new object[] { "someone", new string('a', 200) };

        DebugEx.Instance.debugCompressPackages = false;
        byte[] plain = rpc.ToByteArray(true);
        DebugEx.Instance.debugCompressPackages = true;
        byte[] zipped = rpc.ToByteArray(true);
        Assert.True(zipped.Length < plain.Length);

        Packages.RPCPackage back = new Packages.RPCPackage();
        back.Parse(zipped, true);
        Assert.Equal("Chat_Message", back.name);
        Assert.Equal(3, back.sender.actorNr);
        Assert.Equal(rpc.parameters, back.parameters);
        Packages.RPCPackage same = new Packages.RPCPackage();
        same.Parse(plain, false);
        Assert.Equal(rpc.parameters, same.parameters);
    }
}
