/*
 * Turns a stored legacy map stream into items placed on the Map, running as a coroutine so loading
 * spreads over frames. Deserialize checks a header string, then reads path/value pairs with the
 * Read helpers and sends each to SetVariant. SetVariant builds the content-pack, floor and item
 * index tables, queues floor and item placements as MapSet entries, and writes rule, skybox, music
 * and gameplay settings into the Rulebook. Queued entries are resolved to resource names through
 * the static old_map_items table, which Awake fills. Deserialize waits until those resources are
 * loaded, and ApplyMapSets then places them. Index entries must arrive before the grid and item
 * entries that refer to them. After placement, curved path pieces that are not connected get a
 * stop piece, and spike trap offsets are rescaled.
 */
using UnityEngine;
using System.Collections;
using System.IO;
using System;
using System.Collections.Generic;

/// <summary>
/// Unity adds a Map component to the same GameObject if one is missing.
/// </summary>
[RequireComponent(typeof(Map))]
public class MapConverter : MonoBehaviour 
{
	/// <summary>
	/// Awake assigns this. Reset dereferences it, so Reset needs Awake to have run on some instance
	/// first.
	/// </summary>
	public static MapConverter instance;
	
    /// <summary>
    /// Maps a legacy path to a current resource name. The aux string can carry position offset and
    /// rotation tokens, which ApplyMapSets splits on 'x','y','z','r'. A leading '*' marks a
    /// property multiplier instead.
    /// </summary>
    public struct OldItemData
    {
        public string resourceName;
        public string aux;

        /// <summary>
        /// Parses the text after the first 'r' in aux with Game.cultureInfo. For example,
        /// "x0y0z0r90" has 'r' at index 6, so the result is 90. An 'r' at index 0, no 'r', or text
        /// that fails to parse gives 0.
        /// </summary>
        public float rotation
        {
            get
            {
                int idx = aux.IndexOf("r");

                if (idx > 0)
                {
                    string auxrot = aux.Substring(idx + 1);

                    try
                    {
                        return float.Parse(auxrot, Game.cultureInfo);
                    }
                    catch (Exception e)
                    {
                        DebugLog("Exception: " + e + " string: " + aux + " rotation: " + auxrot);
                    }
                }

                return 0.0f;
            }
        }
    }

    bool isLoading;

    /// <summary>
    /// True from the start of Deserialize until it reaches its final lines. That includes a
    /// cancelled load.
    /// </summary>
    public bool IsLoading { get { return isLoading; } }

    /// <summary>
    /// Checked while waiting for resources and after each entry. Deserialize resets it to false at
    /// its start, so a request set before the call has no effect.
    /// </summary>
    public bool cancelRequest = false;

    string lastError = string.Empty;

    public string LastError
    {
        get { return lastError; }
        set { lastError = value; }
    }

    /// <summary>
    /// Static, so it is shared by all instances. It is keyed by legacy path, and a later duplicate
    /// key overwrites an earlier one. Reset empties it and only Awake refills it, so until then
    /// every lookup falls back to the default resources.
    /// </summary>
    static Dictionary<string, OldItemData> old_map_items = new Dictionary<string, OldItemData>();

    void Awake()
    {
        // The array is read in groups of four: element 1 is the key, 2 the resource name, 3 the
        // aux string, and element 0 is not used. The loop reads i+3, so the length has to be a
        // multiple of four.
        string[] paths = RetroMapping.GetRetroPaths();

        for (int i = 0; i < paths.Length; i += 4)
        {
            OldItemData data;

            data.resourceName = paths[i + 2];
            data.aux = paths[i + 3];

            old_map_items[paths[i + 1]] = data;
        }

        instance = this;
    }
    
    /// <summary>
    /// Fallback resource names that GetResourceData returns when a legacy path has no mapping.
    /// Floors get defaultFloor or defaultBlock, and items get defaultProp.
    /// </summary>
    public string defaultFloor = "mi_floor_1";
    public string defaultBlock = "mi_block_carvedstone";
    public string defaultProp = "mi_default_prop";
    /// <summary>
    /// When false, the mapping table is skipped and every MapSet resolves to one of the defaults
    /// above.
    /// </summary>
    public bool tryToLoadFromResources = true;
    
    /// <summary>
    /// Each Hashtable maps a name to its position in the matching ArrayList. Positions follow the
    /// order of the index arrays in the stream, because grid cells and items refer to entries by
    /// position.
    /// </summary>
    Hashtable cp_cache = new Hashtable();
    ArrayList cp_list = new ArrayList();
    Hashtable floor_cache = new Hashtable();
    ArrayList floor_list = new ArrayList();
    Hashtable item_cache = new Hashtable();
    ArrayList item_list = new ArrayList();

    // Cache the mapItem gameObjects so we can add properties
    Hashtable item_map = new Hashtable();

    /// <summary>
    /// A progress label that each stage of Deserialize updates. Counters are appended so a stalled
    /// step can be spotted.
    /// </summary>
    public static string state = string.Empty;

    #region DeserializeMap

    /// <summary>
    /// The caller must run this as a Unity coroutine. It yields on WaitForEndOfFrame while
    /// resources load and about every 0.3 seconds of real time. Read errors are reported through
    /// ShowDeserializeError, and the coroutine then carries on with whatever the readers returned.
    /// </summary>
    public IEnumerator Deserialize(BinaryReader b)
    {
        Design.allowAutoSave = false;
        isLoading = true;
        cancelRequest = false;

        // Requests the in-game resource set and polls once per frame until it is loaded. Only then
        // can map items be looked up.
        AtmoResources.Request(Exportable.INGAME);

        while (!AtmoResources.AreResourcesLoaded(Exportable.INGAME))
        {
            yield return new WaitForEndOfFrame();
        }

        {
            Map.LoadingProgressValue = 0.75f;

        }

        // The music is set to a neutral default first. A "song" entry later in the stream replaces
        // it.
        Rulebook.DefaultMusic = new BPIMusic("mi_no_music");
        // Drops placements left over from an earlier load so they are not placed again.
        mapsets.Clear();
        state = "Deserialize";

        // PeekChar returns -1 at the end of the stream. Empty data skips all reading but still
        // runs the spike trap pass and the closing settings below.
        if (b.PeekChar() == -1)
        {
            DebugLog("Empty data!");
        }
        else
        {
            int count = 0;

            // Must be allocated before ApplyMapSets runs, because ApplyMapSets appends every
            // placed "mi_path_hcurve" piece here.
            hCurvedPaths = new List<MapSet>();

            string first_string = ReadString(b);
            if (first_string != "Atmosphir::Map")
            {
                DebugLog("Not an Atmosphir Map!: " + first_string);
            }
            else
            {
                // The body is a run of (path string, variant value) pairs and ends at an empty
                // path. ReadString also returns empty after a read error, so a failed read ends
                // the loop as well.
                string path = ReadString(b);

                float time = Time.realtimeSinceStartup;

                // read items
                while (path != string.Empty)
                {
                    // Maps the stream position into the range 0.15 to 0.65. For example, halfway
                    // through the stream gives 0.15 + 0.5 × 0.5 = 0.4.
                    Map.LoadingProgressValue = 0.15f + (b.BaseStream.Position / (float)b.BaseStream.Length) * 0.5f;

                    state = "Deserialize " + count;

                    object value;

                    value = ReadVariant(b);
                    SetVariant(path, value);

                    // Reads the next path now. The wait below therefore happens between SetVariant
                    // and the next entry, so anything this entry queued is loaded before the next
                    // one is handled.
                    path = ReadString(b);

                    bool logWaiting = true;

                    // Blocks until every queued MapSet's resource can be fetched. The "Waiting"
                    // message is logged only on the first pass for each entry.
                    while (!AreMapSetsLoaded(logWaiting) && !cancelRequest)
                    {
                        if (logWaiting)
                        {
                            logWaiting = false;
                            DebugLog("Waiting for resources to continue map loading...");
                        }

                        yield return new WaitForEndOfFrame();
                    }

                    // A cancel leaves the loop. Queued placements are not applied after that.
                    if (cancelRequest) break;

                    // Gives a frame back after about 0.3 seconds of work, so long maps don't
                    // freeze the game.
                    if (Time.realtimeSinceStartup - time >= 0.3f)
                    {
                        time = Time.realtimeSinceStartup;

                        yield return new WaitForEndOfFrame();
                    }

                    count++;
                }
            }

            if (!cancelRequest)
            {
                // Places everything still queued. This also fills hCurvedPaths with the curved
                // pieces, which the next loop checks.
                ApplyMapSets(0);
            }

            Map.LoadingProgressValue = 0.95f;
            count = 0;

            List<MapSet> stopSets = new List<MapSet>();

            // For each curved piece, rebuilds the world transform ApplyMapSets used (without the
            // aux position offset). It then reads the MovePath of the item in that cell on the
            // path layer; the lookup expects an item to be there. Pieces that are not connected
            // are collected so a stop can be added to them.
            foreach (MapSet ms in hCurvedPaths)
            {
                state = "Converting curved paths " + count;

                OldItemData data = GetResourceData(ms);

                Vector3 setPosition = ms.position;

                // The same centering as ApplyMapSets: stored positions count 50 cells from the
                // grid corner, so they are shifted back by 50 cells and then onto Map.center.
                setPosition -= (new Vector3(50f, 50f, 50f) * Map.CellSize);
                setPosition += Map.center;

                Quaternion setRotation = Quaternion.Euler(0f, data.rotation, 0f) * ms.rotation;

                // This can be optimized
                MovePath mp = (MovePath)((Map.GetAtCell(Map.WorldToCellPosition(setPosition, setRotation), MapLayer.path)).gameObject.GetComponent(typeof(MovePath)));

                if (!mp.IsConnected)
                {
                    stopSets.Add(ms);
                }
                count++;
            }

            count = 0;
            GameObject stopGO = null;

            // Polls once per frame until the stop resource can be fetched. count records how many
            // frames were spent waiting.
            while (stopGO == null)
            {
                state = "Waiting for mi_path_stop " + count;
                stopGO = AtmoResources.Get("mi_path_stop", GET_PRIORITY, "Converter");

                yield return new WaitForEndOfFrame();

                count++;
            }

            count = 0;

            foreach (MapSet ms in stopSets)
            {
                state = "Applying stops " + count;

                OldItemData data = GetResourceData(ms);

                Vector3 setPosition = ms.position;

                setPosition -= (new Vector3(50f, 50f, 50f) * Map.CellSize);
                setPosition += Map.center;

                Quaternion setRotation = Quaternion.Euler(0f, data.rotation, 0f) * ms.rotation;

                // Places one stop at each unconnected curve's transform, on top of the curve that
                // is already there.
                Map.Set(stopGO, setPosition, setRotation, 1f, string.Empty);

                count++;
            }

            // Emptied and released once stops are added. ApplyMapSets is not meant to run again
            // during this load.
            hCurvedPaths.Clear();
            hCurvedPaths = null;
        }

        state = "Applying map sets";

        if (cancelRequest == true)
        {
            DebugLog("Loading cancelled");
        }
        else
        {
            // Does nothing after a normal load, because mapsets was already emptied above and
            // ApplyMapSets needs more than zero entries.
            ApplyMapSets(0);
        }

        state = "spikeTraps";
        // Calculate and store oft the spike's spikesAutoStartOffset
        foreach (SpikeTrap st in Map.GetComponentsInItems<SpikeTrap>())
        {
            // Turns an absolute offset in seconds into a fraction of one trap cycle, in the range
            // (0, 1]. For example, offset 5 with times 1, 2 and 1 gives a cycle of 4; 5/4 = 1.25,
            // and Repeat gives 0.25. Offset 4 gives exactly 1, Repeat gives 0, and that is stored
            // as 1.0. A zero offset or a zero cycle leaves the value unchanged.
            if (st.spikesAutoStartOffset != 0.0f)
            {
                float cycleTime = st.spikesReactionTime + st.spikesRaisedTime + st.spikesHideTime;

                if (cycleTime != 0.0f)
                {
                    st.spikesAutoStartOffset = st.spikesAutoStartOffset / cycleTime;

                    st.spikesAutoStartOffset = Mathf.Repeat(st.spikesAutoStartOffset, 1.0f);

                    if (st.spikesAutoStartOffset == 0)
                    {
                        st.spikesAutoStartOffset = 1.0f;
                    }
                }
            }
        }

        state = "Done";

        Map.LoadingProgressValue = 0.99f;

        isLoading = false;

        Rulebook.ExtraLifeScore = 5000;
        Rulebook.ExtraTimeScore = 1000;

        DebugEx.Log("CONVERSION ENDED!");
    }

    /// <summary>
    /// The queue of pending placements. map_set appends to it, AreMapSetsLoaded checks it, and
    /// ApplyMapSets places and then empties it.
    /// </summary>
    List<MapSet> mapsets = new List<MapSet>();

    #endregion
    #region Read

    /// <summary>
    /// Reads a uint32 character count, then that many chars with BinaryReader.ReadChar, dropping
    /// NUL chars. ReadLength rejects counts larger than the bytes left. On any exception it reports
    /// the error and returns the characters gathered so far.
    /// </summary>
    string ReadString(BinaryReader r)
    {
        string s = string.Empty;

        try
        {
            int charCount = ReadLength(r, 1);

            for (int i = 0; i < charCount; i++)
            {
                char c = r.ReadChar();

                if (c != 0)
                {
                    s += c;
                }
            }
        }
        catch (Exception e)
        {
            ShowDeserializeError(e);
        }

        return s;
    }

    /// <summary>
    /// Reads a one-byte type tag, then its payload. The tags used are: 0 null, 1 bool, 2 int, 3
    /// double, 4 string, 20 int array, 22 string array, 24 variant array, 40 three floats, and 50
    /// four raw bytes. Any exception is reported and null is returned.
    /// </summary>
    object ReadVariant(BinaryReader r)
    {
        byte b = 0;

        try
        {
            b = r.ReadByte();

            switch (b)
            {
                case 0: // None
                    return null;
                case 1: // Bool
                    return ReadBool(r);
               
                case 2: // Int
                    // Read as unsigned and cast, so values above int.MaxValue become negative.
                    int int_val = (int)r.ReadUInt32();

                    return int_val;

                case 3: // Double
                    return ReadDouble(r);
                    
                case 20: // Int Array
                    // Each element takes 4 bytes, so the count is checked against the remaining
                    // bytes divided by 4.
                    int int_array_length = ReadLength(r, 4);
                    int[] int_array = new int[int_array_length];

                    for (int i = 0; i < int_array_length; i++)
                    {
                        int_array[i] = (int)r.ReadUInt32();
                    }

                    return int_array;

                // Returned as a raw float[3], not a Vector3.
                case 40: // Position (vector3)
                    float[] pos = new float[3];

                    pos[0] = ReadFloat(r);
                    pos[1] = ReadFloat(r);
                    pos[2] = ReadFloat(r);

                    return pos;
                
                case 4: // String
                    return ReadString(r);
                    
                case 22: // String Array
                    // A minimum of 4 bytes per element, since every string starts with a 4-byte
                    // length.
                    int string_array_length = ReadLength(r, 4);
                    string[] string_array = new string[string_array_length];

                    for (int i = 0; i < string_array_length; i++)
                    {
                        string_array[i] = ReadString(r);
                    }

                    return string_array;
                case 24: // Variant Array
                    // A minimum of 1 byte per element, since every variant starts with a tag byte.
                    // Nested arrays are read recursively.
                    int variant_array_length = ReadLength(r, 1);
                    object[] variant_array = new object[variant_array_length];

                    for (int i = 0; i < variant_array_length; i++)
                    {
                        variant_array[i] = ReadVariant(r);
                    }

                    return variant_array;

                // Four bytes in stored order. SetVariant treats them as R, G, B, A for "/color"
                // paths.
                case 50: // color32
                    int colorLength = 4;
                    byte[] colorBytes = new byte[colorLength];

                    for (int i = 0; i < colorLength; i++)
                    {
                        colorBytes[i] = r.ReadByte();
                    }

                    return colorBytes;
                default:
                    // Logs the unknown tag and pauses the editor with Debug.Break. Null is then
                    // returned and the tag's payload is not read.
                    DebugLog("Unknown type: " + b);

                    Debug.Break();

                    break;
            }
        }
        catch (Exception e)
        {
            ShowDeserializeError(e);
        }

        return null;
    }

    bool ReadBool(BinaryReader r)
    {
        bool val = false;

        try
        {
            byte b = r.ReadByte();

            // Any nonzero byte reads as true. A read failure gives false.
            val = b != 0;
        }
        catch (Exception e)
        {
            ShowDeserializeError(e);
        }

        return val;
    }

    float ReadFloat(BinaryReader r)
    {
        float val = 0.0f;

        try
        {
            val = r.ReadSingle();
        }
        catch (Exception e)
        {
            ShowDeserializeError(e);
        }

        return val;
    }

    double ReadDouble(BinaryReader r)
    {
        // Has no try block, so its exceptions reach the catch in ReadVariant.
        return r.ReadDouble();
    }

    /// <summary>
    /// Guards a stored count before an array is allocated. The check divides instead of
    /// multiplying, so large counts cannot overflow. For example, with 10 bytes left and 4 bytes
    /// per element, the limit is 10/4 = 2, so a count of 3 throws EndOfStreamException. The
    /// caller's catch handles it.
    /// </summary>
    int ReadLength(BinaryReader r, int minElementSize)
    {
        uint length = r.ReadUInt32();
        long remaining = r.BaseStream.Length - r.BaseStream.Position;

        if (length > remaining / minElementSize)
        {
            throw new EndOfStreamException("Length " + length + " exceeds remaining data");
        }

        return (int)length;
    }

    #endregion
    #region Set Variant

    /// <summary>
    /// The six faces of a cell. Only CELL_LEFT is used here, as the default orientation of a new
    /// Cell.
    /// </summary>
    enum CellOrientation 
    {
        CELL_RIGHT,
        CELL_BACK,
        CELL_LEFT,
        CELL_FRONT,
        CELL_TOP,
        CELL_BOTTOM,
        CELL_ORIENTATION_MAX
    }

    static void DebugLog(string s)
    {
        DebugLog(s, false);
    }

    /// <summary>
    /// Prints only when Game.DevMode is on. Outside dev mode every message is dropped.
    /// </summary>
    static void DebugLog(string s, bool warning)
    {
        if (Game.DevMode)
        {
            if (warning)
            {
                DebugEx.LogWarning(s);
            }
            else
            {
                DebugEx.Log(s);
            }
        }
    }

    /// <summary>
    /// Dispatches on the entry path. cp_index has to come before floor_cp_index and item_cp_index,
    /// and those before their name indices and the floor/ and item/ entries, because each step
    /// indexes into lists the earlier steps filled. The casts of p_value are not guarded here, so a
    /// value of the wrong type throws out of the coroutine.
    /// </summary>
    void SetVariant(string p_path, object p_value)
    {
        if (p_path == "cp_index")
        {
            // Content-pack names arrive as a variant array whose elements are all strings.
            object[] p_cp_index = (object[])p_value;

            cp_cache.Clear();
            cp_list.Clear();
            cp_list.Capacity = p_cp_index.Length;
            item_map.Clear();

            for (int i = 0; i < cp_list.Capacity; i++)
            {
                CPIndex data;

                data = new CPIndex();
                data.name = (string)p_cp_index[i];

                cp_list.Add(data);
                // With duplicate names, the cache keeps the last position.
                cp_cache[data.name] = i;
            }

        }
        else if (p_path == "floor_cp_index")
        {
            int[] p_floor_cp_index = (int[])p_value;

            floor_list.Clear();
            floor_list.Capacity = p_floor_cp_index.Length;
            floor_cache.Clear();

            for (int i = 0; i < floor_list.Capacity; i++)
            {
                FloorIndex data;

                data = new FloorIndex();

                // Index into cp_list. An out-of-range value leaves cpindex at its default with a
                // null name. The entry is still added so positions stay aligned with
                // floor_name_index.
                int j = p_floor_cp_index[i];

                if (j >= 0 && j < cp_list.Count)
                {
                    data.cpindex = (CPIndex)cp_list[j];
                }
                else
                {
                    DebugLog("Invalid content pack index: " + j);
                }

                floor_list.Add(data);
            }

        }
        else if (p_path == "floor_name_index")
        {
            string[] p_floor_name_index = (string[])p_value;

            // Fills names by position, stopping at the shorter of the two lists.
            for (int i = 0; i < floor_list.Count && i < p_floor_name_index.Length; i++)
            {
                // FloorIndex is a struct, so it is copied out of the ArrayList, changed, and
                // written back on the next line. Without the write-back the name would be lost.
                FloorIndex data = (FloorIndex)floor_list[i];

                data.name = p_floor_name_index[i];

                floor_list[i] = data;
                floor_cache[data.name] = i;
            }
        }
        else if (p_path == "item_cp_index")
        {
            int[] p_item_cp_index = (int[])p_value;

            item_list.Clear();
            item_list.Capacity = p_item_cp_index.Length;
            item_cache.Clear();

            for (int i = 0; i < item_list.Capacity; i++)
            {
                ItemIndex data;

                data = new ItemIndex();

                // Same rule as for floors: an invalid content-pack index logs but still adds an
                // entry, keeping positions aligned with item_name_index.
                int j = p_item_cp_index[i];

                if (j >= 0 && j < cp_list.Count)
                {
                    data.cpindex = (CPIndex)cp_list[j];
                }
                else
                {
                    DebugLog("Invalid content pack index: " + j);
                }

                item_list.Add(data);
            }

        }
        else if (p_path == "item_name_index")
        {
            string[] p_item_name_index = (string[])p_value;

            for (int i = 0; i < item_list.Count && i < p_item_name_index.Length; i++)
            {
                // ItemIndex is a struct too, so the changed copy has to be stored back into
                // item_list.
                ItemIndex data = (ItemIndex)item_list[i];

                data.name = p_item_name_index[i];

                item_list[i] = data;
                item_cache[data.name] = i;
            }

        }
        else if (p_path.StartsWith("floor/"))
        {
            // "floor/N" gives floor number N. A non-numeric N makes Convert.ToInt32 throw.
            int index = "floor/".Length;
            string p_floor_num = p_path.Substring(index, p_path.Length - index);

            int floor_num = Convert.ToInt32(p_floor_num);

            load_grid_array(floor_num, (int[])p_value);

        }
        else if (p_path.StartsWith("item/"))
        {
            int index = "item".Length;

            // idx is the part after "item/". If it has no further '/', it is a packed cell
            // location for an item placement. If it has "/properties", it is a property list for
            // the item at that location.
            string idx = p_path.Substring(index + 1);
            index = idx.IndexOf("/");

            if (index != -1)
            {
                string p_value_str = idx.Substring(0, index);
                uint p0 = Convert.ToUInt32(p_value_str);

                int floor;
                int column;
                int row;

                get_location(p0, out floor, out column, out row);

                string property_name = idx.Substring(index + 1);

                if (property_name == "properties")
                {
                    // Flushes queued placements so the item at this cell exists before its
                    // properties are set. The resources are already loaded, because Deserialize
                    // waited after the previous entry.
                    ApplyMapSets(0);

                    // Don't scale yet, wait 'til all setting's done since we use cell offset
                    Vector3 cellPos = get_cell_position(column, floor, row);

                    if (p_value != null)
                    {
                        bool addedProperty = false;

                        // Properties are applied to every layer that has an item in this cell.
                        for (int layer = 0; layer < Map.MaxLayers; layer++)
                        {
                            MapItem mapItem = Map.GetAtCell(cellPos, (MapLayer)layer);

                            if (mapItem != null)
                            {
                                addedProperty = true;

                                // A flat list of name/value pairs. An odd trailing name without a
                                // value is skipped by the loop bound.
                                object[] sets = (object[])p_value;

                                List<string> sets2 = new List<string>();

                                for (int j = 0; j + 1 < sets.Length; j += 2)
                                {
                                    int overallSets = 0;
                                    string parsedValue = string.Empty;

                                    if (sets[j + 1] != null)
                                    {
                                        // Decimal commas become dots, so the later float parsing
                                        // and Parse calls see one format.
                                        parsedValue = sets[j + 1].ToString().Replace(',', '.');
                                    }

                                    string resname = string.Empty;

                                    // Tries every BaseProp under the item, inactive ones included.
                                    // It looks up "<prop type>/<name>" first and then the bare
                                    // name. The first prop whose Parse accepts the value ends the
                                    // search.
                                    foreach (BaseProp prop in mapItem.gameObject.GetComponentsInChildren(typeof(BaseProp), true))
                                    {
                                        int added = 0;

                                        string strpath = prop.GetType().ToString() + "/" + sets[j].ToString();

                                        OldItemData data = GetOldPathData(strpath);

                                        if (data.resourceName == string.Empty)
                                        {
                                            data = GetOldPathData(sets[j].ToString());
                                        }

                                        resname = data.resourceName;

                                        if (resname != string.Empty)
                                        {
                                            // A leading '*' in aux is a multiplier on the numeric
                                            // value. For CeilingTrap fall length (both spellings),
                                            // 0.5 is subtracted first, and an unparseable value
                                            // counts as 0.5. For example, with "*2", a value of
                                            // 1.5 becomes (1.5 − 0.5) × 2 = 2.
                                            if (data.aux.StartsWith("*"))
                                            {
                                                float mult = FieldBase.ParseFloat(data.aux.Substring(1)); // After "*"

                                                float origvalue = 0.0f;

                                                if (!FieldBase.TryParseFloat(parsedValue, out origvalue))
                                                {
                                                    DebugEx.Log("Prop: " + strpath + " - Couldn't parse value: " + parsedValue);

                                                    if (prop.GetType().ToString() + "/" + sets[j].ToString() == "CeilingTrap/fall_length" ||
                                                        prop.GetType().ToString() + "/" + sets[j].ToString() == "CeilingTrap/fall_lenght")
                                                    {
                                                        origvalue = 0.5f;
                                                    }
                                                }

                                                if (prop.GetType().ToString() + "/" + sets[j].ToString() == "CeilingTrap/fall_length" ||
                                                    prop.GetType().ToString() + "/" + sets[j].ToString() == "CeilingTrap/fall_lenght")

                                                {
                                                    origvalue -= 0.5f;
                                                }

                                                origvalue *= mult;
                                                parsedValue = FieldBase.ToStringFloat(origvalue);
                                            }

                                            // A stored "0" becomes "True"; any other value becomes
                                            // "False".
                                            if (resname == "platformShake")
                                                parsedValue = parsedValue == "0" ? "True" : "False";

                                            // An empty bonus value becomes "0". For a TimeBonus
                                            // prop the search stops instead, so nothing is set and
                                            // the entry counts as unmatched.
                                            if (resname.Contains("Bonus"))
                                            {
                                                if (parsedValue == null || parsedValue == string.Empty)
                                                {
                                                    if (prop.GetType() == typeof(TimeBonus))
                                                        break;

                                                    parsedValue = "0";
                                                }
                                            }

                                            // Props take "name=value" text and report whether they
                                            // accepted it.
                                            added = prop.Parse(resname + '=' + parsedValue) ? 1 : 0;

                                            overallSets += added;

                                            if (added > 0)
                                            {
                                                DebugLog(string.Format(
                                                    "{0}({1})@{2}: Property \"{3}:{4}\" value: {5} - overallSets: {6} Missing property in Prop",
                                                    mapItem.gameObject.name, prop.GetType().ToString(),
                                                    ((Vector3)(cellPos * 2)),
                                                    sets[j].ToString(), resname, parsedValue,
                                                    added));

                                                break;
                                            }
                                        }
                                    }

                                    // No prop took the property. For the listed enemy items, the
                                    // pair is kept in sets2 for the spawner string below, with a
                                    // startHitpoints of 0 raised to 1.
                                    if (overallSets == 0)
                                    {
                                        DebugLog(string.Format(
                                            "{0}({1})@{2}: Property \"{3}:{4}\" value: {5} - overallSets: {6} Missing property in Prop",
                                            mapItem.gameObject.name, "No prop",
                                            ((Vector3)(cellPos * 2)),
                                            sets[j].ToString(), resname, parsedValue,
                                            0), true);

                                        if (mapItem.ResourceName == "mi_crab" ||
                                            mapItem.ResourceName == "mi_crow" ||
                                            mapItem.ResourceName == "mi_death_skull" ||
                                            mapItem.ResourceName == "mi_muka_scout" ||
                                            mapItem.ResourceName == "mi_muka_shaman" ||
                                            mapItem.ResourceName == "mi_muka_pike_warrior" ||
                                            mapItem.ResourceName == "mi_muka_boss" ||
                                            mapItem.ResourceName == "mi_muka_axe_warrior")
                                        {
                                            if (resname == "startHitpoints" && int.Parse(parsedValue) == 0)
                                                parsedValue = "1";

                                            sets2.Add(resname + '=' + parsedValue);
                                        }

                                        continue;
                                    }
                                }

                                // Builds the spawner text from the item's resource name minus its
                                // first two characters. For example, "mi_crab" with startHitpoints
                                // 1 gives "e_crab@startHitpoints=1:". Crows also get
                                // patrolRadius=10. Every Spawner under the item parses the result
                                // as its spawneableList.
                                if (mapItem.ResourceName == "mi_crab" ||
                                    mapItem.ResourceName == "mi_crow" ||
                                    mapItem.ResourceName == "mi_death_skull" ||
                                    mapItem.ResourceName == "mi_muka_scout" ||
                                    mapItem.ResourceName == "mi_muka_shaman" ||
                                    mapItem.ResourceName == "mi_muka_pike_warrior" ||
                                    mapItem.ResourceName == "mi_muka_boss" ||
                                    mapItem.ResourceName == "mi_muka_axe_warrior")
                                {
                                    string finalstring = "e" + mapItem.ResourceName.Substring(2) + '@';

                                    foreach (string s in sets2)
                                    {
                                        finalstring += s + ':';
                                    }

                                    if (mapItem.ResourceName == "mi_crow")
                                    {
                                        finalstring += "patrolRadius" + '=' + "10" + ':';
                                    }

                                    foreach (Spawner spawner in mapItem.GetComponentsInChildren(typeof(Spawner), true))
                                    {
                                        spawner.Parse("spawneableList" + '=' + finalstring);
                                    }
                                }
                            }
                        }

                        // No layer had an item in this cell, so the properties were not applied
                        // anywhere.
                        if (!addedProperty)
                        {
                            DebugLog("No map item @" + cellPos * 2 + " - If it's an enemy we may need to have an spawner here.", true);
                        }
                    }
                }
            }
            else
            {
                // It's a map item

                object[] items = (object[])p_value;

                // A plain item entry. The value is [item index, orientation], both ints.
                uint p0 = Convert.ToUInt32(idx);

                int floor;
                int column;
                int row;

                get_location(p0, out floor, out column, out row);

                if (items == null || items.Length < 2)
                {
                    DebugLog("Invalid map item data: " + p_path);
                    return;
                }

                // Position in item_list. It is range-checked so bad data logs and skips the entry
                // instead of throwing.
                int cp = (int)items[0];

                if (cp < 0 || cp >= item_list.Count)
                {
                    DebugLog("Invalid item index: " + cp);
                    return;
                }

                string item_name = ((ItemIndex)item_list[cp]).name;
                int orientation = (int)items[1];

                // Add Map.Set
                add_item(floor, column, row, item_name, orientation);

                // Records the floor, column and row of the start point entry.
                if (item_name == "/base/start_point")
                {
                    startFlagPosition[0] = floor;
                    startFlagPosition[1] = column;
                    startFlagPosition[2] = row;
                }
            }

        }
        else if (p_path.StartsWith("rules/") ||
            p_path.StartsWith("scoring/") ||
            p_path.StartsWith("timer") ||
            p_path.StartsWith("initial_lives") ||
            p_path.StartsWith("points")||
            p_path.StartsWith("fog")||
            p_path.StartsWith("background_color") ||
            p_path.StartsWith("character/walk_speed") ||
            p_path.StartsWith("character/jump_impulse") ||
            p_path.StartsWith("/PowerUp_Jump"))
        {
            // Any non-null rule entry also sets enemyScoreMult to 0 and friendlyFireEnabled to
            // false. The new rule name is looked up as "Rulebook/<path>" first and then as the
            // bare path.
            if (p_value != null)
            {
                Rulebook.SetRuleValue("enemyScoreMult", "0");
                Rulebook.SetRuleValue("friendlyFireEnabled", "false");

                string newPath = GetOldPathData("Rulebook/" + p_path).resourceName;

                if (newPath == string.Empty)
                {
                    newPath = GetOldPathData(p_path).resourceName;
                }

                if (p_path.EndsWith("/color"))
                {
                    // Four bytes scaled to 0..1. For example, 255 gives 1.0 and 128 gives about
                    // 0.502. The color goes into the default skybox under the mapped name.
                    byte[] bytes = (byte[])p_value;
                    Color color = new Color(bytes[0] / 255f, bytes[1] / 255f, bytes[2] / 255f, bytes[3] / 255f);

                    BPInstance.SetValue(Rulebook.DefaultSkybox, newPath, color);
                }
                else if (newPath == "skyboxEnabled")
                {
                    // False swaps the skybox name (the text before '@') for "mi_skybox_white" in
                    // the skybox's text form and parses it back. True leaves the skybox as it is.
                    bool val = bool.Parse(p_value.ToString());

                    string currSkybox = Rulebook.DefaultSkybox.ToString();

                    string name = currSkybox.Split('@')[0];

                    if (!val)
                    {
                        // Disabled skybox
                        currSkybox = currSkybox.Replace(name, "mi_skybox_white");
                        Rulebook.DefaultSkybox = (BPISkybox.Parse(currSkybox));
                    }
                }
                else if (newPath == "fogEnabled")
                {
                    bool val = bool.Parse(p_value.ToString());

                    // A disabled fog sets fogDensity on the skybox to 0. Enabled fog keeps the
                    // current density.
                    if (!val)
                    {
                        BPInstance.SetValue(Rulebook.DefaultSkybox, "fogDensity", (val ? 0.01f : 0.0f));
                    }
                }
                else if (newPath == "fogDensity")
                {
                    float val = FieldBase.ParseFloat(p_value.ToString());

                    BPInstance.SetValue(Rulebook.DefaultSkybox, "fogDensity", val);
                }
                else if (p_path.StartsWith("character/jump_impulse"))
                {
                    // Scales the stored impulse by 0.05; for example, 200 becomes 10. Any comma
                    // from culture formatting is changed to a dot.
                    Rulebook.SetRuleValue(newPath, ((FieldBase.ParseFloat(p_value.ToString())) * 0.05).ToString().Replace(',', '.'));
                }
                else if (p_path.StartsWith("initial_lives"))
                {
                    // Stores one life fewer than the stored count; for example, 3 becomes 2.
                    Rulebook.SetRuleValue(newPath, (float.Parse(p_value.ToString(), Game.cultureInfo) - 1).ToString().Replace(',', '.'));
                }
                else if (newPath == string.Empty)
                {
                    DebugLog("Rulebook newPath is empty. Old path: " + p_path);
                }
                else if (newPath != "none")
                {
                    Rulebook.SetRuleValue(newPath, p_value.ToString().Replace(',', '.'));
                }
            }
        }
        else if (p_path.StartsWith("song"))
        {
            if (p_value != null && p_value.ToString() != string.Empty)
            {
                
                // The stored song name is mapped to a resource name. An unmapped song gives an
                // empty name.
                Rulebook.DefaultMusic = new BPIMusic(GetOldPathData(p_value.ToString()).resourceName);
            }
        }
        else if (p_path == "gameplay_script")
        {
            if (p_value != null)
            {
                // The three suffixes do not overlap, so their order does not matter. Any other
                // script leaves both rules unchanged.
                if (p_value.ToString().EndsWith("gameplay_default.lua"))
                {
                    Rulebook.SetRuleValue("ruleFindFinish", "True");
                }
                else if (p_value.ToString().EndsWith("gameplay_default_score.lua"))
                {
                    Rulebook.SetRuleValue("ruleFindFinish", "True");
                    Rulebook.SetRuleValue("ruleScoreGame", "True");
                }
                else if (p_value.ToString().EndsWith("gameplay_score.lua"))
                {
                    Rulebook.SetRuleValue("ruleScoreGame", "True");
                    Rulebook.SetRuleValue("ruleFindFinish", "False");
                }

            }
        }
    }

    #endregion
    #region Grid2d

    /// <summary>
    /// Unpacks a location: bits 0–7 are the floor, 8–15 the column and 16–23 the row. Higher bits
    /// are ignored. For example, 0x00030201 gives floor 1, column 2, row 3.
    /// </summary>
    void get_location(uint p_value, out int p_floor, out int p_column, out int p_row)
    {
        p_floor = (int)((p_value >> 0) & 0x00ff); // Floor
        p_column = (int)((p_value >> 8) & 0x00ff); // Column
        p_row = (int)((p_value >> 16) & 0x00ff); // Row
    }

    /// <summary>
    /// The array holds runs of [row, cell count, packed cell…]. Each packed cell is queued as a
    /// layer-0 placement on floor_num. Reading stops early if the array is shorter than the counts
    /// claim.
    /// </summary>
    void load_grid_array(int floor_num, int[] p_value)
    {
        int i = 0;

        if (p_value != null)
        {
            while (i + 1 < p_value.Length)
            {
                int row = p_value[i++];
                int floor_max = p_value[i++];

                for (int j = 0; j < floor_max && i < p_value.Length; ++j)
                {
                    Cell cell = new Cell();

                    int packed = p_value[i++];
                    // Bits 8–23 are the floor index. Indices past the floor list are skipped
                    // before unpack_cell reads the list.
                    int fi = (packed >> 8) & 0xffff;

                    if (fi >= floor_list.Count)
                    {
                        DebugLog("Invalid floor index: " + fi);
                        continue;
                    }

                    unpack_cell(cell, packed);

                    set_cell(cell.col, floor_num, row, cell);
                }
            }
        }
        else
        {
            DebugLog("Value is null");
        }
    }

    /// <summary>
    /// GET_PRIORITY is passed to every AtmoResources.Get call here.
    /// </summary>
    static int FLOOR_EMPTY = ushort.MaxValue;
    static int GET_PRIORITY = 20;

    /// <summary>
    /// One decoded floor cell. set_cell reads floor_name, floor_orientation and col.
    /// </summary>
    class Cell
    {
        public string content_pack_name = String.Empty;
        public string floor_name = String.Empty;
        public int floor_flags;
        public int floor_orientation;
        public int floor_theme;
        public int col;
        
        public Cell()
        {
            floor_flags = 0;
            floor_orientation = (int)CellOrientation.CELL_LEFT;
            floor_theme = FLOOR_EMPTY;
            col = 0;
        }

        public bool is_empty()
        {
            return floor_theme == FLOOR_EMPTY;
        }
    }

    /// <summary>
    /// Decodes a packed cell: bits 0–1 orientation, 2–7 flags, 8–23 floor index, and 24 and up the
    /// column (signed shift). For example, 0x05000301 gives orientation 1, flags 0, floor index 3,
    /// column 5. The caller must check the floor index first.
    /// </summary>
    private void unpack_cell(Cell p_cell, int p_num)
    {
        int fi = (p_num >> 8) & 0xffff;
        string floorName = ((FloorIndex)floor_list[fi]).name;
        CPIndex cpIndex = ((FloorIndex)floor_list[fi]).cpindex;
        int data = 0;

        p_cell.content_pack_name = cpIndex.name;
        p_cell.floor_name = floorName;
        p_cell.col = p_num >> 24;
        // Set to 0, so is_empty reports false after unpacking.
        p_cell.floor_theme = data;
        p_cell.floor_flags = (p_num >> 2) & 0x3f;
        p_cell.floor_orientation = (p_num >> 0) & 0x3;
    }

    void set_cell(int x, int y, int z, Cell cell)
    {
        // Column plus half a cell on x, floor on y, and the row mirrored as 99.5 − row on z, all
        // times CellSize. For example, column 2, floor 1, row 3 gives (2.5, 1, 96.5) × CellSize.
        Vector3 pos = new Vector3(0.5f + x, y, (99.5f - z)) * Map.CellSize;

        map_set(cell.floor_name, pos, Quaternion.Euler(0f, getOrientationAngle(cell.floor_orientation), 0f), 0);
    }

    void add_item(int floor, int col, int row, string item_name, int orientation)
    {
        // Add Map.Set
        float x = (float)col;
        float y = (float)floor;
        float z = (float)row;

        // The same mapping as set_cell, but queued on layer 1 so fallbacks use the prop default.
        Vector3 pos = new Vector3(0.5f + x, y, (99.5f - z)) * Map.CellSize;

        map_set(item_name, pos, Quaternion.Euler(0f, getOrientationAngle(orientation), 0f), 1);
    }
    #endregion
    #region Map Set

    /// <summary>
    /// Cell coordinates for GetAtCell: the row is mirrored as 99 − z and everything is shifted by
    /// −50. For example, (2, 1, 3) gives (−48, −49, 46). Nothing is scaled by CellSize.
    /// </summary>
    Vector3 get_cell_position(int x, int y, int z)
    {
        Vector3 p = new Vector3(x, y, 100 - z - 1);

        // Center
        p -= new Vector3(50, 50, 50);

        return p;
    }
    #endregion
    #region Map Items

    struct ItemIndex
    {
        public string name;
        public CPIndex cpindex;
    }

    #endregion
    #region Map Floor

    struct FloorIndex
    {
        public string name;
        public CPIndex cpindex;
    }

    #endregion
    #region Content Pack Index

    struct CPIndex
    {
        public string name;
    }
    #endregion
    
    #region Item

    struct Item
    {
        public int orientation;
        public GameObject node;
        public CPIndex cpindex;
        public int points;
    }
    #endregion

    #region DATA

    /// <summary>
    /// Returns the stored mapping for a path. Otherwise it returns an empty resource name with aux
    /// "0", so callers test resourceName for empty to detect a miss.
    /// </summary>
    OldItemData GetOldPathData(string path)
    {
        OldItemData data;

        data.resourceName = string.Empty;
        data.aux = "0";

        if (old_map_items.ContainsKey(path))
        {
            data = old_map_items[path];

            if (data.resourceName != string.Empty)
            {
                return data;
            }
        }

        return data;
    }

    /// <summary>
    /// Maps a queued set to a resource. It uses the table when allowed and the name is not empty.
    /// Otherwise layer 0 paths containing "platform" or "piso" get defaultFloor, other layer 0
    /// paths get defaultBlock, and everything else gets defaultProp. The fallbacks always use aux
    /// "0", so no offset or rotation.
    /// </summary>
    OldItemData GetResourceData(MapSet ms)
    {
        if (tryToLoadFromResources && old_map_items.ContainsKey(ms.retroPath))
        {
            OldItemData data = old_map_items[ms.retroPath];

            if (data.resourceName != string.Empty)
            {
                return data;
            }
        }

        if (ms.defaultLayer == 0)
        {
            if (ms.retroPath.Contains("platform") || ms.retroPath.Contains("piso"))
            {
                DebugLog("Setting default floor: " + ms.retroPath);

                OldItemData data;

                data.resourceName = defaultFloor;
                data.aux = "0";

                return data;
            }
            else
            {
                DebugLog("Setting default block: " + ms.retroPath);

                OldItemData data;

                data.resourceName = defaultBlock;
                data.aux = "0";

                return data;
            }
        }
        else
        {
            DebugLog("Setting default prop: " + ms.retroPath);

            OldItemData data;

            data.resourceName = defaultProp;
            data.aux = "0";

            return data;
        }
    }
    #endregion
    #region Map Set

    /// <summary>
    /// Only queues the placement. Nothing is created until ApplyMapSets runs.
    /// </summary>
    void map_set(string retroPath, Vector3 position, Quaternion rotation, int defaultLayer)
    {
        MapSet ms;

        ms = new MapSet();
        ms.retroPath = retroPath;
        ms.position = position;
        ms.rotation = rotation;
        ms.defaultLayer = defaultLayer;

        mapsets.Add(ms);
    }

    /// <summary>
    /// Returns false at the first queued set whose resource cannot be fetched yet. Each call asks
    /// for every resource again through Get. A set that resolves to an empty name is treated as
    /// loaded.
    /// </summary>
    bool AreMapSetsLoaded(bool log)
    {
        foreach (MapSet ms in mapsets)
        {
            string resName;

            OldItemData data = GetResourceData(ms);
            resName = data.resourceName;

            if (resName != string.Empty && AtmoResources.Get(resName, GET_PRIORITY, "Converter") == null)
            {
                if (log)
                {
                    DebugLog("Resource not loaded yet: " + resName + " (" + ms.retroPath + ")");
                }

                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Only works when more than minCount sets are queued, and returns whether it did. Every queued
    /// set is consumed. Sets whose object could not be fetched are logged and dropped.
    /// </summary>
    bool ApplyMapSets(int minCount)
    {
        if (mapsets.Count > minCount)
        {
            foreach (MapSet ms in mapsets)
            {
                GameObject obj = null;

                OldItemData data = GetResourceData(ms);
                obj = AtmoResources.Get(data.resourceName, GET_PRIORITY, "Converter");

                // Curved pieces are recorded even if the fetch returned null.
                if (data.resourceName == "mi_path_hcurve")
                {
                    hCurvedPaths.Add(ms);
                }

                if (obj)
                {
                    // Used for FIXES
                    string[] auxdata = data.aux.Split(new char[] { 'x', 'y', 'z', 'r' }, StringSplitOptions.RemoveEmptyEntries);

                    Vector3 posOffset = Vector3.zero;

                    if (auxdata.Length == 4)
                    {
                        posOffset = new Vector3(
                        FieldBase.ParseFloat(auxdata[0]),
                        FieldBase.ParseFloat(auxdata[1]),
                        FieldBase.ParseFloat(auxdata[2])
                    );
                    }

                    Vector3 position = ms.position;

                    position -= (new Vector3(50f, 50f, 50f) * Map.CellSize);
                    position += Map.center + posOffset;

                    // Both rotations are about Y, so their yaws add. For example, orientation 1
                    // (90) plus an aux "r90" gives 180.
                    Quaternion rotation = Quaternion.Euler(0f, data.rotation, 0f) * ms.rotation;

                    // These components are changed on the fetched object before it is passed to
                    // Map.SetLocal.
                    foreach (Hazard hz in obj.gameObject.GetComponentsInChildren(typeof(Hazard), true))
                    {
                        hz.damage = -1;
                    }

                    foreach (Jump jp in obj.gameObject.GetComponentsInChildren(typeof(Jump), true))
                    {
                        jp.jumpBonus = 0.5f;
                    }

                    foreach (Run run in obj.gameObject.GetComponentsInChildren(typeof(Run), true))
                    {
                        run.runBonus = 1.1f;
                    }

                    foreach (TimeBonus tb in obj.gameObject.GetComponentsInChildren(typeof(TimeBonus), true))
                    {
                        // Only the three listed legacy paths set a time bonus. Other paths leave
                        // the value unchanged.
                        switch (ms.retroPath)
                        {
                            case "/PowerUp_Time30":
                                tb.timeBonus = 30;
                                DebugLog("WTF0!");
                                break;
                            case "/PowerUp_Time60":
                                tb.timeBonus = 60;
                                DebugLog("WTF1!");
                                break;
                            case "/PowerUp_Time90":
                                tb.timeBonus = 90;
                                DebugLog("WTF2!");
                                break;
                            default:
                                break;

                        }
                    }

                    Map.SetLocal(obj, position, rotation, 1f, HistoryType.ignore);
                }
                else
                {
                    DebugLog("MapConverter: Trying to do a Map.Set() with a null GameObject", true);
                }
            }

            mapsets.Clear();

            return true;
        }

        return false;
    }
    #endregion

    /// <summary>
    /// Null outside Deserialize, apart from the window between its allocation and release.
    /// </summary>
    List<MapSet> hCurvedPaths;

    /// <summary>
    /// One pending placement. retroPath holds the floor or item name from the stream; position is
    /// in CellSize units before centering; defaultLayer is 0 for floors and 1 for items.
    /// </summary>
    struct MapSet
    {
        public string retroPath;
        public Vector3 position;
        public Quaternion rotation;
        public int defaultLayer;
    }

    /// <summary>
    /// Holds [floor, column, row] of the last start point entry read.
    /// </summary>
    int[] startFlagPosition = new int[3];

    /// <summary>
    /// Orientation code to yaw in degrees: 0→180, 1→90, 2→0, 3→270. Any other value gives 0. Floor
    /// codes come from two bits, so they are always in 0–3.
    /// </summary>
    int getOrientationAngle(int orientation)
    {
        switch (orientation)
        {
            case 0:
                return 180;
            case 1:
                return 90;
            case 2:
                return 0;
            case 3:
                return 270;
            default:
                return 0;
        }
    }

    #region Parser

    /// <summary>
    /// Every read helper calls this on an exception, so one bad stream can call it many times. It
    /// switches to the level browser in its current mode and shows a short error.
    /// </summary>
    void ShowDeserializeError(Exception e)
    {
        Game.SwitchToLevelBrowser(LevelBrowser.CurrentMode);

        DebugEx.LogWarning("Error: " + e.Message);

        Interface.ShowErrorLite("Reading Level Data");
    }

    #endregion

    /// <summary>
    /// Empties the shared mapping table and all of the instance's index tables and queues. Awake
    /// must run again before old paths resolve to anything but the defaults.
    /// </summary>
    public static void Reset()
    {
        old_map_items.Clear();

        instance.mapsets.Clear();
        instance.item_map.Clear();
        instance.item_list.Clear();
        instance.item_cache.Clear();
        instance.floor_list.Clear();
        instance.floor_cache.Clear();
        instance.cp_list.Clear();
        instance.cp_cache.Clear();
        
        if (instance.hCurvedPaths != null)
        {
            instance.hCurvedPaths.Clear();
        }
    }

}
