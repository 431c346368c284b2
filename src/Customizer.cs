/*
 * Manages the items worn by a character, each of which is a prefab instantiated as a direct child
 * of this object and looked up by its child name. Resource names come in through SetResources,
 * EquipQueued or Equip; names whose prefab is not loaded yet wait in a queue that Update retries
 * every frame. Any change sets needsRefresh. Refresh then removes unowned, duplicate-gender,
 * mismatched and physically conflicting items and re-adds default items until nothing changes. It
 * then rebuilds the cached component references (weapon, shield, bone root, hat, tuner and others)
 * and notifies listeners. OnSerializeNetworkViewEx sends the sorted resource list with per-item
 * payloads from the owner, and remote copies rebuild from it; LateUpdate keeps the bone root at
 * the right height.
 */
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Reflection;
using UnityEngine;


/// @ingroup GameCore
/// Handles character customization. It instantiates, deletes items and refresh the character.\n
/// Important fields are: maleDefaultItems, femaleDefaultItems (default items), startingResources (character configuration)\n
/// Important functions: Equip, Unequip, EquipQueued, CanEquip, RequestRefresh, Refresh
public class Customizer : BaseProp
{   
    /// <summary>
    /// Set on the first Update so that ApplyStartingResources runs once, after Awake has cached the
    /// CharacterBehaviour and capsule it depends on.
    /// </summary>
    private bool startingResourcesApplied = false;
    
    /// The character configuration
    [HintTitled("Items", "The character configuration")]
    public string startingResources = string.Empty;
    /// <summary>
    /// Resource names waiting to be instantiated. SetResources and EquipQueued fill it, and
    /// EquipQueuedResources drains it each Update; a name leaves the list only when its prefab was
    /// found and equipped, or when it is blank.
    /// </summary>
    private List<string> resourcesToEquip = new List<string>();
    
    /// <summary>
    /// Used by TryToEquipDefaultItems when the main gender item is male, and also when no gender
    /// can be determined; each entry still has to pass CanEquip, so entries whose slots are already
    /// taken are skipped.
    /// </summary>
    public string[] maleDefaultItems = new string[] {"ci_gender_male", "ci_skin_b_02", "ci_hair_m_01_brown", "ci_face_eyebrows_1", "ci_face_eyes_18", "ci_face_mouth_1", "ci_raider_shirt_m_atmosphir", "ci_adventure_shorts_m_blue", "ci_adventure_boots_m_brown"};
    /// <summary>
    /// Used by TryToEquipDefaultItems only when the main gender item's GenderFilter reports female.
    /// </summary>
    public string[] femaleDefaultItems = new string[] {"ci_gender_female", "ci_skin_b_05", "ci_hair_f_7_black", "ci_face_eyebrows_1", "ci_face_eyes_23", "ci_face_mouth_1", "ci_adventure_shirt_f_atmosphir", "ci_adventure_shorts_f_camel", "ci_adventure_boots_f_brown"};
    
    /// Random avatars for non logged players. This way we can track users without asking login.
    public static string[][] guestPresetAvatars = new string[][] {
		new string[] {"ci_gender_male","ci_skin_b_07","ci_hair_m_01_blue","ci_face_eyebrows_6","ci_face_eyes_4","ci_face_mouth_5","ci_raider_shirt_m_atmosphir","ci_adventure_shorts_m_blue","ci_adventure_boots_m_brown"},
        new string[] {"ci_gender_male","ci_skin_b_05","ci_hair_m_06_black","ci_face_eyebrows_15","ci_face_eyes_20","ci_face_mouth_7","ci_raider_shirt_m_atmosphir","ci_adventure_shorts_m_blue","ci_adventure_boots_m_brown"},                                 
        new string[] {"ci_gender_male","ci_skin_b_02","ci_hair_m_01_brown","ci_face_eyebrows_1","ci_face_eyes_18","ci_face_mouth_1","ci_raider_shirt_m_atmosphir","ci_adventure_shorts_m_blue","ci_adventure_boots_m_brown"},   
		new string[] {"ci_gender_female","ci_skin_b_05","ci_hair_f_7_black","ci_face_eyebrows_1","ci_face_eyes_23","ci_face_mouth_1","ci_adventure_shirt_f_atmosphir","ci_adventure_shorts_f_camel","ci_adventure_boots_f_brown"},
		new string[] {"ci_gender_female","ci_skin_b_08","ci_hair_f_7_pink2","ci_face_eyebrows_8","ci_face_eyes_3","ci_face_mouth_7","ci_adventure_shirt_f_atmosphir","ci_adventure_shorts_f_camel","ci_adventure_boots_f_brown"},                                
		new string[] {"ci_gender_female","ci_skin_b_03","ci_hair_f_1_yellow","ci_face_eyebrows_17","ci_face_eyes_15","ci_face_mouth_10","ci_adventure_shirt_f_atmosphir","ci_adventure_shorts_f_camel","ci_adventure_boots_f_brown"}
	};
    
    /// <summary>
    /// Static, so every Customizer shares the same cached guest avatar string until a caller asks
    /// for a shuffle.
    /// </summary>
    private static string guestItemsCache = null; // for debug purposes    
    /// <summary>
    /// Same as the two-argument overload with ignore = false, so entries starting with "ci_w_" are
    /// kept.
    /// </summary>
    public static string GetGuestItems(bool suffle)
    {
        return GetGuestItems(suffle, false);
    }
    
    /// <summary>
    /// Returns one preset joined with '#', with a trailing separator, for example three items give
    /// "a#b#c#". The result is cached after the first call, and shuffle = true discards the cache
    /// so a new preset is drawn.
    /// </summary>
    public static string GetGuestItems(bool suffle, bool ignore)
    {       
        if (suffle)
        {
            guestItemsCache = null;
        }
        if (string.IsNullOrEmpty(guestItemsCache))
        {
            StringBuilder builder = new StringBuilder();
            // Random.Range with int arguments excludes the upper bound, so any index from 0 to
            // Length - 1 can be picked, one per row of guestPresetAvatars.
            string[] items = guestPresetAvatars[Random.Range(0, guestPresetAvatars.Length)];
            foreach(string item in items)
            {
                if (ignore && item.StartsWith("ci_w_"))
                {
                    continue;
                }
                // Every item gets a trailing '#', so splitting the result with SetResources yields
                // one extra empty name; EquipQueuedResources drops blank names.
                builder.Append(item + '#');
            }
            guestItemsCache = builder.ToString();
        }
        return guestItemsCache;
    }
    
    /// Equip the main gender character and the default items     
    public void ApplyStartingResources()
	{
		// With an empty configuration nothing is queued, but a refresh is still requested so
		// Refresh can fill the character with the default items.
		if (startingResources != string.Empty)
		{
			SetResources(startingResources);
		}					
		RequestRefresh();
	}
    
    /// <summary>
    /// Stores the current look in the same '#'-separated form that ApplyStartingResources feeds
    /// back through SetResources; hidden items are left out because includeHidden is false.
    /// </summary>
    public void SaveStartingResources()
    {
        DebugEx.LogWarning("SaveStartingResources");
		startingResources = GetResources(false);
    }

    /// Indicate this instance will be used for a screenshot. It's a global value.
    public static bool TakingScreenshot
    {
        // True while the shared countdown is non-zero; the countdown is global, so every
        // Customizer sees the same value.
        get { return takingScreenshotFramesLeft != 0; }
        // Setting true restarts the countdown at 4, which StaticUpdate lowers by one per call;
        // setting false does nothing and the flag simply expires.
        set { if (value) takingScreenshotFramesLeft = 4; }
    }
    /// <summary>
    /// Frames left for the screenshot mode; StaticUpdate clamps it at 0.
    /// </summary>
    public static int takingScreenshotFramesLeft = 0;    
    
    /// <summary>
    /// Written directly by OnSerializeNetworkViewEx on remote copies and through the property on
    /// the owning instance; Refresh recomputes it there from each item's Owned flag.
    /// </summary>
    bool ownsEquippedItems = false;
    /// Indicates if the items equipped are owned by this customizer
    public bool OwnsEquippedItems
    {
        get { return ownsEquippedItems; }
        // Only the instance that Net.IsMine reports as local may change the value; on any other
        // instance the assignment is ignored apart from a warning.
        set { if (Net.IsMine(gameObject)) ownsEquippedItems = value; else DebugEx.LogWarning("Trying to set ownsEquippedItems of a customizer that is not mine", this); }
    }
    
    //----------------
    // REFRESH
    //----------------
    
    bool needsRefresh = false;
    /// <summary>
    /// This reference and the ones below are cleared and rebuilt from the equipped children at the
    /// end of every Refresh, so they reflect the last refresh and not items equipped since.
    /// </summary>
    Shield currentShield = null;
    bool isFlagEquipped = false;
    Hat hat = null;
    Hair hair = null;
    HairFilter hairFilter = null;
    FeetHeight feet = null;
    PantsFilter pants = null;
    ArmsFilter arms = null;
    CharacterSounds characterSounds = null;
    Weapon currentWeapon = null;
    BaseAnimationTag baseTag = BaseAnimationTag.none;
    CharTuner charTuner = null;
    /// <summary>
    /// These four defaults are overwritten in Awake with the real CharacterBehaviour and capsule
    /// values, which Refresh restores whenever no CharTuner is equipped.
    /// </summary>
    float cbOriginalHangRayHeight = 0.3f;
    float cbOriginalClimbUpTime = 0.5f;
    float cbOriginalClimbDownTime = 0.32f;
    float capsuleOriginalHeight = 2f;
    Vector3 capsuleOriginalCenter = Vector3.zero;
    CapsuleCollider capsule;
    CharacterBehaviour cb;
    CharacterAnimationHandler cah;
    /// <summary>
    /// Together with wasTakingScreenshot, lets Update notice a change in screenshot mode or
    /// ownership since the previous frame.
    /// </summary>
    bool lastOwnsEquippedItems = false;
    bool wasTakingScreenshot = false;
    /// <summary>
    /// Time of the last missing-resource warning, used to log such warnings at most once every
    /// three seconds.
    /// </summary>
    float lastWarningTime;
    BoneRoot boneRootCache = null;
    CharItem mainCharItemCache = null;
    GenderFilter mainGenderFilterCache = null;
    /// <summary>
    /// Real time before which PlayCustomizedAnimation skips replaying the same generic animation.
    /// </summary>
    float nextCustomizedTime = 0;
    /// <summary>
    /// Largest FeetHeight.height among equipped items, recomputed by Refresh and added to the bone
    /// root height in LateUpdate while on the floor.
    /// </summary>
    float feetHeight = 0f;
    /// <summary>
    /// Set when the first network state is read; until then Refresh does nothing on an instance
    /// that is not the owner.
    /// </summary>
    bool onSerializeReceived = false;
    GameObject optimizedGO = null;
    SkinnedMeshRenderer optimizedSMR = null;
    /// <summary>
    /// Frame number up to which CurrentGranite still reports granite; see SetGraniteEffect.
    /// </summary>
    int graniteEffectEndFrame = 0;
    Granite granite = null;
    /// <summary>
    /// Frame in which IsBerserk was last set true, or 0 after it was set false.
    /// </summary>
    int berserkFrameSet = 0;
    
    /// <summary>
    /// Public values that Refresh overwrites from the equipped CharTuner, or resets to the values
    /// captured in Awake when there is none.
    /// </summary>
    public float jumpSpeedMultiplier = 1f;
    public float runSpeedMultiplier = 1f;
    float originalJumpSpeedMult = 1f;
    float originalRunSpeedMult = 1f;
    
    public bool IsShieldEquipped { get { return currentShield != null; } }
    public Shield CurrentShield { get { return currentShield; } }
    public bool IsFlagEquipped { get { return isFlagEquipped; } }
    public Hat Hat { get { return hat; } }    
    public Hair Hair { get { return hair; } }    
    public HairFilter HairFilter { get { return hairFilter; } }    
    public FeetHeight Feet { get { return feet; } }    
    public PantsFilter Pants { get { return pants; } }    
    public ArmsFilter Arms { get { return arms; } }    
    public CharacterSounds Sounds { get { return characterSounds; } }    
    public Weapon CurrentWeapon { get { return currentWeapon; } } 
    /// <summary>
    /// While IsBerserk is true this reports berserk, whatever the equipped BaseAnimationSetter
    /// chose.
    /// </summary>
    public BaseAnimationTag BaseAnimationTag { get { return IsBerserk ? BaseAnimationTag.berserk : baseTag; } }
    public CharTuner CharTuner { get { return charTuner; } } 
    
    /// <summary>
    /// Both the CharacterBehaviour and a CapsuleCollider on this object are read without null
    /// checks below, so the prefab must carry both. Their starting values become the fallback that
    /// Refresh restores.
    /// </summary>
    protected override void Awake() 
    {
        base.Awake();
        Net.EnsureObserverdByReliable(this);
        cb = GetComponent<CharacterBehaviour>();
        cah = GetComponent<CharacterAnimationHandler>();
        capsule = collider as CapsuleCollider;
        cbOriginalHangRayHeight = cb.hangRayHeight;
        cbOriginalClimbUpTime = cb.climbUpTime;
        cbOriginalClimbDownTime = cb.climbDownTime;
        capsuleOriginalHeight = capsule.height;
        capsuleOriginalCenter = capsule.center;        
        // Captured after the inspector values are applied, so a CharTuner-free refresh returns to
        // the prefab's configured multipliers.
        originalJumpSpeedMult = jumpSpeedMultiplier;
        originalRunSpeedMult = runSpeedMultiplier;
    }
    
    [ContextMenu("Request Refresh")]
    void EditorRequestRefresh() {
        RequestRefresh();
    }
    
    /// Search for an item equipped using a resource name.
    /// Eg.: IsEquipped("ci_mask01")
    /// Eg.: Customizer Char = Resources.Load("prefabs/customization/player") as Customizer;
///	Customizer instance = Instantiate(Char, Vector3.zero, Quaternion.identity) as Customizer;
///	instance.Equip("prefabs/customization/npc/ci_npc_mask_01");	
///	instance.Equip("prefabs/customization/clothes and bodyparts/ci_vest_red");
///	instance.Equip("prefabs/customization/clothes and bodyparts/ci_emptyskin");
///	instance.Refresh();
///	bool isEquiped = instance.IsEquipped("ci_npc_mask_01");
///	Debug.Log("Is equiped: " + isEquiped);
    public bool IsEquipped(string name) {
        // An item counts as equipped only if a direct child with that exact name exists and is
        // active. Remove deactivates an item before destroying it, so items being removed this
        // frame are already reported as not equipped.
        return GetEquipped(name) != null;                
    }
        
    /// @brief Get an item equipped instance using it's resource name
    /// Eg.: GameObject instance = GetEquipped(ci_mask01);
    public GameObject GetEquipped(string name) {
        // Equip names each instance after its prefab, so the resource name (the last path segment,
        // for example "ci_mask01") is the key here.
        Transform t = transform.Find(name);
        if (t != null && t.gameObject != null && t.gameObject.active) {
            return t.gameObject;
        }
        return null;
    }
    
    /// Search for an item equipped using a resource name.
    /// Eg.: IsEquipped("ci_mask01")
    /// Eg.: Customizer Char = Resources.Load("prefabs/customization/player") as Customizer;
///	Customizer instance = Instantiate(Char, Vector3.zero, Quaternion.identity) as Customizer;
///	instance.Equip("prefabs/customization/npc/ci_npc_mask_01");	
///	instance.Equip("prefabs/customization/clothes and bodyparts/ci_vest_red");
///	instance.Equip("prefabs/customization/clothes and bodyparts/ci_emptyskin");
///	instance.Refresh();
///	string[] checkXmen = {"ci_emptyskin", "ci_xmen_copa", "ci_xmen_neck", "ci_npc_mask_01"};
///	bool isEquiped = instance.IsEquipped(checkXmen, true);
///	Debug.Log("Is equiped: " + isEquiped);
    public bool IsEquipped(string[] names, bool all) {
        // With all = true the result is false as soon as any equipped CharItem other than face or
        // skin is missing from names, so it tests that the worn clothing is a subset of the list.
        // Listed names that are not worn do not matter. For example, wearing ci_vest_red, which is
        // not in checkXmen, gives false. With all = false, any single equipped name gives true.
        if (names == null) { return false; }
        
        if (all) {
            List<string> namesList = new List<string>();
            namesList.AddRange(names);
            
            foreach(Transform child in transform) {
                if (child == null || child.gameObject == null) continue;
                
                CharItem cItem = child.GetComponent<CharItem>();                
                if (cItem && !cItem.IsFaceOrSkin && !namesList.Contains(cItem.name)) {
                    return false;
                }
            }
            
            return true;
        }
        else {
            foreach(string n in names) {
                if (IsEquipped(n)) {
                    return true;
                }
            }
        }
        return false;
    }
    
    /// Marks that the character will be refreshed
    public void RequestRefresh() {
        // Only sets the flag; the work happens in the next Update or LateUpdate, so several
        // changes in one frame cost one Refresh.
        needsRefresh = true;
    }
    
    /// <summary>
    /// Order per frame: apply the starting look once, detect screenshot or ownership changes,
    /// instantiate queued items, then refresh, so items equipped this frame are resolved in the
    /// same frame.
    /// </summary>
    void Update() {        
        if (!startingResourcesApplied)
        {
            startingResourcesApplied = true;
            ApplyStartingResources();
        }
        // Refresh hides renderers when a screenshot is taken of a character whose items are not
        // all owned. A change therefore needs a refresh only when screenshot mode is on now or was
        // on last frame; an ownership change outside screenshots does nothing here.
        if (wasTakingScreenshot != TakingScreenshot || lastOwnsEquippedItems != OwnsEquippedItems) {
            if (wasTakingScreenshot || TakingScreenshot) {
                needsRefresh = true;
            }
        }
        wasTakingScreenshot = TakingScreenshot;
        lastOwnsEquippedItems = OwnsEquippedItems;
		EquipQueuedResources();
        if (needsRefresh) {
            Refresh();
        }
    }
    
    /// Sets the screenshot value back if one or more frames has passed from the last TakingScreenshot = true
    public static void StaticUpdate() {   
        // Decrements once per call and never goes below zero; after TakingScreenshot = true the
        // flag stays on for four calls.
        takingScreenshotFramesLeft = Mathf.Max(takingScreenshotFramesLeft - 1, 0);        
    }
    
    //queued resources
    void EquipQueuedResources()
    {
        // ignores in-game cc
        if (DebugEx.Instance != null && DebugEx.Instance.debugSkipCCRefresh)
            return;
        
        // Names are collected and removed after the loop because resourcesToEquip cannot be
        // modified while it is being enumerated.
        List<string> removeNames = new List<string>();
        bool showWarning = false;
        foreach (string name in resourcesToEquip)
        {
            // Blank names, such as the trailing empty entry produced by splitting "a#b#", are
            // dropped without any lookup.
            if (name.Trim() == string.Empty)
            {
                removeNames.Add(name);
                continue;
            }
            // A null result means the prefab is not available yet; the name stays queued and is
            // tried again on the next Update.
            GameObject go = AtmoResources.Get(name, 120, "EquipQueuedResources");
            if (go)
            {
                Equip(go);
                removeNames.Add(name);
            }
            else
            {
				// Feeds IsWaitingForResources, which stays true for one second after the latest
				// miss by any Customizer.
				lastWaitingForResourcesTime = Time.realtimeSinceStartup;
                // The three-second throttle is checked against the time of the last pass that
                // logged, and that time is updated only after the loop, so every missing name in
                // one pass is logged together.
                if (Time.realtimeSinceStartup - lastWarningTime > 3)
                {
                    DebugEx.LogWarning("Trying to equip an item that does not exist or was not loaded yet: " + name, this);
                    showWarning = true;
                }
            }
        }
        foreach (string removeName in removeNames)
        {
            resourcesToEquip.Remove(removeName);
        }
        if (showWarning)
            lastWarningTime = Time.realtimeSinceStartup;
    }
    
    /// <summary>
    /// Static, so it reports whether any Customizer failed to find a queued resource within the
    /// last second.
    /// </summary>
    public static bool IsWaitingForResources { get { return Time.realtimeSinceStartup < lastWaitingForResourcesTime + 1f; } }    
    //Instanciate a item from a GameObject
    public void Equip(GameObject prefab) {
        // Only prefabs with a CItem component may be instantiated; others are logged and ignored.
        if (!prefab.GetComponent<CItem>()) {
            DebugEx.LogError("Cannot equip a prefab without CItem: " + prefab.name, this);
            return;
        }
        // The instance is placed at this character's pose and renamed to the prefab name, without
        // the "(Clone)" suffix, so transform.Find lookups by resource name work.
        GameObject go = Instantiate(prefab) as GameObject;
        go.transform.position = transform.position;
        go.transform.rotation = transform.rotation;
        go.name = prefab.name;
        go.transform.parent = transform;
        // The prefab's own position is treated as an offset in the character's rotated frame. For
        // example, a prefab at (0, 0.5, 0) ends up 0.5 units along the character's up axis;
        // TransformDirection ignores scale.
        go.transform.position += transform.TransformDirection(prefab.transform.position);
        needsRefresh = true;
        
        CharItem charItem = go.GetComponent<CharItem>();
        // Marks the newest item so GetMainCharItem prefers it over an older main gender item;
        // Refresh clears the mark on every CharItem once it is done.
        if (charItem) charItem.HighPriority = true;
    }
    
    //The same of Equip(GameObject prefab), but receiveing the resource name.
    public void Equip(string resourceName) {
        // Unlike EquipQueued, the resource must already be available; if it is not, only a warning
        // is logged and nothing is queued for retry.
        var prefab = AtmoResources.Get(resourceName);        
        if (prefab) {
            Equip(prefab);        
        }else {
            DebugEx.LogWarning("Trying to equip a resource that does not exist or was not loaded yet: " + resourceName);
        }
    }
    
	public void EquipQueued(string resourceName)
	{
		// Duplicate names are ignored; the item is instantiated by the next EquipQueuedResources,
		// not immediately.
		if (!resourcesToEquip.Contains(resourceName))
		{
			resourcesToEquip.Add(resourceName);
		}
	}
	
    //The same of Equip(GameObject prefab), but receiveing the resource names.
    public void Equip(string[] resourceNames) {
        // Each name goes through Equip(string), so missing resources are skipped individually with
        // a warning.
        foreach (string name in resourceNames) {
            Equip(name);
        }        
    }
    
    /// <summary>
    /// Static cache of each prefab's CSlots components, including inactive ones, shared by all
    /// Customizers; entries are added on first use and never removed.
    /// </summary>
    static Dictionary<GameObject, Component[]> prefabToSlots = new Dictionary<GameObject, Component[]>();    
    /// <summary>
    /// Returns false if the prefab has no CharItem, if it does not match the current main gender
    /// item in the non-strict check, or if any active slot of an equipped item has a physic
    /// conflict with the prefab's slots. Visibility conflicts do not block equipping. Without a
    /// main gender item the gender check is skipped.
    /// </summary>
    public bool CanEquip(GameObject prefab) {       
        CharItem cItem = prefab.GetComponent<CharItem>();
        if (!cItem) {
            return false;
        }
        
        CharItem mci = GetMainCharItem();   
        if (mci && !cItem.Matches(mci, false))
            return false;                        
                
        if (!prefabToSlots.ContainsKey(prefab)) {
            prefabToSlots.Add(prefab, prefab.GetComponentsInChildren<CSlots>(true));
        }
        Component[] slotsList = prefabToSlots[prefab];
        
        foreach(Transform child in transform) {
            if (child == null || child.gameObject == null) continue;
            
            CharItem ci = child.GetComponent<CharItem>();
            if (ci == null) continue;
            
            foreach(CSlots slots in ci.Slots) {
                if (!slots.gameObject.active) continue;
                foreach(CSlots slots2 in slotsList) {
                    if (slots != slots2) {
                        SlotType conflict = slots.FindConflict(slots2);
                        if (conflict == SlotType.physic) {
                            return false;
                        }
                    }
                }
            }                
        }         
        return true;
    }
    
    public bool CanEquip(string resourceName) {
        var prefab = AtmoResources.Get(resourceName);        
        if (prefab) {
            return CanEquip(prefab);            
        }
        DebugEx.LogWarning("Trying to CanEquip a resource that does not exist or was not loaded yet: " + resourceName);
        return false;
    }
    
    public bool TryToEquip(string resourceName) {
        if (CanEquip(resourceName)) {
            Equip(resourceName);
            return true;
        }
        return false;
    }
    
    public int TryToEquip(string[] resourceNames) {
        int ok = 0;
        foreach (string name in resourceNames) {
            if (TryToEquip(name)) {
                ok++;
            }
        }
        return ok;
    }
    
    /// <summary>
    /// Picks the male list when the main item is male or when no GenderFilter is found, the female
    /// list when it is female, and tries each entry through TryToEquip. The return value is the
    /// number of items actually added; Refresh repeats its cleanup while this is above zero, so the
    /// loop settles once every default is refused by CanEquip. DebugEx.AllowNudity turns defaults
    /// off and returns 0.
    /// </summary>
    int TryToEquipDefaultItems(CharItem mci, bool tryToEquipHairs) {
        bool genderMale = false;
        bool genderFemale = false;
        
        if (mci && mci.IsMainGender) {
            GenderFilter gf = mci.GetComponentInChildren<GenderFilter>();
            if (gf) {
                genderMale = gf.genderMale;
                genderFemale = gf.genderFemale;
            }
        }        
        
        string[] items = maleDefaultItems;
        if (genderMale) {
            items = maleDefaultItems;
        }
        else if (genderFemale) {
            items = femaleDefaultItems;
        }
        
        if (items != null && !DebugEx.AllowNudity) {
            int ok = TryToEquip(items);
            const bool everybody = false;
            if (tryToEquipHairs && everybody)
            {
                if (genderMale && TryToEquip("ci_hair_m_01_brown"))
                    ok++;
                if (genderFemale && TryToEquip("ci_hair_f_7_black"))
                    ok++;
            }
            return ok;
        }
        return 0;
    }
    
    /// <summary>
    /// Returns the first main gender child in hierarchy order, unless a later one has HighPriority
    /// while the current pick does not. For example, an old male body plus a newly equipped female
    /// body marked HighPriority yields the female one, and Refresh then removes the male one.
    /// </summary>
    CharItem GetMainCharItem() {
        CharItem mci = null;
        bool mciHighPriority = false;
        foreach(Transform child in transform) {
            if (child == null || child.gameObject == null) continue;
            
            CharItem ci = child.GetComponent<CharItem>();
            if (ci != null)
            {
                bool ciHighPriority = ci.HighPriority;
                if (ci && ci.IsMainGender) {
                    if (mci == null || (ci.HighPriority && !mciHighPriority)) {
                        mci = ci;
                        mciHighPriority = ciHighPriority;
                    }
                }
            }
        }
        return mci;
    }
    
    /// <summary>
    /// This property and the next three return values cached by the last Refresh, not a fresh
    /// search.
    /// </summary>
    public BoneRoot BoneRoot { get { return boneRootCache; } }
    public CharItem MainCharItem { get { return mainCharItemCache; } }
    public AnimationEventHandler MainAnimationEventHandler { get { return mainCharItemCache ? mainCharItemCache.GetComponent<AnimationEventHandler>() : null; } }
    public GenderFilter MainGenderFilter { get { return mainGenderFilterCache; } }
    
    /// if only hairs and and faces are changed, this should be unset
    static bool USE_PREVIOUS_ITEM_METHOD = false;
    
    // KNOWN ISSUE: this is not working for this case: Female -> Hood -> Male
    static bool REMOVE_NOT_OWNED_SETS_ON_CONFLICT = false;
    /// <summary>
    /// Maps an item to the items it displaced in a slot conflict, so unequipping it can restore
    /// them. Both PushPrevItem and RecoverPrevItems return immediately while
    /// USE_PREVIOUS_ITEM_METHOD is false.
    /// </summary>
    static Dictionary<string, List<string>> prevEquippedItems = new Dictionary<string, List<string>>();
    /// <summary>
    /// Records the displaced item only during an active customization session that is not buying,
    /// and only if the replaced item is in the saved equipped list and the replacement is not.
    /// </summary>
    void PushPrevItem(string replacement, string replaced) {
        if (!USE_PREVIOUS_ITEM_METHOD)
            return;
            
        if (Customization.IsActive && !Customization.IsBuying && RENSADEXItems.EquippedItems.Contains(replaced) && !RENSADEXItems.EquippedItems.Contains(replacement)) {
            DebugEx.Log("TO EQUIP: " + replacement + ", TO REMOVE: " + replaced);

            if (!prevEquippedItems.ContainsKey(replacement)) {
                prevEquippedItems[replacement] = new List<string>();
            }
            prevEquippedItems[replacement].Add(replaced);
        }
    }
    
    /// <summary>
    /// Re-equips every item that name displaced, then empties its list so the same items are not
    /// restored twice.
    /// </summary>
    void RecoverPrevItems(string name) {
        if (!USE_PREVIOUS_ITEM_METHOD)
            return;
            
        if (Customization.IsActive && !Customization.IsBuying && prevEquippedItems.ContainsKey(name)) {
            foreach (string prevItemName in prevEquippedItems[name]) {
                DebugEx.Log("** TO EQUIP: " + prevItemName + ", TO REMOVE: " + name);
                Equip(prevItemName);
            }
            prevEquippedItems[name].Clear();
        }
    }
    
    void RecoverSavedItems() {
        Equip(RENSADEXItems.EquippedItemsNames);
    }
	
	/// <summary>
	/// Starting at negative infinity keeps IsWaitingForResources false until the first missing
	/// resource is seen.
	/// </summary>
	static float lastWaitingForResourcesTime = float.NegativeInfinity;
    /// <summary>
    /// Timing probe started and stopped around the body of Refresh.
    /// </summary>
    static Stamp refreshStamp = Stamp.New("Customizer.Refresh", true);
    
    /// <summary>
    /// Runs only if a refresh was requested; use Refresh(true) to run regardless.
    /// </summary>
    public void Refresh() {
        Refresh(false);
    }
    
    /// Force the refresh of this character equipping some items that's not in conflict but validating again some requirements.\n
    /// @remarks Changing one item for another in a customizable ranked house that should be there, just running the refresh.
    public void Refresh(bool force)
    {
        // force only sets the flag, so the debug skip and the wait for network state below still
        // apply.
        if (force)
            needsRefresh = true;
        
        // ignores in-game cc
        if (DebugEx.Instance != null && DebugEx.Instance.debugSkipCCRefresh)
            return;
        
        if (!needsRefresh)
            return;
        
        // A remote copy waits for its first serialized state, so it does not fill in default items
        // before the owner's real list arrives.
        if (!isMine && !onSerializeReceived)
            return;
        
        refreshStamp.Start();
        float time = Time.realtimeSinceStartup;
        
        string nick = name;
        NetPlayer netPlayer = NetPlayer.Find(gameObject);
        if (netPlayer)
            nick = netPlayer.Nick;
        DebugEx.Log("(!) Customizer.Refresh: " + nick + " at: " + Time.realtimeSinceStartup);
        
        BaseAnimationTag oldBaseTag = baseTag;
        // The previous base and weapon tags are kept so that the idle animation is replayed only
        // when they change.
        WeaponTag oldWeaponTag = currentWeapon ? currentWeapon.weaponTag : WeaponTag.none;
        
        List<GameObject> removeList = new List<GameObject>();
        
        // While a web or in-game customization screen (unless its close was requested) or
        // RedCarpet is active, unowned items are kept so they can be previewed.
        bool skipCC = WebCC.IsActive ||
                      Customization.IsActive && !Customization.requestCCDialogClose ||
                      RedCarpet.IsActive;

        // Only the owning instance removes items whose Owned flag is false; remote copies show
        // whatever the owner sent.
        if (!skipCC && Net.IsMine(gameObject)) {
            //check ownership
            removeList.Clear();
            foreach(Transform child in transform) {
                if (child == null || child.gameObject == null) continue;
                
                CharItem ci = child.GetComponent<CharItem>();
                if (ci)
                {
                    if (!ci.Owned)
                    {
                        removeList.Add(ci.gameObject);                    
                    }
                }
            }
            foreach(GameObject go in removeList) {
                Remove(go, "not owned");
            }
        }
        
        
        // Sets whose items must be removed; it can only gain entries when
        // REMOVE_NOT_OWNED_SETS_ON_CONFLICT is true.
        List<CSet> removeNotOwnedSets = new List<CSet>();
        
        List<MaterialData> materialsToApply = new List<MaterialData>();
        
        // used to reeqquip default items again
        bool isHairEquipped = false;
        
        //safety loop check
        int loopChecker = 0;
                
        bool redoOnCloth = false;
        // Each outer pass chooses the main gender item, removes other main gender items and items
        // that do not match it, then resolves slot conflicts. TryToEquipDefaultItems then runs,
        // and the pass repeats while it added anything or a set removal was requested, with at
        // most ten passes.
        do
        {
            redoOnCloth = false;

            CharItem mci = GetMainCharItem();
			// On the first Refresh the cache is null, so any main item found counts as a change.
			if (mainCharItemCache != mci)
				isHairEquipped = true;
            mainCharItemCache = mci;        
            //remove multiple main char items
            removeList.Clear();
            foreach(Transform child in transform) {
                if (child == null || child.gameObject == null) continue;
                
                CharItem ci = child.GetComponent<CharItem>();
                if (ci) {
                    // Items belonging to a set listed in removeNotOwnedSets are dropped in the
                    // same sweep as extra main gender items.
                    bool isAnotherMainGender = ci.IsMainGender && ci != mci;
                    
                    CSet cset = ci.CSet; 
                    bool isSetRemoveCondition = cset && removeNotOwnedSets.Contains(cset);
                    
                    if (isAnotherMainGender || isSetRemoveCondition) {
                        removeList.Add(ci.gameObject);
                    }
                }
            }        
            foreach(GameObject go in removeList) {
                Remove(go, "main gender conflict");
            }
            
            //remove items that not match the main main gender
            if (mci) {
                removeList.Clear();
                foreach(Transform child in transform) {
                    if (child == null || child.gameObject == null) continue;
                    
                    CharItem ci = child.GetComponent<CharItem>();
                    // Uses the strict form of Matches (true), whereas CanEquip uses the lenient
                    // form (false).
                    if (ci && ci != mci && !ci.Matches(mci, true)) {                        
                        removeList.Add(ci.gameObject);
                    }
                }
                foreach(GameObject go in removeList) {
                    Remove(go, "does not match the current gender");
                }
            }
            else {
                DebugEx.LogWarning("Main CharItem was not found. The gender will not be filtered.", this);
            }

            //remove conflicted items by slots
            bool redo;
            
            int loopChecker2 = 0;
            // Compares every active slot of every item with every other active slot. For a physic
            // conflict, the slot that is checked first (the earlier child) is queued for removal,
            // and later comparisons skip anything already queued. Because Equip appends new
            // children last, a newer item displaces an older one: boots A then boots B leaves B. A
            // visibility conflict only hides the renderers. The loop repeats until no physic
            // conflict is left, with at most ten passes.
            do
            {                
                // Recomputed on every pass from the surviving CharSlots, so a removed flag item
                // does not leave it set.
                isFlagEquipped = false;
                
                // Cleared on each pass so only the material data of the final surviving slots is
                // applied.
                materialsToApply.Clear();
                
                redo = false;
                
                removeList.Clear();
                foreach(Transform child in transform) {                
                    if (child == null || child.gameObject == null) continue;
                    
                    CharItem ci = child.GetComponent<CharItem>();
                    if (ci == null) continue;
                    
                    foreach(CSlots slots in ci.Slots) {    
                        if (!slots.gameObject.active) continue;
                        
                        bool cs = false;
                        
                        foreach(Transform child2 in transform) {
                            if (child2 == null || child2.gameObject == null) continue;
                            
                            CharItem ci2 = child2.GetComponent<CharItem>();
                            if (ci2 == null) continue;
                            
                            foreach(CSlots slots2 in ci2.Slots) {    
                                if (!slots2.gameObject.active) continue;
                                if (slots == slots2) continue;
                                if (removeList.IndexOf(slots2.gameObject) >= 0) continue;
                                
                                SlotType conflict = slots.FindConflict(slots2);                    
                                if (conflict == SlotType.physic) {
                                    redo = true;
                                    DebugEx.Log("Physic conflict: " + slots.gameObject.name + " with " + slots2.gameObject.name, this);
                                    // Lowering highPriority on the losing slot happens before it
                                    // is queued, for both physic and visibility conflicts.
                                    slots.highPriority = false;
                                    
                                    CharItem ci1 = slots.gameObject.FindInParents<CharItem>();
                                    CSet cs1 = ci1.CSet;
                                    if (REMOVE_NOT_OWNED_SETS_ON_CONFLICT && cs1 && !ci1.Owned && !removeNotOwnedSets.Contains(cs1)) {
                                        CharItem ci2b = slots2.gameObject.FindInParents<CharItem>();
                                        CSet cs2b = ci2b.CSet;
                                        
                                        if (cs2b != cs1) {
                                            removeNotOwnedSets.Add(cs1);
                                            redoOnCloth = true;
                                        }
                                    }
                                    
                                    // The slot's gameObject is later unequipped by name, which
                                    // Unequip looks up among the direct children of this object.
                                    removeList.Add(slots.gameObject);
                                    
                                    if (!cs1 || cs1.Owned) {
                                        PushPrevItem(slots2.gameObject.name, slots.gameObject.name);
                                    }
                                    
                                    // After the first physic conflict this slot is already doomed,
                                    // so the remaining comparisons for it are skipped.
                                    break;
                                }
                                else if (conflict == SlotType.visibility) {
                                    slots.highPriority = false;
                                    cs = true;
                                }
                            }
                        }
                        
                        // In screenshot mode on a character whose items are not all owned, every
                        // slot's renderers are hidden.
                        if (TakingScreenshot && !OwnsEquippedItems) {
                            cs = true;
                        }
                        
                        if (slots != null) {
                            {
                                // Renderers are reassigned on every pass, so a slot hidden by an
                                // earlier conflict is shown again once that conflict is gone.
                                Renderer[] rendArr = slots.GetComponentsInChildren<Renderer>(true);
                                foreach(Renderer r in rendArr) {
                                    r.enabled = !cs;
                                }
                            }
                            
                            {
                                CharSlots charSlots = slots as CharSlots;
                                if (charSlots && charSlots.flag == SlotType.physic) {
                                    isFlagEquipped = true;
                                }
                            }
                            
                            MaterialData md = slots.GetComponent<MaterialData>();
                            {
                                if (md) {
                                    materialsToApply.Add(md);
                                }
                            }
                        }
                    }
                }    
                // Unequip deactivates and unparents each loser immediately, so the next pass's
                // child loops no longer see it even though Destroy runs later.
                foreach(GameObject go in removeList) {
                    Unequip(go.name);
                }
                
                loopChecker2++;                
                if (loopChecker2 > 9) {
                    DebugEx.LogError("Breaking while, because safety loop check (1)", this);
                    break;
                }
            }while (redo);     
            
            loopChecker++;
            // Beyond ten outer passes the loop gives up, logs an error and pauses the editor with
            // Debug.Break.
            if (loopChecker >  9) {
                DebugEx.LogError("Breaking while, because safety loop check (2)", this);
                Debug.Break();
                break;
            }
        }while (TryToEquipDefaultItems(mainCharItemCache, isHairEquipped) > 0 || redoOnCloth);
        
        // Equip set the flag again for default items, but those are already processed by the loop,
        // so it is cleared only here.
        needsRefresh = false;
        
        // The children may have changed, so cached serializable component lists are discarded and
        // rebuilt on demand.
        serializableComponents.Clear();
        characterSounds = null;
        currentShield = null;        
        currentWeapon = null;
        mainGenderFilterCache = mainCharItemCache == null ? null : mainCharItemCache.GetComponent<GenderFilter>();
        feetHeight = 0;
        hat = null;
        hair = null;
        hairFilter = null;
        feet = null;
        pants = null;
        arms = null;
        charTuner = null;
        // The owner starts from true, and the loop below sets false as soon as any equipped
        // resource is not Owned.
        if (isMine)
            OwnsEquippedItems = true;
        
        boneRootCache = null;
        // Starting at -1 lets any BaseAnimationSetter with priority 0 or more win; for equal
        // priorities the first child keeps the tag.
        int maxPriorityCache = -1;
        baseTag = BaseAnimationTag.none;
        
        // For most single components (shield, feet, pants, arms, bone root, hat, hair, tuner) the
        // first child found wins and extras only log a warning; weapons and base animation tags go
        // by priority instead.
        foreach(Transform child in transform) {            
            if (child == null || child.gameObject == null) continue;
            
            CResource cr = child.GetComponent<CResource>();
            if (cr) {
                if (isMine && !cr.Owned)
                    OwnsEquippedItems = false;
                
                //CharItem hat
                {
                    CharItem ci = cr as CharItem;
                    if (ci) {
                        Shield sh = ci.GetComponent<Shield>();
                        if (sh) {
                            if (currentShield) {
                                DebugEx.LogWarning("Many Shields found!", this);
                            }
                            else {
                                currentShield = sh;
                            }
                        }
                        
                        FeetHeight fh = cr.FeetHeight;
                        if (fh) {
                            // The height used is the maximum over all items, while Feet keeps only
                            // the first FeetHeight found. For example, heights 0.05 then 0.1 give
                            // feetHeight 0.1 with Feet pointing at the 0.05 item.
                            feetHeight = Mathf.Max(feetHeight, fh.height);
                            if (feet) {
                                DebugEx.LogWarning("Many FeetHeight found!", this);
                            }
                            else {
                                feet = fh;
                            }
                        }
                        
                        PantsFilter pf = ci.GetComponent<PantsFilter>();
                        if (pf && pf.isMainFilter) {
                            if (pants) {
                                DebugEx.LogWarning("Many PantsFilter found!", this);
                            }
                            else {
                                pants = pf;
                            }
                        }
                        
                        ArmsFilter af = ci.GetComponent<ArmsFilter>();
                        if (af && af.isMainFilter) {
                            if (arms) {
                                DebugEx.LogWarning("Many ArmsFilter found!", this);
                            }
                            else {
                                arms = af;
                            }
                        }
                        
                        Weapon wp = ci.GetComponent<Weapon>();
                        if (wp) {
                            if (wp.isMine) {
                                // fix bug on the customization room: when changing weapon, sometimes weapon continues to hit when it is mine
                                wp.triggerDown = false;
                            }
                            // The highest GetPriority wins and ties keep the earlier child; both
                            // CurrentWeapon and the weapon tag for animations come from this
                            // choice.
                            if (currentWeapon == null || wp.GetPriority() > currentWeapon.GetPriority()) {
                                currentWeapon = wp;
                            }
                        }
                        
                        BoneRoot br = ci.GetComponent<BoneRoot>();
                        if (br) {
                            if (boneRootCache) {
                                DebugEx.LogWarning("Many BoneRoot found!", this);
                            }
                            else {
                                boneRootCache = br;
                                Instantiater.Apply(br.gameObject);
                                // Character sounds are searched only under the first BoneRoot
                                // accepted.
                                CharacterSounds cs = br.GetComponentInChildren<CharacterSounds>();
                                if (cs) {
                                    if (characterSounds) {
                                        DebugEx.LogWarning("Many CharacterSounds found!", this);
                                    }
                                    else {
                                        characterSounds = cs;
                                    }
                                }
                            }
                        }
                        
                        Hat h = ci.Hat;
                        if (h) {
                            if (hat) {
                                DebugEx.LogWarning("Many Hats found!", this);
                            }
                            else {
                                hat = h;
                            }
                        }
                        
                        Hair hr = ci.GetComponent<Hair>();
                        if (hr) {
                            if (hair) {
                                DebugEx.LogWarning("Many Hairs found!", this);
                            }
                            else {
                                hair = hr;
                            }
                        }
                        
                        HairFilter hf = ci.GetComponent<HairFilter>();
                        if (hf) {
                            if (hairFilter) {
                                DebugEx.LogWarning("Many Hairs found!", this);
                            }
                            else {
                                hairFilter = hf;
                            }
                        }

                        BaseAnimationSetter basePriority = ci.GetComponent<BaseAnimationSetter>();                        
                        if (basePriority && basePriority.priority > maxPriorityCache) {
                            maxPriorityCache = basePriority.priority;
                            baseTag = basePriority.bTag;
                        }
                        
                        CharTuner ct = ci.GetComponent<CharTuner>();                        
                        if (ct)
                        {
                            if (charTuner)
                            {
                                DebugEx.LogWarning("Many CharTuner found!", this);
                            }
                            else
                            {
                                charTuner = ct;
                            }
                        }
                        
                        // Clears the newest-item mark set by Equip so the next GetMainCharItem
                        // treats all items equally.
                        ci.HighPriority = false;
                    }
                }
                
                //CharItem end
            }
        }
        
        // Bone names are rebound only when both a main item and a bone root exist; only active
        // renderers are included because inactive ones are excluded from the search.
        if (mainCharItemCache && boneRootCache) {
            SkinnedMeshRendererBoner[] skmArr = GetComponentsInChildren<SkinnedMeshRendererBoner>(false);
            foreach(SkinnedMeshRendererBoner skm in skmArr) {
                skm.ApplyBonesNames(boneRootCache.transform);
                SkinnedMeshRenderer smr = skm.GetComponent<SkinnedMeshRenderer>();
                if (smr) {
                    smr.updateWhenOffscreen = true;
                }
            }
        }
                
        // calls this.OnPreCustomized() on all game objects
        BroadcastMessage("OnPreCustomized", this, SendMessageOptions.DontRequireReceiver);
        
        //apply material data stored on startup tags
        foreach(MaterialData md in materialsToApply) {
            md.Apply(gameObject.transform);
        }
        
        //update character animation
        CharacterAnimationHandler animationHandler = GetComponent<CharacterAnimationHandler>();
        if (animationHandler) {
            // The handler always gets the main item's AnimationEventHandler, or null when there is
            // no main item.
            animationHandler.Anim = MainAnimationEventHandler;
            
            if (animationHandler.Anim) {
                if (isMine) {
                    if (mainCharItemCache) {

                        WeaponTag newWeaponTag = currentWeapon ? currentWeapon.weaponTag : WeaponTag.none;
                                            
                        bool stateChanged = oldBaseTag != baseTag || oldWeaponTag != newWeaponTag;
                        
                        // The owner replays a soft idle only when the main item changed or the
                        // base or weapon tag differs from before the refresh, so ordinary item
                        // swaps do not restart the animation.
                        if (isHairEquipped || stateChanged) {                            
                            animationHandler.Anim.Play(animationHandler.Anim.GetRandomByTag(baseTag, newWeaponTag, AnimationTag.idle_soft));
                        }
                    }
                }   
            }
        }
        
        // update AnimationSync if any
        AnimationSync async = GetComponent<AnimationSync>();
        if (async) {
            AnimationEventHandler aeh = MainAnimationEventHandler;
            // Keeps the network animation sync pointed at the current main item's animation, or
            // null.
            async.ObservedAnimation = aeh ? aeh.Anim : null;
        }
        
        // calls this.OnCustomized() on all game objects
        BroadcastMessage("OnCustomized", this, SendMessageOptions.DontRequireReceiver);

        if (Customized != null) {
            // The C# event fires after the OnCustomized broadcast, so event subscribers see
            // children that have already handled it.
            Customized(this);
        }
        
        //when applying morph, the clip probably will wait playing trough a while. This sets back to it's last frame time.
        if (animationHandler && animationHandler.Anim && animationHandler.Anim.Anim) {
            // Every morph clip is stopped first; then each active AditiveMorpher enables its clip
            // at weight 1 with time set to the clip length, so the morph holds its final pose.
            foreach(AnimationData ad in animationHandler.Anim[AnimationTag.morph]) {
                animationHandler.Anim.Anim.Stop(ad.clip.name);
            }
            
            AditiveMorpher[] mphs = GetComponentsInChildren<AditiveMorpher>(false);
            foreach(AditiveMorpher mph in mphs) {
                DebugEx.Log("Play animation morph: " + mph.animName);
                AnimationState state = animationHandler.Anim.Anim[mph.animName];
                if (state) {
                    animationHandler.Anim.Anim[mph.animName].enabled = true;
                    animationHandler.Anim.Anim[mph.animName].weight = 1f;
                    animationHandler.Anim.Anim[mph.animName].time = animationHandler.Anim.Anim[mph.animName].clip.length;
                }
                else {
                    DebugEx.LogError("Animation morph not found: " + mph.animName);
                }
            }
        }
        
        // A CharTuner overrides the climbing, capsule and speed settings; without one, every value
        // returns to what Awake captured, so removing the tuner item undoes its effect.
        if (charTuner) {
            cb.hangRayHeight = charTuner.hangRayHeight;            
            cb.climbUpTime = charTuner.climbUpTime;
            cb.climbDownTime = charTuner.climbDownTime;
            capsule.height = charTuner.height;
            capsule.center = charTuner.center;
            jumpSpeedMultiplier = charTuner.jumpSpeedMultiplier;
            runSpeedMultiplier = charTuner.runSpeedMultiplier;
        }
        else {
            cb.hangRayHeight = cbOriginalHangRayHeight;        
            cb.climbUpTime = cbOriginalClimbUpTime;
            cb.climbDownTime = cbOriginalClimbDownTime;
            capsule.height = capsuleOriginalHeight;
            capsule.center = capsuleOriginalCenter;
            jumpSpeedMultiplier = originalJumpSpeedMult;
            runSpeedMultiplier = originalRunSpeedMult;
        }

        if (Game.DevMode && AtmoResources.IPadOnly) {
            Transform capsuleTr = transform.Find("Capsule");
            if (capsuleTr) {
                Renderer rend = capsuleTr.renderer;
                if (rend) {
                    rend.enabled = MainCharItem == null;
                }
            }
        }                        
        // Runs last, after the renderer enable states for this refresh are final, because Optimize
        // skips disabled renderers.
        Optimize();
        refreshStamp.End();
        DebugEx.Log("(*) Customizer.Refresh took " + (Time.realtimeSinceStartup - time) * 1000f + " ms");
    }
    
    /// <summary>
    /// Names of equipped items with at least one CharSlots whose left or right hand slot is physic;
    /// each item is listed once.
    /// </summary>
    string[] ItemsOnHands {
        get {
            List<string> list = new List<string>();
            foreach(Transform child in transform) {
                if (child == null || child.gameObject == null) continue;
                
                CharItem ci = child.GetComponent<CharItem>();
                if (ci) {
                    foreach(CharSlots slots in ci.Slots) {
                        if (slots.handLeft == SlotType.physic || slots.handRight == SlotType.physic) {
                            list.Add(child.name);
                            break;
                        }
                    }
                }
            }
            return list.ToArray();
        }        
    }
    
    /// <summary>
    /// The names are computed up front, so removing items while looping does not disturb the
    /// search.
    /// </summary>
    public void UnequipHands() {
        foreach(var name in ItemsOnHands) {
            Unequip(name);
        }
    }
    
    //called by server when V is pressed to change the gear
    public void SwitchWeapon(bool reverse) {
        // Requires a NetPlayer on this object; the equip choice is delegated to QuickBar.Equip and
        // the result is applied at once with a forced refresh.
        NetPlayer np = NetPlayer.Find(gameObject);
        if (np == null) {
            DebugEx.LogWarning("NetPlayer not found to SwitchWeapon.", this);
            return;
        }
        
        bool isNewQB = true;        
        if (isNewQB) {
            QuickBar.Equip(this, true, false, true, false, CharCategory.none);            
        }
        else {            
        }
        Refresh(true);
    }
    
    /// <summary>
    /// Resource name of CurrentWeaponNoHands, or an empty string when no such weapon is equipped.
    /// </summary>
    public string CurrentWeaponNoHandsName { 
        get {
            Weapon w = CurrentWeaponNoHands;
            return w ? AtmoResources.GetResourceName(w.gameObject) : string.Empty;
        }
    }
    
    /// <summary>
    /// Highest-priority Weapon among equipped items that contain no BoneRoot, which excludes the
    /// body item; ties keep the earlier child.
    /// </summary>
    public Weapon CurrentWeaponNoHands
    {
        get {
            Weapon result = null;
            foreach(Transform child in transform) {
                if (child == null || child.gameObject == null) continue;
                
                CharItem ci = child.GetComponent<CharItem>();
                if (ci && !ci.GetComponentInChildren<BoneRoot>()) {
                    Weapon wp = ci.GetComponentInChildren<Weapon>();
                    if (wp ) {
                        if (result == null || wp.GetPriority() > result.GetPriority()) {
                            result = wp;
                        }
                    }
                }
            }
            return result;
        }
    }
    
    static int GetWeaponIndex(string weapon) {
        string wName = weapon;        
        string[] RANGED_WEAPONS = AtmoResources.Instance.rangedWeaponResources;
        for (int i = 0; i < RANGED_WEAPONS.Length; i++) {
            if (wName.Equals(RANGED_WEAPONS[i]))
                return i;            
        }
        return -1;
    }
    
    /// Indicates if there is some melee/shield weapon equipped
    public bool IsMeleeEquipped {
        get {
            foreach(Transform child in transform) {
                if (child == null || child.gameObject == null) continue;
                
                CharItem ci = child.GetComponent<CharItem>();
                if (ci) {
                    if (ci.GetComponentInChildren<Melee>() || ci.GetComponentInChildren<Shield>()) {
                        if (!ci.GetComponentInChildren<BoneRoot>()) {
                            return true;
                        }
                    }
                }
            }
            return false;
        }
    }    
    
    /// <summary>
    /// An equipped item is activated directly. Otherwise the prefab is equipped and refreshed at
    /// once, so slot conflicts are resolved before activation. If the refresh removed the item
    /// again, a warning is logged and false returned. For resources that must be equipped to
    /// activate, the QuickBar takes over and the method returns false.
    /// </summary>
    public bool Activate(string resourceName) {
        if (IsEquipped(resourceName)) {
            Transform t = transform.Find(resourceName);
            CResource cr = t.GetComponent<CResource>();
            if (cr) {
                return cr.Activate(this);
            }
            return false;
        }
        else {
            GameObject prefab = AtmoResources.Get(resourceName);
            if (prefab) {
                CResource cr = prefab.GetComponent<CResource>();
                if (cr) {
                    if (cr.NeedsToBeEquipedToActivate)
                    {
                        Equip(prefab) ;
                        Refresh(true);
                        QuickBar.Equip(this, false, true, false, false, CharCategory.none);
                        return false;
                    }
                    
                    Equip(prefab);
                    Refresh(true);
                    Transform t = transform.Find(resourceName);
                    if (t == null) {
                        DebugEx.LogWarning("Item could not be equipped for activation: " + resourceName);
                        return false;
                    }
                    CResource cr2 = t.GetComponent<CResource>();
                    if (cr2) {
                        
                        return cr2.Activate(this);
                    }
                    DebugEx.LogWarning("The resource could not be equipped for activation: " + resourceName);
                    return false;
                }
            }
            return false;
        }
    }
    
    /// <summary>
    /// Returns false when the item is not equipped; otherwise it is removed and a refresh is
    /// requested.
    /// </summary>
    public bool Deactivate(string resourceName) {
        if (IsEquipped(resourceName)) {
            Unequip(resourceName);
            return true;
        }
        return false;
    }
    
    /// Uncheck MeshRenderers comibining then into a new and unified SkinnedMeshRenderer on a gameobject called "optimized",
    /// used to decrease the number of draw calls per frame
    void Optimize() {
        if (DebugEx.Instance == null || !DebugEx.Instance.debugOptimizeSMR)
            return;
        
        float time = Time.realtimeSinceStartup;
        
        // The "optimized" child and its renderer are created once and reused, but a new Mesh is
        // built on every call.
        if (optimizedGO == null) {
            optimizedGO = new GameObject("optimized");
            optimizedGO.transform.parent = transform;
            optimizedGO.transform.localPosition = Vector3.zero;
            optimizedGO.transform.localRotation = Quaternion.identity;
            
            optimizedSMR = optimizedGO.AddComponent<SkinnedMeshRenderer>();
        }
        
        List<CombineInstance> cis = new List<CombineInstance>();
        List<Material> mats = new List<Material>();
        List<Transform> bones = new List<Transform>();
        
        SkinnedMeshRenderer[] smrList = GetComponentsInChildren<SkinnedMeshRenderer>(true);
        foreach(SkinnedMeshRenderer smr in smrList) {
            if (!smr || !smr.enabled || smr == optimizedSMR || !smr.sharedMesh || !smr.gameObject.active) continue;
            
            SkinnedMeshRendererBoner smrBoner = smr.GetComponent<SkinnedMeshRendererBoner>();
            if (smrBoner == null) continue;
            
            CResource cr = smr.gameObject.FindInParents<CResource>();                                
            if (!cr) continue;
                        
            if (cr is CharItem && (cr as CharItem).category == CharCategory.head) continue;

            if (cr.GetComponentsInChildren<Weapon>(true).Length > 0) continue;
            
            for (int i = 0; i < smr.sharedMesh.subMeshCount; i++) {
                CombineInstance ci;
                ci = new CombineInstance();
                ci.mesh = smr.sharedMesh;
                ci.subMeshIndex = i;
                cis.Add(ci);
                
                bones.AddRange(smr.bones);
                
                // A submesh beyond the material count reuses the last material; for example 3
                // submeshes with 2 materials give materials 0, 1, 1.
                Material mat = smr.sharedMaterials[Mathf.Clamp(i, 0, smr.sharedMaterials.Length - 1)];
                mats.Add(mat);
            }
            
            smr.enabled = false;
        }
        
        CombineInstance[] cisArr = cis.ToArray();
        Material[] matsArr = mats.ToArray();
        Transform[] bonesArr = bones.ToArray();
        
        // While a granite effect is active, every merged submesh uses the granite material instead
        // of its own.
        if (CurrentGranite) {
            for(int i = 0; i < matsArr.Length; i++) {
                matsArr[i] = granite.material;
            }
        }
        
        optimizedSMR.sharedMesh = new Mesh();
        // Passing false for mergeSubMeshes keeps one submesh per entry, so each keeps its
        // material; false for useMatrices ignores the CombineInstance transforms.
        optimizedSMR.sharedMesh.CombineMeshes(cisArr, false, false);                
        optimizedSMR.bones = bonesArr;
        optimizedSMR.sharedMaterials = matsArr;
        
        DebugEx.Log("Optimizing character took: " + ((Time.realtimeSinceStartup - time) * 1000f) + " ms. Number of bones: " + (optimizedSMR.bones.Length));
    }
    
    void OnSpawned() {        
        // Turns updateWhenOffscreen on for one frame after spawning and then back off, if an
        // optimized renderer exists.
        StartCoroutine(FixSkinnedMeshRendererRoutine());
    }
    
    IEnumerator FixSkinnedMeshRendererRoutine() {
        CharacterAnimationHandler cah = GetComponent<CharacterAnimationHandler>();
        if (cah) {
            // optmized
            if (optimizedSMR) {
                optimizedSMR.updateWhenOffscreen = true;        
                yield return new WaitForEndOfFrame();
            }
            if (optimizedSMR) {
                optimizedSMR.updateWhenOffscreen = false;        
                yield return new WaitForEndOfFrame();
            }            
        }
    }    
    
    public void SetGraniteEffect(Granite g) {
        // A refresh is requested only when the granite instance changes, which rebuilds the merged
        // materials in Optimize.
        if (granite != g)
            RequestRefresh();
        
        granite = g;
        // The effect lasts two frames from the call, so it must be set again each frame to
        // persist; set at frame 100, CurrentGranite is non-null in frames 100 and 101.
        graniteEffectEndFrame = granite ? Time.frameCount + 2 : 0;
    }
    
    public Granite CurrentGranite {
        get {
            return Time.frameCount < graniteEffectEndFrame ? granite : null;
        }
    }
    
    public bool IsBerserk {
        // True for two frames after being set; set at frame 100, it reads true in frames 100 and
        // 101. Setting false stores 0, which only reads true in frames 0 and 1.
        get { return Time.frameCount < berserkFrameSet + 2; }
        set { berserkFrameSet = value ? Time.frameCount : 0; }
    }
    
    /// @brief This will play the animation when buying an item
    public void PlayCustomizedAnimation(CResource cr, bool wasEquipped)
    {
        // Nothing is played while the map is paused.
        if (Map.IsPaused)
            return;
        
        AnimationTag customizedAnimTag = AnimationTag.customized;
        CharacterAnimationHandler animHandler = GetComponentInChildren<CharacterAnimationHandler>();
        if (animHandler)
        {
            //equipping sets
            CSet cSet = cr as CSet;
            // A set only plays its own customized animation, and only when it was not equipped
            // before; it never falls back to a generic clip.
            if (cSet)
            {
                if (!wasEquipped)
                {
                    if (animHandler.Play(AnimationTag.customized, cr.name) == null)
                    {
                        DebugEx.LogWarning("i don't know what customized anim should i play for for this set: " + cr.name);
                    }
                }

                return;
            }
            
            //custom char extensions (dances)
            CharAnimation charAnimation = cr as CharAnimation;
            // Dance-type items play their command through PlayCharAnimation with force, again only
            // when newly acquired.
            if (charAnimation)
            {
                if (!wasEquipped)
                {
                    PlayCharAnimation(charAnimation.command, true);
                }
                return;
            }
            
            
            //all others
            if (!wasEquipped || animHandler.Play(AnimationTag.customized, cr.name) == null)
            {
                //if item doesn't have a specific animation, it should play a generic one            
                //next block iterates through slots to find a generic anim to play
                Component[] slotsList = cr.GetComponentsInChildren<CSlots>(true);
                if (slotsList != null)
                {
                    // Stays true unless a weapon is found below, so the repeat throttle applies
                    // only to non-weapon animations.
                    bool ignoreCustomizing = true;
                    string customizeAnim = string.Empty;
                    foreach (CSlots bodySlots2 in slotsList)
                    {
                        CharSlots charSlots = bodySlots2 as CharSlots;
                        if (charSlots)
                        {
                            if (charSlots.hat == SlotType.physic || charSlots.hair == SlotType.physic || charSlots.glasses == SlotType.physic || charSlots.eyebrows == SlotType.physic || charSlots.eyes == SlotType.physic || charSlots.nose == SlotType.physic || charSlots.ears == SlotType.physic || charSlots.mouth == SlotType.physic || charSlots.head == SlotType.physic)
                            {
                                customizeAnim = "face";
                                break;
                            }
                            else if (charSlots.hands == SlotType.physic)
                            {
                                customizeAnim = "hands";
                                break;
                            }
                            else if (charSlots.upperBody == SlotType.physic)
                            {
                                customizeAnim = "upper_body";
                                break;
                            }
                            else if (charSlots.lowerBody == SlotType.physic)
                            {
                                customizeAnim = "lower_body";
                                break;
                            }
                            else if (charSlots.legs == SlotType.physic)
                            {
                                customizeAnim = "legs";
                                break;
                            }
                            else if (charSlots.back == SlotType.physic)
                            {
                                customizeAnim = "back";
                                break;
                            }
                        }
                    }
                    // Only the first Weapon under the item is considered: a shield plays "shield"
                    // only if a shield is currently equipped, a ranged weapon plays its reload
                    // clip under the reload tag, and any other weapon plays "<weaponTag>_weapon".
                    if (customizeAnim == string.Empty)
                    {                        
                        foreach (Weapon w in cr.GetComponentsInChildren<Weapon>(true))
                        {
                            ignoreCustomizing = false;
                            Ranged r = w as Ranged;
                            Shield sh = w as Shield;
                            if (sh)
                            {
                                if (IsShieldEquipped)
                                    customizeAnim = "shield";
                            }
                            else if (r)
                            {
                                if (!string.IsNullOrEmpty(r.reloadAnimation))
                                {
                                    customizeAnim = r.reloadAnimation;
                                    customizedAnimTag = AnimationTag.reload;
                                }
                            }
                            else
                            {
                                customizeAnim = w.weaponTag.ToString() + "_weapon";
                            }
                            break;
                        }
                    }
                    // The same generic animation is not replayed until its clip length plus six
                    // seconds have passed; a 2 second clip started at time 10 blocks repeats until
                    // time 18.
                    if (ignoreCustomizing && customizeAnim == lastCustomizedAnimName && Time.realtimeSinceStartup < nextCustomizedTime)
                    {
                        DebugEx.Log("Ignoring customizing animation for some time...");
                        return;
                    }

                    if (customizeAnim != string.Empty)
                    {                        
                        AnimationState state = animHandler.Play(customizedAnimTag, customizeAnim);                        
                        if (state)
                        {
                            lastCustomizedAnimName = customizeAnim;
                            nextCustomizedTime = Time.realtimeSinceStartup + state.clip.length + 6;
                        }
                    }
                    else
                    {
                        DebugEx.LogWarning("i don't know what customized anim should i play for this item: " + cr.name);
                    }
                }                
            }
        }
    }
    
    /// <summary>
    /// Name of the last generic customized animation that actually started, used by the repeat
    /// throttle.
    /// </summary>
    string lastCustomizedAnimName = string.Empty;
    /// <summary>
    /// Multiplied by the frame delta time as the Lerp factor in LateUpdate; Mathf.Lerp clamps it,
    /// so at 30 fps or slower the bone root snaps straight to its target.
    /// </summary>
    float catchSpeedFeetHeight = 30f;
    
    /// Plays a custom character animation that species' command
    public void PlayCharAnimation(string command, bool force)
    {        
        CharacterAnimationHandler animHandler = GetComponent<CharacterAnimationHandler>();
        if (animHandler == null)
            return;
        
        // Stops at the first CharAnimation that accepts the command; force makes unowned
        // animations eligible as well.
        foreach(CharAnimation anim in CharAnimation.CharAnimations) {
            if ((force || anim.Owned) && anim.ActivateCommand(command, this)) {
                break;
            }
        }
    }
    
    /// <summary>
    /// Returns null without an animation handler. A dance counts as owned unless some CharAnimation
    /// holding its clip is not owned, so dances that belong to no CharAnimation are always
    /// included.
    /// </summary>
    public List<AnimationData> OwnedDanceAnimations { 
        get {
            CharacterAnimationHandler animHandler = GetComponent<CharacterAnimationHandler>();
            if (animHandler == null)
                return null;
            
            List<AnimationData> ownedDances = new List<AnimationData>();
            
            List<AnimationData> dances = animHandler.Anim[AnimationTag.dance];
            foreach(AnimationData data in dances) {
                bool isOwned = true;
                foreach(CharAnimation anim in CharAnimation.CharAnimations) {
                    if (anim.HasAnimation(data.clip.name) && !anim.Owned) {
                        isOwned = false;
                        break;
                    }
                }
                
                if (isOwned) {
                    ownedDances.Add(data);
                }
            }
            
            return ownedDances;
        }
    }
    
    /// Keeps the bone root above the floor considering the feet height of the equipped items
    public void LateUpdate() {
        // Target height is minus half the bone root height, plus feetHeight only while on the
        // floor, plus the shadow floor separation when shadows are off, plus the tuner's hang fix
        // while hanging. For example, height 2, feetHeight 0.1 on the floor with shadows on gives
        // -0.9; at 60 fps the Lerp covers half the remaining distance each frame.
        bool onFloor = false;
        if (cb && cb.IsOnFloor) {
            onFloor = true;
        }
        if (boneRootCache) {
            Vector3 localPos = boneRootCache.transform.localPosition;
            float targetY = -boneRootCache.height * 0.5f + ((onFloor ? feetHeight : 0f) + (Options.ShadowsEnabled ? 0f : Shadow.FLOOR_SEPARATION));
            MathfEx.SanityCheck(ref targetY, "Customizer.LateUpdate");
            CharTuner tuner = this.CharTuner;
            if (tuner && cah && cah.IsPlaying(AnimationTag.hang)) {
                targetY += tuner.hangHeightFix;
            }
            localPos.y = Mathf.Lerp(localPos.y, targetY, catchSpeedFeetHeight * TimeEx.UpdateDeltaTime);
            boneRootCache.transform.localPosition = localPos;
        }
        // A second chance to refresh, so requests made during Update by other components are
        // handled in the same frame.
        if (needsRefresh) {
            Refresh();
        }
    }
    
    /// <summary>
    /// The last list read from the network, compared with each new message so that unchanged lists
    /// do not re-equip anything.
    /// </summary>
    List<string> lastResourceNamesReceived = new List<string>();

    public static bool CACHE_SERIALIZABLE_COMPONENTS { get { return true; } }
    
    /// <summary>
    /// Per-item lists of CustomizerSerializable components; cleared by every Refresh because the
    /// children may have changed.
    /// </summary>
    Dictionary<GameObject, List<MonoBehaviour>> serializableComponents = new Dictionary<GameObject, List<MonoBehaviour>>();
        
    /// <summary>
    /// Collects components that implement CustomizerSerializable, including inactive ones, and
    /// sorts them by type name and then object name. Writer and reader share one payload stream per
    /// item, so they must visit the components in the same order on both sides.
    /// </summary>
    List<MonoBehaviour> GetSerializableComponents(GameObject go) {
        
        if (CACHE_SERIALIZABLE_COMPONENTS && serializableComponents.ContainsKey(go)) {
            return serializableComponents[go];
        }
        
        List<MonoBehaviour> result = new List<MonoBehaviour>();
        foreach(MonoBehaviour mb in go.GetComponentsInChildren<MonoBehaviour>(true)) {                    
            CustomizerSerializable cs = mb as CustomizerSerializable;
            
            if (cs != null) {
                result.Add(mb);
            }
        }

        result.Sort(MonoBehaviourComparison);
        
        if (CACHE_SERIALIZABLE_COMPONENTS) {
            serializableComponents.Add(go, result);
        }
        return result;
    }

    /// <summary>
    /// Orders by type name and then by object name with the culture-aware string CompareTo; two
    /// components that tie on both log an error, and List.Sort does not keep their relative order
    /// fixed.
    /// </summary>
    static int MonoBehaviourComparison(MonoBehaviour mb1, MonoBehaviour mb2) {
        if (mb1 == mb2) return 0;
        
        int typeCheck = mb1.GetType().Name.CompareTo(mb2.GetType().Name);
        if (typeCheck != 0) return typeCheck;
        
        int nameCheck = mb1.name.CompareTo(mb2.name);
        if (nameCheck != 0) return nameCheck;
        
        DebugEx.LogError("MonoBehaviour comparison returned 0. " + mb1 + " vs " + mb2);
        return 0;
    }

    public event CustomizeHandler Customized;
    
    static Stamp customizerOnSNV = Stamp.New("Customizer OnSNW", true);
    
    /// <summary>
    /// Wire format: the ownsEquippedItems flag, an int count, then for each resource a short
    /// resource index followed by a byte payload written by that item's serializable components.
    /// The writer uses the sorted list including hidden items, so names appear in a stable order.
    /// </summary>
    public override void OnSerializeNetworkViewEx(BitStreamEx stream,  NetworkMessageInfoEx info) {
        customizerOnSNV.Start();
        
        stream.Serialize(ref ownsEquippedItems);
        
        if (stream.isWriting) {
            List<string> names = GetResourcesList(true);        
            int size = names.Count;
            stream.Serialize(ref size);
            
            List<string> visitedResources = new List<string>();
            foreach(string resourceName in names) {
                if (visitedResources.Contains(resourceName))
                    DebugEx.LogError("Customizer Serialization: resource already serialized: " + resourceName);
                else
                {
                    GameObject go = GetEquipped(resourceName);
                
                    MemoryStream ms = new MemoryStream();
                    if (go) {
                        foreach(var mb in GetSerializableComponents(go)) {
                            
                            CustomizerSerializable cs = mb as CustomizerSerializable;
                            
                            if (cs != null) {                        
                                cs.OnSerializeCustomizer(ms, true);
                            }
                        }
                    }
                    // Resources travel as short indices, so both ends must resolve indices to the
                    // same names through AtmoResources.
                    short resourceIndex = AtmoResources.GetResourceIndex(resourceName);
                    
                    stream.Serialize(ref resourceIndex);
                    stream.Serialize(ms);
                }
            }
        }
        else if (stream.isReading) {
            // Unblocks Refresh on this remote copy; see the check at the top of Refresh.
            onSerializeReceived = true;
            List<string> resourceNames = new List<string>();
            Dictionary<string, MemoryStream> resourceToMs = new Dictionary<string, MemoryStream>();
            
            int size = 0;
            stream.Serialize(ref size);
            for (int i = 0; i < size; i++) {
                short resourceIndex = -1;
                stream.Serialize(ref resourceIndex);
                
                string resourceName = AtmoResources.GetResourceName(resourceIndex);
                
                resourceNames.Add(resourceName);
                
                MemoryStream ms = new MemoryStream();
                stream.Serialize(ms);
                
                // A duplicated name keeps only its first payload, though the name still goes into
                // resourceNames for the comparison below.
                if (resourceToMs.ContainsKey(resourceName)) {
                    DebugEx.LogError("Customizer Serialization: resource already deserialized: " + resourceName);
                    NetInstance ni = NetInstance.FindInParents(gameObject);
                    if (ni)
                    {
                        DebugEx.LogWarning("On: " + ni.viewID);
                    }
                }
                else
                {
                    resourceToMs.Add(resourceName, ms);
                }
            }
            
            // Stays true only when the new list equals the last received list element by element,
            // and in that case nothing is re-equipped. For example, last [a, b] and new [a, c]
            // sets it false and the new list is applied.
            bool needsUnequip = true;
            if (lastResourceNamesReceived.Count != resourceNames.Count) {
                needsUnequip = false;
            }
            else {
                for(int i = 0; i < lastResourceNamesReceived.Count; i++) {
                    if (lastResourceNamesReceived[i] != resourceNames[i])
                        needsUnequip = false;
                }
            }
                                    
            if (!needsUnequip)
            {
                // Items already loaded are instantiated and refreshed right away so their payloads
                // can be applied below; items still queued are not found by GetEquipped, and their
                // payloads from this message are skipped.
                SetResources(resourceNames.ToArray());
                Refresh(true);
                lastResourceNamesReceived = resourceNames;
            }            
            
            foreach(var pair in resourceToMs) {                
                // Items with no serializable state send an empty payload, which needs no reading.
                if (pair.Value.Length <= 0) {
                    continue;
                }
                
                GameObject go = GetEquipped(pair.Key);                
                if (go) {
                    MemoryStream ms = pair.Value;
                    // The stream was just filled by Serialize and its position is at the end, so
                    // it is rewound before the components read from it.
                    ms.Seek(0, SeekOrigin.Begin);
                    
                    foreach(var mb in GetSerializableComponents(go)) {                    
                        CustomizerSerializable cs = mb as CustomizerSerializable;
                        
                        if (cs != null) {                        
                            cs.OnSerializeCustomizer(ms, false);
                        }
                    }
                }
            }
        }
        
        customizerOnSNV.End();
    }
    
    //I've created this to avoid overload of usage ComponentEx.FindInParent:Customizer    
    public static Customizer FindInParents(GameObject go) {
        // Searches this object and its parents for the first Customizer.
        return ComponentEx.FindInParents<Customizer>(go);
    }
    
    //Clothes on bag. It's a sort of temporary CP where player may choose clothes after buying an item, for instance.
    public void AddToBag(string resourceName) {
        bag.Add(resourceName);
    }
    List<string> bag = new List<string>();        
    
    /// Unequip an item if it is not the main gender and doesn't use nude slots
    public bool TryToUnequip(string name) {
        // Refuses to remove a main gender item or any item whose slots use nude slots and returns
        // false for those. A child without a CharItem, or a missing name, is handled as in
        // Unequip.
        Transform t = transform.Find(name);
        if (t == null) {
            return false;
        }
        CharItem cItem = t.GetComponent<CharItem>();
        if (cItem) {
            if (cItem.IsMainGender) {
                return false;
            }
            foreach(CSlots slots in cItem.GetComponentsInChildren<CSlots>(true)) {
                if (slots.UsesNudeSlots()) {
                    DebugEx.Log("Cannot unequip: " + name + " because it uses nude slots");
                    return false;
                }
            }
        }
        Unequip(name);
        return true;
    }
    
    /// Unequip an item using the resource name as key. Eg: Unequip("ci_emptyskin")
    /// See also RequestRefresh();
    public void Unequip(string name) {
        // Looks only at direct children by exact name. A refresh is requested only if something
        // was removed, but RecoverPrevItems is called either way.
        Transform t = transform.Find(name);
        if (t) {
            Remove(t.gameObject, "unequip");
            needsRefresh = true;
        }
        RecoverPrevItems(name);
    }
    
    /// Unequip all resources from the character
    public void UnequipAll() {
        // Names are collected first because Remove unparents children, which would disturb the
        // enumeration of transform.
        List<string> t = new List<string>();
        foreach(Transform child in transform) {
            if (child == null || child.gameObject == null) continue;
            
            CharItem cItem = child.GetComponent<CharItem>();
            if (cItem) {
                t.Add(child.name);
            }
        }
        
        Unequip(t.ToArray());
    }
    
    /// Unequi a list of resources. See: Unequip()    
    public void Unequip(string[] names) {
        // A null array is ignored; each name is passed to Unequip(string) in turn.
        if (names == null) { return; }
        
        foreach(var name in names) {
            Unequip(name);
        }
    }
    
    /// Unequip the resources of a RemoteData instance. See Net.RemoteData() and #Unequip(string[] name).
    public void Unequip(Net.RemoteData data) {
        Unequip(data.data);
    }
    
    /// Unequip an object using the name of a slot. e.g: UnequipSlot("mouth");
    public void UnequipSlot(string slotName) {
        // Uses reflection to read the public CharSlots field called slotName, for example "mouth".
        // Every item with any CSlots whose value for that field is not none is removed, whether
        // the slot is physic or only visibility.
        FieldInfo slotField = typeof(CharSlots).GetField(slotName);
        if (slotField == null) {
            DebugEx.LogWarning("Slot does not exist: " + slotName, this);
            return;
        }        
        
        List<GameObject> removeList = new List<GameObject>();
        
        foreach(Transform child in transform) {
            if (child == null || child.gameObject == null) continue;
            
            bool cs = false;
            CharItem cItem = child.GetComponent<CharItem>();
            if (cItem) {
                
                foreach(CSlots slots in cItem.GetComponentsInChildren<CSlots>(true)) {
                    SlotType slotValue = (SlotType)slotField.GetValue(slots);
                    if (slotValue != SlotType.none) {
                        cs = true;
                        break;
                    }
                }
                
                if (cs) {
                    removeList.Add(cItem.gameObject);
                    needsRefresh = true;
                }
            }
        }
        
        foreach(GameObject go in removeList) {
            Remove(go, "unequip slot " + slotName);
        }
    }
    
    /// Unequip the whole set that he's currently using (if it is using one)
    public void UnequipSet() {        
        // Removes every equipped item except face and skin items, which leaves the bare body for
        // the next refresh to refill with defaults.
        List<GameObject> removeList = new List<GameObject>();
        
        foreach(Transform child in transform) {
            if (child == null || child.gameObject == null) continue;
            
            CharItem cItem = child.GetComponent<CharItem>();
            if (cItem && !cItem.IsFaceOrSkin) {
                removeList.Add(child.gameObject);
                needsRefresh = true;
            }
        }
        
        foreach(GameObject go in removeList) {
            Remove(go, "UnequipSet");
        }
    }
    
    /// <summary>
    /// Removes items whose ShowWhenEquipped is false; GetResourcesList never reports these, so they
    /// would otherwise not be transmitted.
    /// </summary>
    public void UnequipNonShowEquippedItems() {
        List<GameObject> removeList = new List<GameObject>();
        
        foreach(Transform child in transform) {
            if (child == null || child.gameObject == null) continue;
            
            CharItem cItem = child.GetComponent<CharItem>();
            if (cItem && !cItem.ShowWhenEquipped) {
                removeList.Add(child.gameObject);
                needsRefresh = true;
            }
        }
        
        foreach(GameObject go in removeList) {
            Remove(go, "remove non show when equipped");
        }
    }
    
    /// <summary>
    /// The object is deactivated and unparented at once, because Destroy only takes effect later in
    /// the frame. Loops over children in the same frame, such as Refresh's passes and IsEquipped,
    /// therefore no longer see it.
    /// </summary>
    void Remove(GameObject go, string reason) {
        if (Game.DevMode) {
            DebugEx.Log("Removing: " + go.name + " reason: " + reason);
        }
        GameObjectEx.SetActiveRecursively(go, false);
        go.transform.parent = null;
        Destroy(go);
    }
     
    
    /// Gets the encoded list of the resources equipped by the character. It doesn't includes startup tags by default.
    /// The resources are separated by '#' character
	public string GetResources(bool includeHidden)
	{    
	    // Keeps weapon items; see the overload for filtering them out.
	    return GetResources(includeHidden, false);
	}
	
    /// <summary>
    /// With ignoreWeapons, names starting with "ci_w_" are skipped. Every name is followed by '#',
    /// so the string ends with a separator, for example "a#b#".
    /// </summary>
    public string GetResources(bool includeHidden, bool ignoreWeapons)
	{    
        StringBuilder sb = new StringBuilder();
		foreach(string s in GetResourcesList(includeHidden)) {
		    if (ignoreWeapons && s.StartsWith("ci_w_")) { continue; }		    
			sb.Append(s + '#');
		}       
		return sb.ToString();
	}
    
    /// Gets the equipped resource list
	public List<string> GetResourcesList(bool includeHidden)
	{	
        // Includes only CharItems marked ShowWhenEquipped, and hidden ones only when includeHidden
        // is set. Names are deduplicated and sorted ordinally, so the list has the same order on
        // every machine and can be compared element by element after transmission.
        List<string> names = new List<string>();
        foreach(Transform child in transform) {            
            if (child == null || child.gameObject == null) continue;
            
            CharItem cItem = child.GetComponent<CharItem>();
            if (cItem) {
                if (includeHidden || !cItem.Hidden) {
                    if (cItem.ShowWhenEquipped) {
                        string name = AtmoResources.GetResourceName(cItem.gameObject);
                        if (!names.Contains(name)) {
                            names.Add(name);
                        }
                    }
                }
            }
        }        
        names.Sort(System.StringComparer.Ordinal);
		return names;
	}
	
	/// Sets the resources of the character. Eg: SetResources(resources.Split('#'))
	/// See also: GetResources, SetResources(string[] values), GetResourcesList, SetResources(string values)
	public void SetResources(string values)
	{
		// String.Split keeps empty entries, so "a#b#" gives "a", "b" and an empty string; the
		// empty entry never equips anything.
		SetResources(values.Split(new char[] { '#' }));
	}
    
    /// Sets the resources of the character with a list of resource names.
    /// See also: GetResources, SetResources(string values), GetResourcesList, SetResources(string values)
	public void SetResources(string[] values)
	{
		// Anything queued earlier through EquipQueued is dropped, and only the names in values
		// stay pending.
		resourcesToEquip.Clear();
		List<string> valuesList = new List<string>();
		foreach (string s in values)
		{
			valuesList.Add(s);
			if (!IsEquipped(s))
			{
				resourcesToEquip.Add(s);
			}
		}
		List<string> valuesToUnequip = new List<string>();
        // Equipped items are compared by resource name, and any item not in values is unequipped,
        // so the final set matches the given list.
        foreach(Transform child in transform) {
            if (child == null || child.gameObject == null) continue;
            
            CharItem cItem = child.GetComponent<CharItem>();
            if (cItem) {
                string s = AtmoResources.GetResourceName(cItem.gameObject);
                if (!valuesList.Contains(s)) {
					valuesToUnequip.Add(s);
                }
            }
        }
		
		foreach (string s in valuesToUnequip)
		{
			Unequip(s);
		}
        
		// Tries to instantiate the new items right away; names whose prefab is not available yet
		// remain queued for the next Update.
		EquipQueuedResources();
	}
}
