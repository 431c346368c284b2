/*
 * Loads game prefabs from asset bundles, from local files or online, using an asset list that
 * describes every resource. A single component instance is set up in Awake, and at Start it runs
 * FetchAndLoadAllInternal. That coroutine fetches the asset list through FetchResources, builds a
 * ResourceInfo for each entry in the static resources dictionary, then keeps sorting a queue and
 * starting ResourceInfo.Load coroutines within a download limit. Meanwhile UpdateProgressRoutine
 * recomputes byte progress and which usage flags are fully loaded. Get looks in the
 * inspector-included prefabs first, then in runtime-added prefabs, then in downloaded bundles, and
 * each finished load is announced through ResourceLoaded, which Update turns into delayed and
 * ingame-ready notifications. Most state is static, but many accessors dereference the instance,
 * so they need Awake to have run.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System;
using System.IO;
using System.Security.Cryptography;


public class AtmoResources : MonoBehaviour
{
   /// <summary>
   /// Inspector switch read through IPadOnly; only changes whether a missing asset list is logged
   /// as expected or as an error.
   /// </summary>
   public bool iPadOnly = false;
   public static bool isAllcharPrefabList = false;

   public static bool IPadOnly
   {
      // Reads false when no instance has awakened yet.
      get { return instance != null && instance.iPadOnly; }
   }

   public TextAsset[] hardcodedMaps;

   public static TextAsset[] HardcodedMaps
   {
      // With no instance this returns a fresh empty array rather than null, so callers can always
      // iterate the result.
      get  { return instance ? instance.hardcodedMaps : new TextAsset[] { }; }
   }

   /// <summary>
   /// Comma-separated names of resources whose contents hash did not match the asset list during
   /// Load, for example "a, b"; empty when none differed.
   /// </summary>
   public static string TamperedAssetsString { get { return tamperedAssetsString; } }

   public bool backgroundLoading = false;
   /// <summary>
   /// Inspector default only; the OnlineAssetBundlesURL setter switches it off at runtime when the
   /// assets host is not recognised or cache authorization fails.
   /// </summary>
   public bool useCaching = false;
   [HideInInspector]
   public bool showGUI = false;
   public bool forceOnline = false;

   public static bool BackgroundLoading
   {
      get
      {
         // A waiting customizer overrides every other rule and always allows background loading.
         if (Customizer.IsWaitingForResources) { return true; }
         
         // Networked sessions never load in the background unless the customizer case above
         // applies.
         if (NetworkEx.isClientOrServer) { return false; }
         // Otherwise background loading needs the inspector switch, no red carpet or ingame state
         // unless the map is paused, a still and unlocked cursor, and a non-editor build.
         return instance != null && instance.backgroundLoading && (!(RedCarpet.IsActive || Ingame.IsActive) || Map.IsPaused) && Cursor.IsStill && !Cursor.Lock && !Game.IsEditor;
      }
   }

   public int simultaneousDownloads = 1;

   /// <summary>
   /// Limit on concurrent ResourceInfo.Load coroutines that FetchAndLoadAllInternal reads on every
   /// pass over the queue. Example: with the loading screen shown, not minimized and
   /// simultaneousDownloads 3, the result is 3; when minimized it is 1; with no loading screen it
   /// is 1 if background loading is allowed, else 0. A result of 0 starts nothing, because
   /// loadingCount &lt; 0 is never true.
   /// </summary>
   public static int SimultaneousDownloads
   {
      get
      {
         if (instance == null) { return 0; }
         if (LoadingScreen.IsShown)
         {
            if (IsMinimized) { return 1; }
            return instance.simultaneousDownloads;
         }
         if (BackgroundLoading) { return 1; }
         return 0;
      }
   }

   /// <summary>
   /// Number of Load coroutines between their loadingCount increment and decrement, that is,
   /// downloads actually in flight.
   /// </summary>
   public static int LoadingCount { get { return AtmoResources.ResourceInfo.loadingCount; } }

   public static bool IsMinimized { get { return Game.Minimized; } }

   public GameObject[] includedPrefabs;
   [HideInInspector]
   public string[] rangedWeaponResources;

   /// <summary>
   /// Resources still to be started or finished by FetchAndLoadAllInternal; an entry leaves once it
   /// is done or has recorded an error.
   /// </summary>
   private List<ResourceInfo> queuedResources = new List<ResourceInfo>();
   /// <summary>
   /// Prefabs added through AddRuntimePrefab, keyed by GameObject name; Get consults them after the
   /// included prefabs and before downloaded bundles.
   /// </summary>
   private Dictionary<string, GameObject> runtimePrefabs = new Dictionary<string, GameObject>();

   public static string DownloadError
   {
      get
      {
         return instance ? instance.downloadError : string.Empty;
      }
   }

   public static float LoadingProgress
   {
      get
      {
         // Reads 0 after Request has added new flags, until UpdateProgressRoutine recomputes and
         // clears invalidateProgressRoutine.
         return invalidateProgressRoutine ? 0f : progressInfo.progress;
      }
   }

   public static ProgressInfo Progress { get { return progressInfo; } }

   /// <summary>
   /// Text form of the usage flags requested so far; they start with "gui" and grow through Request
   /// until CancelNewDownloadings clears them.
   /// </summary>
   public static string RequiredResources { get { return requiredResourcesFlags.ToString(true); } }
   public static string LocalAssetBundlesPath { get { return localAssetBundlesPath; } }
   public static string OnlineAssetBundlesURL
   {
      get { return onlineAssetBundlesURL; }
      // The setter stores the given URL, may replace it depending on where the player file was
      // loaded from, and then, when caching is on, authorizes the cache for the matching host. It
      // always ends by setting pathReceived, which FetchResources waits for under live login.
      set
      {
         DebugEx.Log("Assets URL Received: " + value);
         onlineAssetBundlesURL = value;
         DebugEx.Log("Application.srcValue: " + Application.srcValue);

         string domain = "Atmosphir";
         // When the player file was served from the staging build location, a fixed staging assets
         // folder replaces the received URL.
         if (Application.srcValue.StartsWith("http://web-staging.example:9001/prerelease/web/atmounity.unity3d"))
         {
            DebugEx.LogWarning("* Using hardcoded Staging Environment!");
            onlineAssetBundlesURL = "http://web-staging.example:9001/prerelease/web/assets/";
         }
         else if (Application.srcValue.Contains("hi5.com"))
         {
            DebugEx.LogWarning("* Using hardcoded Hi5 Environment!");
            // For this host the assets folder is derived from the player location: LastIndexOf
            // finds the final slash, the substring keeps everything up to and including it, and
            // "assets/" is appended. Example: ".../web/game.unity3d" becomes ".../web/assets/".
            int index = Application.srcValue.LastIndexOf("/");
            onlineAssetBundlesURL = Application.srcValue.Substring(0, index + 1) + "assets/";
            DebugEx.Log("assetsURL: " + onlineAssetBundlesURL);
         }
      
         // Reads the instance, so the setter must not be called before Awake.
         if(instance.useCaching)
         {
            // The domain will be used to determine the authorization file that will be downloaded.
            // Every download site should have their own cacheAuthorization file signed.
            string domainUrl = string.Empty;
            string authorizationSignature = string.Empty;

            // The branches are tested in order and the first substring match picks the cache
            // domain URL and its signature; only one branch also changes the domain name passed to
            // Authorize.
            if (onlineAssetBundlesURL.Contains("assets-prod.example"))
            {
               domainUrl = "http://assets-prod.example/";
               authorizationSignature = "<CACHE_AUTHORIZATION_SIGNATURE_PRODUCTION>";
            }
            else if (onlineAssetBundlesURL.Contains("assets-preprod.example"))
            {
               domainUrl = "http://assets-preprod.example/";
               authorizationSignature = "<CACHE_AUTHORIZATION_SIGNATURE_PREPRODUCTION>";
            }
            else if (onlineAssetBundlesURL.Contains("hi5"))
            {
               domainUrl = "http://partnerweb.hi5.com/";
               authorizationSignature = "<CACHE_AUTHORIZATION_SIGNATURE_HI5>";
            }
            else if (onlineAssetBundlesURL.Contains("web-preprod.example"))
            {
               domainUrl = "http://web-preprod.example/";
               domain = "AtmosphirDEV";
               authorizationSignature = "<CACHE_AUTHORIZATION_SIGNATURE_DEV>";
            }
            else if (onlineAssetBundlesURL.Contains("web-staging.example"))
            {
               domainUrl = "http://web-staging.example/";
               authorizationSignature = "<CACHE_AUTHORIZATION_SIGNATURE_STAGING>";
            }
            
            // An unmatched URL turns caching off for the rest of the session, so NewWWW and
            // IsCached then always take the uncached path.
            if(domainUrl == string.Empty)
            {
               instance.useCaching = false;
               DebugEx.LogWarning("The domain is not registered. Caching will not be available.");
            }
            else if(CachingEx.Authorize(domain, domainUrl, int.MaxValue, authorizationSignature))
            {
               DebugEx.Log("Caching authorized for domain: " + domainUrl);
            }
            else
            {
               instance.useCaching = false;
               DebugEx.LogError(string.Format("Caching signature failed for: {0}", domainUrl));
            }
         }
         // Set even when caching could not be enabled, so a waiting FetchResources continues
         // either way.
         pathReceived = true;
      }
   }
   public static string AssetListVersion
   {
      // The build count of the loaded asset list as text, or empty before any list is loaded.
      get { return assetList == null ? string.Empty : assetList.buildCount.ToString(); }
   }
   public static bool IsReady
   {
      // False while FetchAndLoadAllInternal is still fetching the list, and false if no list could
      // be obtained.
      get { return !fetching && assetList != null; }
   }
   public static bool HasIncludedPrefabs
   {
      get { return instance && instance.includedPrefabs != null && instance.includedPrefabs.Length > 0; }
   }

   /// <summary>
   /// Raised with a resource name for every loaded bundle, every included or runtime prefab, and
   /// every member of a loaded PrefabGroup.
   /// </summary>
   public static event SingleResourceLoadedHandler ResourceLoaded;
   /// <summary>
   /// Raised from Update about one second after the first ResourceLoaded of a burst; see
   /// OnResourceLoaded.
   /// </summary>
   public static event ResourceLoadedHandler DelayedResourceLoaded;
   /// <summary>
   /// Raised from Update once each time the ingame flags go from not loaded to loaded.
   /// </summary>
   public static event ResourceLoadedHandler IngameResourcesLoaded;

   public static string LoadedFlags { get { return loadedFlags.ToString(true); } }

   public static AtmoResources Instance
   {
      get { return instance; }
   }

   public bool IsOnline
   {
      // True when forced from the inspector or when Awake found a web player platform.
      get { return forceOnline || onlineOnly; }
   }

   /// <summary>
   /// True from the start of FetchAndLoadAllInternal until its queue is empty or it stops early;
   /// FetchAndLoadAll refuses to start a second run while it is set.
   /// </summary>
   public static bool FetchingAndDownloading
   {
      get { return fetchingAndDownloading; }
   }

   public static int QueuedResources
   {
      get { return instance ? instance.queuedResources.Count : 0; }
   }

   public static string[] QueuedResourcesNames
   {
      get
      {
         List<string> queuedResourcesNames = new List<string>();
         if (instance)
         {
            foreach (ResourceInfo ri in instance.queuedResources)
            {
               queuedResourcesNames.Add(ri.ToString());
            }
         }
         return queuedResourcesNames.ToArray();
      }
   }

   // HACK this is a hack so we can fake the caching stuff in Editor
   public static WWW NewWWW(string url, bool useCache, int cacheVersion, out bool useCacheResult)
   {
      // The cache is used only in the browser client or the editor, when the caller asks for it,
      // when the instance has caching on, and when CachingEx is enabled. useCacheResult tells Load
      // whether the bundle may have come from the cache, which decides whether a contents mismatch
      // triggers a fresh download. Requires the instance to exist.
      if((Game.IsBrowserClient || Game.IsEditor) && useCache && instance.useCaching && CachingEx.enabled)
      {
         useCacheResult = true;
         return CachingEx.LoadFromCacheOrDownload(url, cacheVersion);
      }
      else
      {
         useCacheResult = false;
         return new WWW(url);
      }
   }

   public static short GetResourceIndex(string resourceName)
   {
      // The maps are built by InitializeNameToIdCache after the asset list loads, so this returns
      // -1 before that. It also returns -1, and logs, for a name that is not in the list;
      // otherwise the index is the entry's position in assetList.assets.
      if (assetList == null || resournceNameToId == null) return -1;
      if (!resournceNameToId.ContainsKey(resourceName))
      {
         DebugEx.LogError("Resource has no index: " + resourceName);
         return -1;
      }
      return resournceNameToId[resourceName];
   }

   public static string GetResourceName(short index)
   {
      // Mirror of GetResourceIndex: empty before the maps exist or for an unknown index.
      if (assetList == null || idToResournceName == null) return string.Empty;
      if (!idToResournceName.ContainsKey(index))
      {
         DebugEx.LogError("Resource index has no name: " + index);
         return string.Empty;
      }
      return idToResournceName[index];
   }

   /// <summary>
   /// Instantiates at the position and rotation of where, which is always dereferenced and so must
   /// not be null. Returns null with a logged error for an empty name or for a resource that is not
   /// loaded yet, because Get is called without starting a download.
   /// </summary>
   public static GameObject Instantiate(string resourceName, Transform @where, bool asChild)
   {
      if (string.IsNullOrEmpty(resourceName))
      {
         DebugEx.LogError("AR: Trying to instantiate a null or empty resource.", where);
         return null;
      }

      GameObject prefab = Get(resourceName);
      if (prefab == null)
      {
         DebugEx.LogError("AR: Resource not found to instantiate: " + resourceName, where);
         return null;
      }
      GameObject charGO = GameObject.Instantiate(prefab, where.position, where.rotation) as GameObject;
      if (charGO == null)
      {
         DebugEx.LogError("Error instantiating: " + resourceName, where);
         return null;
      }
      // Runs on the new clone before it is optionally parented under where.
      MonoBehaviourEx.UpdateIsMine(charGO);
      if (asChild) charGO.transform.parent = where;
      return charGO;
   }

   /// <summary>
   /// Does not raise priority or enable downloading, so it only returns something already
   /// available.
   /// </summary>
   public static GameObject Get(string resourceName)
   {      
      return Get(resourceName, 0, false);
   }

   public static GameObject Get(string resourceName, int priority, string reason)
   {
      return Get(resourceName, priority, true, reason);
   }

   public static GameObject Get(string resourceName, int priority, bool startDownloading)
   {
      return Get(resourceName, priority, startDownloading, string.Empty);
   }

   /// <summary>
   /// Lookup order is included prefabs, then runtime prefabs, then the downloaded resources.
   /// Priority is only ever raised: requests with 50 and then 120 leave 120, and a later request
   /// with 10 keeps 120. While a bundle is still downloading, MainAsset is null, so callers get
   /// null and must ask again or listen to ResourceLoaded.
   /// </summary>
   public static GameObject Get(string resourceName, int priority, bool startDownloading, string reason)
   {      
      if (string.IsNullOrEmpty(resourceName)) { return null; }

      GameObject go = GetIncludedPrefab(resourceName);
      if (go) { return go; }
      go = GetRuntimePrefab(resourceName);
      if (go) { return go; }

      if (resources.ContainsKey(resourceName))
      {
         ResourceInfo ri = resources[resourceName];
         ri.priority = Mathf.Max(ri.priority, priority);
         // Only enables the download; the coroutine is started later by the queue loop in
         // FetchAndLoadAllInternal.
         if (startDownloading) ri.StartDownload("Get " + reason);
         return ri.MainAsset as GameObject;
      }
      return null;
   }

   /// <summary>
   /// Union of asset list names, included prefab names and runtime prefab names without duplicates,
   /// in that order. Runtime prefab names are added only when included prefabs exist.
   /// </summary>
   public static string[] GetResourcesNames()
   {
      List<string> names = new List<string>();
      foreach (KeyValuePair<string, ResourceInfo> kv in resources)
      {
         names.Add(kv.Key);
      }
      if (instance)
      {
         foreach (GameObject go in instance.includedPrefabs)
         {
            string name = GetResourceName(go);
            if (!names.Contains(name))
            {
               names.Add(name);
            }
         }
         if (HasIncludedPrefabs)
         {
            foreach (KeyValuePair<string, GameObject> kv in instance.runtimePrefabs)
            {
               if (!names.Contains(kv.Key))
               {
                  names.Add(kv.Key);
               }
            }
         }
      }
      return names.ToArray();
   }

   public static AssetList GetAssetList()
   {
      return assetList;
   }

   /// <summary>
   /// Logs and returns false until IsReady is true. A downloadable entry counts only when its asset
   /// info allows download in this build.
   /// </summary>
   public static bool Exist(string resourceName)
   {
      if (!IsReady)
      {
         DebugEx.LogError("Asking for existance of a resource before being ready: " + resourceName);
         return false;
      }
      if (GetIncludedPrefab(resourceName)) return true;
      if (resources.ContainsKey(resourceName) && resources[resourceName].CanBeDownloaded) return true;
      if (GetRuntimePrefab(resourceName)) return true;
      return false;
   }

   public static void FetchAndLoadAll()
   {
      // Stops a second concurrent run, since both would share the static resources dictionary and
      // the instance queue.
      if (fetchingAndDownloading)
      {
         DebugEx.LogWarning("Already fetching and downloading... please wait until its over");
         return;
      }
      if (instance)
      {
         instance.StartCoroutine(instance.FetchAndLoadAllInternal());
      }
      else
      {
         DebugEx.LogError("Can't fetch and load all. Instance is null.");
      }
   }

   /// <summary>
   /// Walks up to the nearest Exportable and uses that object's name. A name ending in ')' has
   /// "(Clone)" removed, so "Sword(Clone)" gives "Sword". With no Exportable found it returns empty
   /// after a warning.
   /// </summary>
   public static string GetResourceName(GameObject go)
   {
      if (!go)
      {
         DebugEx.LogWarning("Cannot get the resource name from a null gameObject");
         return string.Empty;
      }
      Exportable exportable = Exportable.FindInParents(go);
      if (exportable)
      {
         GameObject finestGO = exportable.gameObject;
         string name = finestGO.name;
         if (name[name.Length - 1] == ')')
         {
            return name.Replace("(Clone)", string.Empty);
         }
         return name;
      }

      DebugEx.LogWarning("Unknown resource type: " + go.name, go);
      return string.Empty;
   }

   /// <summary>
   /// Reads the loadedFlags snapshot that UpdateProgressRoutine refreshes at most every 0.01 to 5
   /// seconds, so the answer can lag behind the actual loads.
   /// </summary>
   public static bool AreResourcesLoaded(ResourceUsageFlags flags)
   {
      return !fetching && assetList != null && loadedFlags.ContainsAll(flags);
   }

   /// <summary>
   /// Returns the first T found among the resource and its children, including inactive ones, or
   /// null when the resource is not loaded or has none.
   /// </summary>
   public static T GetComponentFromResource<T>(string resourceName) where T : UnityEngine.Component
   {
      GameObject resource = Get(resourceName);
      if (resource == null) return null;
      foreach (T comp in resource.GetComponentsInChildren<T>(true))
      {
         return comp;
      }
      return null;
   }

   /// <summary>
   /// Uses Get without starting downloads, so only resources already available contribute; sets
   /// made by AddCharSet are appended at the end.
   /// </summary>
   public static CResource[] GetCharResources()
   {
      List<CResource> charResources = new List<CResource>();
      foreach (string resourceName in GetResourcesNames())
      {
         GameObject resource = Get(resourceName);
         if (resource)
         {
            CResource charRes = resource.GetComponent<CResource>();
            if (charRes)
            {
               charResources.Add(charRes);
            }
         }
      }
      charResources.AddRange(moreCharSets.ToArray());
      return charResources.ToArray();
   }

   public static CSet[] GetCharSets()
   {
      List<CSet> charSets = new List<CSet>();
      foreach (string resourceName in GetResourcesNames())
      {
         GameObject resource = Get(resourceName);
         if (resource)
         {
            CSet charSet = resource.GetComponent<CSet>();
            if (charSet)
            {
               charSets.Add(charSet);
            }
         }
      }
      charSets.AddRange(moreCharSets);
      return charSets.ToArray();
   }

   /// <summary>
   /// Creates the set on a new GameObject under the instance, which must already exist, and records
   /// it so GetCharSets and GetCharResources return it.
   /// </summary>
   public static CSet AddCharSet(string setName)
   {
      GameObject go = new GameObject(setName);
      go.transform.parent = instance.transform;
      CSet cs = go.AddComponent<CSet>();
      moreCharSets.Add(cs);
      return cs;
   }

   /// <summary>
   /// Built on the first call and kept from then on, so char resources that load after that first
   /// call are not in the result.
   /// </summary>
   public static StoreItem[] GetStoreItems()
   {
      if (storeItems == null)
      {
         List<StoreItem> storeItems = new List<StoreItem>();
         foreach (CResource cr in GetCharResources())
         {
            StoreItem storeItem = cr as StoreItem;
            if (storeItem)
            {
               storeItems.Add(storeItem);
            }
         }
         AtmoResources.storeItems = storeItems.ToArray();
      }
      return storeItems;
   }

   public static void Request(ResourceUsageFlags usageFlags)
   {
      // New flags mark the progress as stale, so LoadingProgress reads 0 until the next
      // UpdateProgressRoutine pass. That pass also starts downloads for unfinished resources whose
      // usage matches.
      if (!requiredResourcesFlags.ContainsAll(usageFlags))
      {
         invalidateProgressRoutine = true;
      }
      requiredResourcesFlags.Or(usageFlags);
   }

   public static bool IsRuntimePrefab(string resourceName)
   {
      if (instance == null)
      {
         DebugEx.LogError("AtmoResources was not awakened yet. Trying to IsRuntimePrefab: " + resourceName);
         return false;
      }
      return instance.runtimePrefabs.ContainsKey(resourceName);
   }

   /// <summary>
   /// Nothing happens when the last progress snapshot counted no downloading resources. Otherwise
   /// every resource loses its download permission, the progress is zeroed and all required flags
   /// are cleared. Load coroutines already running are not stopped, because CancelDownload only
   /// clears the flag.
   /// </summary>
   public static void CancelNewDownloadings()
   {
      if (instance == null)
      {
         DebugEx.LogError("Trying to CancelNewDownloadings before AtmoResources.Awake()");
         return;
      }
      if (progressInfo.downloadingResources == 0)
      {
         return;
      }
      DebugEx.LogWarning(progressInfo.downloadingResources + " requested downloads cancelled");
      foreach (KeyValuePair<string, ResourceInfo> kv in resources)
      {
         ResourceInfo ri = kv.Value;
         ri.CancelDownload();
      }
      progressInfo.downloadingResources = 0;
      progressInfo.progress = 0f;
      requiredResourcesFlags.SetAll(false);
   }

   public static void AddRuntimePrefab(GameObject prefab)
   {
      if (instance == null)
      {
         DebugEx.LogError("Cannot add new prefabs until AtmoResources is awakened.");
         return;
      }
      if (prefab == null)
      {
         DebugEx.LogError("Trying to add a null prefab");
         return;
      }
      // Names must be unique; a second prefab with the same name is rejected with an error instead
      // of replacing the first.
      if (instance.runtimePrefabs.ContainsKey(prefab.name))
      {
         DebugEx.LogError("Trying to add prefab with an existing key: " + prefab.name);
         return;
      }
      instance.runtimePrefabs.Add(prefab.name, prefab);
      // The stored template is parented under the instance and deactivated, so it stays out of the
      // scene's active hierarchy.
      prefab.transform.parent = instance.transform;
      GameObjectEx.SetActiveRecursively(prefab, false);
      // Every NetworkViewEx in the hierarchy, inactive ones included, is collected first and then
      // destroyed, so the stored template carries none.
      List<NetworkViewEx> networkViews = new List<NetworkViewEx>();
      foreach (NetworkViewEx nv in prefab.GetComponentsInChildren<NetworkViewEx>(true))
      {
         networkViews.Add(nv);
      }
      foreach (NetworkViewEx nv in networkViews)
      {
         DestroyImmediate(nv);
      }
      InvokeResourceLoaded(prefab.name, prefab);
   }

   /// <summary>
   /// Skipped while a run is active or on online-only platforms. For each resource whose asset list
   /// hash differs from its local hash, a resource currently loaded from local files is reloaded
   /// online, then its bytes are written locally. After that the local asset list is fetched again.
   /// </summary>
   public IEnumerator UpdateLocalResources()
   {
      if (!updating && !onlineOnly)
      {
         updating = true;
         foreach (KeyValuePair<string, ResourceInfo> kv in resources)
         {
            ResourceInfo ri = kv.Value;
            if (ri.OnlineHash != null && ri.OnlineHash != ri.LocalHash)
            {
               if (!ri.IsOnline)
               {
                  ri.Unload();
                  yield return StartCoroutine(ri.Load(true));
               }
               ri.SaveLocal();
            }
         }
         needsUpdate = false;
         yield return StartCoroutine(FetchResources(false));
         if (needsUpdate)
         {
            DebugEx.Log("Damn! Some resource was not updated properly!");
         }
         updating = false;
      }
   }

   /// <summary>
   /// Exceptions from subscribers are caught and logged, so a failing listener cannot abort the
   /// Load coroutine or the caller that raised the event. Clear calls this with an empty name and a
   /// null object, which raises the event once and skips the group step.
   /// </summary>
   private static void InvokeResourceLoaded(string resourceName, UnityEngine.Object o)
   {
      if (ResourceLoaded != null)
      {
         try
         {
            ResourceLoaded(resourceName);
         }
         catch (Exception e)
         {
            DebugEx.LogError("Exception invoking ResourceLoaded of " + resourceName + " : " + e);
         }
      }
      GameObject prefab = o as GameObject;
      if (prefab)
      {
         // A loaded PrefabGroup also announces each member prefab by name, so listeners waiting
         // for a grouped resource hear about it when its group arrives.
         PrefabGroup pg = prefab.GetComponent<PrefabGroup>();
         if (pg)
         {
            foreach (GameObject go in pg.prefabs)
            {
               try
               {
                  ResourceLoaded(go.name);
               }
               catch (Exception e)
               {
                  DebugEx.LogError("Exception invoking ResourceLoaded (in prefab group) " + resourceName + " : " + e);
               }
            }
         }
      }
   }

   /// <summary>
   /// Sets the static assetList, or leaves it null when every attempt fails. An active AssetList
   /// already in the scene takes precedence and nothing is downloaded.
   /// </summary>
   private static IEnumerator FetchResources(bool online)
   {
      assetList = FindObjectOfType(typeof(AssetList)) as AssetList;
      if (assetList != null && assetList.gameObject.active)
      {
         DebugEx.LogWarning("Using included AssetList");
         yield break;
      }
      // Clears any inactive AssetList found above, so only a downloaded or file-loaded list is
      // used.
      assetList = null;

      if (Game.LiveLogin && online)
      {
         // Under live login an online fetch waits for the OnlineAssetBundlesURL setter, logging at
         // most every five seconds.
         while (!pathReceived)
         {
            if (Time.time > nextPathReceivedWaitingLogTime)
            {
               nextPathReceivedWaitingLogTime = Time.time + 5f;
               DebugEx.Log("Waiting to receive assets URL");
            }
            yield return new WaitForEndOfFrame();
         }
      }

      string url;
      if (online && !Game.IsStandAlone)
      {
         downloadedAssetListURL = OnlineAssetBundlesURL + "asset_list.unity3d";
         // The random query value from 0 to 999 changes the request URL, so a stored HTTP response
         // for the same list is less likely to be reused; downloadedAssetListURL keeps the clean
         // URL for the cache check in FetchAndLoadAllInternal.
         url = downloadedAssetListURL + "?anticache=" + UnityEngine.Random.Range(0, 1000);
      }
      else
      {
         downloadedAssetListURL = "file://" + localAssetBundlesPath + "asset_list.unity3d";
         url = downloadedAssetListURL;
      }

      DebugEx.LogWarning("** AssetList URL: " + url);

      WWW www = null;
      int retryCount = 0;

      // At most ten attempts in total. Stuck attempts and WWW errors are counted and retried
      // without delay, while a bundle without a usable AssetList stops the loop at once.
      while(retryCount < 10)
      {
         if(www != null)
         {
            www.Dispose();
            www = null;
         }
         
         www = new WWW(url);

         // HACK the WWW object doesnt have a timeout, so we will do it manually.
         float lastProgress = www.progress;
         float lastTime = Time.realtimeSinceStartup;
         bool stuckDetected = false;

         // Progress is sampled each frame and lastTime moves whenever it changes. After 30 seconds
         // of real time with no change, the attempt is abandoned, so a stalled request does not
         // block forever.
         while (!www.isDone)
         {
            if (lastProgress != www.progress)
            {
               lastProgress = www.progress;
               lastTime = Time.realtimeSinceStartup;
            }
            else if (Time.realtimeSinceStartup - lastTime > 30)
            {
               DebugEx.LogWarning("WWW stuck detected!");
               stuckDetected = true;
               break;
            }
            yield return new WaitForEndOfFrame();
         }
         if (stuckDetected)
         {
            DebugEx.LogWarning("retrying due stuck");
         }
         else
         {
            if (www.error != null)
            {
               DebugEx.LogWarning("FetchResources: WWW ERROR: " + www.error);
               // In the standalone build a failed download switches the remaining attempts to the
               // local asset list file.
               if (Game.IsStandAlone)
               {
                  DebugEx.LogWarning("FetchResources: Will try to load local asset_list.unity3d");
                  downloadedAssetListURL = "file://" + localAssetBundlesPath + "asset_list.unity3d";
                  url = downloadedAssetListURL;
               }
            }
            else
            {
               AssetBundle assetBundle = www.assetBundle;
               if (assetBundle == null)
               {
                  DebugEx.LogError("asset list has null asset bundle");
                  break;
               }
               GameObject prefab = assetBundle.mainAsset as GameObject;
               if (prefab == null)
               {
                  DebugEx.LogError("asset list has null main asset");
                  break;
               }
               AssetList al = prefab.GetComponent<AssetList>();
               if (al == null)
               {
                  DebugEx.LogError("asset list has no AssetList component");
                  break;
               }
               // Success leaves the loop; the WWW is disposed below on every exit path.
               assetList = al;
               break;
            }
         }

         retryCount++;
      }

      if(www != null)
      {
         www.Dispose();
         www = null;
      }

      if (assetList)
      {
         DebugEx.Log("AssetList loaded. Footprint: " + assetList.footprint + " Date: " + assetList.timeText + " TotalSize: " + assetList.totalSize);
      }
      else
      {
         DebugEx.LogError("Could not download asset_list");
      }
   }

   private static string GetMD5HashFromFile(string filePath)
   {
      // Returns the Base64 text of the file's MD5 digest; the 16 digest bytes always become a
      // 24-character string.
      FileStream file = new System.IO.FileStream(filePath, FileMode.Open);
      MD5 md5 = new MD5CryptoServiceProvider();
      byte[] retVal = md5.ComputeHash(file);
      file.Close();
      return Convert.ToBase64String(retVal);
   }

   /// <summary>
   /// Running total of downloads that gave a null bundle while caching was on, across all
   /// resources.
   /// </summary>
   public static int nullAssetCount = 0;

   private static bool fetchingAndDownloading = false;
   private static bool fetching = false;
   private static float lastUpdateProgressTime = 0;

   private static bool updateProgressRunning = false;
   /// <summary>
   /// Zero until Update first sees invalid content; then it holds the real time at which the local
   /// player gets flagged.
   /// </summary>
   private static float flagAsCheaterTime = 0;
   private static bool flaggedAsCheater = false;
   /// <summary>
   /// Usage flags whose downloadable resources have all finished, as computed by the last
   /// UpdateProgressRoutine pass.
   /// </summary>
   private static ResourceUsageFlags loadedFlags = new ResourceUsageFlags(false);
   private static StoreItem[] storeItems = null;
   /// <summary>
   /// Number of contents hash mismatches seen by all Load calls; once above zero, Update schedules
   /// the one-time flagging of the local player.
   /// </summary>
   private static int invalidCount = 0;

   /// <summary>
   /// PlayerPrefs keys that remember the asset list footprint and URL between sessions, so a change
   /// can clear the cache.
   /// </summary>
   private static string CACHING_FOOTPRINT_KEY = "cachingFootpring";
   private static string ASSET_LIST_URL_KEY = "assetListUrl";
   /// <summary>
   /// Switches for the contents check in Load: compare hashes, download again after a mismatch that
   /// may come from the cache, and optionally poison the stored footprint so the next session
   /// cleans the cache.
   /// </summary>
   private static bool CHECK_CONTENTS = true;
   private static bool DOWNLOAD_AGAIN_IF_CONTENTS_DIFFERS = true;
   private static bool CLEAR_CACHE_IF_CONTENTS_DIFFERS = false;
   private static string tamperedAssetsString = string.Empty;

   /// <summary>
   /// Sets created through AddCharSet, appended by GetCharSets and GetCharResources.
   /// </summary>
   private static List<CSet> moreCharSets = new List<CSet>();
   /// <summary>
   /// Built on first use by GetIncludedPrefab and never rebuilt, so later edits to includedPrefabs
   /// are not seen.
   /// </summary>
   private static Dictionary<string, GameObject> includedPrefabCache;
   /// <summary>
   /// Real time of the first bundle decompression in the current frame; Update resets it to 0 every
   /// frame.
   /// </summary>
   private static float lastDecompressTime;

   /// <summary>
   /// Needs assetList to be set and runs only once, so a later asset list keeps the first maps. The
   /// id is the entry's position in assetList.assets, and a name that appears twice makes
   /// Dictionary.Add throw.
   /// </summary>
   private static void InitializeNameToIdCache()
   {
      if (resournceNameToId == null || idToResournceName == null)
      {
         resournceNameToId = new Dictionary<string, short>();
         idToResournceName = new Dictionary<short, string>();
         for (short i = 0; i < assetList.assets.Count; i++)
         {
            AssetInfo ai = assetList.assets[i];
            resournceNameToId.Add(ai.resourceName, i);
            idToResournceName.Add(i, ai.resourceName);
         }
      }
   }

   private static void Clear()
   {
      resources.Clear();
      // Listeners receive an empty name after the resources dictionary is emptied.
      InvokeResourceLoaded(string.Empty, null);
   }

   /// <summary>
   /// Returns null before Awake or when no prefabs are included. The cache is keyed by
   /// GetResourceName, so an included prefab named "Sword" is found as "Sword"; two included
   /// prefabs that resolve to the same name make the first build throw.
   /// </summary>
   private static GameObject GetIncludedPrefab(string resourceName)
   {
      if (instance == null)
      {
         DebugEx.LogWarning("Trying to GetIncludedPrefab but AtmoResources was not awaken yet: " + resourceName);
         return null;
      }
      if (instance.includedPrefabs == null || instance.includedPrefabs.Length == 0) return null;
      if (includedPrefabCache == null)
      {
         includedPrefabCache = new Dictionary<string, GameObject>();
         foreach (GameObject go in instance.includedPrefabs)
         {
            if (go)
            {
               includedPrefabCache.Add(GetResourceName(go), go);
            }
         }
      }
      if (!includedPrefabCache.ContainsKey(resourceName)) return null;
      return includedPrefabCache[resourceName];
   }   

   /// <summary>
   /// Download state for one asset list entry. A grouped entry has no bundle of its own: its state
   /// and main asset come from the ResourceInfo of its group, reached through ReferencedResource.
   /// </summary>
   protected class ResourceInfo
   {
      /// <summary>
      /// Shared across all instances; SimultaneousDownloads is compared against it before another
      /// Load is started.
      /// </summary>
      public static int loadingCount = 0;

      private string localHash;
      private string onlineHash;
      private WWW www;
      private UnityEngine.Object mainAsset;
      private bool isOnline;
      public int priority = 0;
      private AssetInfo ai;

      /// <summary>
      /// Whether the queue may start this resource while the loading screen is shown; set by
      /// StartDownload and cleared by CancelDownload.
      /// </summary>
      private bool downloadEnabled = false;

      public bool DownloadEnabled
      {
         get { return downloadEnabled; }
      }

      public bool CanBeDownloaded { get { return ai != null && ai.CanBeDownloaded; } }

      // Will return true if the downloadEnabled transitions from false to true
      public bool StartDownload(string reason)
      {
         // The group's ResourceInfo is enabled too, because only the group bundle is ever
         // downloaded for a grouped member.
         if (!CanBeDownloaded)
         {
            DebugEx.LogWarning("You can't download this asset on this version: " + Name + " reason: " + reason);
            return false;
         }
         bool hasChanged = false;
         if (!downloadEnabled)
         {
            hasChanged = true;
         }
         downloadEnabled = true;
         ReferencedResource.downloadEnabled = true;

         return hasChanged;
      }

      public void CancelDownload()
      {
         downloadEnabled = false;
      }

      public ResourceInfo(AssetInfo ai)
      {
         this.ai = ai;
      }

      public AssetInfo AssetInfo
      {
         get { return ai; }
      }
      public string Name
      {
         get { return ai.resourceName; }
      }

      /// <summary>
      /// Percent-escapes the resource name with Uri.EscapeUriString for URLs, so "a b" becomes
      /// "a%20b".
      /// </summary>
      public string UnescapedName
      {
         get { return Uri.EscapeUriString(ai.resourceName); }
      }
      private string lastError;
      private int cacheNullErrorCount = 0;

      private ResourceInfo referencedResourceInfo;
      public ResourceInfo ReferencedResource
      {
         // Resolved once and then cached: the resource itself when it has no group name, the
         // group's entry when it is in resources, and otherwise itself again. Once cached as
         // itself, it stays that way even if the group entry is added later; the error is logged
         // only when prefabs are included.
         get
         {
            if (referencedResourceInfo != null) return referencedResourceInfo;
            if (string.IsNullOrEmpty(ai.groupResourceName))
            {
               referencedResourceInfo = this;
               return referencedResourceInfo;
            }
            if (resources.ContainsKey(ai.groupResourceName))
            {
               referencedResourceInfo = resources[ai.groupResourceName];
               return referencedResourceInfo;
            }
            if (HasIncludedPrefabs)
            {
               DebugEx.LogError("Referenced group not found. " + ai.resourceName + " included in: " + ai.groupResourceName);
            }
            referencedResourceInfo = this;
            return referencedResourceInfo;
         }
      }

      public bool IncludedInGroup
      {
         // True exactly when a different ResourceInfo, the group, holds the bundle for this entry.
         get { return ReferencedResource != this; }
      }

      public int Size
      {
         get { return ai.size; }
      }

      public string LocalHash
      {
         get { return localHash; }
         set { localHash = value; }
      }

      public string OnlineHash
      {
         // Hash published in the asset list; UpdateLocalResources and the debug GUI compare it
         // with LocalHash.
         get { return ai.assetHash; }
      }

      public bool IsOnline
      {
         get { return isOnline; }
      }

      public bool HasStarted
      {
         // True while loading or when finished, so the queue never starts the same resource twice.
         get { return Loading || IsDone; }
      }

      public string Error
      {
         get { return lastError; }
      }

      public void ClearError()
      {
         // Used before queueing so a resource that failed in an earlier run can be retried. An
         // unfinished WWW is disposed, so Load creates a new one.
         if (lastError != null)
         {
            lastError = null;
            if (www != null && !IsDone)
            {
               www.Dispose();
               www = null;
            }
         }
      }

      public float Progress
      {
         // -1 means no WWW exists and nothing is done, which Progress01 clamps to 0. Example: a
         // WWW at 0.4 for a 1000-byte asset gives ProgressSize 400.
         get
         {
            if (www != null) return www.progress;
            if (IsDone) return 1;
            return -1;
         }
      }

      public float Progress01
      {
         get { return Mathf.Clamp01(Progress); }
      }

      public int ProgressSize
      {
         get { return (int)(Progress01 * Size); }
      }

      public bool IsCached
      {
         get
         {
            // Asks the cache for the online URL at the asset's cache version; needs the instance
            // to exist.
            return AtmoResources.Instance.useCaching && ai != null && CachingEx.IsVersionCached(GetURL(true), ai.cacheVersion);
         }
      }

      public bool IsDone
      {
         // Judged on the group's ResourceInfo: false while its Load runs, true once it has a main
         // asset, otherwise whatever its WWW reports.
         get
         {
            ResourceInfo ri = ReferencedResource;
            if (ri.loading) return false;
            if (ri.mainAsset) return true;
            if (ri.www != null)
            {
               return ri.www.isDone;
            }
            return false;
         }
      }

      public UnityEngine.Object MainAsset
      {
         // A grouped entry takes its prefab out of the group's PrefabGroup by its own name and
         // keeps it. If the group's asset has no PrefabGroup, the result stays null.
         get
         {
            ResourceInfo ri = ReferencedResource;
            if (mainAsset)
            {
               return mainAsset;
            }
            if (ri.mainAsset)
            {
               GameObject go = ri.mainAsset as GameObject;
               PrefabGroup pg = go.GetComponent<PrefabGroup>();
               if (pg)
               {
                  mainAsset = pg.Get(Name);
               }
            }
            return mainAsset;
         }
      }

      public IEnumerator Load()
      {
         // Uses the platform's online-only setting as the online choice.
         return Load(onlineOnly);
      }

      public string Status
      {
         get { return status; }
      }

      public int CacheNullErrorCount
      {
         get { return cacheNullErrorCount; }
      }
      public string LocalAssetPath { get { return localAssetBundlesPath + Name + ".unity3d"; } }
      /// <summary>
      /// The standalone build and local loads use the file under LocalAssetBundlesPath. A dev or
      /// tester item whose file is missing falls back to the online URL once that URL has been
      /// received. Otherwise the online URL is used, for example OnlineAssetBundlesURL +
      /// "a%20b.unity3d" for the name "a b".
      /// </summary>
      public string GetURL(bool online)
      {
         string url = string.Empty;
         if (Game.IsStandAlone || !online)
         {
            if ((ai.devOnly || ai.testerOnly) && !File.Exists(LocalAssetPath) && pathReceived)
            {
               url = OnlineAssetBundlesURL + UnescapedName + ".unity3d";
               DebugEx.LogWarning("Using online URL to get a dev/tester item: " + url);
            }
            else
            {
               url = "file://" + LocalAssetPath;
            }
         }
         else
         {
            url = OnlineAssetBundlesURL + UnescapedName + ".unity3d";
         }
         return url;
      }

      public bool Loading { get { return loading; } }

      private string status = string.Empty;
      private bool loading = false;

      public IEnumerator Load(bool online)
      {
         // Only logs here; the load still goes ahead.
         if(!CanBeDownloaded) DebugEx.LogWarning("You shouldn't download this asset on this version: " + Name);
         if (ai == null)
         {
            status = "missing asset info";
            yield break;
         }
         // A grouped entry never downloads itself; its group's Load supplies the asset.
         if (ReferencedResource.ai != ai)
         {
            status = "grouped prefab";
            yield break;
         }
         status = "loading";
         loading = true;

         // A download starts only when neither a WWW nor an asset exists, so calling Load on a
         // finished resource just sets and clears loading.
         if (www == null && mainAsset == null)
         {
            // The increment happens before the first yield, so a queue pass that starts this
            // coroutine sees the new count immediately when it checks the next resource.
            loadingCount++;
            mainAsset = null;
            isOnline = online;

            if (HasIncludedPrefabs)
            {
               DebugEx.Log("There are prefabs included, but its downloading: " + Name);
            }

            // Ten counted attempts; attempts abandoned as stuck are not counted.
            int maxRetries = 10;

            if (Game.IsStandAlone || !online)
            {
               if (onlineOnly && !Game.IsStandAlone)
               {
                  DebugEx.Log("WARNING: Loading a local resource on an online version: " + Name);
               }
            }

            int stuckCount = 0;
            bool invalidContentFound = false;

            for (int retryCount = 0; retryCount < maxRetries; retryCount++)
            {
               string url = GetURL(online);

               if(www != null)
               {
                  www.Dispose();
                  www = null;
               }
               int cacheVersion = ai.cacheVersion;
               // The cache is tried only on a clean attempt: after one null-bundle result, a stuck
               // attempt or a contents mismatch, every later attempt downloads directly. Example:
               // the first attempt returns a null bundle, so cacheNullErrorCount becomes 1 and the
               // second attempt bypasses the cache.
               bool tryToUseCache = !invalidContentFound && cacheNullErrorCount == 0 && stuckCount == 0 && ai.usesCache;
               status = "NewWWW";
               bool mayUseCaching;
               www = AtmoResources.NewWWW(url, tryToUseCache, cacheVersion, out mayUseCaching);

                              
               // Gives the request at least one frame before isDone is checked.
               yield return null;
               yield return new WaitForEndOfFrame();

               if (!www.isDone)
               {
                  status = "while (!www.isDone)";
                  // HACK the WWW object doesnt have a timeout, so we will do it manually.
                  float lastProgress = www.progress;
                  float lastTime = Time.realtimeSinceStartup;
                  bool stuckDetected = false;
                  // Same 30-second stall detection as FetchResources: the timer restarts on any
                  // progress change, and a stall abandons this attempt.
                  while (!www.isDone)
                  {
                     if (lastProgress != www.progress)
                     {
                        lastProgress = www.progress;
                        lastTime = Time.realtimeSinceStartup;
                     }
                     else if (Time.realtimeSinceStartup - lastTime > 30)
                     {
                        status = "stuck detected";
                        DebugEx.LogWarning("WWW stuck detected: " + Name);
                        stuckDetected = true;
                        stuckCount++;
                        break;
                     }
                     yield return new WaitForEndOfFrame();
                  }

                  status = "yield return null";
                  yield return null;
                  yield return new WaitForEndOfFrame();

                  if (stuckDetected)
                  {
                     status = "retrying due stuck";
                     retryCount--;// we won't consider the stuck as a retry count
                     continue;
                  }
               }

               AssetBundle assetBundle = null;
               if (www.error == null)
               {
                  yield return null;
                  yield return new WaitForEndOfFrame();
                  

                  // Low thread priority for the bundle work that follows.
                  www.threadPriority = ThreadPriority.Low;
                  // We need to uncompress one bundle at a time, so we spread the load over several frames
                  if(AVOID_CHOPPINESS)
                  {
                     // Bundles are decompressed one at a time in arrival order. Within a frame,
                     // once 0.04 seconds of real time have passed since the first decompression,
                     // the next one waits until Update clears lastDecompressTime on a later frame.
                     // Example: the first starts at 10.000 and the next reaches the head at
                     // 10.050, so it waits.
                     resourcesWaitingToUncompress.Add(this);
                     while(resourcesWaitingToUncompress[0] != this || (lastDecompressTime != 0 && Time.realtimeSinceStartup - lastDecompressTime > 0.04f))
                     {
                        yield return new WaitForEndOfFrame();
                     }
                     resourcesWaitingToUncompress.RemoveAt(0);


                     if(lastDecompressTime == 0)
                     {
                        lastDecompressTime = Time.realtimeSinceStartup;
                     }
                  }
                  // Reading assetBundle is where the bundle is decompressed, which is why the
                  // queue above comes first.
                  assetBundle = www.assetBundle;
               }

               // A WWW error or a missing bundle fails this attempt; the last counted attempt
               // records the error, and earlier ones wait and retry.
               if (www.error != null || assetBundle == null)
               {
                  bool waitBeforeRetry = true;
                  string errorMessage = www.error;
                  
                  // HACK sometimes unity bundles with caching return a null assetBundle and no error
                  if(www.error == null && assetBundle == null)
                  {
                     errorMessage = "assetBundle is null";
                  }
                  DebugEx.LogWarning("ERROR downloading: " + Name + ": " + errorMessage);
                  // A null bundle while caching is on skips the two-second wait, and the raised
                  // count makes later attempts bypass the cache.
                  if (AtmoResources.Instance.useCaching && CachingEx.enabled && assetBundle == null)
                  {
                     DebugEx.LogWarning("NullAsset! " + Name);
                     status = "nullAsset";
                     cacheNullErrorCount++;
                     nullAssetCount++;

                     // We don't need any retry waiting since the cache folder is not in the sandboxed app folder
                     waitBeforeRetry = false;
                  }

                  // With maxRetries 10 this is the attempt whose retryCount is 9. Setting
                  // lastError makes the queue drop the resource.
                  if (retryCount == maxRetries - 1)
                  {
                     DebugEx.LogWarning("MaxRetry count reached for: " + Name);
                     status = "max retry reached";
                     lastError = errorMessage;
                     if (errorMessage.Contains("Invalid Unity Web File"))
                     {
                        DebugEx.LogWarning("Try restarting Unity");

                        // Names build up in one message, for example "Error downloading: a, b".
                        if (AtmoResources.instance.downloadError == string.Empty)
                        {
                           AtmoResources.instance.downloadError = "Error downloading: " + Name;
                        }
                        else
                        {
                           AtmoResources.instance.downloadError += ", " + Name;
                        }
                     }

                     string errorDesc;
                     if (Game.IsStandAlone)
                     {
                        errorDesc = "An asset could not be downloaded. Please try again later.";
                     }
                     else
                     {
                        errorDesc = "An asset could not be downloaded. Please reload the page and try again.";
                     }

                     if (Game.DevMode)
                     {
                        errorDesc += "\nResource: " + Name;
                     }

                     Interface.ShowError(errorDesc);

                  }
                  else if (waitBeforeRetry)
                  {
                     // Two seconds of real time, so a pause or time scale does not stretch the
                     // wait.
                     float end = Time.realtimeSinceStartup + 2; // wait two seconds
                     while (Time.realtimeSinceStartup < end)
                     {
                        yield return new WaitForEndOfFrame();
                     }
                  }
                  else
                  {
                     yield return new WaitForEndOfFrame();
                  }
               }
               else
               {
                  status = "downloaded ok";
                  status = "main asset";
                  // A bundle without a main asset still counts as loaded: it is saved, disposed
                  // and announced like any other.
                  mainAsset = assetBundle.mainAsset;

                  if (mainAsset == null)
                  {
                     DebugEx.Log("WARNING Resource: " + Name + " has not mainAsset!");
                     status = "no mainAsset";
                  }
                  else
                  {
                     GameObject prefab = mainAsset as GameObject;
                     if (prefab)
                     {
                        if (CHECK_CONTENTS)
                        {
                           // Anti-Cheating check
                           status = "checking contents";
                           string prefabHash = string.Empty;
                           try
                           {
                              // If hashing throws, prefabHash stays empty, so the comparison below
                              // fails unless the list also holds an empty hash.
                              prefabHash = AssetList.GetContentsHash(prefab);
                           }
                           catch (Exception e)
                           {
                              DebugEx.LogError("Exception getting contents hash of: " + prefab.name + " e: " + e);
                           }
                           if (ai.contentsHash != prefabHash)
                           {
                              // Every mismatch raises the global count that Update later uses to
                              // flag the local player.
                              invalidCount++;
                              status = "invalid content";
                              DebugEx.LogError("Contents hash differs: " + Name + ", Total Invalid: " + invalidCount);
                              DebugEx.LogWarning("Hash: " + prefabHash + " vs " + ai.contentsHash);
                              DebugEx.LogWarning("LastContentInfo: " + AssetList.lastContentInfo);
                              if (!string.IsNullOrEmpty(ai.contentsInfo))
                              {
                                 DebugEx.Log("Contents info: " + ai.contentsInfo);
                              }

                              // Only the first mismatch in one Load call is recorded and may
                              // trigger a new download. A second mismatch falls through and keeps
                              // the downloaded asset.
                              if(!invalidContentFound)
                              {
                                 invalidContentFound = true;

                                 if(tamperedAssetsString != string.Empty)
                                 {
                                    tamperedAssetsString += ", ";
                                 }
                                 tamperedAssetsString += Name;

                                 // A new download happens only when the bundle may have come from
                                 // the cache. The bundle is unloaded with its objects and the loop
                                 // continues with a counted attempt that bypasses the cache
                                 // because invalidContentFound is now set.
                                 if (mayUseCaching)
                                 {
                                    if (CLEAR_CACHE_IF_CONTENTS_DIFFERS)
                                    {
                                       PlayerPrefs.SetString(CACHING_FOOTPRINT_KEY, "invalidContentFound");
                                    }
                                    if (DOWNLOAD_AGAIN_IF_CONTENTS_DIFFERS)
                                    {
                                       mainAsset = null;
                                       assetBundle.Unload(true);
                                       if (Game.IsStandAlone)
                                       {
                                          url = OnlineAssetBundlesURL + Name + ".unity3d";
                                       }
                                       assetBundle = null;
                                       continue;
                                    }
                                 }
                              }
                           }
                        }

                     }
                     else
                     {
                        DebugEx.LogWarning("Downloaded mainAsset is not an GameObject: " + Name);
                        status = "no GameObject";
                     }
                  }

                  // Save locally
                  if (Game.IsStandAlone)
                  {
                     // Standalone copies are written when missing or when the contents check
                     // failed. This has to happen before the WWW is disposed, since SaveLocal
                     // reads its bytes.
                     if (!File.Exists(LocalAssetPath) || invalidContentFound)
                     {
                        DebugEx.Log("Saving local asset: " + Name);
                        SaveLocal();
                     }
                  }

                  // Dispose
                  status = "disposing";
                  // Two frames pass before the WWW is disposed.
                  yield return null;
                  yield return new WaitForEndOfFrame();
                  yield return null;
                  yield return new WaitForEndOfFrame();
                  www.Dispose();
                  www = null;

                  // Resource loaded
                  status = "invoking resource loaded";
                  // Passes MainAsset, the property, so a group's PrefabGroup members are announced
                  // as well.
                  InvokeResourceLoaded(Name, MainAsset);

                  status = "all done!";
                  // A successful attempt ends the retry loop.
                  break;
               }
            }
            // Disposes whatever WWW the last failed attempt left behind.
            if(www != null)
            {
               www.Dispose();
               www = null;
            }

            // Only reached when this call incremented the counter, so the count stays balanced.
            loadingCount--;
         }
         loading = false;
      }

      public void Unload()
      {
         // Announces the resource, then drops the WWW and asset references, so IsDone becomes
         // false and a later Load fetches it again.
         InvokeResourceLoaded(Name, MainAsset);
         www = null;
         mainAsset = null;
      }

      public void SaveLocal()
      {
         // Refused on online-only platforms. Otherwise it needs the WWW to still exist, which Load
         // only guarantees before it disposes it.
         if (onlineOnly)
         {
            DebugEx.Log("ERROR: Can not save resources locally. This is stricted online version.");
         }
         else
         {
            if (www == null)
            {
               DebugEx.Log("ERROR: trying to save a resource that has not been downloaded yet! " + Name);
            }
            else
            {
               try
               {
                  if (Game.IsStandAlone)
                  {
                     // Only the standalone build creates the folder; failing to create it shows a
                     // quit error and writes nothing.
                     if (!Directory.Exists(localAssetBundlesPath))
                     {
                        try
                        {
                           Directory.CreateDirectory(localAssetBundlesPath);
                        }
                        catch (Exception e)
                        {
                           DebugEx.LogError("Exception when creating Directory: " + e);
                           Interface.ShowQuitError("Asset folder could not be created. If the problem persists please contact us at support@game-studio.example.", 350f, 250f);
                           return;
                        }
                     }
                  }

                  // Overwrites any existing file of that name with the downloaded bytes. Write
                  // errors are logged and not rethrown.
                  string path = localAssetBundlesPath + Name + ".unity3d";
                  FileStream file = File.Create(path);
                  file.Write(www.bytes, 0, www.bytes.Length);
                  file.Flush();
                  file.Close();
               }
               catch (Exception e)
               {
                  DebugEx.Log("Exception saving locally: " + e);
               }
            }
         }
      }

      public override string ToString()
      {
         // Flag letters: D download enabled, S started, L loading, O done. Example: "sword DSL
         // nc:0 s:\"loading\" e: s: 2048 p:0.5".
         return Name + " " + (downloadEnabled ? "D" : string.Empty) + (HasStarted ? "S" : string.Empty) + (Loading ? "L" : string.Empty) + (IsDone ? "O" : string.Empty) +
            " nc:" + CacheNullErrorCount + " s:\"" + Status + "\" e:" + (Error != null ? Error : string.Empty) + " s: " + Size + " p:" + Progress;
      }
   }

   /// <summary>
   /// Snapshot built by UpdateProgressRoutine. Byte figures come from asset list sizes for enabled,
   /// ungrouped, downloadable resources, not from bytes received.
   /// </summary>
   public struct ProgressInfo
   {
      public int requiredBytes;
      public int loadedBytes;
      public int cachedBytes;
      public float progress;
      public int downloadingResources;
   }

   /// <summary>
   /// First-in, first-out line of Load calls waiting to decompress; only the head may proceed.
   /// </summary>
   private static List<ResourceInfo> resourcesWaitingToUncompress = new List<ResourceInfo>();
   private static bool AVOID_CHOPPINESS = true;

   /// <summary>
   /// Lets Start begin FetchAndLoadAll automatically.
   /// </summary>
   private bool fetchAndLoadAtStart = true;

   /// <summary>
   /// Set by the OnlineAssetBundlesURL setter; FetchResources waits for it under live login, and
   /// GetURL needs it before the online fallback for dev or tester items.
   /// </summary>
   private static bool pathReceived = false;
   private static string localAssetBundlesPath = string.Empty;
   /// <summary>
   /// Used until the setter supplies a URL.
   /// </summary>
   private static string onlineAssetBundlesURL = "http://assets-prod.example/release/assets/";
   /// <summary>
   /// Replaced in Awake by whether the platform is a web player.
   /// </summary>
   private static bool onlineOnly = true;
   private static ProgressInfo progressInfo = new ProgressInfo();
   private static bool needsUpdate = false;
   /// <summary>
   /// One ResourceInfo per asset list name, filled by FetchAndLoadAllInternal and emptied by Clear.
   /// </summary>
   private static Dictionary<string, ResourceInfo> resources = new Dictionary<string, ResourceInfo>();
   private static float nextPathReceivedWaitingLogTime = 0f;
   private static string downloadedAssetListURL = string.Empty;

   private bool updating = false;


   private Vector2 scrollPosition = Vector2.zero;
   private static AssetList assetList;
   private static Dictionary<string, short> resournceNameToId;
   private static Dictionary<short, string> idToResournceName;
   private static AtmoResources instance;

   /// <summary>
   /// Zero means no DelayedResourceLoaded is pending; otherwise it holds the real time at which
   /// Update raises it.
   /// </summary>
   private static float timeToInvokeDelayedResourceLoaded = 0f;
 
   private bool skipOnlineFetch = true;
	
   /// <summary>
   /// Set by Request when new flags arrive and consumed by the next progress pass, which reports 0
   /// for that pass.
   /// </summary>
   private static bool invalidateProgressRoutine = false;
   private string downloadError = string.Empty;

   /// <summary>
   /// The gui resources count as requested from the start.
   /// </summary>
   private static ResourceUsageFlags requiredResourcesFlags = new ResourceUsageFlags("gui");

	void Awake()
	{
      // A second instance logs an error but still replaces the first as the static instance.
      if(instance != null)
      {
         DebugEx.LogError("There can be only one AtmoResources instance", this);
      }
      instance = this;
      onlineOnly = Application.platform == RuntimePlatform.WindowsWebPlayer || Application.platform == RuntimePlatform.OSXWebPlayer;
      // Local bundles live in an AssetBundles folder beside the application data.
      localAssetBundlesPath = Application.dataPath + "/AssetBundles/";

      // Can stay true only on the Windows or OS X editor platforms.
      skipOnlineFetch = skipOnlineFetch && (Application.platform == RuntimePlatform.WindowsEditor || Application.platform == RuntimePlatform.OSXEditor);

      // Every later ResourceLoaded raise, including from other instances' loads, now schedules the
      // delayed event.
      ResourceLoaded += OnResourceLoaded;
	}

   private void OnResourceLoaded(string resourceName)
   {
      // Only the first load of a burst sets the time. Example: loads at 10.0, 10.3 and 10.8 give
      // one delayed event at about 11.0, and a load at 11.2 then schedules 12.2.
      if (timeToInvokeDelayedResourceLoaded == 0f)
      {
         timeToInvokeDelayedResourceLoaded = Time.realtimeSinceStartup + 1f;
      }
   }

	void Start()
	{
		if(fetchAndLoadAtStart) FetchAndLoadAll();
	}

   private IEnumerator FetchAndLoadAllInternal()
	{
		fetchingAndDownloading = true;
      downloadError = string.Empty;

		// With included prefabs nothing is fetched; the asset list comes from an included prefab
		// named "asset_list".
		if (!HasIncludedPrefabs)
		{
		   fetching = true;
		   yield return StartCoroutine(FetchResources(IsOnline));
		   fetching = false;
		}
		else
		{
			GameObject go = Get("asset_list");
			if (go)
			{
            DebugEx.LogWarning("Using asset list from included prefabs");
			   assetList = go.GetComponent<AssetList>();
			}
		}

		// Without an asset list nothing can be queued, so the run ends and FetchAndLoadAll may be
		// called again.
		if (assetList == null)
		{
		   if (IPadOnly)
		   {
		      DebugEx.Log("AssetList not found. This is expected.");
		   }
		   else
		   {
		      DebugEx.LogError("AssetList not found!");
		   }
		   fetchingAndDownloading = false;
		   yield break;
		}
		// Both steps need the asset list.
		BitStreamEx.InitializeStringTable();
		InitializeNameToIdCache();

      DebugEx.LogWarning("Using Cache: " + useCaching);
		if(useCaching)
		{
		   // The cache is cleaned when the list's footprint differs from the stored one, or when
		   // the list came from a different URL. Example: stored "undefined" against a real
		   // footprint cleans it on first use. Both values are then stored for the next session.
		   string existingCachingFootprint = PlayerPrefs.GetString(CACHING_FOOTPRINT_KEY, "undefined");
         string existingAssetListURL = PlayerPrefs.GetString(ASSET_LIST_URL_KEY, "undefined");
		   if (assetList.footprint != existingCachingFootprint)
		   {
		      DebugEx.LogWarning("New Footprint detected: " + assetList.footprint + " the old was: " + existingCachingFootprint);
            DebugEx.LogWarning("Cleaning Cache");
		      CachingEx.CleanCache();
		   }
         else if (downloadedAssetListURL != string.Empty && downloadedAssetListURL != existingAssetListURL)
         {
            DebugEx.LogWarning("New Asset List URL detected: " + downloadedAssetListURL + " the old was: " + existingAssetListURL);
            DebugEx.LogWarning("Cleaning Cache");
            CachingEx.CleanCache();
         }
		   
		   PlayerPrefs.SetString(CACHING_FOOTPRINT_KEY, assetList.footprint);
         PlayerPrefs.SetString(ASSET_LIST_URL_KEY, downloadedAssetListURL);
		}

	   List<string> rangedResources = new List<string>();
      // The first pass takes entries with no group name, the second takes grouped ones.
      for (int repetitions = 0; repetitions < 2; repetitions++)
		{
         // do it twice to keep the groups first
		   foreach (AssetInfo ai in assetList.assets)
		   {
		      bool isGrouped = ai.groupResourceName != null && ai.groupResourceName != string.Empty;

				if (repetitions == 0)
				{
               if (isGrouped) continue; // Skip groups for the first time
				}
				else
				{
               if (!isGrouped) continue; // Skip non-grouped
				}

				// With included prefabs, only entries that have a matching included prefab get a
				// ResourceInfo.
				if (HasIncludedPrefabs && GetIncludedPrefab(ai.resourceName) == null)
				{
					continue;
				}


		      if (!resources.ContainsKey(ai.resourceName))
		      {
		         resources[ai.resourceName] = new ResourceInfo(ai);
		      }
		      // Each usage flag offers a priority and Get keeps the highest, so an entry marked
		      // gui and ingame ends at 120. Get returns early for included or runtime prefabs, so
		      // those entries keep priority 0.
		      if (ai.usageFlags.gui) Get(ai.resourceName, 120, false);
		      if (ai.usageFlags.basicMap) Get(ai.resourceName, 110, false);
		      if (ai.usageFlags.mainMenu) Get(ai.resourceName, 100, false);
		      if (ai.usageFlags.levelBrowser) Get(ai.resourceName, 90, false);
            if (ai.usageFlags.quickCC) Get(ai.resourceName, 60, false);
		      if (ai.usageFlags.ingame) Get(ai.resourceName, 50, false);
		      if (ai.usageFlags.cc) Get(ai.resourceName, 10, false);
		      if (ai.usageFlags.ranged) rangedResources.Add(ai.resourceName);
		   }
		}
	   rangedWeaponResources = assetList.rangedWeapons.ToArray();

	   // In the standalone build every downloadable, ungrouped resource must have its local file.
	   // Dev-mode builds only warn and stop checking at the first missing file; other builds show
	   // a quit error and end the run.
	   if (Game.IsStandAlone)
	   {
         foreach (KeyValuePair<string, ResourceInfo> kv in resources)
         {
            ResourceInfo ri = kv.Value;
            if(!ri.CanBeDownloaded) continue;
            if (ri.IncludedInGroup) continue;
            if (!File.Exists(ri.LocalAssetPath))
            {
               string errorMsg = "A file is missing. Please restart the game.";
               if (BuildFlags.AllowDevMode)
               {
                  DebugEx.LogWarning(errorMsg + " " + ri.Name);
                  break;
               }
               DebugEx.LogError("Resource does not exist: " + ri.LocalAssetPath);
               Interface.ShowQuitError(errorMsg, 350f, 250f);
               fetchingAndDownloading = false;
               yield break;
            }
         }
	   }



		// Everything not provided as an included prefab is queued, and past errors are cleared so
		// failed resources get another try.
		foreach (KeyValuePair<string, ResourceInfo> kv in resources)
		{
			ResourceInfo ri = kv.Value;
			if (GetIncludedPrefab(ri.Name))
			{
				continue;
			}
			queuedResources.Add(ri);
			ri.ClearError(); // For allowing retries
      }
      if (includedPrefabs != null)
      {
         // These are the included prefabs. Call the ResourceLoaded event for them;
         foreach (GameObject prefab in includedPrefabs)
         {
            // Included prefabs are announced because they are never loaded through
            // ResourceInfo.Load.
            InvokeResourceLoaded(prefab.name, prefab);
         }
         if (!Game.LiveLogin && BuildFlags.AllowOwnAllCharItems)
         {
            Game.GuiPet();
         }
      }
      // The progress routine runs alongside this loop and turns required flags into download
      // permissions.
      StartCoroutine(UpdateProgressRoutine());
      while (queuedResources.Count > 0)
      {
         // Permitted resources come first, then higher priority, then name; see
         // ResourceInfoComparison.
         queuedResources.Sort(ResourceInfoComparison);

         if (!LoadingScreen.IsShown)
         {
            yield return new WaitForEndOfFrame();
         }

         List<ResourceInfo> toRemove = new List<ResourceInfo>();
         // Read once per pass, so a change in loading screen or background state applies from the
         // next pass.
         int usedSimultaneoudsDownloads = SimultaneousDownloads;
         float startTime = 0;
         float loopStartTime = Time.realtimeSinceStartup;

         foreach (ResourceInfo ri in queuedResources)
         {
            // While the loading screen is shown, only explicitly enabled resources may start;
            // without it, any downloadable resource may start, within the download limit.
            bool downloadEnabled = ri.CanBeDownloaded && (ri.DownloadEnabled || !LoadingScreen.IsShown);
            if (ri.Error != null)
            {
               toRemove.Add(ri);
            }
            else if (!ri.HasStarted && !ri.IncludedInGroup && downloadEnabled && ResourceInfo.loadingCount < usedSimultaneoudsDownloads)
            {
               // New loads are started only within 0.02 seconds of real time after the first start
               // in this pass. Example: the first start at 5.000 allows more until 5.020.
               if (startTime == 0 || Time.realtimeSinceStartup - startTime < 0.02f)
               {
                  if (startTime == 0)
                  {
                     startTime = Time.realtimeSinceStartup;
                  }
                  StartCoroutine(ri.Load(IsOnline));
               }
            }
            else if (ri.IsDone)
            {
               toRemove.Add(ri);
            }

            // Without the loading screen the pass yields after every 0.01 seconds of work,
            // spreading the queue walk over frames.
            if (!LoadingScreen.IsShown)
            {
               if (Time.realtimeSinceStartup > loopStartTime + 0.01f)
               {
                  yield return new WaitForEndOfFrame();
                  loopStartTime = Time.realtimeSinceStartup;
               }
            }
         }
         // Removal happens after the walk because the list cannot change while foreach runs over
         // it.
         foreach (ResourceInfo ri in toRemove)
         {
            queuedResources.Remove(ri);
         }



         yield return new WaitForEndOfFrame();
         yield return new WaitForEndOfFrame();

         // Without the loading screen each pass also waits about 0.1 seconds more.
         if (!LoadingScreen.IsShown)
         {
            yield return new WaitForEndOfFrame();
            float end = Time.realtimeSinceStartup + 0.1f;
            while (Time.realtimeSinceStartup < end)
            {
               yield return new WaitForEndOfFrame();
            }
         }
      }
		fetchingAndDownloading = false;
	}

   private IEnumerator UpdateProgressRoutine()
   {
      // Only one copy may run; the flag is never cleared, so later runs of FetchAndLoadAll do not
      // restart it.
      if (updateProgressRunning)
      {
         DebugEx.LogError("UpdateProgressRoutine already running");
         yield break;
      }
      updateProgressRunning = true;
      bool everythingLoaded = false;
      while (!everythingLoaded)
      {
         // Recalculates every 0.01 seconds with the loading screen, every second when background
         // loading is allowed, and every 5 seconds otherwise.
         float refreshFrequency = LoadingScreen.IsShown ? 0.01f : BackgroundLoading ? 1f : 5f;
         if (Time.realtimeSinceStartup - lastUpdateProgressTime < refreshFrequency)
         {
            yield return new WaitForEndOfFrame();
         }
         else
         {
            lastUpdateProgressTime = Time.realtimeSinceStartup;
            ProgressInfo pi = new ProgressInfo();
            pi.downloadingResources = 0;
            pi.requiredBytes = 0;
            pi.loadedBytes = 0;
            pi.cachedBytes = 0;
            pi.progress = 0;
            // The routine ends after the pass that finds the list fetched and the queue empty.
            everythingLoaded = !fetching && assetList != null && queuedResources.Count == 0;
            ResourceUsageFlags newLoadedFlags = new ResourceUsageFlags(false);
            // All flags start as loaded once the list exists; each unfinished downloadable
            // resource then removes its own usage flags.
            newLoadedFlags.SetAll(!fetching && assetList != null);

            bool requiredResourcesFlagsIsEmpty = requiredResourcesFlags.IsEmpty;
            int startedCount = 0;

            foreach (KeyValuePair<string, ResourceInfo> kv in resources)
            {
               ResourceInfo ri = kv.Value;
               if (Game.IsEditor)
               {
                  if (HasIncludedPrefabs && GetIncludedPrefab(ri.Name) == null)
                  {
                     continue;
                  }
               }

               if (GetIncludedPrefab(ri.Name) == null && !ri.IsDone && ri.CanBeDownloaded)
               {
                  newLoadedFlags.RemoveFlags(ri.AssetInfo.usageFlags);
                  // Required flags turn into download permissions here; startedCount counts only
                  // resources that were not enabled before.
                  if (!requiredResourcesFlagsIsEmpty && requiredResourcesFlags.ContainsAny(ri.AssetInfo.usageFlags))
                  {
                     if (ri.StartDownload("Required"))
                     {
                        startedCount++;
                     }
                  }
               }

               // Bytes are summed over enabled, ungrouped, downloadable resources. A cached
               // resource adds its full size to cachedBytes; otherwise, with caching on, only its
               // current progress.
               if (!ri.IncludedInGroup && ri.CanBeDownloaded && ri.DownloadEnabled)
               {

                  pi.requiredBytes += ri.AssetInfo.size;
                  pi.loadedBytes += ri.ProgressSize;
                  if (ri.IsCached)
                  {
                     pi.cachedBytes += ri.AssetInfo.size;
                  }
                  else if (useCaching)
                  {
                     pi.cachedBytes += ri.ProgressSize;
                  }
                  pi.downloadingResources++;
               }
               
               // The pass yields mid-walk after 0.01 seconds of work, so one snapshot can span
               // several frames.
               if(Time.realtimeSinceStartup - lastUpdateProgressTime > 0.01f)
               {
                  yield return new WaitForEndOfFrame(); // Another hacky performance optimization
                  lastUpdateProgressTime = Time.realtimeSinceStartup;
               }
            }

            if (startedCount > 0)
            {
               DebugEx.LogWarning("Started Downloads: " + startedCount + " Flags: " + requiredResourcesFlags);
               DebugEx.Log("GameState: " + Game.GameState);
            }

            if (invalidateProgressRoutine)
            {
               pi.progress = 0;
               invalidateProgressRoutine = false;
            }
            else
            {
               // Example: requiredBytes 4000 and loadedBytes 1000 give 0.25; with nothing required
               // the progress is 0.
               pi.progress = pi.requiredBytes < 1 ? 0f : (float) pi.loadedBytes/(float) pi.requiredBytes;
            }
            progressInfo = pi;
            loadedFlags = newLoadedFlags;
         }
      }
   }

   /// <summary>
   /// Sorts enabled resources ahead of the rest, then higher priority first, then by name with
   /// string.CompareTo. Example: an enabled entry at 10 comes before a disabled one at 120.
   /// </summary>
   private int ResourceInfoComparison(ResourceInfo ri1, ResourceInfo ri2)
   {
      if (!ri1.DownloadEnabled && ri2.DownloadEnabled)
      {
         return 1;
      }
      if (ri1.DownloadEnabled && !ri2.DownloadEnabled)
      {
         return -1;
      }
      if (ri1.priority < ri2.priority)
      {
         return 1;
      }
      if (ri1.priority > ri2.priority)
      {
         return -1;
      }
      return ri1.Name.CompareTo(ri2.Name);
   }

   private bool wasMinimized = false;
   private bool wasIngameResourcesLoaded = false;

   void Update()
	{
      bool isMinimized = IsMinimized;
      if (isMinimized != wasMinimized)
      {
         DebugEx.Log("IsMinimized: " + isMinimized + " at: " + Time.realtimeSinceStartup);
      }
      wasMinimized = isMinimized;
      // Raises the delayed event once its time has passed and resets the timer, so the next load
      // schedules a new one.
      if (timeToInvokeDelayedResourceLoaded != 0f && Time.realtimeSinceStartup > timeToInvokeDelayedResourceLoaded)
      {
         timeToInvokeDelayedResourceLoaded = 0f;
         if (DelayedResourceLoaded != null) DelayedResourceLoaded();
      }
      bool ingameResourcesLoaded = AreResourcesLoaded(Exportable.INGAME);
      // Raised only on the change from not loaded to loaded, not on every frame while loaded.
      if (ingameResourcesLoaded && !wasIngameResourcesLoaded)
      {
         if (IngameResourcesLoaded != null)
         {
            DebugEx.Log("Invoking IngameResourcesLoaded");
            IngameResourcesLoaded();
         }
      }

      wasIngameResourcesLoaded = ingameResourcesLoaded;

      // Opens a new 0.04-second decompression window each frame for the queue in Load.
      lastDecompressTime = 0;

      if (invalidCount > 0)
      {
         if (flagAsCheaterTime == 0)
         {
            // The first frame after invalid content picks a random delay of 10 to 60 seconds;
            // flagging happens once after that.
            flagAsCheaterTime = Time.realtimeSinceStartup + UnityEngine.Random.Range(10f, 60f);
         }
         else if (Time.realtimeSinceStartup > flagAsCheaterTime && !flaggedAsCheater)
         {
            User.FlagLocalPlayerAsCheater("t:" + Game.Version);
            flaggedAsCheater = true;
         }
      }
	}

	void OnGUI()
   {
      // Debug panel drawn only on the Windows editor platform and only when showGUI is set.
      if (Application.platform != RuntimePlatform.WindowsEditor) return;

      if (!showGUI) return;

      GUILayout.BeginArea(new Rect(Screen.width * 0f, Screen.height * 0f, Screen.width * 1f, Screen.height * 0.90f));

      GUILayout.BeginHorizontal();
		GUILayout.FlexibleSpace();
		
      GUILayout.BeginVertical();
      GUILayout.FlexibleSpace();

      GUILayoutOption[] wLayout = new GUILayoutOption[] { GUILayout.MinWidth(150f), GUILayout.MaxWidth(150f) };
      GUILayoutOption[] bLayout = new GUILayoutOption[] { GUILayout.MinWidth(100f), GUILayout.MaxWidth(100f) };
      GUILayoutOption[] wbLayout = new GUILayoutOption[] { GUILayout.MinWidth(200f), GUILayout.MaxWidth(200f) };

      scrollPosition = GUILayout.BeginScrollView(scrollPosition, false, true);

	   GUILayout.BeginVertical();
	   foreach (KeyValuePair<string, ResourceInfo> kv in resources)
		{
			ResourceInfo ri = kv.Value;

		   GUILayout.BeginHorizontal();
		   GUILayout.Label(ri.Name, wLayout);
		   if (ri.MainAsset != null)
		   {
		      // The button instantiates the loaded main asset into the scene.
		      if (GUILayout.Button(ri.MainAsset.name, wbLayout))
		      {
		         UnityEngine.Object go = GameObject.Instantiate(ri.MainAsset) as UnityEngine.Object;
		         DebugEx.Log("Instantiated: " + go.name);
		      }
		   }
			if(ri.IsDone)
			{
				if (GUILayout.Button("Unload", bLayout))
				{
					ri.Unload();
				}
				if (ri.IsOnline && GUILayout.Button("Save Local", bLayout))
				{
					ri.SaveLocal();
				}
			}
			else if(ri.Progress >= 0 && ! ri.IsDone)
			{
				GUILayout.Label("" + (int) (ri.Progress * 100) + "%");
			}
			else
			{
				if (GUILayout.Button("Load Online", bLayout))
				{
					StartCoroutine(ri.Load(true));
				}
				if (GUILayout.Button("Load Local", bLayout))
				{
					StartCoroutine(ri.Load(false));
				}
			}
			// Marked when the asset list hash differs from the local hash.
			if (ri.OnlineHash != null && ri.OnlineHash != ri.LocalHash)
			{
				GUILayout.Label("Needs update", bLayout);
			}
		   GUILayout.EndHorizontal();
		}
	   GUILayout.EndVertical();
	   GUI.EndScrollView();

	   GUILayout.FlexibleSpace();
	   GUILayout.EndVertical();

		GUILayout.FlexibleSpace();

		GUILayout.EndHorizontal();

		GUILayout.EndArea();

		GUILayout.BeginArea(new Rect(Screen.width * 0f, Screen.height * 0.9f, Screen.width * .9f, Screen.height * 0.10f));

		GUILayout.BeginVertical();

		GUILayout.FlexibleSpace();

		GUILayout.BeginHorizontal();

      GUILayout.FlexibleSpace();
      if (GUILayout.Button("Fetch online"))
		{
         StartCoroutine(FetchResources(true));
      }
		if (GUILayout.Button("Fetch local"))
		{
         StartCoroutine(FetchResources(false));
      }
      if (GUILayout.Button("Fetch And Load All"))
		{
			FetchAndLoadAll();
		}
		if (GUILayout.Button("Clear"))
		{
			Clear();
		}
		if (needsUpdate)
		{
			if (GUILayout.Button("Update Local Resources"))
			{
				StartCoroutine(UpdateLocalResources());
			}
		}
		GUILayout.FlexibleSpace();
		GUILayout.EndHorizontal();

		GUILayout.FlexibleSpace();

		GUILayout.EndVertical();

		GUILayout.EndArea();
	}
   /// <summary>
   /// Returns null before Awake or when no runtime prefab has that name.
   /// </summary>
   private static GameObject GetRuntimePrefab(string resourceName)
   {
      if (instance == null)
      {
         DebugEx.LogError("AtmoResources was not awakened yet. Trying to GetRuntimePrefab: " + resourceName);
         return null;
      }
      if (!instance.runtimePrefabs.ContainsKey(resourceName))
      {
         return null;
      }
      return instance.runtimePrefabs[resourceName];
   }
}
