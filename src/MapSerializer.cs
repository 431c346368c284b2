/*
 * Writes a map's items, their property values and an optional rulebook to a binary stream, and
 * reads such streams back to place the items again, both as coroutines started on the single
 * component instance. The layout is a header string, a version string and a compression flag, then
 * (deflated if the flag is set) a resource name table, one record per item, an optional rulebook
 * block and an EOF marker. Resource and property names are written as decimal indexes into that
 * shared table once it holds them. Static counters keep saving and loading mutually exclusive and
 * feed IsBusy, IsLoading and IsSaving. Items that cannot be placed yet wait in unsetItems and are
 * retried whenever ResourceLoaded is called.
 */
using UnityEngine;
using System.Collections;
using System.IO;
using System.Collections.Generic;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;
using ICSharpCode.SharpZipLib.Zip.Compression;

public class MapSerializer : MonoBehaviour {
	
	/// <summary>
	/// Fetched from the same GameObject in Awake; it handles the legacy layout, and its IsLoading
	/// and cancelRequest take part in IsLoading and CancelDeserialize.
	/// </summary>
	static MapConverter amc; // Atmosphir MapConverter: Converts the old MapData to MapSerial

	/// <summary>
	/// Each counter is raised when its routine starts and lowered when it finishes or aborts;
	/// neither routine starts while either counter is non-zero.
	/// </summary>
	static int serializingCount = 0;
	static int deserializingCount = 0;
	static MapSerializer instance;
	/// <summary>
	/// Raised by CancelDeserialize, polled by the read loop and its waits, and lowered again once
	/// DeserializeRoutine reaches its end.
	/// </summary>
	static bool cancelDeserializeRequest = false;
	/// <summary>
	/// Set in Awake to the application data path plus drafts/; DraftsPath returns it only in
	/// standalone builds and a relative path otherwise.
	/// </summary>
	static string draftsPath = string.Empty;
	
	public static string header = "AtmoMap";
	/// <summary>
	/// Written as a string, e.g. "4"; the reader parses it back to an int and applies the upgrades
	/// for versions below 2, 3 and 4.
	/// </summary>
	static int currentMapVersion = 4;
	static string currentMapVersionString = currentMapVersion.ToString();
	/// <summary>
	/// Cleared by Deserialize and set by read or placement failures; a non-empty value at the end
	/// of DeserializeRoutine triggers errorCallback or an error dialog.
	/// </summary>
	public static string error = null;
	static string status = string.Empty;

	public static int Serializing { get { return serializingCount; } }
	public static int Deserializing { get { return deserializingCount; } }
	public static string DraftsPath {
		get {
			if(Game.IsStandAlone) {
				return draftsPath;
			}
			return "drafts/";
		}
	}
	
	// Needed for Multiplayer situations
	// The first receiver that receives an item it cannot yet set, will add a MapItemData to this list
	// so it can try to instantiate it later, when the resource is downloaded.
	static List<MapItemData> unsetItems = new List<MapItemData>();
	/// <summary>
	/// Reset before each deserialize read loop and raised whenever Map.SetLocal returns null in
	/// TryToSet.
	/// </summary>
	static int couldNotSetItemCount = 0;
	
	
	/// <summary>
	/// Retries every pending item, not just those of resourceName. Placed or throwing items are
	/// collected first and removed afterwards, because removing from unsetItems inside the foreach
	/// would break its enumerator.
	/// </summary>
	public static void ResourceLoaded(string resourceName) {
		List<MapItemData> repaired = new List<MapItemData> ();
		foreach (MapItemData imd in unsetItems) {
			try {
				if (imd.TryToSet()) {
					repaired.Add(imd);
				}
			} catch(System.Exception e) {
				DebugEx.LogError("Exception trying to set a MapItemData: " + imd.ResourceName + " " + e);
				repaired.Add(imd); // remove the item or we can stuck in a loop
			}
		}
		
		foreach (MapItemData imd in repaired) {
			unsetItems.Remove(imd);
		}
	}
	
	/// <summary>
	/// Stores the instance that every static Serialize and Deserialize call uses to start
	/// coroutines, so it must run first; a second instance logs an error and still replaces the
	/// first.
	/// </summary>
	void Awake() {
		if (instance != null) {
			DebugEx.LogError("There can be only one MapSerializer instance!", this);
		}
		
		instance = this;
		draftsPath = Application.dataPath + "/drafts/";

		amc = (MapConverter)GetComponent(typeof(MapConverter));
		if (Game.CanUseSystemIO) {
			try {
				if (!Directory.Exists(DraftsPath)) {
					Directory.CreateDirectory(DraftsPath);
				}
				// Only attempted when system IO is allowed; a failure to create the folder or
				// change its permissions is logged and startup continues.
				Game.Chmod("777", DraftsPath);
			} catch (System.Exception e) {
				DebugEx.LogError("Cant create drafts directory: " + e);
			}
		}
	}
	
	/// <summary>
	/// Debug summary: "0" when nothing is pending, otherwise the pending count, a space and the
	/// first pending resource name.
	/// </summary>
	public static string QS {
		get {
			if(unsetItems.Count == 0) return "0";
			return string.Empty + unsetItems.Count + " " + unsetItems[0].ResourceName;
		}
	}
	
	
	/// <summary>
	/// Runs synchronously up to its first yield, so with isRoutine false the whole map is written
	/// before StartCoroutine returns; with isRoutine true it yields at most once per half second of
	/// real time.
	/// </summary>
	public static IEnumerator SerializeRoutine(Stream stream, GameObject map, bool compress, bool children, bool isRoutine) {
		// Returning here writes nothing to the stream and leaves the counters unchanged.
		if (deserializingCount != 0) {
			DebugEx.LogError("Cannot serialize while deserializing");
			yield break;
		}
		
		if (serializingCount != 0) {
			DebugEx.LogError("Cannot serialize while serializing");
			yield break;
		}
		
		serializingCount ++;
		status = "starting";
		// The writer targets bufferStream, which is the raw stream for the header and becomes the
		// deflater when compress is true, while stream keeps pointing at the raw stream.
		Stream bufferStream = stream;
		if(stream == null) {
			stream = new MemoryStream();
			bufferStream = stream;
		}
		BinaryWriter bWriter = new BinaryWriter(bufferStream);
			
		bWriter.Write(header);									// ATMO header
		
		bWriter.Write(currentMapVersionString);					// Serializer Version and Archive Type
		
		// The flag is written uncompressed so the reader can read it before deciding whether to
		// wrap the rest in an inflater.
		bWriter.Write(compress);
		if(compress) {
			status = "compress";
			// Best compression with a 512 KiB buffer (1024 * 512 bytes); everything written after
			// this goes through the deflater.
			DeflaterOutputStream compressedStream = new DeflaterOutputStream(stream, new Deflater(Deflater.BEST_COMPRESSION), 1024 * 512);
			bufferStream = compressedStream;
			bWriter = new BinaryWriter(bufferStream);
		}
		// Shared string table: first the distinct resource names in first-seen order, later
		// extended with property names as they appear; an entry is referenced by its position
		// written as a decimal string.
		List<string> value_id = new List<string>();		
		Component[] mapItems = null;
		if(children) {
			status = "children1";
			mapItems = MapItem.GetSortedMapItems(map);
			foreach(MapItem mi in mapItems) {
				// Duplicates are skipped, so items of resources A, B, A give the table [A, B].
				if(value_id.IndexOf(mi.ResourceName) < 0) value_id.Add(mi.ResourceName);
			}
		}
		
		// This count covers only the resource names; property names added later are written inline
		// at first use instead.
		bWriter.Write(value_id.Count);						

		status = "resources";
		foreach(string resource in value_id) {
			bWriter.Write(resource);
		}
		
		int counter = 0;
		
		if(children) {
			status = "children2";
			float lastYieldTime = Time.realtimeSinceStartup;
			int savesCount = 0;
			foreach(MapItem mi in mapItems) {
				savesCount++;
				status = "mi"+savesCount;
				// so we can give each frame a chance to update
				if(Time.realtimeSinceStartup - lastYieldTime> 0.5f) { 
				if(isRoutine) {
						DebugEx.Log("Saves in last frame: "+savesCount);
						savesCount = 0;
						lastYieldTime = Time.realtimeSinceStartup;
						status = "wait" + savesCount;
						yield return new WaitForEndOfFrame();
					}
				}
			#region reading part
				
				Vector3 position = mi.WorldPosition;
				Quaternion rotation = mi.WorldRotation;
				
				float[] pos = new float[] { position.x, position.y, position.z };
				// Angles go through MathfEx.Round and are halved into one byte each, storing
				// rotation in 2-degree steps; 90 is stored as 45 and read back as 90, while 359
				// becomes 179 and comes back as 358.
				Vector3 eulers = MathfEx.Round(rotation.eulerAngles);
				byte[] rot = new byte[] { (byte)(eulers.x / 2), (byte)( eulers.y / 2), (byte)( eulers.z / 2)	};
				float scale = mi.Scale;
				
				MapItemData item = new MapItemData(mi.ResourceName, pos, rot, scale);
				
				foreach(BaseProp bp in mi.BaseProps) {
					foreach(FieldValue fv in BaseProp.FieldValues(bp, true, true)) {
							// Splitting at the first '=' only keeps a value that contains '='
							// whole: a=b=c gives key a and value b=c; a repeated key keeps the
							// later value.
							string[] splits = fv.ToString().Split(new char[] {'='}, 2);
							item.Properties[splits[0]] = splits[1];
					}
				}
				
				counter ++;
				int index;
				
				// The resource is written as its table index in decimal text, e.g. "0" for the
				// first name, not as an Int32.
				index = value_id.IndexOf(item.ResourceName);
				if(index >= 0) {
					bWriter.Write(index.ToString());
				} else {
					DebugEx.LogError("Error! resource not in list?: " + item.ResourceName);
				}
				// When compressing, each field is followed by a Flush, which forwards to the
				// deflater stream.
				if(compress) bWriter.Flush();

				foreach(float val in item.Position) bWriter.Write(val);
				if(compress) bWriter.Flush();

				foreach(byte val in item.Rotation) bWriter.Write(val);
				if(compress) bWriter.Flush();

				bWriter.Write(item.Scale);
				if(compress) bWriter.Flush();

				// The count is stored in one byte, so the reader reads at most 255 properties per
				// item.
				bWriter.Write((byte)item.Properties.Count);
				if(compress) bWriter.Flush();

				status = "properties" + savesCount;
				List<string> keys = new List<string>();
				foreach(KeyValuePair<string,string> kv in item.Properties)
						keys.Add(kv.Key);
				
				// Sorting fixes the write order independently of dictionary enumeration order.
				keys.Sort();

				if(Game.DevMode) {
					AddDebug(string.Format("{0} p:{1} r:{2}\nh:{3}", mi.ResourceName, mi.WorldPosition, mi.WorldRotation, mi.Hints));
				}
				// A known key is written as its index; a new key is written as text and appended
				// to value_id, so later uses write its index. With table [A, B], a first key color
				// is written as text and becomes "2" from then on.
				foreach(string key in keys) {
					index = value_id.IndexOf(key);
					if(index >= 0) {
						bWriter.Write(index.ToString());
					} else {
						bWriter.Write(key);
						value_id.Add(key);
					}
					string value = item.Properties[key];
					if(value != null) {
						bWriter.Write(value);
					} else {
						bWriter.Write(string.Empty);			// if prop value is not set the BaseProp have a weird behaviour.
					}
				}
				if(compress) bWriter.Flush();
				#endregion
				if(Game.DevMode) FlushDebug();
			}
		}
		
		if(Game.DevMode) FlushDebug();
		status = "rulebook";
		// The Rulebook marker tells the reader to call DeserializeRulebook before it continues
		// with records.
		Rulebook rb = map.GetComponent<Rulebook>();
		if(rb) {
			bWriter.Write("Rulebook");
			if(compress) bWriter.Flush();
			SerializeRulebook(bWriter, rb, map, compress);
		}
		
		status = "eof";
		// The EOF marker ends the reader's loop; one zero byte follows it.
		bWriter.Write("EOF");
		if(compress) bWriter.Flush();
		
		bWriter.Write((byte)0);
		
		status = "done";
		serializingCount --;
	}

	public static Stream Serialize(GameObject map, bool compress, bool children) {
		return Serialize(null, map, compress, children);
	}

	/// <summary>
	/// With useRoutine false the coroutine completes inside StartCoroutine, so the returned stream
	/// already holds the whole map and is positioned after it; a null stream is replaced by a new
	/// MemoryStream here so it can be returned.
	/// </summary>
	public static Stream Serialize(Stream stream, GameObject map, bool compress, bool children) {
		
		if(stream == null)
			stream = new MemoryStream();
		Serialize(stream, map, compress, children, false);
		
		return stream;
	}
	public static void Serialize(Stream stream, GameObject map, bool compress, bool children, bool useRoutine) {
		instance.StartCoroutine( SerializeRoutine(stream, map, compress, children, useRoutine));
	}
	
	/// <summary>
	/// Writes a one-byte count of the rulebook's field values, then each value's text, e.g. 3
	/// followed by three strings; map is not read.
	/// </summary>
	public static void SerializeRulebook(System.IO.BinaryWriter bWriter, Rulebook rb, GameObject map, bool compress) {
		if(!rb) return;
		
		FieldValue[] values = BaseProp.FieldValues(rb, false, true);
		
		bWriter.Write((byte)values.Length);
		if(compress) bWriter.Flush();
		foreach(FieldValue fv in values) {
			bWriter.Write(fv.ToString());
			if(compress) bWriter.Flush();
		}
	}
	
	public static bool debugSerialization = false;
	static string debugLabel = string.Empty;
	/// <summary>
	/// Labels accumulate only while debugSerialization is true; FlushDebug logs the collected text
	/// once and empties it.
	/// </summary>
	public static void AddDebug(string label) {
		if(debugSerialization) debugLabel += label;
	}
	
	public static void FlushDebug() {
		if(debugSerialization) {
			if(!string.IsNullOrEmpty(debugLabel)) {
				Debug.Log(debugLabel);
				debugLabel = string.Empty;
			}
		}
	}


	
	public static bool IsBusy { get { return IsLoading || IsSaving; } }
	/// <summary>
	/// Loading also counts while the legacy converter is busy or any item is still waiting in
	/// unsetItems.
	/// </summary>
	public static bool IsLoading { get { return deserializingCount > 0 || amc.IsLoading || unsetItems.Count > 0; } }
	public static bool IsSaving { get { return serializingCount > 0; } }
	
	/// <summary>
	/// Reads the current layout without queuing, yielding or waiting for in-game resources.
	/// </summary>
	public static void Deserialize(Stream stream) {
		Deserialize(stream, false, false, false, false, null);
	}
	
	public static void Deserialize(Stream stream, bool isOld, bool queueSets, bool isRoutine) {
		Deserialize(stream, isOld, queueSets, isRoutine, true, null);
	}
	
	/// <summary>
	/// Clears error first; isOld hands the stream to the MapConverter's reader, otherwise
	/// DeserializeRoutine reads it.
	/// </summary>
	public static void Deserialize(Stream stream, bool isOld, bool queueSets, bool isRoutine, bool waitForIngameResources, Request.RequestCallback errorCallback) {
		error = null;
		
		if(isOld) {
			instance.StartCoroutine( amc.Deserialize(new BinaryReader(stream)) );
		} else {
			instance.StartCoroutine( DeserializeRoutine(stream, queueSets, isRoutine, waitForIngameResources, errorCallback));
		}
	}
	
	/// <summary>
	/// One item's stored transform and properties; rulebook ambient entries have null position and
	/// rotation and are applied through SingleProperty instead.
	/// </summary>
	protected class MapItemData {
		private float[] position = null;
		private byte[] rotation = null;
		private float scale;
		private string resourceName = null;
		private string singleProperty = null;
		private Dictionary<string,string> properties = null;
		
		/// <summary>
		/// Makes TryToSet idempotent, so a queued item is placed at most once across retries.
		/// </summary>
		private bool alreadySet = false;

		public MapItemData(string p_resourceName, 
			float[] p_position, byte[] p_rotation, float p_scale) {
			resourceName = p_resourceName;
			position = p_position;
			rotation = p_rotation;
			scale = p_scale;
			properties = new Dictionary<string,string>();
		}
		
		public Dictionary<string,string> Properties { get { return properties; } set { properties = value; } }
		public string SingleProperty { get { return singleProperty; } set { singleProperty = value; } }
		public string ResourceName { get { return resourceName; } }
		public float[] Position { get { return position; } }
		public byte[] Rotation { get { return rotation; } }
		public float Scale { get { return scale; } }
		
		public Vector3 GetPosition() {
			return new Vector3(position[0], position[1], position[2]);
		}

		/// <summary>
		/// Undoes the halving done when saving: each byte is doubled, so 45 becomes 90 degrees.
		/// </summary>
		public Quaternion GetRotation() {
			return Quaternion.Euler(new Vector3(rotation[0]*2,rotation[1]*2,rotation[2]*2));
		}

		public float GetScale() {
			return scale;
		}
		
		/// <summary>
		/// Returns false only when AtmoResources.Get gives no object yet, which lets callers queue
		/// and retry; otherwise it places or applies the item, marks it set and returns true.
		/// </summary>
		public bool TryToSet() {
			if(alreadySet) return true;
			
			GameObject go = AtmoResources.Get(ResourceName);
			if(go == null) return false;

			if(Position != null && Rotation != null) {

			#region old code
				GameObject result = Map.SetLocal(go, GetPosition(), GetRotation(), GetScale(), HistoryType.invalidate);
				if(result == null) {
					couldNotSetItemCount ++;
					DebugEx.LogError("Map item could not be set: " + go.name);
				}
			#endregion
			
				// Each saved pair is offered as key=value to the placed object's BaseProps in
				// order until one Parse accepts it; a pair nobody accepts only logs a warning.
				Component[] bps = result.GetSortedComponentsInChildren(typeof(BaseProp));
				foreach(KeyValuePair<string,string> kv in Properties) {
					bool guard = false;
					foreach(BaseProp prop in bps) {
						guard |= prop.Parse(kv.Key + '=' + kv.Value);
						if(guard) break;
					}
					
					if(!guard) {
						DebugEx.LogWarning("Couldn't parse FieldValue: " + kv.Key + '=' + kv.Value);
					}
				}
			} else {
				Rulebook.SetParseRuleValue(SingleProperty);
			}
			
			alreadySet = true;
			return true;
		}
	}

	/// <summary>
	/// Only raises flags, and only for a loader that is busy; the running routines notice them at
	/// their next check.
	/// </summary>
	public static void CancelDeserialize() {
		if(deserializingCount != 0) {
			cancelDeserializeRequest = true;
		}
		if(amc.IsLoading) {
			amc.cancelRequest = true;
		}
	}
	
	public static string Status { get { return status; } }

	/// <summary>
	/// Shared exit for failures while reading the header or the resource table; it lowers the
	/// counter itself, so callers must yield break right after.
	/// </summary>
	static void AbortDeserialize(System.Exception e, Request.RequestCallback errorCallback) {
		status = "Invalid";
		deserializingCount --;
		error = "Exception while reading the header! " + e;
		DebugEx.LogError(error);
		if(errorCallback != null) {
			errorCallback();
		} else {
			Interface.ShowError(
				"The map couldn't be loaded.\nPlease try again later.");
		}
	}
	static IEnumerator DeserializeRoutine(Stream stream, bool queueSets, bool isRoutine, bool waitForIngameResources, Request.RequestCallback errorCallback) {
		if (deserializingCount != 0) {
			DebugEx.LogError("Cannot deserialize while deserializing");
			yield break;
		}
		
		if (serializingCount != 0) {
			DebugEx.LogError("Cannot deserialize while serializing");
			yield break;
		}
		
		deserializingCount++;

		DebugEx.Log("Deserializing. QueueSets: " + queueSets + " Routine: " + isRoutine + " WIGR: " + waitForIngameResources);

		status = "Header";
		
		// A minimum of 3 s of real time, enforced near the end only in routine mode.
		float minLoadingTime = Time.realtimeSinceStartup + 3;
		
		
		
		// Streams shorter than 32 bytes are rejected before reading; this exit neither sets error
		// nor calls errorCallback.
		if(stream.Length < 32) {
			deserializingCount --;
			DebugEx.LogError("It's not an AtmoMap!");
			DebugEx.LogWarning("First Bytes: " + StringUtils.FirstBytes(stream as MemoryStream)); 
			yield break;
		}
		
		BinaryReader bReader = new BinaryReader(stream);

		string firstString;
		try {
			firstString = bReader.ReadString();
		} catch(System.Exception e) {
			AbortDeserialize(e, errorCallback);
			yield break;
		}
		string versionString = string.Empty;
		int version = 0;
		// With this first string version stays 0, so every version-based upgrade below applies.
		if(firstString == "0.0.01") {
			versionString = "old";
		} else {
			if(firstString != MapSerializer.header) {
				status = "Invalid";
				deserializingCount --;
				error = "It's not an AtmoMap!";
				DebugEx.LogError("It's not an AtmoMap! firstString: " + firstString);
				DebugEx.LogWarning("First Bytes: " + StringUtils.FirstBytes(stream as MemoryStream));
				if(errorCallback != null) {
					errorCallback();
				} else {
					Interface.ShowError(
						"The map couldn't be loaded.\nPlease try again later.");
				}
				yield break;
			}
		
			try {
				versionString = bReader.ReadString();
			} catch(System.Exception e) {
				AbortDeserialize(e, errorCallback);
				yield break;
			}
			
			// An unparsable version becomes -1, below every threshold, so it is read like the
			// oldest layout.
			if(int.TryParse(versionString, out version)) {
			} else {
				DebugEx.LogError("Could not parse the version number: " + versionString);
				version = -1;
				 
			}
		}
		
		if(versionString != currentMapVersionString) {
			DebugEx.LogWarning("Deserializing a non-actual version: " + versionString);
		}

		int counter = 0;
		
		List<string> value_id = new List<string>();
		try {
			// The flag is read from the raw stream; when set, the reader is rebuilt over an
			// inflater so everything after it is decompressed.
			bool compressed = bReader.ReadBoolean();
			if(compressed) {
				InflaterInputStream compressedStream = new InflaterInputStream(stream);
				bReader = new BinaryReader(compressedStream);
			}

			// The table count, then that many names; each name is also passed to AtmoResources.Get
			// before any record is read.
			int total = bReader.ReadInt32();
			for(int i = 0; i < total; i++) {
				string resourceName = bReader.ReadString();
				value_id.Add(resourceName);
				
				AtmoResources.Get(resourceName, 20, "Deserialize");
			}
		} catch(System.Exception e) {
			AbortDeserialize(e, errorCallback);
			yield break;
		}
		
		// Only a routine can wait here; otherwise the wait is skipped with an error log and
		// reading continues.
		if(waitForIngameResources) {
			
			if(isRoutine) {
				AtmoResources.Request(Exportable.INGAME);
				while(AtmoResources.AreResourcesLoaded(Exportable.INGAME) == false && !cancelDeserializeRequest) {
					status = "WaitingIngameRes";
					yield return new WaitForEndOfFrame();
				}
			} else {
				DebugEx.LogError("DeserializeRoutine should wait for ingame resources but its not a coroutine");
			}

		}

		if(queueSets) {
			if (unsetItems.Count > 0) {
				DebugEx.LogError("Deserializing using queueSets and there still reamains items unset");
			}
		}
		int unexistingItemCount = 0;
		List<string> unexistingResources = new List<string>();
		couldNotSetItemCount = 0;
		float lastYieldTime = Time.realtimeSinceStartup;
		int routineLoops = 0;
		
		// Clearing here drops any items still pending from an earlier load.
		unsetItems.Clear();
		int totalLoops = 0;
		while(!cancelDeserializeRequest) {
			status = "Deserializing " + routineLoops + ";" + totalLoops;
			if(isRoutine) {
				// Yields after more than 1000 records or 75 ms of real time since the last yield,
				// whichever comes first.
				if(routineLoops > 1000 || Time.realtimeSinceStartup - lastYieldTime > 0.075f) {
					
						if(!cancelDeserializeRequest) {
						
						routineLoops = 0;
						

						yield return new WaitForEndOfFrame();
						
						lastYieldTime = Time.realtimeSinceStartup;
					}
				}
			}
			routineLoops++;
			totalLoops ++;
			try {
				#region reading part
				
				// Each record starts with the EOF marker, the Rulebook marker, or a resource table
				// index in decimal.
				string resourceName = bReader.ReadString();

				if(resourceName == "EOF") {
					break;
				} else if(resourceName == "Rulebook") {
					DeserializeRulebook(bReader, queueSets);
					continue;
				}
				
				
				int resourceIndex = -1;
				if(int.TryParse(resourceName, out resourceIndex)) {
					// An index outside value_id throws, is caught below and ends the loop with
					// error set.
					resourceName = value_id[resourceIndex];
				} else {
					DebugEx.LogError("Error: couldn't parse resource id: " + resourceName);
				}
				
				counter ++;
								
				float[] pos = new float[] { bReader.ReadSingle(), bReader.ReadSingle(), bReader.ReadSingle() };
				byte[] rot = new byte[] { bReader.ReadByte(), bReader.ReadByte(), bReader.ReadByte() };
				
				float scale = 1;
				// Scale was one byte before version 2 and a float afterwards; before version 3 it
				// was stored in tenths, so byte 15 becomes 1.5.
				if(version < 2) {
					scale = bReader.ReadByte();
				} else {
					scale = bReader.ReadSingle();
				}

				if(version < 3) {
					scale = scale / 10;
				}
				
				MapItemData mid = new MapItemData(resourceName, pos, rot, scale);
				
				
				// For an unknown resource the properties are still read, keeping the stream
				// aligned, but mid is null so nothing is placed.
				if(AtmoResources.Exist(resourceName)) {
					AtmoResources.Get(resourceName, 20, "Deserialize");
				} else {
					unexistingItemCount ++;
					if(!unexistingResources.Contains(resourceName)) unexistingResources.Add(resourceName);
					DebugEx.LogWarning("Deserializing a resource that does not exit: " + resourceName);
					mid = null;
				}
				
				// Property names use the same table as the writer: an integer is an index, any
				// other text is a new name appended to value_id, so later indexes line up.
				byte propertiesCount = bReader.ReadByte();
				for(int i = 0; i < propertiesCount; i++) {
					string prop_name = bReader.ReadString();
					int prop_index = -1;
					if(int.TryParse(prop_name, out prop_index)) {
						prop_name = value_id[prop_index];
					} else {
						value_id.Add(prop_name);
					}
					string prop_value = bReader.ReadString();
					
					if (mid != null) {
						mid.Properties[prop_name] = prop_value;
					}
				}
				#endregion	

				// A resource that isn't ready is queued for ResourceLoaded when queueSets is true;
				// otherwise it sets error, and outside DevMode the session or map load is
				// cancelled and reading stops.
				if (mid != null && !mid.TryToSet()) {
					if (queueSets) {
						unsetItems.Add(mid);
					} else {
					
						error = "ResourceNotLoaded: " + resourceName;
						DebugEx.LogError("Resource not loaded: " + resourceName);
						if(!Game.DevMode) {
							if(NetworkEx.isServer) {
								Net.CancelCreateSession();
							} else if(NetworkEx.isClient) {
								Net.CancelJoiningSession();
							} else {
								Map.CancelLoading();
							}
							break;
						}
					}
				}
				
				
			} catch(EndOfStreamException e) {
				DebugEx.Log("Done! :) Number of objects loaded " + counter);
				DebugEx.LogWarning(e.ToString());
				break;
			} catch(System.Exception e) {
				error = "Exception while reading! " + e;
				Map.loadedWithError = true;
				DebugEx.LogError("Exception: " + e);
				break;
			}
			// Ceil of a ratio between 0 and 1 gives 0 or 1, so the value is 0 until the raw stream
			// is fully consumed and 0.9 after that.
			Map.LoadingProgressValue = Mathf.Min(Mathf.Ceil(stream.Position / (float) stream.Length), 0.9f);
		}
		
		Map.LoadingProgressValue = 0.9f;
		
		stream.Close();
		
		if (isRoutine) {
			status = "Unset Items";
			
			// Waits until ResourceLoaded has placed every queued item, or until a cancel.
			while(unsetItems.Count > 0 && !cancelDeserializeRequest) {
			
				yield return new WaitForEndOfFrame();
			}	
		}

		if(isRoutine) {
			status = "Waiting Spawners";
			
			
			yield return new WaitForEndOfFrame();
			float nextWarningTime = Time.realtimeSinceStartup + 10;
			// This wait has no cancel check; the first warning comes after 10 s, then one every 5
			// s.
			while(!Rulebook.AreSpawnersReady()) {
				if(Time.realtimeSinceStartup > nextWarningTime) {
					nextWarningTime = Time.realtimeSinceStartup + 5;
					DebugEx.LogWarning("Waiting for spawners to finish downloading contents.");
				}
				yield return new WaitForEndOfFrame();
			}
		} else {
			if(!Rulebook.AreSpawnersReady()) {
				DebugEx.LogWarning("Deserialization is complete, but the spawners are not ready yet!");
			}
		}
		
		if(isRoutine) {
			status = "Min Loading Time";
			Map.LoadingProgressValue = 0.95f;
			while(Time.realtimeSinceStartup < minLoadingTime && !cancelDeserializeRequest) {
			
				yield return new WaitForEndOfFrame();
			}
		}
		
		// Upgrades applied after loading older versions, in ascending order.
		if(version < 3) {
			DebugEx.Log("Fixing old trigger expressions");
			BaseProp[] bps = Map.GetComponentsInItems<BaseProp>();
			
			foreach(BaseProp bp in bps) {
				Trigger.InitializeDefaultConditions(bp);
			}
		}	

		if(version < 4) {
			DebugEx.Log("Abilities set to OFF for this level version");
			Rulebook.abilities.currentState = AbilitiesOptions.AbilitiesState.Off;
		}
		
		status = "Done";
		Map.LoadingProgressValue = 0.99f;
		deserializingCount--;
		
		// A cancel is consumed here and also discards any items still queued.
		if(cancelDeserializeRequest) {
			cancelDeserializeRequest = false;
			unsetItems.Clear();
		}
		
		if(isRoutine) {
			if(unexistingItemCount != 0) {
				Interface.ShowError("Some items could no be loaded because " +
					"they no longer exist. This level may not work properly.");
				DebugEx.LogWarning("Unexisting Resources: "+ unexistingResources.Count);
				foreach(string s in unexistingResources) {
					DebugEx.LogWarning("Unexisting Resource: "+ s);
				}
			}
			
			if(couldNotSetItemCount != 0) {
				Interface.ShowError("Some items could no be loaded. This level may not work properly.");
			}
		}

		DebugEx.Log("Deserializing done.");
		
		if(error != null && error != string.Empty) {
			DebugEx.LogError("Map deserialize error: " + error);
			if(errorCallback != null) {
				errorCallback();
			} else {
				Interface.ShowError("The map couldn't be loaded properly because you are missing an element.\n" +
					"Please make sure you are running the last version of Atmosphir.");
			}
		}
	}
	

	/// <summary>
	/// Reads a one-byte count of rule strings, each offered first to Rulebook.SetParseRuleValue.
	/// When it returns 0 and queueSets is true, a string matching FieldBase.BPIAmbientRegEx is
	/// queued as an ambient item named by its first capture group; any other rejected string is
	/// dropped.
	/// </summary>
	public static void DeserializeRulebook(BinaryReader bReader, bool queueSets) {
		byte values = bReader.ReadByte();
		
		for(byte i = 0; i < values; i++) {
			string data = bReader.ReadString();
			if(Rulebook.SetParseRuleValue(data) > 0) continue;
			
			if(queueSets) {
				
				System.Text.RegularExpressions.Match BPIAmbientMath = 
					FieldBase.BPIAmbientRegEx.Match(data);
				if(BPIAmbientMath.Success) {
					AtmoResources.Get(BPIAmbientMath.Groups[1].Value, 60, "Deserialize");
				
					MapItemData ambient = 
						new MapItemData(BPIAmbientMath.Groups[1].Value, null, null, 0);
					ambient.SingleProperty = data;
					unsetItems.Add(ambient);
					continue;
				}
			}
		}
	}
}
