/*
 * Tracks networked game objects by view ID and manages the view IDs of the NetworkViewEx
 * components beneath them. A static dictionary maps each assigned view ID to its NetInstance, and
 * the viewID setter keeps it in step by dropping the old key and adding the new one. While
 * USE_CACHE is set, Find, FindAll and GetFromCache read that map; otherwise they scan the
 * NetInstance children of Net.Instance. Locally owned instances (isMine) get IDs allocated for
 * themselves and their views, and then have those views enabled. The destroy and removal paths
 * release IDs through Net.MarkAsUnused.
 */
using UnityEngine;
using System.Collections.Generic;

public class NetInstance : MonoBehaviour {
	public NetworkPlayerEx requester = NetworkPlayerEx.Invalid;
	public bool isMine = true;
	public NetworkViewIDEx _viewID = NetworkViewIDEx.unassigned;

    static bool USE_CACHE = true;
    /// <summary>
    /// Shared by every instance. Entries change only in the viewID setter, RemoveFromCache and
    /// RemoveAll, so writing the public _viewID field directly leaves the map out of step.
    /// </summary>
    static Dictionary<NetworkViewIDEx, NetInstance> idToInstance =
        new Dictionary<NetworkViewIDEx, NetInstance>();

    public NetworkViewIDEx viewID {
        get {
            return _viewID;
        }
        set {
            // The old key is removed before the new value is stored, so an instance is never
            // registered under two IDs. A missing entry is only logged.
            if (USE_CACHE && _viewID != NetworkViewIDEx.unassigned) {
                if (idToInstance.ContainsKey(_viewID)) {
                    idToInstance.Remove(_viewID);
                } else {
                    DebugEx.LogError("NetInstance viewID was not cached: " + 
                        _viewID, this);
                }
            }

            _viewID = value;

            if (USE_CACHE && _viewID != NetworkViewIDEx.unassigned) {
                // On a duplicate ID the first instance keeps the entry. This instance then holds
                // an ID that GetFromCache returns for the other one.
                if (idToInstance.ContainsKey(_viewID)) {
                    DebugEx.LogError("NetInstance viewID is already cached: " + 
                        _viewID, this);
                } else {
                    idToInstance.Add(_viewID, this);
                }
            }

        }
    }

    public void RemoveFromCache() {
        if (USE_CACHE && _viewID != NetworkViewIDEx.unassigned && 
            idToInstance.ContainsKey(_viewID)) {
            idToInstance.Remove(_viewID);
            // The field is written directly because the entry is already gone. An ID that was
            // never cached is left unchanged.
            _viewID = NetworkViewIDEx.unassigned;
        }
    }

    public static NetInstance GetFromCache(NetworkViewIDEx id) {
        if (USE_CACHE && id != NetworkViewIDEx.unassigned && 
            idToInstance.ContainsKey(id)) {
            return idToInstance[id];
        }

        return null;
    }
    
    void Awake()
    {
    }
    
    void OnDisable()
    {
        // With ID reuse on, an ID still held when the component is disabled was never passed to
        // Net.MarkAsUnused.
        if (Net.REUSE_IDS && _viewID != NetworkViewIDEx.unassigned) {
            DebugEx.LogError("NetInstance disabled (probably destroyed) with " +
                "an allocated ID. This may leak IDs. " + name, this);
        }
    }

    public void Destroy(bool broadcastDestroyMessage) {
        // The object is marked unused first. True calls the GameObject's Destroy extension, while
        // false calls the inherited Object.Destroy.
        Net.MarkAsUnused(gameObject);

        if (broadcastDestroyMessage) {
            gameObject.Destroy();
        } else {
            Destroy(gameObject);
        }
    }

	public void AllocateViewIDs() {
		if (!isMine) {
			DebugEx.LogWarning("Trying to AllocateViewIDs on a NetInstance that is not mine. " + 
				this);
			return;
		}
		AllocateViewIDs(gameObject);
	}

    public static void AllocateViewIDs(GameObject go) {
		if (!NetworkEx.isClient && !NetworkEx.isServer) {
			DebugEx.LogWarning("Trying to AllocateViewIDs while not connected. " + go);
			return;
		}

        // Passing true includes inactive children. Each view's old ID is released before a fresh
        // one is assigned, so re-running this does not keep both IDs allocated.
        NetworkViewEx[] nvs = go.GetComponentsInChildren<NetworkViewEx>(true);
        foreach (NetworkViewEx nv in nvs) {
            Net.MarkAsUnused(nv.viewID);

            nv.viewID = Net.AllocateViewID();
            nv.viewID.SetDescription(nv);

            nv.enabled = true;
        }

        // The view IDs just changed, so any MapItem on the root object has its bundle hash
        // invalidated.
        MapItem mi = go.GetComponent<MapItem>();
        if (mi) {
            mi.InvalidateBundleHash();
        }
    }

    public void EnableNetworkViews() {
        if (!isMine) {
            DebugEx.LogWarning("Trying to EnableNetworkViews on a NetInstance that is not mine. " + 
                this);
            return;
        }
        EnableNetworkViews(gameObject);
    }

    public static void EnableNetworkViews(GameObject go) {
        NetworkViewEx[] nvs = go.GetComponentsInChildren<NetworkViewEx>(true);
        foreach (NetworkViewEx nv in nvs) {
            nv.enabled = true;
        }
    }

    public void DisableNetworkViews() {
        DisableNetworkViews(gameObject);
    }

    public static void DisableNetworkViews(GameObject go) {
        NetworkViewEx[] nvs = go.GetComponentsInChildren<NetworkViewEx>(true);
        foreach (NetworkViewEx nv in nvs) {
            nv.enabled = false;
        }
    }

    /// <summary>
    /// Checks go itself and then each ancestor, returning the nearest NetInstance. Returns null for
    /// a null object or when none is found.
    /// </summary>
    public static NetInstance FindInParents(GameObject go) {
        if (go == null) {
            return null;
        }
        
        Transform t = go.transform;
        while (t != null) {
            NetInstance ni = t.GetComponent<NetInstance>();
            if (ni != null) {
                return ni;
            }
            
            t = t.parent;
        }
        
        return null;
    }

    public static NetInstance Find(NetworkViewIDEx viewID) {
        // With the cache on, no scan ever happens. An unassigned ID returns null through
        // GetFromCache's own check.
        if (USE_CACHE) {
            return GetFromCache(viewID);
        }

        if (viewID == NetworkViewIDEx.unassigned) {
            return null;
        }

        foreach (NetInstance ni in Net.Instance.GetComponentsInChildren<NetInstance>(true)) {
            if (ni.viewID == viewID) {
                return ni;
            }
        }
        return null;
    }

    public static NetInstance[] FindAll(NetworkPlayerEx player) {
        List<NetInstance> retval = new List<NetInstance>();
        if (USE_CACHE) {
            // Instances with an unassigned ID are never in the map, so this branch skips them,
            // whereas the scan below can return them.
            foreach (KeyValuePair<NetworkViewIDEx, NetInstance> pair in idToInstance) {
                NetInstance ni = pair.Value;
                if (ni && ni.requester == player) {
                    retval.Add(ni);
                }
            }
        } else {
            foreach (NetInstance ni in Net.Instance.GetComponentsInChildren<NetInstance>(true)) {
                if (ni && ni.requester == player) {
                    retval.Add(ni);
                }
            }
        }
        return retval.ToArray();
    }
    
	public string ResourceName {
		get {
			return AtmoResources.GetResourceName(gameObject);
		}
	}
	
	public void Send() {
		Net.SendNetInstance(this);
	}

	public static void AllocateAndEnableAllViewIDs() {
        // Each owned instance gets its own ID through the setter, which registers it in the cache,
        // then IDs for its views, then it and its views are enabled.
        foreach (NetInstance ni in Net.Instance.GetComponentsInChildren<NetInstance>(true)) {
            if (ni.isMine) {
                ni.viewID = Net.AllocateViewID();
                ni.viewID.SetDescription(ni);
                ni.AllocateViewIDs();
                ni.enabled = true;
                ni.EnableNetworkViews();
            }
        }
	}
	
	public static void RemovePlayer(NetworkPlayerEx player) {
        if (Net.SERVER_HANDLES_IDS) {
            DebugEx.LogError("RemovePlayer won't work properly");
        }
		foreach (NetInstance ni in Net.Instance.GetComponentsInChildren<NetInstance>(true)) {
			if (ni.requester == player) {
				// Passing false makes each removal use Object.Destroy instead of the broadcasting
				// path. The object is still marked unused first.
				ni.Destroy(false);
			}
		}

	}
	
	public static void RemoveAll() {
		foreach (NetInstance ni in Net.Instance.GetComponentsInChildren<NetInstance>(true)) {
            // Each ID is released one by one, but the map is cleared in a single step afterwards
            // because the setter is never called here.
            Net.MarkAsUnused(ni.viewID);
			GameObject.Destroy(ni.gameObject);
		}
        if (USE_CACHE) {
            idToInstance.Clear();
        }
        NetworkViewIDEx.ClearUnusedDescriptions();
    }
	
	public void BroadcastRemoteMessage(string methodName, string data, bool toEveryone) {
		Net.BroadcastRemoteMessage(this, methodName, data, toEveryone);
	}

    public string Info {
        get {
            return "NetInstance: id: " + _viewID.ToString() + 
                " requester: " + requester +
                " isMine: " + isMine;
        }
    }

    /// <summary>
    /// Adds Log to the component's context menu in the Unity editor.
    /// </summary>
    [ContextMenu("Log")]
    public void Log() {
        DebugEx.Log(Info);
    }

}
