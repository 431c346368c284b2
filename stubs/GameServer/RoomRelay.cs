// Stand-in for the game's realtime server (a Photon "Lite" server): a plain room relay on 127.0.0.1 for the
// Photon client replacement of stubs/Photon, in its wire format (../Photon/Wire.cs, compiled into this project).
// Rooms are created by the first join and deleted when empty; actor numbers only grow within a room (the
// creator gets the lowest); the join event goes to every actor including the one who joined, the leave event
// to the others; raised events go to the other actors only; game and actor properties are kept per room.
// A peer whose connection closes leaves its room at once.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ExitGames.Client.Photon;

public class RoomRelay
{
    readonly int port;
    readonly object gate = new object();
    readonly Dictionary<string, Room> rooms = new Dictionary<string, Room>();
    readonly List<Peer> peers = new List<Peer>();
    readonly Stopwatch clock = new Stopwatch();
    TcpListener listener;
    Thread acceptThread;
    int lastPeerId;

    public RoomRelay(int port)
    {
        this.port = port;
    }

    /// <summary>The port listened on (the one given, or the one the system chose for 0).</summary>
    public int Port
    {
        get { return listener != null ? ((IPEndPoint)listener.LocalEndpoint).Port : port; }
    }

    public void Start()
    {
        listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        clock.Start();
        acceptThread = new Thread(AcceptLoop);
        acceptThread.IsBackground = true;
        acceptThread.Name = "RoomRelay accept";
        acceptThread.Start();
    }

    public void Stop()
    {
        TcpListener l = listener;
        if (l == null)
        {
            return;
        }
        l.Stop();
        List<Peer> all;
        lock (gate)
        {
            all = new List<Peer>(peers);
            peers.Clear();
            rooms.Clear();
        }
        foreach (Peer p in all)
        {
            p.Tcp.Close();
        }
        acceptThread.Join(2000);
    }

    int ServerTime
    {
        get { return (int)clock.ElapsedMilliseconds; }
    }

    void AcceptLoop()
    {
        while (true)
        {
            TcpClient tcp;
            try
            {
                tcp = listener.AcceptTcpClient();
            }
            catch (Exception)
            {
                return;
            }
            tcp.NoDelay = true;
            Peer peer = new Peer(tcp);
            lock (gate)
            {
                peer.Id = ++lastPeerId;
                peers.Add(peer);
            }
            Thread t = new Thread(() => ReadLoop(peer));
            t.IsBackground = true;
            t.Name = "RoomRelay peer " + peer.Id;
            t.Start();
        }
    }

    void ReadLoop(Peer peer)
    {
        try
        {
            while (true)
            {
                int frameBytes;
                WireMessage m = Wire.Read(peer.Stream, out frameBytes);
                if (m == null)
                {
                    break;
                }
                Handle(peer, m, m.Params ?? new Hashtable());
            }
        }
        catch (Exception)
        {
        }
        lock (gate)
        {
            LeaveRoom(peer);
            peers.Remove(peer);
        }
        peer.Tcp.Close();
    }

    void Handle(Peer peer, WireMessage m, Hashtable p)
    {
        switch (m.Kind)
        {
            case Wire.Init:
                Hashtable welcome = new Hashtable();
                welcome[Wire.KeyPeerId] = peer.Id;
                welcome[Wire.KeyClientTime] = p[Wire.KeyClientTime];
                welcome[Wire.KeyServerTime] = ServerTime;
                peer.Send(new WireMessage(Wire.InitResponse, 0, 0, 0, welcome));
                break;
            case Wire.Ping:
                Hashtable pong = new Hashtable();
                pong[Wire.KeyClientTime] = p[Wire.KeyClientTime];
                pong[Wire.KeyServerTime] = ServerTime;
                peer.Send(new WireMessage(Wire.Pong, 0, 0, 0, pong));
                break;
            case Wire.Operation:
                lock (gate)
                {
                    Operation(peer, m.Code, m.InvocId, p);
                }
                break;
        }
    }

    void Operation(Peer peer, byte opCode, short invocId, Hashtable p)
    {
        Hashtable result = new Hashtable();
        int returnCode = Wire.Ok;
        Room room = peer.Room;
        switch (opCode)
        {
            case Wire.OpJoin:
                string name = p[Wire.KeyGameId] as string;
                if (string.IsNullOrEmpty(name))
                {
                    result[Wire.KeyActorNr] = -1;
                    returnCode = Wire.ErrorBadParameters;
                    break;
                }
                LeaveRoom(peer);
                if (!rooms.TryGetValue(name, out room))
                {
                    room = new Room(name);
                    rooms[name] = room;
                }
                peer.Room = room;
                peer.ActorNr = ++room.LastActorNr;
                room.Actors[peer.ActorNr] = peer;
                room.ActorProperties[peer.ActorNr] = new Hashtable();

                // the event first: the joiner knows the actor list by the time it learns its actor number
                Hashtable joined = new Hashtable();
                joined[Wire.KeyActorNr] = peer.ActorNr;
                joined[Wire.KeyActorList] = room.ActorList();
                joined[Wire.KeyActorProperties] = room.ActorProperties[peer.ActorNr];
                SendEvent(room, null, Wire.EvJoin, joined);

                result[Wire.KeyActorNr] = peer.ActorNr;
                break;

            case Wire.OpLeave:
                if (room == null)
                {
                    returnCode = Wire.ErrorNotInRoom;
                }
                LeaveRoom(peer);
                break;

            case Wire.OpRaiseEvent:
                if (room != null && p[Wire.KeyCode] is byte)
                {
                    Hashtable ev = new Hashtable();
                    ev[Wire.KeyActorNr] = peer.ActorNr;
                    ev[Wire.KeyData] = p[Wire.KeyData];
                    SendEvent(room, peer, (byte)p[Wire.KeyCode], ev);
                }
                return;

            case Wire.OpGetProperties:
                if (room == null)
                {
                    returnCode = Wire.ErrorNotInRoom;
                    break;
                }
                Hashtable actors = new Hashtable();
                foreach (KeyValuePair<int, Hashtable> a in room.ActorProperties)
                {
                    actors[a.Key] = new Hashtable(a.Value);
                }
                result[Wire.KeyActorProperties] = actors;
                result[Wire.KeyGameProperties] = new Hashtable(room.GameProperties);
                break;

            case Wire.OpSetProperties:
                Hashtable props = p[Wire.KeyGameProperties] as Hashtable;
                if (room == null)
                {
                    returnCode = Wire.ErrorNotInRoom;
                    break;
                }
                if (props != null)
                {
                    foreach (DictionaryEntry e in props)
                    {
                        if (e.Value == null)
                        {
                            room.GameProperties.Remove(e.Key);
                        }
                        else
                        {
                            room.GameProperties[e.Key] = e.Value;
                        }
                    }
                    if (p[Wire.KeyBroadcast] is bool && (bool)p[Wire.KeyBroadcast])
                    {
                        Hashtable changed = new Hashtable();
                        changed[Wire.KeyActorNr] = peer.ActorNr;
                        changed[Wire.KeyGameProperties] = props;
                        SendEvent(room, peer, Wire.EvPropertiesChanged, changed);
                    }
                }
                break;

            default:
                returnCode = Wire.ErrorBadParameters;
                break;
        }
        Respond(peer, opCode, invocId, returnCode, result);
    }

    /// <summary>Takes the peer out of its room (under gate): the others get the leave event; an empty room goes.</summary>
    void LeaveRoom(Peer peer)
    {
        Room room = peer.Room;
        if (room == null)
        {
            return;
        }
        room.Actors.Remove(peer.ActorNr);
        room.ActorProperties.Remove(peer.ActorNr);
        peer.Room = null;
        if (room.Actors.Count == 0)
        {
            rooms.Remove(room.Name);
            return;
        }
        Hashtable left = new Hashtable();
        left[Wire.KeyActorNr] = peer.ActorNr;
        left[Wire.KeyActorList] = room.ActorList();
        SendEvent(room, null, Wire.EvLeave, left);
    }

    static void Respond(Peer peer, byte opCode, short invocId, int returnCode, Hashtable result)
    {
        peer.Send(new WireMessage(Wire.OperationResponse, opCode, invocId, returnCode, result));
    }

    /// <summary>Sends an event to every actor of the room but except (null: to all).</summary>
    static void SendEvent(Room room, Peer except, byte code, Hashtable ev)
    {
        byte[] frame = Wire.Encode(new WireMessage(Wire.Event, code, 0, 0, ev));
        foreach (Peer target in room.Actors.Values)
        {
            if (target != except)
            {
                target.Send(frame);
            }
        }
    }

    sealed class Room
    {
        public readonly string Name;
        public int LastActorNr;
        public readonly SortedDictionary<int, Peer> Actors = new SortedDictionary<int, Peer>();
        public readonly SortedDictionary<int, Hashtable> ActorProperties = new SortedDictionary<int, Hashtable>();
        public readonly Hashtable GameProperties = new Hashtable();

        public Room(string name)
        {
            Name = name;
        }

        public int[] ActorList()
        {
            int[] list = new int[Actors.Count];
            Actors.Keys.CopyTo(list, 0);
            return list;
        }
    }

    sealed class Peer
    {
        public readonly TcpClient Tcp;
        public readonly NetworkStream Stream;
        public int Id;
        public Room Room;
        public int ActorNr = -1;

        public Peer(TcpClient tcp)
        {
            Tcp = tcp;
            Stream = tcp.GetStream();
        }

        public void Send(WireMessage m)
        {
            Send(Wire.Encode(m));
        }

        public void Send(byte[] frame)
        {
            lock (this)
            {
                try
                {
                    Stream.Write(frame, 0, frame.Length);
                }
                catch (Exception)
                {
                    Tcp.Close();
                }
            }
        }
    }
}
