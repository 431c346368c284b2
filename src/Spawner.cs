/*
 * Enemy spawning for map props: a Spawner keeps a stack of pending BPInstance entries and, off the
 * client side, instantiates one over the network each time its trigger is on and the spawn
 * interval has passed, snapping it above the floor along gravity. Spawned objects carrying a
 * Spawnable point back to their owner. When their activator turns off and they are resting, they
 * hand themselves back through ReturnToList, which pushes a captured BPInstance onto the bottom of
 * the stack, and then destroy themselves. Destruction reports through SpawnDestroyed, whose
 * timestamp drives the optional respawn that refills the stack from spawneableList once nothing is
 * pending or alive.
 */
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

[AddComponentMenu("Atmo/Spawnable")]
public class Spawnable : MonoBehaviour
{
	[HideInInspector]
	public Spawner owner = null;
	/// <summary>
	/// Set from OnInstantiate; only the instance where this is true decides to return itself to the
	/// spawner.
	/// </summary>
	private bool isMine = false;
	private bool returnedToSpawner = false;
	public bool returnToSpawner = true;
	private Activator activator;
	private Rigidbody rb = null;
	private CharacterBehaviour cb;
	
	public bool ReturnedToSpawner
	{
		get { return returnedToSpawner; }
	}
	
	void Awake()
	{
		cb = GetComponent<CharacterBehaviour>();
		rb = rigidbody;
	}

	void OnInstantiate(bool mine)
	{
		isMine = mine;
	}
	
	void Start()
	{
		// Only objects that may return get an activator.
		if(returnToSpawner) activator = Activator.Add(gameObject);
	}
	
	void Update ()
	{
		if(isMine && returnToSpawner && activator && !activator.On && owner)
		{
			// Objects with no rigidbody, not under gravity or with no CharacterBehaviour return at
			// once; a gravity-driven character returns only when on the floor or possibly stuck,
			// so a falling one is kept until it lands.
			if(rb==null || !Gravitable.UsesGravity(rb.gameObject) || cb==null || cb.IsOnFloor || cb.MayBeStuck)
			{
				// Set before destroying so PreDestroy can tell a return apart from any other
				// destruction.
				returnedToSpawner = true;
				
				GameObject go = gameObject;
				// Handed back before the destroy, so ReturnToList builds its BPInstance from the
				// live object.
				owner.ReturnToList(go);
				Net.Destroy(go);
			}
		}
	}
	
	void PreDestroy()
	{
		if(returnedToSpawner) DestroyedEffect.Ignore(gameObject);
	}
	
	void OnDestroyEx()
	{
		// Also runs for returned objects; the list removal then finds nothing, but lastDestroyTime
		// is still updated.
		if(owner) owner.SpawnDestroyed(gameObject);
	}
}

[AddComponentMenu("Atmo/Spawner")]
public class Spawner : BaseProp, VisibilityHandler
{
   

    /// <summary>
    /// Totals from GetCount; enemies includes bosses.
    /// </summary>
    public struct CountResult
    {
        public int enemies;
        public int bosses;
    }

   

    [Hint("Respawn Time", "How many seconds until the spawn list is reset. 0 means no respawn.", "0:120:1")]
    public float respawnTime = 0.0f;
    /// <summary>
    /// Compared with Time.time in Update; Restore sets it to negative infinity so the first spawn
    /// is not delayed.
    /// </summary>
    private float lastSpawnTime = 0.0f;
    /// <summary>
    /// Map.WorldTime of the last SpawnDestroyed call; the respawn delay counts from it.
    /// </summary>
    private float lastDestroyTime = 0.0f;

    [Hint("Spawn Frequency", "How many seconds between consecutive spawns.", "1:30:1")]
    public float spawnFrequency = 5.0f;

    [HintTitled("Spawn List", "Enemy spawn list.")]
    public List<BPInstance> spawneableList = new List<BPInstance>();

    /// <summary>
    /// Pending entries used as a stack: spawns take the last element, while refills and returns
    /// insert at index 0.
    /// </summary>
    private List<BPInstance> spawnList = new List<BPInstance>();
    /// <summary>
    /// Live objects spawned from here; only ones with a collider are added.
    /// </summary>
    private List<GameObject> spawnedList = new List<GameObject>();

    [HintTitled("Spawn Trigger", "This triggers an enemy spawn.")]
    [DefaultCondition("always")]
    public Trigger spawnTrigger = new Trigger();

    public string defaultSpawn;

    private GameObject particlesInstance;

    [Condition("Always", "Always")]
    [HideInInspector]
    [Protected]
    public bool always = true;

    /// <summary>
    /// Recomputed every server-side Update: true once spawnFrequency seconds have passed and, when
    /// there is an activator, it is on.
    /// </summary>
    [HideInInspector] public bool spawnTimedCondition = false;
    
    /// <summary>
    /// Set at the end of Update when nothing is pending and nothing spawned is alive; Restore
    /// clears it.
    /// </summary>
    [Condition("All Enemies Defeated", "Has all enemies from this spawner been defeated?")]
    [HideInInspector]
    public bool allDefeated = false;
    
    private Activator activator;
    
    public bool CanBeVisible()
    {
        return Rulebook.CanShowGizmos();
    }

    public bool IsReady()
    {
        // ANDs CheckReady over every non-null entry; an empty list gives true.
        bool ret = true;
        foreach(BPInstance bp in spawneableList)
        {
            if(bp!=null) ret &= bp.CheckReady();
        }
        
        return ret;
    }
    
    public bool CanRespawn
    {
        get { return respawnTime > 0; }   
    }

    private static string[] resourceList = null;
    public static string[] GetResourceList()
    {
        // Built once and cached; later calls return the same array.
        if (resourceList == null)
        {
            string[] originalResources = AtmoResources.GetResourcesNames();

            List<string> resources = new List<string>();

            foreach (string resName in originalResources)
            {
                GameObject go = AtmoResources.Get(resName);
                if (go)
                {
                    // Keeps only resources whose prefab has a Spawner and a visible MapItem, then
                    // sorts with Design.ResourceComparison.
                    if (go.GetComponent<Spawner>() == null) continue;
                    MapItem mi = go.GetComponent<MapItem>();
                    if (mi == null || !mi.Visible) continue;

                    resources.Add(go.name);
                }
            }

            resourceList = resources.ToArray();
            System.Array.Sort(resourceList, Design.ResourceComparison);
        }

        return resourceList;
    }

    protected override void Awake()
    {
        base.Awake();

        Net.RegisterClip(Sounds.Ingame.sfx.spawner);

        // Created here so Update can switch it on and off by whether spawns are pending.
        activator = Activator.Add(gameObject, false, 1.5f);
        
        GameObject pSpawner = AtmoResources.Get("p_spawner");
        if (pSpawner)
        {
            particlesInstance = (GameObject)Object.Instantiate(pSpawner, transform.position, transform.rotation);
            particlesInstance.transform.parent = transform;
            particlesInstance.transform.position += particlesInstance.transform.up * Map.CellSize * 0.5f;
        }

        BPInstance defaultInstance = new BPInstance(defaultSpawn);

        // The default spawn is appended to the editable list, so Restore and each respawn include
        // it, and it is taken last.
        spawneableList.Add(defaultInstance);

    }

    public override void OnInstantiate(bool mine)
    {
        base.OnInstantiate(mine);

        Rulebook.RegisterSpawner(gameObject, this);
    }

    void Start()
    {
        Restore();

        IsReady();

        MapItem mi = MapItem.FindInParents(gameObject);
        // Outside a placed map item the component is disabled, so Update never spawns.
        if (mi == null || !mi.IsInMap) enabled = false;
    }

    public void Restore()
    {
        spawnedList.Clear();

        spawnList.Clear();
        foreach (BPInstance bp in spawneableList)
        {
            // Inserting each at index 0 reverses the order: spawneableList [A, B, C] gives
            // spawnList [C, B, A], and A, taken from the end, spawns first. Entries whose prefab
            // is not allowed in the current game mode are skipped.
            if (bp != null && SpawnAllowed(bp.Prefab)) spawnList.Insert(0, bp);
        }
        lastSpawnTime = float.NegativeInfinity;

        allDefeated = false;
    }

    public CountResult GetCount()
    {
        CountResult count;
        count.bosses = 0;
        count.enemies = 0;

        foreach (BPInstance bp in spawnList)
        {
            // Pending entries count only when their properties include an isBoss field; entries
            // without one are not counted at all.
            FieldValue[] fbs = bp.GetProperties(false);
            foreach (FieldValue fb in fbs)
            {
                if (fb != null && fb.memberInfo != null && fb.memberInfo.Name == "isBoss")
                {
                    bool isBoss = (bool)fb.value;
                    if (isBoss) ++count.bosses;
                    ++count.enemies;
                    break;
                }
            }
        }

        foreach (GameObject go in spawnedList)
        {
            if (go != null)
            {
                // Live objects count when they have an Enemy anywhere below them, using that
                // component's isBoss.
                Enemy en = go.GetComponentInChildren<Enemy>();
                if (en)
                {
                    ++count.enemies;
                    if (en.isBoss) ++count.bosses;
                }
            }
        }

        return count;
    }

    private void Log(string text)
    {
        if (DebugEx.SpawnerLog) DebugEx.Log(gameObject, text);
    }

    void Update()
    {
        if (DebugEx.SpawnerLog) DebugEx.Log(gameObject, "Spawner", 2f);

        // Spawning and list bookkeeping run only off the client side and never while the map is
        // busy.
        if (NetworkEx.isClient) return;
        if (Map.IsBusy) return;

        Log("spawnList.Count: " + spawnList.Count);
      
        spawnTimedCondition = (Time.time - lastSpawnTime > spawnFrequency);
        if (activator)
        {
            // The activator is only enabled while entries are pending.
            activator.enabled = spawnList.Count > 0;
            Log("activator: " + activator.enabled);
            spawnTimedCondition &= activator.On;
            
        }


        Log("condition: " + spawnTimedCondition);



        int spawnCount = spawnList.Count;

        if (spawnCount == 0)
        {
            // Respawn needs an empty stack, no live spawns, respawnTime above zero and that many
            // seconds of world time since the last destruction; with respawnTime 10 and a
            // destruction at 40, the refill happens after 50.
            if (spawnedList.Count == 0 && CanRespawn && Map.WorldTime > lastDestroyTime + respawnTime)
            {
                foreach (BPInstance bp in spawneableList)
                {
                    if (bp != null && SpawnAllowed(bp.Prefab)) spawnList.Insert(0, bp);
                }
            }
        }
        else if (spawnTrigger.On && spawnTimedCondition)
        {
            // Stamped before the resource is checked, so a failed attempt also waits
            // spawnFrequency seconds before retrying.
            lastSpawnTime = Time.time;

            BPInstance instance = spawnList[spawnCount - 1];

            string resourceName = instance.Name;

            // While the resource is not available yet, the entry stays on the stack for a later
            // attempt.
            GameObject go = AtmoResources.Get(resourceName, 30, "Spawner");
            if (go)
            {
                bool allowed = SpawnAllowed(go);
                // A disallowed or unnamed entry is also left on the stack.
                if (resourceName != string.Empty && allowed)
                {

                    spawnList.RemoveAt(spawnCount - 1);

                    Vector3 position = transform.position + transform.up * 1;
  
                    GameObject spawnedSelf = Net.Instantiate(resourceName, position, transform.rotation);
                    if (spawnedSelf)
                    {
                        SpawnedEffect();

                        if (spawnedSelf.collider)
                        {
                            // Centres the collider bounds on the spawn point, whatever the
                            // prefab's pivot.
                            spawnedSelf.transform.position += position - spawnedSelf.collider.bounds.center;
                            Vector3 gravityDir = Physics.gravity.normalized;
                            // Half the bounds along gravity plus 0.1: with half-extent 0.5,
                            // maxDist is 0.6, and a floor hit at 0.4 moves the object 0.2 against
                            // gravity, leaving its bottom 0.1 above the floor.
                            float maxDist = Mathf.Abs(Vector3.Dot(spawnedSelf.collider.bounds.extents, gravityDir)) + 0.1f;
                            RaycastHit hit;
                            if (Physics.Raycast(position, gravityDir, out hit, maxDist))
                            {
                                spawnedSelf.transform.position -= gravityDir * (maxDist - hit.distance);
                            }

                            Spawnable s = spawnedSelf.GetComponent<Spawnable>();
                            // Links the Spawnable back here so it can later return itself or
                            // report its destruction.
                            if (s) s.owner = this;

                            spawnedList.Add(spawnedSelf);
                        }

                        // Applies the entry to the new object whether or not it had a collider.
                        instance.Apply(spawnedSelf);
                    }
                    else
                    {
                        DebugEx.LogWarning("Spawner was not able to instantiate: " + resourceName);
                    }
                }
            }
            else
            {
                DebugEx.Log("Waiting for resource to spawn: " + resourceName);
            }
        }

        allDefeated = (spawnedList.Count == 0 && spawnList.Count == 0);

    }

    public void SpawnedEffect()
    {
        AudioClip clip = Sounds.Ingame.sfx.spawner;
        if (clip)
        {
            // Plays through the first AudioSource found in the parents, locally only.
            AudioSource aSource = (AudioSource)gameObject.FindInParents(typeof(AudioSource));
            if (aSource) Net.PlaySoundLocal(aSource, clip);
        }
    }

    public static bool SpawnAllowed(GameObject prefab)
    {
        if (prefab == null) return false;

        // Inactive children count too, because includeInactive is true.
        bool isFlagTeam = prefab.GetComponentsInChildren(typeof(FlagTeam), true).Length > 0;
        bool isEnemy = prefab.GetComponentsInChildren(typeof(Enemy), true).Length > 0;

        if (isEnemy && !Rulebook.GameModeSpawnsEnemies) return false;

        // Flag-team prefabs are allowed in CTF and AtmoBall, and in Test mode only with
        // Game.DevMode.
        if (isFlagTeam && Rulebook.GameMode != GameMode.CTF && Rulebook.GameMode != GameMode.AtmoBall)
        {
            if (Rulebook.GameMode != GameMode.Test || !Game.DevMode) return false;
        }

        return true;
    }

    public static bool SpawnAllowed(string resourceName)
    {
        GameObject go = AtmoResources.Get(resourceName);
        if (go) return SpawnAllowed(go);
        return false;
    }

    public void SpawnDestroyed(GameObject go)
    {
        // Stamping lastDestroyTime here restarts the respawn countdown, returned objects included.
        spawnedList.Remove(go);
        lastDestroyTime = Map.WorldTime;
    }

    public void ReturnToList(GameObject go)
    {
        // Objects not in spawnedList are refused with a warning.
        if (!spawnedList.Contains(go))
        {
            DebugEx.LogWarning("Cannot return to list an object that was not spawned from this spawner: " + go.name, this);
            return;
        }

        spawnedList.Remove(go);

        Component[] hits = go.GetComponentsInChildren(typeof(Hitable), true);
        foreach (Hitable hit in hits)
        {
            // Hitpoints are saved before the BPInstance is built from the object, so whatever
            // SaveHitpoints stores is present when it is captured.
            hit.SaveHitpoints();
        }

        BPInstance bpInstance = new BPInstance(go);

        // Index 0 is the bottom of the stack: a returned object spawns again only after every
        // entry already pending.
        spawnList.Insert(0, bpInstance);
    }

    void OnDestroyEx()
    {
        DestroySpawnedObjects();
    }

    public void DestroySpawnedObjects()
    {
        // Iterates a copy so the loop stays valid if destroying an object leads back into
        // SpawnDestroyed and changes spawnedList.
        List<GameObject> copy = new List<GameObject>();
        copy.AddRange(spawnedList);

        foreach (GameObject go in copy)
        {
            spawnedList.Remove(go);
            Net.Destroy(go);
        }

        // With pending entries cleared too, nothing spawns until Restore or a respawn refills the
        // stack.
        spawnList.Clear();
    }

}
