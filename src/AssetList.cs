/*
 * Keeps a per-asset record of asset bundle builds, with source hashes, bundle hash and size, cache
 * version and usage flags, and uses it to decide which prefabs need rebuilding and which bundles
 * go into the cache. A build pass calls PreCheckUpdate to decide, UpdateAsset once the bundle file
 * exists, and PostUpdate to record contents and flags. It ends with LastUpdate, which prunes stale
 * entries and picks cached assets, then LastUpdate2, which stamps build versions. The assets list
 * is the stored data. nameToAssetInfo is a lazy index over it, and LastUpdate also reads it as the
 * set of entries touched this pass before clearing it.
 */
using UnityEngine;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System;
using System.Text;
using System.Reflection;

public class AssetList : MonoBehaviour {
	public int version = 0;
	public int buildCount;
	public string binaryVersion;
	/// <summary>
	/// Entries whose cacheVersion is below this count as stale in PreCheckUpdate, and UpdateAsset
	/// raises them to it.
	/// </summary>
	public int minCacheVersion;
	/// <summary>
	/// Size budget for marking assets usesCache in LastUpdate; 0 means no limit.
	/// </summary>
	public int maxCacheSize;
	/// <summary>
	/// Replaced with the current time text whenever Add runs while the asset list is empty.
	/// </summary>
	public string footprint = string.Empty;
	public long time;
	public string timeText;
	public int totalSize;
	public int totalVersionCount;
	/// <summary>
	/// When true, every ungrouped asset is a cache candidate in LastUpdate; otherwise only those
	/// flagged ingame or not flagged cc.
	/// </summary>
	public bool cacheAll = true;
	public List<string> rangedWeapons = new List<string>();
	public List<AssetInfo> assets = new List<AssetInfo>();

	public static bool FORCE_UPDATE_ASSETS = false;
	/// <summary>
	/// When true, a missing or empty bundle in UpdateAsset throws instead of only being logged.
	/// </summary>
	public static bool BUILD_ASSETS = true;
	/// <summary>
	/// Controls whether UpdateAsset bumps cacheVersion and refreshes the timestamps; the
	/// minCacheVersion clamp runs either way.
	/// </summary>
	public static bool INCREMENT_CACHE_VERSION_AND_UPDATE_TIME_STAMP = true;
	public static bool UPDATE_VERSION_BUILT = true;
	public static bool PRINT_CONTENTS_INFO = false;
	public static bool SAVE_CONTENT_INFO = false;
	public static bool LOG_BUILT_ASSETS = true;

	/// <summary>
	/// Side output of GetFileHash, read by GetHash for its log trail. It is reset to 0 only after
	/// the existence check, so a missing file leaves the previous value.
	/// </summary>
	public static long lastFileHashSize = 0;

	#region Cache
	/// <summary>
	/// Filled lazily by Get and Add. Presence here also means the asset was touched this pass,
	/// which keeps it alive in LastUpdate.
	/// </summary>
	Dictionary<string, AssetInfo> nameToAssetInfo = new Dictionary<string, AssetInfo>();

	/// <summary>
	/// Returns a cached hit, otherwise scans the list and caches the match; misses are not cached,
	/// so repeated misses rescan.
	/// </summary>
	AssetInfo Get(string resourceName) {
		if (nameToAssetInfo.ContainsKey(resourceName)) {
			return nameToAssetInfo[resourceName];
		}
		foreach (AssetInfo ai in assets) {
			if (ai.resourceName == resourceName) {
				nameToAssetInfo[resourceName] = ai;
				return ai;
			}
		}
		return null;
	}

	/// <summary>
	/// Duplicates are detected only through the dictionary; callers here call Get first, which
	/// fills it for names already in the list.
	/// </summary>
	AssetInfo Add(string resourceName) {
		if (nameToAssetInfo.ContainsKey(resourceName)) {
			DebugEx.LogError("Trying to add an asset that already exist: " + resourceName);
			return nameToAssetInfo[resourceName];
		}

		if (assets.Count == 0) {
			string oldFootprint = footprint;
			footprint = System.DateTime.Now.ToString();
			Debug.LogWarning("New footprint generated, old: " + oldFootprint + " new: " + footprint);
		}

		AssetInfo newInfo = new AssetInfo();
		newInfo.resourceName = resourceName;
		assets.Add(newInfo);
		nameToAssetInfo[resourceName] = newInfo;
		return newInfo;
	}

	/// <summary>
	/// Human-readable trail of the last GetContentsHash call, read by PostUpdate.
	/// </summary>
	public static string lastContentInfo = string.Empty;
	#endregion

	#region Get Info
	/// <summary>
	/// Returns the Base64 MD5 of the whole file read into memory, or an empty string when the file
	/// is missing or cannot be opened.
	/// </summary>
	public static string GetFileHash(string path) {
		if (!File.Exists(path)) return string.Empty;

		lastFileHashSize = 0;

		FileStream file = null;

		try {
			file = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read);
			lastFileHashSize = file.Length;
		} catch (System.Exception e) {
			DebugEx.Log("GetFileHash " + path + " exception: " + e);
			return string.Empty;
		}
		MD5 md5 = new MD5CryptoServiceProvider();
		byte[] content = new byte[file.Length];
		file.Read(content, 0, (int)content.Length);
		byte[] checkSum = md5.ComputeHash(content);
		file.Dispose();
		file.Close();
		return Convert.ToBase64String(checkSum);
	}

	/// <summary>
	/// Returns -1 for a missing file, 0 when opening fails, otherwise the length cast to int.
	/// </summary>
	public static int GetFileSize(string path) {
		if (!File.Exists(path)) return -1;
		FileStream file = null;

		try {
			file = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read);
		} catch(System.Exception e) {
			DebugEx.Log("size is 0 for: " + path + " exception: " + e);
			return 0;
		}
		int size = (int)file.Length;
		file.Dispose();
		file.Close();
		return size;
	}

	/// <summary>
	/// Serializes public instance fields of supported types from every component under the object,
	/// including inactive ones, and hashes the bytes. Null values, static fields and fields marked
	/// IgnoreTampering add nothing.
	/// </summary>
	public static string GetContentsHash(GameObject go) {
		if (go == null) return string.Empty;

		MemoryStream stream = new MemoryStream();
		BinaryWriter writer = new BinaryWriter(stream);
		
		// The byte stream follows this array's order, so the hash stays stable only while this
		// order does.
		Component[] components = go.GetSortedComponentsInChildren<Component>(true);
		int numComponents = 0;

		lastContentInfo = string.Empty;

		foreach (Component c in components) {
			lastContentInfo += c.GetType().Name + ":" + c.name + "[";

			foreach (FieldInfo f in c.GetType().GetFields()) {
				object v = f.GetValue(c);
				if (v == null) continue;
				if (f.IsStatic) continue;
				if (f.GetCustomAttributes(typeof(IgnoreTampering), false).Length > 0) continue;
				bool shouldInclude = true;

				if (f.FieldType == typeof(bool)) {
					writer.Write((bool)v);
				} else if (f.FieldType == typeof(int)) {
					writer.Write((int)v);
				} else if (f.FieldType == typeof(float)) {
					writer.Write((float)v);
				} else if (f.FieldType == typeof(double)) {
					writer.Write((double)v);
				} else if (f.FieldType == typeof(long)) {
					writer.Write((long)v);
				} else if (f.FieldType == typeof(string)) {
					char[] hashString = ((string)v).ToCharArray();
					writer.Write(hashString);
				} else if (f.FieldType.IsEnum) {
					writer.Write((int)v);
				} else if (f.FieldType == typeof(Mesh)) {
					Mesh mesh = (Mesh)v;
					if (mesh) {
						writer.Write(mesh.vertexCount);
					}
				} else {
					// Fields of other types affect neither the hash nor lastContentInfo.
					shouldInclude = false;
				}
				if (shouldInclude) {
					lastContentInfo += f.Name + "=" + v.ToString() + ";";
				}
			}

			lastContentInfo += "]";
			numComponents++;
		}
		lastContentInfo += string.Empty + numComponents;

		// Appending the count makes adding or removing a component with no included fields still
		// change the hash.
		writer.Write(numComponents); // hack
		writer.Flush();
		stream.Flush();

		MD5 md5 = new MD5CryptoServiceProvider();
		byte[] content = stream.ToArray();
		byte[] checkSum = md5.ComputeHash(content);
		stream.Close();
		return Convert.ToBase64String(checkSum);
	}
	#endregion
	#region AssetUpdates
	/// <summary>
	/// Returns false for a null prefab or one carrying an AssetList, and throws when there is no
	/// Exportable. A true result can still give a null ai for an unknown name.
	/// </summary>
	bool GetRequiredInfo(GameObject prefab, out Exportable e, out AssetInfo ai) {
		e = null;
		ai = null;
		
		if (prefab == null) return false;
		if (prefab.GetComponent<AssetList>()) return false;

		e = prefab.GetComponent<Exportable>();

		if (e == null) {
			throw new System.Exception("prefab has no Exportable: " + prefab.name);
		}

		ai = Get(prefab.name);
		return true;
	}

	/// <summary>
	/// Debug trail of the last GetHash call, one path:hash(size) entry per path, used in the
	/// PreCheckUpdate log.
	/// </summary>
	string getHashPaths = string.Empty;

	/// <summary>
	/// Concatenates per-file hashes, using "null" for an empty path. One path returns its file hash
	/// as is. Two or more hash the ASCII concatenation again, so hashes A and B give
	/// Base64(MD5("AB")). An empty or null array gives an empty string.
	/// </summary>
	string GetHash(ObjectPath[] objectPaths) {
		if (objectPaths == null || objectPaths.Length == 0) return string.Empty;

		string hash = string.Empty;

		getHashPaths = string.Empty;

		for (int i = 0; i < objectPaths.Length; i++) {
			string objectPath = objectPaths[i].path;
			string pathHash = "null";
			if (objectPath != string.Empty) {
				pathHash = GetFileHash(objectPath);	
			}
			hash += pathHash;
			getHashPaths += objectPath + ":" + pathHash + "(" + lastFileHashSize + ");";
		}
		getHashPaths += "(" + objectPaths.Length + ")";

		if (objectPaths.Length > 1) {
			MD5 md5 = new MD5CryptoServiceProvider();
			ASCIIEncoding encoder = new ASCIIEncoding();
			byte[] checkSum = md5.ComputeHash(encoder.GetBytes(hash));
			hash = Convert.ToBase64String(checkSum);
		}
		return hash;
	}

	/// <summary>
	/// Clears only the index; the next Get rescans the list.
	/// </summary>
	public void ResetCache() {
		nameToAssetInfo.Clear();
	}

	/// <summary>
	/// Returns true when the prefab needs a build. With buildIfAssetDoesntExist, a missing bundle
	/// returns true before any hashing, e.g. path "Prefabs/Tree.prefab" checks
	/// "Assets/AssetBundles/Tree.unity3d".
	/// </summary>
	public bool PreCheckUpdate(GameObject prefab, string path, ObjectPath[] objectPahts, string groupResourceName, bool buildIfAssetDoesntExist) {
		Exportable e;
		AssetInfo ai;
		if (!GetRequiredInfo(prefab, out e, out ai)) return false;

		if (buildIfAssetDoesntExist) {
			string bundlePath = "Assets/AssetBundles/" + Path.GetFileNameWithoutExtension(path) + ".unity3d";
			if (!File.Exists(bundlePath)) return true;
		}

		string prefabHash = GetHash(objectPahts);

		// A build is needed for an unknown asset, changed source files, a cache version below the
		// minimum, or a changed group.
		bool precheckNeedsBuild = ai == null || ai.prefabHash != prefabHash || ai.cacheVersion < minCacheVersion || ai.groupResourceName != groupResourceName;

		if (LOG_BUILT_ASSETS && precheckNeedsBuild) {
			if (ai != null) {
				DebugEx.Log("About to build: " + ai.resourceName + " groupResourceName: " + ai.groupResourceName + "/" + groupResourceName + " prefabHash: " + ai.prefabHash + "/" + prefabHash + " paths: " + getHashPaths);
			} else {
				DebugEx.LogWarning("About to build NEW resource: " + prefab.name);
			}
		}

		return precheckNeedsBuild;
	}

	/// <summary>
	/// Records the result of a build. Ungrouped assets take their bundle's hash and size, while
	/// grouped ones keep an empty hash and size 0.
	/// </summary>
	public bool UpdateAsset(GameObject prefab, string path, ObjectPath[] objectPaths, string groupResourceName) {
		Exportable e;
		AssetInfo ai;
		if (!GetRequiredInfo(prefab, out e, out ai)) return false;

		string prefabHash = GetHash(objectPaths);

		string bundlePath = "Assets/AssetBundles/" + Path.GetFileNameWithoutExtension(path) + ".unity3d";

		string assetHash = string.Empty;
		if (groupResourceName == string.Empty) { // skip this if group, can't get bundle hash until post build
			assetHash = GetFileHash(bundlePath);
			if (assetHash == string.Empty) {
				string message = ".unity3d not found: " + prefab.name;
				if (BUILD_ASSETS) {
					throw new System.Exception(message);
				} else {
					Debug.Log(message);
				}
			}
		}

		int assetSize = 0;
		if (groupResourceName == string.Empty) {
			assetSize = GetFileSize(bundlePath);
			// A missing bundle yields -1 here rather than 0, so that case is caught only by the
			// hash check above.
			if (assetSize == 0) {
				string message = "asset size is 0: " + prefab.name;
				if (BUILD_ASSETS) {
					throw new System.Exception(message);
				} else {
					Debug.Log(message);
				}
			}
		}

		if (ai == null) {
			ai = Add(prefab.name);
		}
		if (ai == null) {
			throw new System.Exception("ai is null of: " + prefab.name);
		}

		ai.prefabHash = prefabHash;
		ai.groupResourceName = groupResourceName;

		if (INCREMENT_CACHE_VERSION_AND_UPDATE_TIME_STAMP) {
			// Net effect is a single increment, e.g. 4 becomes 5.
			ai.cacheVersion = ++ai.cacheVersion;
			ai.time = System.DateTime.Now.Ticks;
			ai.timeText = System.DateTime.Now.ToString();
		}
		// E.g. cacheVersion 5 with minCacheVersion 8 is stored as 8.
		if (ai.cacheVersion < minCacheVersion) {
			ai.cacheVersion = minCacheVersion;
		}

		ai.assetHash = assetHash;
		ai.size = assetSize;

		if (LOG_BUILT_ASSETS) {
			DebugEx.Log("AssetBuild: " + ai.resourceName + " groupResourceName: " + ai.groupResourceName + " prefabHash: " + ai.prefabHash + " contentsInfo: " + ai.contentsInfo);
		}

		return true;
	}

	/// <summary>
	/// Needs UpdateAsset to have created the entry first, since ai is dereferenced without a null
	/// check.
	/// </summary>
	public bool PostUpdate(GameObject prefab, ObjectPath[] objectPaths) {
		Exportable e;
		AssetInfo ai;
		if (!GetRequiredInfo(prefab, out e, out ai)) return false;

		// This call also refreshes lastContentInfo, which is read below.
		ai.contentsHash = GetContentsHash(prefab);

		// Flags are reset first, so they reflect only the current MapItem and CResource
		// components.
		ai.devOnly = false;
		ai.testerOnly = false;

		MapItem mapItem = prefab.GetComponent<MapItem>();
		if (mapItem) {
			ai.devOnly |= (mapItem.type == MapItemTypeEnum.devOnly);
			ai.testerOnly |= (mapItem.type == MapItemTypeEnum.testerOnly);
		}

		CResource resource = prefab.GetComponent<CResource>();
		if (resource) {
			ai.devOnly |= resource.devMode;
			ai.testerOnly |= resource.testerMode;
		}

		if (PRINT_CONTENTS_INFO) {
			DebugEx.Log("" + ai.resourceName + " LastContentInfo: " + lastContentInfo);
		}
		ai.contentsInfo = SAVE_CONTENT_INFO ? lastContentInfo : string.Empty;

		ai.usageFlags = e.usageFlags;

		// Each resource the builder produces gets an entry grouped under this asset. The warning
		// fires when that name already has its own prefab hash.
		MapItemBuilder builderComponent = prefab.GetComponent<MapItemBuilder>();
		if (builderComponent) {
			foreach (string builtItem in builderComponent.GetResourceNamesBuild()) {
				AssetInfo ai2 = Get(builtItem);
				if (ai2 == null) {
					ai2 = Add(builtItem);
				}
				if (!string.IsNullOrEmpty(ai2.prefabHash)) {
					DebugEx.LogWarning("An item is being built with a resource name that already exist: " + ai2.resourceName);
				}

				ai2.groupResourceName = ai.resourceName;
				ai2.time = System.DateTime.Now.Ticks;
				ai2.timeText = System.DateTime.Now.ToString();

				// MapItemBuilders cannot exist with PrefabGroups
				if (!string.IsNullOrEmpty(ai.groupResourceName)) {
					DebugEx.LogError("MapItemBuilder cannot be on a PrefabGroup: " + ai.resourceName);
				}
			}
		}

		return true;
	}

	/// <summary>
	/// An entry survives only if its name is in prefabNames or was touched through Get or Add this
	/// pass. Totals count surviving entries only. The index is cleared at the end, so the next pass
	/// starts fresh.
	/// </summary>
	public void LastUpdate(List<string> prefabNames) {
		buildCount++;
		time = System.DateTime.Now.Ticks;
		timeText = System.DateTime.Now.ToString();
		totalSize = 0;
		totalVersionCount = 0;
		List<AssetInfo> precreateList = new List<AssetInfo>();
		List<AssetInfo> removals = new List<AssetInfo>();
		foreach (AssetInfo ai in assets) {
			if (!prefabNames.Contains(ai.resourceName) && !nameToAssetInfo.ContainsKey(ai.resourceName)) {
				removals.Add(ai);
			} else {
				ai.usesCache = false;
				totalSize += ai.size;
				totalVersionCount += ai.cacheVersion;

				// Grouped assets are never cache candidates.
				if (ai.groupResourceName == string.Empty) {
					if (cacheAll || ai.usageFlags.ingame || !ai.usageFlags.cc) {
						precreateList.Add(ai);
					}
				}
			}
		}
		foreach (AssetInfo ai in removals) {
			DebugEx.LogWarning("Removing no longer existing asset: " + ai.resourceName);
			assets.Remove(ai);
		}

		// Candidates are ordered by usage priority, then filled greedily.
		precreateList.Sort(AssetInfoComparison);
		int sizeUsed = 0;
		foreach (AssetInfo ai in precreateList) {
			// Items that do not fit are skipped and later ones are still tried. With a limit of
			// 100 and sizes 60, 50 and 30, it takes 60, skips 50 (110), then takes 30 (90).
			if (maxCacheSize == 0 || sizeUsed + ai.size < maxCacheSize) {
			ai.usesCache = true;
				sizeUsed += ai.size;
			}
		}


		ResetCache();
	}

	/// <summary>
	/// Stamps the named assets with totalVersionCount from LastUpdate, so it belongs after it. When
	/// UPDATE_VERSION_BUILT is false it changes nothing, not even binaryVersion.
	/// </summary>
	public void LastUpdate2(List<string> updatedNames, string _binaryVersion) {
		if (!UPDATE_VERSION_BUILT) {
			return;
		}
		binaryVersion = _binaryVersion;
		foreach (AssetInfo ai in assets) {
			if (updatedNames != null && null != ai && updatedNames.Contains(ai.resourceName)) {
				ai.versionWhenBuilt = version;
				ai.binaryVersionWhenBuilt = _binaryVersion;
				ai.totalVersionCountWhenBuilt = totalVersionCount;
			}
		}
	}

	/// <summary>
	/// An asset with a flag the other lacks comes first, checked in the order gui, mainMenu,
	/// levelBrowser, ingame, quickCC, cc. Ties go to the larger size, and equal sizes return 1.
	/// </summary>
	public static int AssetInfoComparison(AssetInfo ai1, AssetInfo ai2) {
		if (ai1.usageFlags.gui && !ai2.usageFlags.gui) {
			return -1;
		} else if (!ai1.usageFlags.gui && ai2.usageFlags.gui) {
			return 1;
		}
		
		if (ai1.usageFlags.mainMenu && !ai2.usageFlags.mainMenu) {
			return -1;
		} else if (!ai1.usageFlags.mainMenu && ai2.usageFlags.mainMenu) {
			return 1;
		}

		if (ai1.usageFlags.levelBrowser && !ai2.usageFlags.levelBrowser) {
			return -1;
		} else if (!ai1.usageFlags.levelBrowser && ai2.usageFlags.levelBrowser) {
			return 1;
		}

		if (ai1.usageFlags.ingame && !ai2.usageFlags.ingame) {
			return -1;
		} else if (!ai1.usageFlags.ingame && ai2.usageFlags.ingame) {
			return 1;
		}

		if (ai1.usageFlags.quickCC && !ai2.usageFlags.quickCC) {
			return -1;
		} else if (!ai1.usageFlags.quickCC && ai2.usageFlags.quickCC) {
			return 1;
		}

		if (ai1.usageFlags.cc && !ai2.usageFlags.cc) {
			return -1;
		} else if (!ai1.usageFlags.cc && ai2.usageFlags.cc) {
			return 1;
		}

		if (ai1.size > ai2.size) {
			return -1;
		}
		return 1;
	}

	[ContextMenu("Sort by name")]
	public void Sort() {
		assets.Sort(AssetComparisonName);
	}

	public static int AssetComparisonName(AssetInfo ai1, AssetInfo ai2) {
		return ai1.resourceName.CompareTo(ai2.resourceName);
	}

	[ContextMenu("Sort by caching version")]
	public void SortCaching() {
		assets.Sort(AssetComparisonCaching);
	}

	/// <summary>
	/// Highest cacheVersion first, then by name.
	/// </summary>
	public static int AssetComparisonCaching(AssetInfo ai1, AssetInfo ai2) {
		if (ai1.cacheVersion < ai2.cacheVersion) return 1;
		if (ai1.cacheVersion > ai2.cacheVersion) return -1;
		return AssetComparisonName(ai1, ai2);
	}
	
	[ContextMenu("Sort by last time modified")]
	public void SortTime() {
		assets.Sort(AssetComparisonTime);
	}

	/// <summary>
	/// Most recent time first, then by name.
	/// </summary>
	public static int AssetComparisonTime(AssetInfo ai1, AssetInfo ai2) {
		if (ai1.time < ai2.time) return 1;
		if (ai1.time > ai2.time) return -1;
		return AssetComparisonName(ai1, ai2);
	}

	[ContextMenu("Sort by size")]
	public void SortSize() {
		assets.Sort(AssetComparisonSize);
	}

	/// <summary>
	/// Largest size first, then by name.
	/// </summary>
	public static int AssetComparisonSize(AssetInfo ai1, AssetInfo ai2) {
		if (ai1.size < ai2.size) return 1;
		if (ai1.size > ai2.size) return -1;
		return AssetComparisonName(ai1, ai2);
	}

	[ContextMenu("Sort by use caching")]
	public void SortUseCaching() {
		assets.Sort(AssetComparisonUseCaching);
	}

	/// <summary>
	/// Cached assets first, then by size and name.
	/// </summary>
	public static int AssetComparisonUseCaching(AssetInfo ai1, AssetInfo ai2) {
		if (ai1.usesCache && !ai2.usesCache) return -1;
		if (!ai1.usesCache && ai2.usesCache) return 1;
		return AssetComparisonSize(ai1, ai2);
	}

	/// <summary>
	/// Counts only ungrouped entries; grouped ones ship inside another bundle.
	/// </summary>
	public int AssetCount {
		get {
			int result = 0;
			foreach (AssetInfo ai in assets) {
				if (string.IsNullOrEmpty(ai.groupResourceName)) {
					result++;
				}
			}
			return result;
		}
	}

	[ContextMenu("Log Resource Types Sizes")]
	public void LogResourceTypesSizes() {
		Debug.Log("Size by resource flags:");
		FieldInfo[] fields = typeof(ResourceUsageFlags).GetFields();
		foreach (FieldInfo f in fields) {
			List<AssetInfo> flaggedResources = new List<AssetInfo>();
			foreach (AssetInfo ai in assets) {
				if ((bool)f.GetValue(ai.usageFlags)) {
					flaggedResources.Add(ai);
				}
			}
			flaggedResources.Sort(AssetInfoSizeComparison);
			float totalSize = 0;
			string names = string.Empty;
			foreach (AssetInfo ai in flaggedResources) {
				if (!ai.IsReleased) continue;
				totalSize += ai.size;
				names += ai.resourceName + " (" + StringUtils.FormatFileSize(ai.size) + "), ";
			}
			Debug.Log("" + f.Name + ": " + StringUtils.FormatFileSize(totalSize) + " resources: " + names);
		}
	}

	/// <summary>
	/// Largest first, with 0 on ties.
	/// </summary>
	static int AssetInfoSizeComparison(AssetInfo ai1, AssetInfo ai2) {
		if (ai1.size > ai2.size) {
			return -1;
		}
		if (ai1.size < ai2.size) {
			return 1;
		}
		return 0;
	}

	[ContextMenu("Log New Assets Built")]
	public void LogNews() {
		DebugEx.Log("Assets changes on version: " + version);
		List<AssetInfo> info = new List<AssetInfo>();
		
		int totalCount = 0;
		float totalSize = 0;
		
		foreach (AssetInfo ai in assets) {
			if (ai.versionWhenBuilt == version && ai.IsReleased) {
				info.Add(ai);
				totalCount++;
				totalSize += ai.size;
			}
		}
		info.Sort(AssetInfoSizeComparison);
		foreach (AssetInfo ai in info) {
			Debug.Log("" + ai.resourceName + " (" + StringUtils.FormatFileSize(ai.size) + ")");
		}
		Debug.Log("Total New Assets: " + totalCount + " (" + StringUtils.FormatFileSize(totalSize) + ")");
	}

	[ContextMenu("Invalidate all prefab hashes")]
	public void InvalidatePrefabHashes() {
		Debug.LogWarning("Invalidating all prefab hashes. All assets will be rebuilt next time.");
		foreach (AssetInfo ai in assets) {
			ai.prefabHash = string.Empty;
		}
	}
	#endregion
}
