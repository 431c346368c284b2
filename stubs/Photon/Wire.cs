// Stand-in for the Photon network protocol: the framing spoken between the Photon client replacement
// (stubs/Photon) and the room relay (stubs/GameServer/RoomRelay.cs). Our own format, not Photon's.
// Both projects compile this one file (GameServer.csproj: <Compile Include="../Photon/Wire.cs" />).
//
// Frame: int32 length (little-endian) + body. Body: byte kind, byte code, int16 invocation id,
// int32 return code, then one tagged value (a Hashtable of parameters, or null).
// Tagged value: byte tag + body. Tags: 0 null, 1 byte, 2 short, 3 int, 4 long, 5 float, 6 double,
// 7 bool, 8 string (int32 byte count, -1 = null, UTF-8), 9 byte[] and 10 int[] (int32 count, -1 = null),
// 11 Hashtable (int32 count + tagged key/value pairs), 12 object[] (int32 count + tagged items),
// 13 other one-dimensional array (element tag, int32 count, untagged element bodies).
using System;
using System.Collections;
using System.IO;
using System.Text;

namespace ExitGames.Client.Photon
{
    internal sealed class WireMessage
    {
        public byte Kind;
        public byte Code;
        public short InvocId;
        public int ReturnCode;
        public System.Collections.Hashtable Params;

        public WireMessage(byte kind, byte code, short invocId, int returnCode, System.Collections.Hashtable parameters)
        {
            Kind = kind;
            Code = code;
            InvocId = invocId;
            ReturnCode = returnCode;
            Params = parameters;
        }
    }

    internal static class Wire
    {
        // message kinds
        public const byte Init = 1;              // client -> relay: AppId, ClientTime
        public const byte InitResponse = 2;      // relay -> client: PeerId, ClientTime, ServerTime
        public const byte Operation = 3;         // client -> relay: Code = operation code
        public const byte OperationResponse = 4; // relay -> client: Code = operation code, ReturnCode
        public const byte Event = 5;             // relay -> client: Code = event code
        public const byte Ping = 6;              // client -> relay: ClientTime
        public const byte Pong = 7;              // relay -> client: ClientTime, ServerTime

        // operation codes (LiteOpCode)
        public const byte OpJoin = 90;
        public const byte OpLeave = 91;
        public const byte OpRaiseEvent = 92;
        public const byte OpGetProperties = 93;
        public const byte OpSetProperties = 94;

        // event codes (LiteEventCode); the game uses 110-114 for its own events
        public const byte EvJoin = 90;
        public const byte EvLeave = 91;
        public const byte EvPropertiesChanged = 92;

        // parameter keys (LiteOpKey / LiteEventKey); 9, 14 and 15 are fixed by the game's code
        public const byte KeyActorNr = 9;
        public const byte KeyGameId = 10;
        public const byte KeyActorList = 11;
        public const byte KeyData = 12;
        public const byte KeyCode = 13;
        public const byte KeyActorProperties = 14;
        public const byte KeyGameProperties = 15;
        public const byte KeyBroadcast = 16;
        public const byte KeyAppId = 17;
        public const byte KeyPeerId = 18;
        public const byte KeyClientTime = 19;
        public const byte KeyServerTime = 20;

        // return codes of operation responses
        public const int Ok = 0;
        public const int ErrorNotInRoom = -1;
        public const int ErrorBadParameters = -2;

        public const int MaxFrame = 64 * 1024 * 1024;

        public static byte[] Encode(WireMessage m)
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            w.Write(0);
            w.Write(m.Kind);
            w.Write(m.Code);
            w.Write(m.InvocId);
            w.Write(m.ReturnCode);
            WriteValue(w, m.Params);
            w.Flush();
            byte[] frame = ms.ToArray();
            BitConverter.TryWriteBytes(new Span<byte>(frame, 0, 4), frame.Length - 4);
            if (!BitConverter.IsLittleEndian) Array.Reverse(frame, 0, 4);
            return frame;
        }

        /// <summary>Reads one frame; null at a clean end of stream. frameBytes counts the bytes read.</summary>
        public static WireMessage Read(Stream s, out int frameBytes)
        {
            frameBytes = 0;
            byte[] head = new byte[4];
            if (!ReadFully(s, head, true)) return null;
            int length = head[0] | head[1] << 8 | head[2] << 16 | head[3] << 24;
            if (length < 8 || length > MaxFrame) throw new InvalidDataException("bad frame length " + length);
            byte[] body = new byte[length];
            ReadFully(s, body, false);
            frameBytes = 4 + length;
            BinaryReader r = new BinaryReader(new MemoryStream(body));
            byte kind = r.ReadByte();
            byte code = r.ReadByte();
            short invocId = r.ReadInt16();
            int returnCode = r.ReadInt32();
            System.Collections.Hashtable parameters = ReadValue(r) as System.Collections.Hashtable;
            return new WireMessage(kind, code, invocId, returnCode, parameters);
        }

        static bool ReadFully(Stream s, byte[] buffer, bool endAllowed)
        {
            int done = 0;
            while (done < buffer.Length)
            {
                int n = s.Read(buffer, done, buffer.Length - done);
                if (n <= 0)
                {
                    if (done == 0 && endAllowed) return false;
                    throw new EndOfStreamException("connection closed inside a frame");
                }
                done += n;
            }
            return true;
        }

        static byte TagOf(Type t)
        {
            if (t == typeof(byte)) return 1;
            if (t == typeof(short)) return 2;
            if (t == typeof(int)) return 3;
            if (t == typeof(long)) return 4;
            if (t == typeof(float)) return 5;
            if (t == typeof(double)) return 6;
            if (t == typeof(bool)) return 7;
            if (t == typeof(string)) return 8;
            if (t == typeof(byte[])) return 9;
            if (t == typeof(int[])) return 10;
            if (typeof(System.Collections.Hashtable).IsAssignableFrom(t)) return 11;
            if (t == typeof(object[])) return 12;
            if (t.IsArray && t.GetArrayRank() == 1 && ElementTag(t.GetElementType()) != 0) return 13;
            throw new ArgumentException("type not supported on the wire: " + t);
        }

        static byte ElementTag(Type t)
        {
            if (t.IsArray && t != typeof(byte[]) && t != typeof(int[])) return 0;
            try { return TagOf(t); } catch (ArgumentException) { return 0; }
        }

        static Type TypeOf(byte tag)
        {
            switch (tag)
            {
                case 1: return typeof(byte);
                case 2: return typeof(short);
                case 3: return typeof(int);
                case 4: return typeof(long);
                case 5: return typeof(float);
                case 6: return typeof(double);
                case 7: return typeof(bool);
                case 8: return typeof(string);
                case 9: return typeof(byte[]);
                case 10: return typeof(int[]);
                case 11: return typeof(System.Collections.Hashtable);
                case 12: return typeof(object[]);
            }
            throw new InvalidDataException("bad element tag " + tag);
        }

        public static void WriteValue(BinaryWriter w, object value)
        {
            if (value == null)
            {
                w.Write((byte)0);
                return;
            }
            byte tag = TagOf(value.GetType());
            w.Write(tag);
            WriteBody(w, tag, value);
        }

        static void WriteBody(BinaryWriter w, byte tag, object value)
        {
            switch (tag)
            {
                case 1: w.Write((byte)value); break;
                case 2: w.Write((short)value); break;
                case 3: w.Write((int)value); break;
                case 4: w.Write((long)value); break;
                case 5: w.Write((float)value); break;
                case 6: w.Write((double)value); break;
                case 7: w.Write((bool)value); break;
                case 8:
                    if (value == null) { w.Write(-1); break; }
                    byte[] utf8 = Encoding.UTF8.GetBytes((string)value);
                    w.Write(utf8.Length);
                    w.Write(utf8);
                    break;
                case 9:
                    if (value == null) { w.Write(-1); break; }
                    w.Write(((byte[])value).Length);
                    w.Write((byte[])value);
                    break;
                case 10:
                    if (value == null) { w.Write(-1); break; }
                    w.Write(((int[])value).Length);
                    foreach (int i in (int[])value) w.Write(i);
                    break;
                case 11:
                    if (value == null) { w.Write(-1); break; }
                    System.Collections.Hashtable h = (System.Collections.Hashtable)value;
                    w.Write(h.Count);
                    foreach (DictionaryEntry e in h)
                    {
                        WriteValue(w, e.Key);
                        WriteValue(w, e.Value);
                    }
                    break;
                case 12:
                    if (value == null) { w.Write(-1); break; }
                    w.Write(((object[])value).Length);
                    foreach (object o in (object[])value) WriteValue(w, o);
                    break;
                case 13:
                    Array a = (Array)value;
                    byte elementTag = ElementTag(a.GetType().GetElementType());
                    w.Write(elementTag);
                    w.Write(a.Length);
                    foreach (object o in a) WriteBody(w, elementTag, o);
                    break;
            }
        }

        public static object ReadValue(BinaryReader r)
        {
            byte tag = r.ReadByte();
            if (tag == 0) return null;
            return ReadBody(r, tag);
        }

        static object ReadBody(BinaryReader r, byte tag)
        {
            int n;
            switch (tag)
            {
                case 1: return r.ReadByte();
                case 2: return r.ReadInt16();
                case 3: return r.ReadInt32();
                case 4: return r.ReadInt64();
                case 5: return r.ReadSingle();
                case 6: return r.ReadDouble();
                case 7: return r.ReadBoolean();
                case 8:
                    n = r.ReadInt32();
                    if (n < 0) return null;
                    return Encoding.UTF8.GetString(r.ReadBytes(n));
                case 9:
                    n = r.ReadInt32();
                    if (n < 0) return null;
                    return r.ReadBytes(n);
                case 10:
                    n = r.ReadInt32();
                    if (n < 0) return null;
                    int[] ints = new int[n];
                    for (int i = 0; i < n; i++) ints[i] = r.ReadInt32();
                    return ints;
                case 11:
                    n = r.ReadInt32();
                    if (n < 0) return null;
                    System.Collections.Hashtable h = new System.Collections.Hashtable();
                    for (int i = 0; i < n; i++)
                    {
                        object key = ReadValue(r);
                        h[key] = ReadValue(r);
                    }
                    return h;
                case 12:
                    n = r.ReadInt32();
                    if (n < 0) return null;
                    object[] objects = new object[n];
                    for (int i = 0; i < n; i++) objects[i] = ReadValue(r);
                    return objects;
                case 13:
                    byte elementTag = r.ReadByte();
                    n = r.ReadInt32();
                    Array a = Array.CreateInstance(TypeOf(elementTag), n);
                    for (int i = 0; i < n; i++) a.SetValue(ReadBody(r, elementTag), i);
                    return a;
            }
            throw new InvalidDataException("bad value tag " + tag);
        }
    }
}
