/*
 * Wraps either a Unity networking BitStream or a MemoryStream with a BinaryReader or BinaryWriter
 * behind ref-based Serialize overloads, so one call writes a value when writing and overwrites it
 * when reading. Each overload forwards to the Unity stream when bitStream is set; otherwise it
 * uses the direction fixed at construction. Strings, byte arrays, object arrays, map items and
 * network instances are built from the primitive overloads. Object arrays tag each element with a
 * type byte and can swap known strings for short ids from a static table, which
 * InitializeStringTable must build identically on both ends first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;



public class BitStreamEx
{
    // We use another BitStream only if we are using unity networking
    BitStream bitStream = null;

    // We use a memory string for seriaization with serializers other than Unity
    MemoryStream ms = null;
    /// <summary>
    /// Only one of br and bw is created, chosen by the writing flag, so a custom stream either
    /// reads or writes for its whole life.
    /// </summary>
    BinaryReader br = null;
    BinaryWriter bw = null;
    /// <summary>
    /// Direction of a custom stream; ignored when bitStream is set, where the Unity stream reports
    /// its own direction.
    /// </summary>
    bool writing = false;

    /// <summary>
    /// A mismatch with NetworkEx.Type is only logged; the wrapper is still built around the given
    /// stream.
    /// </summary>
    public BitStreamEx (BitStream bs)
    {
        if (NetworkEx.Type != NetType.Unity)
            DebugEx.LogError ("Creating a BitStreamEx from a BitStream while not using Unity Networking");

        bitStream = bs;
    }

    /// <summary>
    /// The buffer starts empty, so a reading instance needs Data set before any Serialize call.
    /// </summary>
    public BitStreamEx (bool writing)
    {
        if (NetworkEx.Type == NetType.Unity)
            DebugEx.LogError ("Creating a custom BitStreamEx using Unity Networking");

        this.writing = writing;
        ms = new MemoryStream ();

        if (writing)
            bw = new BinaryWriter (ms);
        else
            br = new BinaryReader (ms);
    }

    public long Length
    {
        get
        {
            if (bitStream != null)
            {
                DebugEx.LogError ("BitStream Length not available");
                return 0;
            }

            // Counts bytes written so far, or the whole size of the data being read, whatever the
            // read position.
            return ms.Length;
        }
    }

    public byte [] Bytes
    {
        get
        {
            if (bitStream != null)
            {
                DebugEx.LogError ("BitStream Bytes not available");
                return null;
            }

            // Rewinding moves the shared position back to the start, so a later Serialize call
            // reads or writes from the first byte again; ToArray copies the whole buffer either
            // way.
            ms.Seek (0, SeekOrigin.Begin);
            return ms.ToArray ();
        }
    }

    public bool isReading
    {
        get
        {
            // On the custom path isReading and isWriting are always exact opposites.
            if (bitStream != null)
                return bitStream.isReading;
            else
                return !writing;
        }
    }

    public bool isWriting
    {
        get
        {
            if (bitStream != null)
                return bitStream.isWriting;
            else
                return writing;
        }
    }

    public void Serialize (ref bool value)
    {
        if (bitStream != null)
        {
            bitStream.Serialize (ref value);
            return;
        }

        // BinaryWriter stores a bool as one byte.
        if (writing)
            bw.Write (value);
        else
            value = br.ReadBoolean ();
    }

    public void Serialize (ref char value)
    {
        if (bitStream != null)
        {
            bitStream.Serialize (ref value);
            return;
        }

        // BinaryWriter encodes chars as UTF-8 by default, so values up to 127 take one byte and
        // larger ones more; ReadChar decodes the same way.
        if (writing)
            bw.Write (value);
        else
            value = br.ReadChar ();
    }

    public void Serialize (ref byte value)
    {
        // Bytes travel as chars, so on the custom path 0 to 127 take one byte and 128 to 255 take
        // two; the narrowing cast after the call restores the byte.
        char aux = (char)value;
        Serialize (ref aux);
        value = (byte)aux;
    }

    public void Serialize (ref float value)
    {
        if (bitStream != null)
        {
            bitStream.Serialize (ref value);
            return;
        }

        if (writing)
            bw.Write (value);
        else
            value = br.ReadSingle ();
    }

    public void Serialize (ref double value)
    {
        if (bitStream != null)
        {
            // The value is left as the caller passed it in, in both directions.
            DebugEx.LogError ("Unity BitStream cannot serialize double type");
            return;
        }

        if (writing)
            bw.Write (value);
        else
            value = br.ReadDouble ();
    }

    public void Serialize (ref int value)
    {
        if (bitStream != null)
        {
            bitStream.Serialize (ref value);
            return;
        }

        if (writing)
            bw.Write (value);
        else
            value = br.ReadInt32 ();
    }

    public void Serialize (ref NetworkPlayerEx value)
    {
        if (bitStream != null)
        {
            NetworkPlayer np = value.np;
            bitStream.Serialize (ref np);
            value.np = np;
            return;
        }

        // The custom path carries only actorNr as a four-byte int; other members of value are left
        // as they were when reading.
        if (writing)
            bw.Write (value.actorNr);
        else
            value.actorNr = br.ReadInt32 ();
    }

    public void Serialize (ref NetworkViewIDEx value)
    {
        if (bitStream != null)
        {
            NetworkViewID nvid = value.nvid;
            bitStream.Serialize (ref nvid);
            value.nvid = nvid;
            return;
        }

        // Two four-byte ints, ownerID then customID; reader and writer must use this order.
        if (writing)
        {
            bw.Write (value.ownerID);
            bw.Write (value.customID);
        }
        else
        {
            value.ownerID = br.ReadInt32 ();
            value.customID = br.ReadInt32 ();
        }
    }

    public void Serialize (ref Quaternion value)
    {
        if (bitStream != null)
        {
            bitStream.Serialize (ref value);
            return;
        }

        // Four floats of four bytes each, 16 bytes per quaternion.
        if (writing)
        {
            bw.Write (value.x);
            bw.Write (value.y);
            bw.Write (value.z);
            bw.Write (value.w);
        }
        else
        {
            value.x = br.ReadSingle ();
            value.y = br.ReadSingle ();
            value.z = br.ReadSingle ();
            value.w = br.ReadSingle ();
        }
    }

    public void Serialize (ref short value)
    {
        if (bitStream != null)
        {
            bitStream.Serialize (ref value);
            return;
        }

        if (writing)
            bw.Write (value);
        else
            value = br.ReadInt16 ();
    }

    public void Serialize (ref Vector3 value)
    {
        if (bitStream != null)
        {
            bitStream.Serialize (ref value);
            return;
        }

        if (writing)
        {
            // Three floats, 12 bytes per vector.
            bw.Write (value.x);
            bw.Write (value.y);
            bw.Write (value.z);
        }
        else
        {
            value.x = br.ReadSingle ();
            value.y = br.ReadSingle ();
            value.z = br.ReadSingle ();
        }
    }

    public static void SerializeString (BitStream stream, ref string text)
    {
        // Builds a temporary wrapper per call around a Unity stream, so it belongs to Unity
        // networking mode.
        BitStreamEx bs = new BitStreamEx (stream);
        bs.Serialize (ref text);
    }

    public void Serialize (ref string text)
    {
        int length;
        char c = '\0';

        // Layout is an int length then that many chars, for example "ab" gives a length of 2 and
        // two one-byte chars, six bytes on the custom path. A null string goes out as length 0 and
        // so reads back as an empty string, not null.
        if (isWriting)
        {
            length = text != null ? text.Length : 0;
            Serialize (ref length);

            for (int i = 0; i < length; ++i)
            {
                c = text [i];
                Serialize (ref c);
            }
        }
        else if (isReading)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder ();

            length = 0;
            Serialize (ref length);
            // Rejects a negative or oversized length before the loop allocates or reads anything.
            ValidateReadLength (length);

            for (int i = 0; i < length; ++i)
            {
                Serialize (ref c);
                sb.Append (c);
            }

            text = sb.ToString ();
        }
    }

    struct StringID
    {
        /// <summary>
        /// Index into STRING_TABLE_ALL, sent as a two-byte Int16 instead of the text.
        /// </summary>
        public Int16 id;

        public string String
        {
            get
            {
                try
                {
                    // An id outside the current table makes the List indexer throw; the exception
                    // is logged and the string becomes empty.
                    return STRING_TABLE_ALL [id];
                }
                catch (Exception ex)
                {
                    DebugEx.LogError ("StringID exception: " + ex);
                    return string.Empty;
                }
            }
        }
    }

    void Serialize (ref StringID value)
    {
        Int16 aux = value.id;
        Serialize (ref aux);
        value.id = aux;
    }

    // Each element read takes at least one byte, so a length cannot exceed what is left in the stream
    void ValidateReadLength (int length)
    {
        // On the Unity path ms is null, so only negative lengths are rejected; on the custom path
        // a length of 10 with 4 bytes left throws EndOfStreamException.
        if (length < 0 || (ms != null && length > ms.Length - ms.Position))
            throw new EndOfStreamException ("Invalid length read from stream: " + length);
    }

    public void Serialize (MemoryStream ms)
    {
        // Copies a whole stream as an int length plus one char per byte. The parameter hides the
        // ms field and is rewound first, so writing sends all of it and reading writes the
        // received bytes into it from offset 0 onward.
        int length;
        char c = '\0';
        ms.Seek (0, SeekOrigin.Begin);

        if (isWriting)
        {
            length = (int) ms.Length;
            Serialize (ref length);

            for (int i = 0; i < length; ++i)
            {
                c = (char)ms.ReadByte ();
                Serialize (ref c);
            }
        }
        else if (isReading)
        {
            length = 0;
            Serialize (ref length);
            // This checks the wrapper's own buffer, not the target stream.
            ValidateReadLength (length);

            for (int i = 0; i < length; ++i)
            {
                Serialize (ref c);
                ms.WriteByte ((byte)c);
            }
        }
    }

    public void Serialize (ref byte [] bytes)
    {
        int length;
        char c = '\0';

        if (isWriting)
        {
            // The same length-then-chars layout as strings; bytes must be non-null when writing.
            length = bytes.Length;
            Serialize (ref length);

            for (int i = 0; i < length; ++i)
            {
                c = (char)bytes [i];
                Serialize (ref c);
            }
        }
        else if (isReading)
        {
            length = 0;
            Serialize (ref length);
            ValidateReadLength (length);
            // Reading allocates a new array, replacing whatever bytes referred to.
            bytes = new byte [length];

            for (int i = 0; i < length; ++i)
            {
                Serialize (ref c);
                bytes [i] = (byte) c;
            }
        }
    }

    //---------------------------------------------
    public void SerializeAsChar (ref float f, float min, float max)
    {
        // Packs f into one char over the range min to max, so precision drops to 256 steps; both
        // ends must pass the same min and max.
        if (isWriting)
        {
            char c = FloatToChar (f, min, max);
            Serialize (ref c);
        }
        else if (isReading)
        {
            char c = '\0';
            Serialize (ref c);
            f = CharToFloat (c, min, max);
        }
    }

    public static char FloatToChar (float f, float min, float max)
    {
        // An out-of-range value is only warned about, then clamped to the range.
        if (f < min || f > max)
            DebugEx.LogWarning ("Float is out of range: " + f + " min: " + min + " max: " + max);

        float range = max - min;
        float offset = f - min;

        // For min 0, max 10 and f 5: offset 5, 5 * 255 / 10 = 127.5, truncated to 127.
        return (char)(ushort)(Mathf.Clamp (offset, 0.0f, range) * 255 / range);
    }

    public static float CharToFloat (char c, float min, float max)
    {
        int uc = c;

        if (uc < 0)
            uc += 128;

        float range = max - min;
        // Decoding divides by 256, so 127 with range 0 to 10 gives 127 / 256 * 10, about 4.96,
        // near but not equal to the 5 that was encoded.
        return uc / 256.0f * range + min;
    }

    public static void Test (string text, float f, float min, float max)
    {
        // Logs one round trip, printing the char as a byte, to show the quantization error for
        // given inputs.
        char c = FloatToChar (f, min, max);
        float f2 = CharToFloat (c, min, max);

        DebugEx.Log (text + " f: " + f + " min: " + min + " max: " + max + " c: " + (byte)c + " f2: " + f2);
    }

    //---------------------------------------------

    public void SerializeAsCharMax1 (ref float f)
    {
        // Maps -1 to 1 onto 0 to 254 around 127, for example 0.5 gives 190.5, truncated to 190;
        // when reading, this encoded value is replaced by the one read.
        char c = (char)(ushort)(Mathf.Clamp (f, -1.0f, 1.0f) * 127 + 127);
        Serialize (ref c);

        // Only a read decodes, so the writer's f keeps its exact value; 190 decodes to 63 / 127,
        // about 0.496.
        if (isReading)
            f = ((float)(c - 127)) / 127.0f;
    }

    public void SerializeAsCharsMax1 (ref Vector3 v)
    {
        SerializeAsCharMax1 (ref v.x);
        SerializeAsCharMax1 (ref v.y);
        SerializeAsCharMax1 (ref v.z);
    }

    public void SerializeAsChars (ref Quaternion q)
    {
        // Each component is packed on its own and the result is not renormalized, so a read
        // quaternion may be slightly off unit length.
        SerializeAsCharMax1 (ref q.x);
        SerializeAsCharMax1 (ref q.y);
        SerializeAsCharMax1 (ref q.z);
        SerializeAsCharMax1 (ref q.w);
    }

    public void SerializeAsChars (Transform t)
    {
        // Position goes at full float precision and rotation at one char per component; values are
        // assigned back in both directions, and when writing they are the ones just taken from the
        // transform.
        Vector3 p = t.position;
        Serialize (ref p);
        t.position = p;

        Quaternion q = t.rotation;
        SerializeAsChars (ref q);
        t.rotation = q;
    }

    //---------------------------------------------

    public static void Serialize (BitStream stream, ref NetInstance ni)
    {
        // Wraps the Unity stream per call, like SerializeString.
        BitStreamEx bs = new BitStreamEx (stream);
        bs.Serialize (ref ni);
    }

    public void Serialize (ref NetInstance ni)
    {
        // Only the view id goes over the wire; a missing instance sends
        // NetworkViewIDEx.unassigned.
        NetworkViewIDEx sendViewID = ni ? ni.viewID : NetworkViewIDEx.unassigned;
        Serialize (ref sendViewID);

        // When writing, sendViewID still equals ni.viewID, so the lookup runs only when ni is
        // null; on read it replaces ni whenever the received id differs.
        if (ni == null || sendViewID != ni.viewID)
            ni = NetInstance.Find (sendViewID);
    }

    public void Serialize (ref MapItem mi)
    {
        Vector3 position = Vector3.zero;
        // 100 marks no item; the position and the marker byte are both always serialized, so the
        // layout is the same with or without an item.
        byte b = 100;

        if (isWriting && mi)
        {
            position = mi.CellPosition;
            // The layer is narrowed to a byte, so only values 0 to 255 survive.
            b = (byte)mi.layer;
        }

        Serialize (ref position);
        Serialize (ref b);

        if (isReading)
        {
            if (b == 100)
                mi = null;
            else
                mi = Map.GetAtCell (position, (MapLayer)b);
        }
    }

    //---------------------------------------------

    struct StringCount
    {
        public string s;
        public int count;
    }

    /// <summary>
    /// Development-only tally of each string passed through object-array serialization in either
    /// direction; nothing here clears it.
    /// </summary>
    static Dictionary<string, int> stringUseCount = new Dictionary<string, int> ();

    static void AddStringCount (string s)
    {
        if (!Game.DevMode)
            return;

        if (stringUseCount.ContainsKey (s))
            stringUseCount [s]++;
        else
            stringUseCount.Add (s, 1);
    }

    public static void LogStringCount ()
    {
        List<StringCount> scList = new List<StringCount> ();

        foreach (KeyValuePair<string, int> pair in stringUseCount)
        {
            StringCount sc = new StringCount ();
            sc.s = pair.Key;
            sc.count = pair.Value;
            scList.Add (sc);
        }

        // Ascending order puts the most used strings at the end of the log.
        scList.Sort (StringCountComparison);

        DebugEx.Log ("LogStringCount: " + scList.Count);

        foreach (StringCount sc in scList)
            DebugEx.Log (sc.count + " " + sc.s);
    }

    /// <summary>
    /// Orders by count only, so strings with equal counts have no fixed order.
    /// </summary>
    static int StringCountComparison (StringCount sc1, StringCount sc2)
    {
        if (sc1.count < sc2.count)
            return -1;
        else if (sc1.count > sc2.count)
            return 1;
        else
            return 0;
    }

    //---------------------------------------------
    // Using others strings

    static bool USE_STRING_TABLE = true;

    /// <summary>
    /// Strings appended after the asset names; their index in the combined table, not here, sets
    /// their id.
    /// </summary>
    static string [] STRING_TABLE_CUSTOM = new string []
    {
        // Custom strings

        "startHitpoints=20.000;savedHitpoints=-1.000",
        "r_laser_shoot",
        "laser",
        "p_plunder_shoot",
        "laser_blue",
        "p_collected",
        "Collect",
        "p_damaged",
        "Activate",
        "jump3_m",
        "jump2_m",
        "jump1_m",
        "jump3_f",
        "jump2_f",
        "jump1_f",
        "land1",
        "land2",
        "land3",
        "land4",
        "OnMeleeHit",
        "AddScore",
        "r_cannon_shoot",
        "explosion",
        "character",
        "patrolRadius=20.000;startingResources=;startHitpoints=100.000;savedHitpoints=-1.000;",
        "myBomb_skull",
        "startHitpoints=40.000;savedHitpoints=-1.000;",
        "myBomb",
        "startHitpoints=50.000;savedHitpoints=-1.000;",
        "laser_ring_pink",
        "laser_red",
        "mi_springboard",
        "OnTokenStolen"
    };

    /// <summary>
    /// The index in this list is the string's id, so both ends must build it from the same assets
    /// in the same order for ids to decode to the same text.
    /// </summary>
    static List<string> STRING_TABLE_ALL = new List<string>();

    /// <summary>
    /// Reverse map from text to id, rebuilt together with the list.
    /// </summary>
    static Dictionary<string, Int16> stringToStringTableID = new Dictionary<string, short>();

    /// <summary>
    /// Must run before any object array should use ids; clearing first makes a repeat call rebuild
    /// from scratch. Asset names come first, then custom strings, skipping duplicates so each
    /// string gets a single id.
    /// </summary>
    public static void InitializeStringTable ()
    {
        stringToStringTableID.Clear ();
        STRING_TABLE_ALL.Clear ();

        AssetList al = AtmoResources.GetAssetList ();

        foreach (AssetInfo ai in al.assets)
        {
            if (!STRING_TABLE_ALL.Contains (ai.resourceName))
                STRING_TABLE_ALL.Add (ai.resourceName);
        }

        foreach (string s in STRING_TABLE_CUSTOM)
        {
            if (!STRING_TABLE_ALL.Contains (s))
                STRING_TABLE_ALL.Add (s);
        }

        for (int i = 0 ; i < STRING_TABLE_ALL.Count ; ++i)
        {
            // The overflow is only logged; entries are still added with the narrowed id.
            if (i >= Int16.MaxValue)
                DebugEx.LogError ("Too many strings on string table!");

            stringToStringTableID.Add (STRING_TABLE_ALL[i], (Int16)i);
        }
    }

    static bool TryGetStringID (string s, out StringID stringId)
    {
        // A string not in the table leaves id 0 and returns false, and it then travels as plain
        // text.
        stringId = new StringID ();

        if (stringToStringTableID.ContainsKey (s))
        {
            stringId.id = stringToStringTableID[s];
            return true;
        }

        return false;
    }

    /// <summary>
    /// One-byte tag written before each object-array element; the numbers are part of the layout
    /// both ends read.
    /// </summary>
    enum TYPES : byte
    {
        NotSupported = 0,
        Null = 1,
        Bool = 2,
        Char = 3,
        String = 4,
        Short = 5,
        Int = 6,
        Float = 7,
        Vector3 = 8,
        Quaternion = 9,
        ID = 10,
        Player = 11,
        StringTable = 12
    }

    public void Serialize (ref object[] objects)
    {
        int length;
        char c = '\0';

        if (isWriting)
        {
            // Layout is an int count, then per element a tag char and its payload; objects must be
            // non-null when writing.
            length = objects.Length;
            Serialize (ref length);

            for (int i = 0 ; i < length ; ++i)
            {
                object o = objects [i];
                TYPES type = o == null ? TYPES.Null : GetTypeIdentificator (o.GetType ());

                // A five-char table string then costs the tag plus a two-byte id instead of the
                // tag, a four-byte length and five chars.
                if (USE_STRING_TABLE && type == TYPES.String)
                {
                    string s = (string) o;
                    StringID sid = new StringID ();

                    if (TryGetStringID(s, out sid))
                    {
                        type = TYPES.StringTable;
                        o = sid;
                    }
                }

                // Null and NotSupported tags are followed by no payload, and on read such elements
                // stay null.
                c = (char)type;
                Serialize (ref c);

                if (type == TYPES.Bool)
                {
                    bool b = (bool) o;
                    Serialize (ref b);
                }
                else if (type == TYPES.Char)
                {
                    char _c = (char) o;
                    Serialize (ref _c);
                }
                else if (type == TYPES.String)
                {
                    string s = (string) o;
                    Serialize (ref s);
                    AddStringCount (s);
                }
                else if (type == TYPES.StringTable)
                {
                    StringID sid = (StringID) o;
                    Serialize (ref sid);
                    AddStringCount (sid.String);
                }
                else if (type == TYPES.Short)
                {
                    Int16 s = (short) o;
                    Serialize (ref s);
                }
                else if (type == TYPES.Int)
                {
                    int i2 = (int) o;
                    Serialize (ref i2);
                }
                else if (type == TYPES.Float)
                {
                    float f = (float) o;
                    Serialize (ref f);
                }
                else if (type == TYPES.Vector3)
                {
                    Vector3 v = (Vector3) o;
                    Serialize (ref v);
                }
                else if (type == TYPES.Quaternion)
                {
                    Quaternion q = (Quaternion) o;
                    Serialize (ref q);
                }
                else if (type == TYPES.ID)
                {
                    NetworkViewIDEx n = (NetworkViewIDEx) o;
                    Serialize (ref n);
                }
                else if (type == TYPES.Player)
                {
                    NetworkPlayerEx p = (NetworkPlayerEx) o;
                    Serialize (ref p);
                }
                else
                    DebugEx.LogError ("Unknown type to serialize: " + type);
            }
        }
        else if (isReading)
        {
            length = 0;
            Serialize (ref length);
            ValidateReadLength (length);
            // Only tags with a branch below fill their element; any other tag leaves it null.
            objects = new object [length];

            for (int i = 0 ; i < length ; ++i)
            {
                Serialize (ref c);
                TYPES type = (TYPES) c;

                if (type == TYPES.Bool)
                {
                    bool o = false;
                    Serialize (ref o);
                    objects [i] = o;
                }
                else if (type == TYPES.Char)
                {
                    char o = ' ';
                    Serialize (ref o);
                    objects [i] = o;
                }
                else if (type == TYPES.String)
                {
                    string o = string.Empty;
                    Serialize (ref o);
                    objects [i] = o;
                    AddStringCount (o);
                }
                else if (type == TYPES.StringTable)
                {
                    StringID sid = new StringID ();
                    Serialize (ref sid);
                    // Table entries come back as plain strings, so callers see the same element
                    // type that was written.
                    string s = sid.String;
                    objects [i] = s;
                    AddStringCount (s);
                }
                else if (type == TYPES.Short)
                {
                    Int16 o = 0;
                    Serialize (ref o);
                    objects [i] = o;
                }
                else if (type == TYPES.Int)
                {
                    int o = 0;
                    Serialize (ref o);
                    objects [i] = o;
                }
                else if (type == TYPES.Float)
                {
                    float o = 0.0f;
                    Serialize (ref o);
                    objects [i] = o;
                }
                else if (type == TYPES.Vector3)
                {
                    Vector3 o = Vector3.zero;
                    Serialize (ref o);
                    objects [i] = o;
                }
                else if (type == TYPES.Quaternion)
                {
                    Quaternion o = Quaternion.identity;
                    Serialize (ref o);
                    objects [i] = o;
                }
                else if (type == TYPES.ID)
                {
                    NetworkViewIDEx o = NetworkViewIDEx.unassigned;
                    Serialize (ref o);
                    objects [i] = o;
                }
                else if (type == TYPES.Player)
                {
                    NetworkPlayerEx o = NetworkPlayerEx.Invalid;
                    Serialize (ref o);
                    objects [i] = o;
                }
                else
                    DebugEx.LogError ("Unknown type to deserialize: " + type);
            }
        }
    }
    
    static TYPES GetTypeIdentificator (Type t)
    {
        // Only exact type matches count: subclasses and other numeric types such as double, byte
        // or long fall through to NotSupported.
        if (Type.Equals (t, typeof (bool)))
            return TYPES.Bool;
        else if (Type.Equals (t, typeof (char)))
            return TYPES.Char;
        else if (Type.Equals (t, typeof (string)))
            return TYPES.String;
        else if (Type.Equals (t, typeof (Int16)))
            return TYPES.Short;
        else if (Type.Equals (t, typeof (int)))
            return TYPES.Int;
        else if (Type.Equals (t, typeof (float)))
            return TYPES.Float;
        else if (Type.Equals (t, typeof (Vector3)))
            return TYPES.Vector3;
        else if (Type.Equals (t, typeof (Quaternion)))
            return TYPES.Quaternion;
        else if (Type.Equals (t, typeof (NetworkViewIDEx)))
            return TYPES.ID;
        else if (Type.Equals (t, typeof (NetworkPlayerEx)))
            return TYPES.Player;

        DebugEx.LogError ("Returning NotSupported: " + t);

        return TYPES.NotSupported;
    }
    
    //---------------------------------------------

    public byte [] Data
    {
        get
        {
            if (bitStream != null)
            {
                DebugEx.LogError ("Cannot use BitStreamEx.Data without Photon");
                return null;
            }

            // Unlike Bytes, this does not move the stream position.
            return ms.ToArray ();
        }

        set
        {
            if (bitStream != null)
            {
                DebugEx.LogError ("Cannot use BitStreamEx.Data without Photon");
                return;
            }

            // Setting the length first drops older, longer content; rewinding after the write lets
            // reading start at the first byte.
            ms.SetLength (value.Length);
            ms.Seek (0, SeekOrigin.Begin);
            ms.Write (value, 0, value.Length);
            ms.Seek (0, SeekOrigin.Begin);
        }
    }

    public bool EqualsData (BitStreamEx other)
    {
        // Compares against this stream's current buffer.
        return EqualsData (other.Data);
    }

    public bool EqualsData (byte [] data)
    {
        return EqualsData (Data, data);
    }

    public static bool EqualsData (byte [] d1, byte [] d2)
    {
        // Equal only when lengths match and every byte matches in order; both arrays must be
        // non-null.
        if (d1.Length != d2.Length)
            return false;

        for (int i = 0 ; i < d1.Length ; ++i)
        {
            if (d1 [i] != d2 [i])
                return false;
        }

        return true;
    }
}
