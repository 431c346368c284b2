/*
 * Holds serializable metadata for one resource: names, hashes, size, timestamps, build version
 * numbers and usage flags. Two read-only properties decide from the devOnly and testerOnly flags
 * whether the resource counts as released and whether it may be downloaded.
 */
using UnityEngine;
using System.Xml.Serialization;


[System.Serializable]
public class AssetInfo
{
	public string resourceName;
    public string groupResourceName;
	public string assetHash;
	public string contentsHash;
	public string contentsInfo;
	public string prefabHash;
	public int cacheVersion;
	public long time;
	public string timeText;
	public int size;
	public bool usesCache;
	public bool devOnly = false;
	public bool testerOnly = false;
    public int versionWhenBuilt;
    public string binaryVersionWhenBuilt;
    public int totalVersionCountWhenBuilt;
    
    public ResourceUsageFlags usageFlags;

    public bool IsReleased
    {
        get { return !devOnly && !testerOnly; }
    }

    /// <summary>
    /// Dev mode allows everything. Otherwise tester-only items need BuildFlags.AllowTesterItems and
    /// dev-only items are refused, so an item flagged both ways is refused even when tester items
    /// are allowed.
    /// </summary>
    public bool CanBeDownloaded
    {
        get
        {
            if (Game.DevMode)
            {
                return true;
            }

            if (testerOnly && !BuildFlags.AllowTesterItems)
            {
                return false;
            }

            if (devOnly)
            {
                return false;
            }

            return true;
        }
    }
}
