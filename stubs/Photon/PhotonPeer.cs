// Stand-in for the Photon client library's PhotonPeer: a connection to the room relay of stubs/GameServer
// over TCP on loopback, in our own framing (Wire.cs). A background thread connects and reads; everything it
// gets is queued, and the listener's callbacks run from Service() on the caller's thread.
// The server names written in the game's code are not resolved: every Connect goes to RelayAddress.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace ExitGames.Client.Photon
{
    /// <summary>
    /// Unlike the Photon client, which holds outgoing operations until Service() sends them, this
    /// class writes each operation frame to the socket at once from the calling thread, or keeps it
    /// in the pending list until the socket opens. Only what the background thread receives waits
    /// for Service().
    /// </summary>
    public class PhotonPeer
    {
        public enum PeerStateValue : byte
        {
            Disconnected = 0,
            Connecting = 1,
            /// <summary>
            /// Connected is 2 here, and there is no Disconnecting or InitializingApplication state.
            /// The Photon client's PeerStateValue numbers Connected 3, so a byte comparison with
            /// the library's value would not match here.
            /// </summary>
            Connected = 2
        }

        /// <summary>
        /// The type of PeerState: the callers compare it with PeerStateValue and with (byte) casts of it,
        /// and assign it to a PeerStateValue.
        /// </summary>
        public struct PeerStateWrapper
        {
            readonly PeerStateValue value;

            internal PeerStateWrapper(PeerStateValue value)
            {
                this.value = value;
            }

            public static implicit operator PeerStateValue(PeerStateWrapper state)
            {
                return state.value;
            }

            public static implicit operator byte(PeerStateWrapper state)
            {
                return (byte)state.value;
            }

            public override string ToString()
            {
                return value.ToString();
            }
        }

        public const string PhotonDemoServerUrlPort = "localhost:4530";

        /// <summary>
        /// The setting that points the game's server names at this machine: "host:port" of the room relay,
        /// used by every Connect whatever address it is given. Set by the host program; defaults to the
        /// environment variable PHOTON_RELAY. When empty, Connect goes to 127.0.0.1 with the port it was given.
        /// </summary>
        public static string RelayAddress = Environment.GetEnvironmentVariable("PHOTON_RELAY");

        const int PingInterval = 1000;
        const int ReceiveTimeout = 10000;

        readonly IPhotonPeerListener listener;
        ConcurrentQueue<Incoming> incoming = new ConcurrentQueue<Incoming>();
        Link link;
        PeerStateValue state = PeerStateValue.Disconnected;
        short lastInvocationId;
        int lastPingTick;
        bool pingUnanswered;
        int unansweredPingTick;
        bool timeSynced;
        int serverTimeOffset;
        int roundTripTime;
        int bytesIn;
        int bytesOut;
        ushort peerId;

        public DebugLevel DebugOut = DebugLevel.ERROR;

        /// <summary>useTcp is not read: the relay is always reached over TCP.</summary>
        public PhotonPeer(IPhotonPeerListener listener, bool useTcp)
        {
            this.listener = listener;
        }

        public PeerStateWrapper PeerState
        {
            get { return new PeerStateWrapper(state); }
        }

        public int RoundTripTime
        {
            get { return roundTripTime; }
        }

        /// <summary>The relay's millisecond clock (0 until the first connection).</summary>
        public int ServerTimeInMilliSeconds
        {
            get { return timeSynced ? unchecked(Environment.TickCount + serverTimeOffset) : 0; }
        }

        public int BytesIn
        {
            get { return Volatile.Read(ref bytesIn); }
        }

        public int BytesOut
        {
            get { return Volatile.Read(ref bytesOut); }
        }

        public ushort PeerID
        {
            get { return peerId; }
        }

        /// <summary>Starts connecting; the result arrives as PeerStatusCallback(Connect or ExceptionOnConnect) in Service().</summary>
        public virtual bool Connect(string serverAddress, string appId)
        {
            if (state != PeerStateValue.Disconnected)
            {
                return false;
            }
            string target = string.IsNullOrEmpty(RelayAddress) ? "127.0.0.1:" + PortOf(serverAddress) : RelayAddress;
            int colon = target.LastIndexOf(':');
            int port;
            if (colon <= 0 || !int.TryParse(target.Substring(colon + 1), out port) || port <= 0 || port > 65535)
            {
                return false;
            }
            string host = target.Substring(0, colon);

            incoming = new ConcurrentQueue<Incoming>();
            Link l = new Link();
            System.Collections.Hashtable init = new System.Collections.Hashtable();
            init[Wire.KeyAppId] = appId ?? string.Empty;
            init[Wire.KeyClientTime] = Environment.TickCount;
            l.Pending.Add(Wire.Encode(new WireMessage(Wire.Init, 0, 0, 0, init)));
            link = l;
            state = PeerStateValue.Connecting;
            lastPingTick = Environment.TickCount;
            pingUnanswered = false;
            Thread thread = new Thread(() => Run(l, host, port));
            thread.IsBackground = true;
            thread.Name = "PhotonPeer " + target;
            thread.Start();
            return true;
        }

        static string PortOf(string address)
        {
            int colon = address == null ? -1 : address.LastIndexOf(':');
            return colon < 0 ? string.Empty : address.Substring(colon + 1);
        }

        /// <summary>Closes the connection at once: the state is Disconnected when this returns.</summary>
        public virtual void Disconnect()
        {
            // No PeerStatusCallback(Disconnect) follows, unlike the Photon client, which reports a
            // requested disconnect through a status callback from Service(). Here the link is
            // dropped at once, and anything still queued for it is never dispatched.
            Close();
        }

        /// <summary>Stops the connection's thread (it ends when its socket is closed).</summary>
        public virtual void StopThread()
        {
            Close();
        }

        /// <summary>Sends a ping now and then, and calls the listener for everything received since the last call.</summary>
        public virtual void Service()
        {
            Link l = link;
            if (l != null && state == PeerStateValue.Connecting && Environment.TickCount - lastPingTick > ReceiveTimeout)
            {
                Fail(l, StatusCode.ExceptionOnConnect, "no answer from the server for " + ReceiveTimeout + " ms");
            }
            if (l != null && state == PeerStateValue.Connected)
            {
                int now = Environment.TickCount;
                if (pingUnanswered && Volatile.Read(ref l.LastReceiveTick) - unansweredPingTick >= 0)
                {
                    pingUnanswered = false;
                }
                if (pingUnanswered && now - unansweredPingTick > ReceiveTimeout)
                {
                    Fail(l, StatusCode.TimeoutDisconnect, "no answer from the server for " + ReceiveTimeout + " ms");
                }
                else if (now - lastPingTick >= PingInterval)
                {
                    lastPingTick = now;
                    System.Collections.Hashtable ping = new System.Collections.Hashtable();
                    ping[Wire.KeyClientTime] = now;
                    Send(l, new WireMessage(Wire.Ping, 0, 0, 0, ping));
                    if (!pingUnanswered)
                    {
                        pingUnanswered = true;
                        unansweredPingTick = now;
                    }
                }
            }

            Incoming item;
            while (link != null && incoming.TryDequeue(out item))
            {
                if (item.Link == link)
                {
                    Dispatch(item);
                }
            }
        }

        /// <summary>Sends an operation to the relay; returns its invocation id (-1 when not connected).</summary>
        protected short SendOperation(byte opCode, System.Collections.Hashtable parameters)
        {
            Link l = link;
            if (l == null)
            {
                return -1;
            }
            lastInvocationId = lastInvocationId == short.MaxValue ? (short)1 : (short)(lastInvocationId + 1);
            Send(l, new WireMessage(Wire.Operation, opCode, lastInvocationId, 0, parameters));
            return lastInvocationId;
        }

        void Dispatch(Incoming item)
        {
            if (item.Message == null)
            {
                if (item.Text != null && DebugOut != DebugLevel.OFF && item.Level <= DebugOut)
                {
                    listener.DebugReturn(item.Level, item.Text);
                }
                if (item.Status != StatusCode.Ok)
                {
                    Close();
                    listener.PeerStatusCallback(item.Status);
                }
                return;
            }
            WireMessage m = item.Message;
            switch (m.Kind)
            {
                case Wire.InitResponse:
                    peerId = (ushort)(int)m.Params[Wire.KeyPeerId];
                    SyncTime(m.Params, item.Tick);
                    state = PeerStateValue.Connected;
                    listener.PeerStatusCallback(StatusCode.Connect);
                    break;
                case Wire.Pong:
                    SyncTime(m.Params, item.Tick);
                    break;
                case Wire.OperationResponse:
                    listener.OperationResult(m.Code, m.ReturnCode, m.Params ?? new System.Collections.Hashtable(), m.InvocId);
                    break;
                case Wire.Event:
                    listener.EventAction(m.Code, m.Params ?? new System.Collections.Hashtable());
                    break;
            }
        }

        /// <summary>Round trip and server clock from an answer that arrived at the given tick.</summary>
        void SyncTime(System.Collections.Hashtable p, int receivedTick)
        {
            int rtt = Math.Max(0, receivedTick - (int)p[Wire.KeyClientTime]);
            roundTripTime = timeSynced ? (roundTripTime * 3 + rtt) / 4 : rtt;
            serverTimeOffset = unchecked((int)p[Wire.KeyServerTime] + rtt / 2 - receivedTick);
            timeSynced = true;
        }

        void Close()
        {
            Link l = link;
            link = null;
            state = PeerStateValue.Disconnected;
            if (l != null)
            {
                l.Close();
            }
        }

        void Send(Link l, WireMessage message)
        {
            byte[] frame = Wire.Encode(message);
            lock (l.SendLock)
            {
                if (l.Stream == null)
                {
                    l.Pending.Add(frame);
                    return;
                }
                try
                {
                    l.Stream.Write(frame, 0, frame.Length);
                    Interlocked.Add(ref bytesOut, frame.Length);
                }
                catch (Exception ex)
                {
                    Fail(l, StatusCode.Exception, "send failed: " + ex.Message);
                }
            }
        }

        /// <summary>Queues the end of a connection (once) for the next Service() call.</summary>
        void Fail(Link l, StatusCode status, string text)
        {
            if (l.Closed || Interlocked.Exchange(ref l.Failed, 1) != 0)
            {
                return;
            }
            incoming.Enqueue(new Incoming(l, null, status, DebugLevel.ERROR, text, Environment.TickCount));
        }

        void Run(Link l, string host, int port)
        {
            try
            {
                IPAddress address;
                if (!IPAddress.TryParse(host, out address))
                {
                    address = Dns.GetHostAddresses(host)[0];
                }
                l.Tcp.NoDelay = true;
                l.Tcp.Connect(address, port);
                lock (l.SendLock)
                {
                    if (l.Closed)
                    {
                        return;
                    }
                    l.Stream = l.Tcp.GetStream();
                    foreach (byte[] frame in l.Pending)
                    {
                        l.Stream.Write(frame, 0, frame.Length);
                        Interlocked.Add(ref bytesOut, frame.Length);
                    }
                    l.Pending.Clear();
                }
            }
            catch (Exception ex)
            {
                Fail(l, StatusCode.ExceptionOnConnect, "could not connect to " + host + ":" + port + ": " + ex.Message);
                return;
            }

            try
            {
                while (true)
                {
                    int frameBytes;
                    WireMessage m = Wire.Read(l.Stream, out frameBytes);
                    if (m == null)
                    {
                        break;
                    }
                    int tick = Environment.TickCount;
                    Interlocked.Add(ref bytesIn, frameBytes);
                    Volatile.Write(ref l.LastReceiveTick, tick);
                    incoming.Enqueue(new Incoming(l, m, StatusCode.Ok, DebugLevel.INFO, null, tick));
                }
                Fail(l, StatusCode.DisconnectByServer, "the server closed the connection");
            }
            catch (Exception ex)
            {
                Fail(l, StatusCode.DisconnectByServer, "connection lost: " + ex.Message);
            }
        }

        sealed class Link
        {
            public readonly TcpClient Tcp = new TcpClient(AddressFamily.InterNetwork);
            public readonly object SendLock = new object();
            public readonly List<byte[]> Pending = new List<byte[]>();
            public NetworkStream Stream;
            public volatile bool Closed;
            public int Failed;
            public int LastReceiveTick = Environment.TickCount;

            public void Close()
            {
                Closed = true;
                try
                {
                    Tcp.Close();
                }
                catch (Exception)
                {
                }
            }
        }

        sealed class Incoming
        {
            public readonly Link Link;
            public readonly WireMessage Message;
            public readonly StatusCode Status;
            public readonly DebugLevel Level;
            public readonly string Text;
            public readonly int Tick;

            public Incoming(Link link, WireMessage message, StatusCode status, DebugLevel level, string text, int tick)
            {
                Tick = tick;
                Link = link;
                Message = message;
                Status = status;
                Level = level;
                Text = text;
            }
        }
    }
}
