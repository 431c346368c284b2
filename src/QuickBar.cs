/*
 * Holds the ten number-key shortcut slots for weapons and abilities, stores them, turns digit key
 * presses into activations, picks which slot to equip next and draws the slots along the bottom of
 * the HUD. The slot array is static and lazily filled with defaults. Load and Save move it to the
 * player profile as item ids when logged in live, or to PlayerPrefs as resource names otherwise.
 * Update reads digit keys and calls the Customizer, LateUpdate applies inserts queued through
 * RequestInsert, and DrawBottomBarShorcuts needs Awake to have set the instance. The FindSugested
 * helpers and the drawing scan slots in display order 1 to 9, then 0.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class QuickBar : MonoBehaviour
{
    /// <summary>
    /// Minimum Time.time gap between two accepted tap activations; at 0, any tap activates as soon
    /// as the Customizer accepts it. It is also the divisor of the cooldown fraction used to dim
    /// icons on the bar.
    /// </summary>
    public static float COOL_DOWN = 0;
    /// <summary>
    /// Time.time of the last activation the Customizer accepted in Update; it starts the cooldown.
    /// </summary>
    static float activatedTime = 0;
    public static float ActivatedTime
    {
        get { return activatedTime; }
    }
    
    static string lastActivableTimedUsed = string.Empty;
    public static string LastActivatedTimeUsed
    {
        get { return lastActivableTimedUsed; }
    }
    
    /// <summary>
    /// Digit key and realtimeSinceStartup of the latest key-down. lastTimePressed is 0 until the
    /// first press and again after a hold has fired, which stops further hold or tap handling.
    /// </summary>
    static KeyCode lastKeyPressed;
    static float lastTimePressed = 0;
    
    /// <summary>
    /// True when the profile's stored slot string differs from the one built from the current
    /// slots. An empty or null stored string counts as unchanged.
    /// </summary>
    public static bool HasChanged
    {
        get
        {
            if (!string.IsNullOrEmpty(User.LocalProfile.activableItems))
            {
                return User.LocalProfile.activableItems.CompareTo(CurrentItems) != 0;
            }
            return false;
        }
    }
    
    /// <summary>
    /// Slot resource names the Rulebook rejects, rebuilt by UpdateDisallowedAbilities; used to flag
    /// use of such abilities and to draw warning icons.
    /// </summary>
    static List<string> disallowedAbilities = new List<string>();
    
    static string[] items;
    /// <summary>
    /// Created on first access with ten slots, where slot index equals the digit key. Slots 1 to 3
    /// get default items; the others stay null, and every reader treats null like empty.
    /// </summary>
    public static string[] Items
    {
        get
        {
            if (items == null)
            {
                items = new string[10];
                items[1] = "ci_w_wooden_sword";
                items[2] = "ci_w_buccaneer_cannon";
                items[3] = "ci_w_laser_blue";
            }
            return items;
        }
    }
    
    /// <summary>
    /// Builds the live-profile form of the slots: one "id;" per slot, with "0;" when the slot is
    /// empty, the name is unknown, or no instance of that item exists. For example, if only slot 1
    /// holds an item with id 12, the result is "0;12;0;0;0;0;0;0;0;0;". Every slot writes an entry,
    /// so positions always line up with slot indices.
    /// </summary>
    public static string CurrentItems
    {
        get
        {
            string activableItems = string.Empty;
            for (int i = 0; i < Items.Length; i++)
            {
                string activableItem = Items[i];
                if (!string.IsNullOrEmpty(activableItem) && RENSADEXItems.Items.ContainsKey(activableItem) && RENSADEXItems.ItemInstancesByItemId.ContainsKey(RENSADEXItems.Items[activableItem].id))
                {
                    activableItems += RENSADEXItems.Items[activableItem].id + ";";
                }
                else
                {
                    activableItems += "0;";
                }
            }
            return activableItems;
        }
    }
    
    /// <summary>
    /// Drops the slots, so the next access to Items recreates the defaults.
    /// </summary>
    public static void Clear()
    {
        items = null;
    }
    
    /// <summary>
    /// Frames for the recharge spinner and the idle animation. They are read through the Awake
    /// instance, while the slots themselves are static.
    /// </summary>
    public Texture2D[] SpinnerImages;
    public Texture2D[] IdleImages;

    /// <summary>
    /// Online, the slot ids are written into the profile and sent through
    /// Request.UpdatePlayerProfile. Offline, the resource names are joined with ";" (a null slot
    /// adds just ";"). Either way, the disallowed list is then rebuilt from the saved slots.
    /// </summary>
    public static void Save()
    {
        if (Game.LiveLogin)
        {
            User.LocalProfile.activableItems = CurrentItems;
            Request.UpdatePlayerProfile(User.LocalProfile, null, null);
        }
        else
        {
            string activableItems = string.Empty;
            for (int i = 0; i < Items.Length; i++)
            {
                activableItems += Items[i] + ";";
            }
            PlayerPrefs.SetString("customShortcuts", activableItems);
        }
        UpdateDisallowedAbilities();
    }

    public static void Load()
    {
        if (Game.LiveLogin)
        {
            // Empty entries are removed, but CurrentItems always writes a "0;" placeholder, so
            // entry i still maps to slot i. Entries that are 0, unknown or not owned clear their
            // slot.
            string[] activableItems = User.LocalProfile.activableItems.Split(new string[] { ";" }, System.StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < activableItems.Length; i++)
            {
                int activableItemId = int.Parse(activableItems[i]);
                if (activableItemId > 0 && RENSADEXItems.ItemsById.ContainsKey(activableItemId) && RENSADEXItems.ItemInstancesByItemId.ContainsKey(activableItemId))
                {
                    string itemName = RENSADEXItems.ItemsById[activableItemId];
                    // Clears the same item from any other slot before placing it, so a name
                    // appears in only one slot.
                    Erase(itemName);
                    Items[i] = itemName;
                }
                else
                {
                    Items[i] = string.Empty;
                }
            }
        }
        else
        {
            // Empty entries are kept so positions map to slots. The trailing ";" written by Save
            // yields an eleventh empty piece, which the bounds check below drops.
            string[] items = PlayerPrefs.GetString("customShortcuts", string.Empty).Split(new string[] { ";" }, System.StringSplitOptions.None);
            for (int i = 0; i < items.Length; i++)
            {
                if (i < Items.Length)
                {
                    Items[i] = items[i];
                }
            }
        }
    }
    
    public static void UpdateDisallowedAbilities()
    {
        // Cleared first, so when the Rulebook warning is off the list stays empty and no slot is
        // flagged or drawn as disallowed.
        disallowedAbilities.Clear();
        if (!Rulebook.ShowDisallowedAbilitiesWarning)
        {
            return;
        }
        for (int i = 0; i < Items.Length; i++)
        {
            if (!Rulebook.IsAllowedAbility(Items[i]))
            {
                disallowedAbilities.Add(Items[i]);
            }
        }
    }
    
    /// <summary>
    /// Empties every slot holding this name, including duplicates.
    /// </summary>
    public static void Erase(string name)
    {
        for (int i = 0; i < Items.Length; i++)
        {
            if (Items[i] == name)
            {
                Items[i] = string.Empty;
            }
        }
    }

    /// <summary>
    /// Maps a boxed slot index to a resource name until the next LateUpdate. Hashtable.Add throws
    /// if the same index is requested twice before that.
    /// </summary>
    static Hashtable toInsert = new Hashtable();
    public static void RequestInsert(int index, string name)
    {
        toInsert.Add(index, name);
    }

    /// <summary>
    /// Must be called once per frame. A digit tapped and released within 0.5 real seconds activates
    /// its slot's item; a digit held past 0.5 seconds deactivates it. Example: key down at 10.0 and
    /// up at 10.3 activates; still held at 10.6 deactivates.
    /// </summary>
    public static void Update(Customizer customizer)
    {
        for (KeyCode k = KeyCode.Alpha0; (int)k <= (int)KeyCode.Alpha9; ++k)
        {
            // KeyCode digits are consecutive, so Alpha0 to Alpha9 give slot indices 0 to 9.
            int index = k - KeyCode.Alpha0;
            if (index >= 0 && index < Items.Length)
            {
                if (Input.GetKeyDown(k))
                {
                    lastTimePressed = Time.realtimeSinceStartup;
                    lastKeyPressed = k;
                }
            }
        }

        int aux = lastKeyPressed - KeyCode.Alpha0;
        // Before any digit press, lastKeyPressed is KeyCode.None and aux is not a slot index, so
        // this guard also keeps Items[aux] from being read.
        if (lastTimePressed != 0)
        {
            string weaponNameToActivate = Items[aux];
            if (Input.GetKey(lastKeyPressed) && Time.realtimeSinceStartup > lastTimePressed + 0.5f)
            {
                // Reset at once so a long hold deactivates only once instead of every frame.
                lastTimePressed = 0;
                if (customizer.Deactivate(weaponNameToActivate))
                {
                }
            }
            else if (Input.GetKeyUp(lastKeyPressed) && Time.realtimeSinceStartup < lastTimePressed + 0.5f)
            {
                // Press timing uses unscaled real time, but the cooldown is measured in scaled
                // Time.time. activatedTime moves only when the Customizer accepts the activation.
                if (Time.time > activatedTime + COOL_DOWN && customizer.Activate(weaponNameToActivate))
                {
                    activatedTime = Time.time;
                }
            }
        }
    }

    #region Singleton

    private static QuickBar instance;
    /// <summary>
    /// Stores the scene component used by DrawBottomBarShorcuts for its images; drawing is skipped
    /// until this has run.
    /// </summary>
    void Awake()
    {
        instance = this;
    }

    #endregion

    /// <summary>
    /// Applies queued inserts once per frame, after Update has read keys for that frame.
    /// </summary>
    public void LateUpdate()
    {
        if (toInsert.Count > 0)
        {
            foreach (DictionaryEntry e in toInsert)
            {
                // Clears the name from any other slot first, so the inserted item ends up only in
                // the requested slot.
                Erase(e.Value.ToString());

                // The key was boxed from an int in RequestInsert, so it is parsed back through its
                // text form.
                Items[int.Parse(e.Key.ToString())] = e.Value.ToString();
            }
            // Cleared after the loop, because the Hashtable cannot change while it is being
            // enumerated.
            toInsert.Clear();
        }
    }
    
    /// <summary>
    /// Raises the Rulebook flag when the activated resource is on the disallowed list; the list is
    /// empty when warnings are off.
    /// </summary>
    public static void OnAbilityActivated(string activableResource)
    {
        if (disallowedAbilities.Contains(activableResource))
        {
            Rulebook.DisallowedAbilityUsed = true;
        }
    }
    
    /// <summary>
    /// Puts the Customizer's current hand weapon and shield on the bar, preferring a slot already
    /// used by the same kind of item.
    /// </summary>
    public static void AddEquippedWeaponsToQuickBar(Customizer customizer, bool removeMeleeIfNothingIsEquipped)
    {
        if (customizer == null)
        {
            DebugEx.LogError("Cannot add equipped weapons to quick bar: customizer is null");
            return;
        }
        Weapon currentWeapon = customizer.CurrentWeaponNoHands;
        // A shield in the weapon position is ignored here; it is handled by the CurrentShield step
        // below.
        if (currentWeapon is Shield)
        {
            currentWeapon = null;
        }
        if (currentWeapon)
        {
            if (currentWeapon is Melee)
            {
                // Prefers the first slot holding a non-shield melee item; -1 means no suggestion.
                AddItemToQuickBar(currentWeapon.name, FindSugestedMeleeSlot(false));
            }
            else if (currentWeapon is Ranged)
            {
                Ranged ranged = (Ranged)(currentWeapon);
                // Prefers a slot holding a ranged item that uses the same ammo type.
                AddItemToQuickBar(currentWeapon.name, FindSugestedAmmoSlot(ranged.ammoType));
            }
            else
            {
                AddItemToQuickBar(currentWeapon.name);
            }
        }
        Weapon currentShield = customizer.CurrentShield;
        if (currentShield)
        {
            int meleeSlot = FindSugestedMeleeSlot(true);
            // With no shield already on the bar, slot 0 is suggested.
            AddItemToQuickBar(currentShield.name, meleeSlot >= 0 ? meleeSlot : 0);
        }
        bool removeMeleeWhenEquipping = false;
        if (removeMeleeWhenEquipping && currentWeapon == null && removeMeleeIfNothingIsEquipped)
        {
            RemoveMeleeWeapons(currentShield == null);
        }
    }

    /// <summary>
    /// Returns the first slot, in display order, whose resource has a Melee component and whose
    /// being a Shield equals onlyShields, or -1. Empty or unloaded slots are skipped.
    /// </summary>
    public static int FindSugestedMeleeSlot(bool onlyShields)
    {
        DebugEx.Log("FindMeleeSlot");
        string[] items = Items;
        for (int i = 0; i < items.Length; i++)
        {
            // With ten slots, i from 0 to 9 gives indices 1, 2, …, 9, 0, which matches the key
            // row.
            int index = (i+1) % items.Length;
            string resourceName = items[index];
            if (string.IsNullOrEmpty(resourceName))
            {
                continue;
            }
            GameObject resourceGO = AtmoResources.Get(resourceName);
            if (resourceGO == null)
            {
                DebugEx.LogWarning("The item was not loaded: " + resourceName + " at: " + index);
                continue;
            }
            Melee melee = resourceGO.GetComponent<Melee>();
            if (melee == null)
            {
                continue;
            }
            if (onlyShields != (melee is Shield))
            {
                continue;
            }
            return index;
        }
        return -1;
    }
    
    /// <summary>
    /// Finds the slot of the item's ammo type. Returns -1 if the item is not loaded or has no
    /// Ranged component.
    /// </summary>
    public static int FindQuickBarSlotOfAmmoType(string itemName)
    {
        DebugEx.Log("FindQuibarSlotOfAmmoType " + itemName);
        GameObject ammoGO = AtmoResources.Get(itemName);
        if (ammoGO == null)
        {
            DebugEx.LogWarning("The item was not loaded: " + itemName);
            return -1;
        }
        Ranged ammo = ammoGO.GetComponent<Ranged>();
        if (ammo == null)
        {
            return -1;
        }
        return FindSugestedAmmoSlot(ammo.ammoType);
    }
    
    /// <summary>
    /// Returns the first slot, in display order, whose Ranged resource uses ammo type at, or -1.
    /// </summary>
    public static int FindSugestedAmmoSlot(AmmoType at)
    {
        DebugEx.Log("FindQuibarSlotOfAmmoType " + at);
        string[] items = Items;
        for (int i = 0; i < items.Length; i++)
        {
            int index = (i+1) % items.Length;
            string resourceName = items[index];
            if (string.IsNullOrEmpty(resourceName))
            {
                continue;
            }
            GameObject resourceGO = AtmoResources.Get(resourceName);
            if (resourceGO == null)
            {
                DebugEx.LogWarning("The item was not loaded: " + resourceName + " at: " + index);
                continue;
            }
            Ranged ranged = resourceGO.GetComponent<Ranged>();
            if (ranged == null)
            {
                continue;
            }
            if (ranged.ammoType == at)
            {
                return index;
            }
        }
        return -1;
    }
    
    /// <summary>
    /// Empties every slot whose resource has a Melee component; slots with a Shield component are
    /// kept unless removeShields is true.
    /// </summary>
    public static void RemoveMeleeWeapons(bool removeShields)
    {
        DebugEx.Log("RemoveMeleeWeaponsFromQuickBar " + removeShields);
        string[] items = Items;
        for (int i = 0; i < items.Length; i++)
        {
            string resourceName = items[i];
            if (string.IsNullOrEmpty(resourceName))
            {
                continue;
            }
            GameObject resourceGO = AtmoResources.Get(resourceName);
            if (resourceGO == null)
            {
                DebugEx.LogWarning("The item was not loaded: " + resourceName + " at: " + i);
                return;
            }
            if (resourceGO.GetComponent<Melee>())
            {
                if (removeShields || resourceGO.GetComponent<Shield>() == null)
                {
                    DebugEx.Log("Removing melee item: " + resourceName + " at: " + i);
                    items[i] = string.Empty;
                }
            }
        }
    }
    
    /// <summary>
    /// -1 means no suggested slot, so only the free-slot search applies.
    /// </summary>
    public static bool AddItemToQuickBar(string itemName)
    {
        return AddItemToQuickBar(itemName, -1);
    }
    /// <summary>
    /// Places an item and returns true if it landed in a slot. Order: an older rank's slot is taken
    /// over; then the suggested slot, if empty or holding a compatible kind; then a refusal if the
    /// item is already present; then the first free slot.
    /// </summary>
    public static bool AddItemToQuickBar(string itemName, int suggestedSlot)
    {
        DebugEx.LogWarning("Adding item to the quick bar: " + itemName);
        GameObject resourceGO = AtmoResources.Get(itemName);
        if (resourceGO == null)
        {
            DebugEx.LogError("Cannot add this item to the quick bar: " + itemName + " It was not loaded yet.");
            return false;
        }
        CResource newItem = resourceGO.GetComponent<CResource>();
        if (newItem == null || !newItem.CanBeQuickEquipped(true))
        {
            DebugEx.LogWarning("This item cannot be quick equipped: " + itemName);
            return false;
        }
        string[] items = Items;
        // The loop does not break, so with duplicates this is the last slot holding the item.
        int itemAlreadyExistingIndex = -1;
        for (int i = 0; i < items.Length; i++)
        {
            if (items[i] == itemName)
            {
                itemAlreadyExistingIndex = i;
            }
        }
        // An upgrade replaces its previous rank in place. That slot overrides any caller
        // suggestion and is emptied, so the step below fills it.
        CResource prevVersion = newItem.PrevRanked;
        if (prevVersion)
        {
            for (int i = 0; i < items.Length; i++)
            {
                if (items[i] == prevVersion.name)
                {
                    DebugEx.Log("*** Replacing " + prevVersion.name + " with " + itemName);

                    suggestedSlot = i;
                    items[suggestedSlot] = null;
                    break;
                }
            }
        }
        if (suggestedSlot != -1)
        {
            string currentSuggestedSlotItem = items[suggestedSlot];
            if (string.IsNullOrEmpty(currentSuggestedSlotItem))
            {
                items[suggestedSlot] = itemName;
                DebugEx.Log("Item added to suggested empty quick bar slot: " + itemName + " at: " + suggestedSlot);
                return true;
            }
            else
            {
                GameObject currentSuggestedSlotItemGo = AtmoResources.Get(currentSuggestedSlotItem);
                if (currentSuggestedSlotItemGo == null)
                {
                    DebugEx.LogWarning("The existing item on the suggested slot cannot be loaded: " + currentSuggestedSlotItem + " at: " + suggestedSlot);
                }
                else
                {
                    // Shields replace only shields, melee items replace melee or shields, ranged
                    // items replace ranged, and any other kind never replaces an occupied slot.
                    bool newItemCanOverride = false;
                    if (newItem.GetComponent<Shield>())
                    {
                        newItemCanOverride = currentSuggestedSlotItemGo.GetComponent<Shield>() != null;
                    }
                    else if (newItem.GetComponent<Melee>())
                    {
                        newItemCanOverride = currentSuggestedSlotItemGo.GetComponent<Melee>() != null || currentSuggestedSlotItemGo.GetComponent<Shield>() != null;
                    }
                    else if (newItem.GetComponent<Ranged>())
                    {
                        newItemCanOverride = currentSuggestedSlotItemGo.GetComponent<Ranged>() != null;
                    }
                    
                    if (newItemCanOverride)
                    {
                        // If the item is already in another slot, the two swap. Example: the item
                        // sits in slot 4 and slot 2 holds X, so slot 2 gets the item and slot 4
                        // gets X.
                        if (itemAlreadyExistingIndex >= 0 && itemAlreadyExistingIndex != suggestedSlot)
                        {
                            string itemAlreadyExistingNameTmp = items[suggestedSlot];
                            items[suggestedSlot] = itemName;
                            items[itemAlreadyExistingIndex] = itemAlreadyExistingNameTmp;
                            DebugEx.Log("Item swapped with the suggested quick bar slot: " + itemAlreadyExistingIndex + " " + itemName + " <-> " + suggestedSlot + " " + itemAlreadyExistingNameTmp);
                        }
                        else
                        {
                            items[suggestedSlot] = itemName;
                            DebugEx.Log("Item has override suggested quick bar slot: " + itemName + " at: " + suggestedSlot);
                        }
                        return true;
                    }
                }
            }
        }
        // Reached when there was no usable suggestion, so a copy already on the bar is left where
        // it is.
        if (itemAlreadyExistingIndex >= 0)
        {
            DebugEx.Log("Item already exist on the quick bar: " + itemName + " at: " + itemAlreadyExistingIndex);
            return false;
        }
        // Ranged items start at i = 1, so with ten slots they try 2 to 9 and then 0, never slot 1.
        // Other items try 1 to 9 and then 0.
        int freeMeleeSlot = newItem.GetComponent<Ranged>() != null ? 1 : 0;
        for (int i = freeMeleeSlot; i < items.Length; i++)
        {
            int index = (i+1) % items.Length;
            string currentSlotItem = items[index];
            if (string.IsNullOrEmpty(currentSlotItem))
            {
                items[index] = itemName;
                DebugEx.Log("Item added to the quick bar: " + itemName + " at: " + i);
                return true;
            }
        }
        DebugEx.LogWarning("There are no quick bar slots free for this new item: " + itemName);
        return false;
    }

    /// <summary>
    /// Finds the next weapon on the bar after the current one, in display order, and equips it,
    /// plus a shield if requested. When only ranged weapons with ammo were asked for and none
    /// applies while melee exists, it falls back to cycling melee weapons.
    /// </summary>
    public static void Equip(Customizer customizer, bool equipNextWeapon, bool equipFirstShield, bool onlyRangedWithAmmo, bool onlyMelee, CharCategory categoryFilter)
    {
        string weaponNoHandsName = customizer.CurrentWeaponNoHandsName;
        int nextWeaponIndex = -1; // on Quick bar
        int nextShieldIndex = -1;
        int indexOfWeaponNoHands = -1;
        int quickBarToSwitch = -1;
        int firstShieldIndex = -1;
        string[] items = Items;
        int firstMeleeIndex = -1;
        // Looked up only when needed, because only the ammo checks use the player.
        NetPlayer netPlayer = onlyRangedWithAmmo ? NetPlayer.Find(customizer.gameObject) : null;
        // i from 1 to the slot count gives indices 1 to 9 and then 0, the same order as the bar.
        for (int i = 1; i < items.Length + 1; i++)
        {
            int index = (i) % items.Length;
            string itemQuickBar = items[index];
            if (string.IsNullOrEmpty(itemQuickBar))
            {
                continue;
            }
            GameObject equipableGO = AtmoResources.Get(itemQuickBar);
            if (equipableGO == null)
            {
                DebugEx.LogError("QuickBar resource not loaded yet: " + itemQuickBar);
                continue;
            }
            if (firstMeleeIndex < 0 && equipableGO.GetComponent<Melee>())
            {
                firstMeleeIndex = index;
            }
            bool isShield = equipableGO.GetComponent<Shield>() != null;
            if (isShield)
            {
                // nextShieldIndex keeps the first shield on the bar. firstShieldIndex is reset
                // whenever a weapon pick or the current weapon is met, so it ends as the first
                // shield after the last of those.
                if (nextShieldIndex < 0)
                {
                    nextShieldIndex = index;
                }
                if (firstShieldIndex < 0)
                {
                    firstShieldIndex = index;
                }
            }
            CharItem charItem = equipableGO.GetComponent<CharItem>();
            // CharCategory.none disables the filter; otherwise the resource needs a CharItem of
            // that category.
            if (categoryFilter == CharCategory.none || (charItem != null && charItem.category == categoryFilter))
            {
                // Shields never count as weapons here. onlyMelee requires a Melee component, and
                // onlyRangedWithAmmo requires a Ranged component with stock plus clip above 0.
                bool isWeapon = equipableGO.GetComponent<Weapon>() && equipableGO.GetComponent<Shield>() == null;
                if (onlyMelee)
                {
                    Melee melee = equipableGO.GetComponent<Melee>();
                    if (melee == null)
                    {
                        isWeapon = false;
                    }
                }
                if (onlyRangedWithAmmo)
                {
                    Ranged ranged = equipableGO.GetComponent<Ranged>();
                    if (ranged == null || ranged.GetAmmoInStock(netPlayer) + ranged.GetAmmoInClip(netPlayer) <= 0)
                    {
                        isWeapon = false;
                    }
                }
                // nextWeaponIndex is the first candidate on the bar. quickBarToSwitch is the first
                // candidate after the current weapon's slot; the current slot itself is excluded,
                // because its index is recorded later in the same pass.
                if (isWeapon && equipNextWeapon)
                {
                    if (nextWeaponIndex < 0)
                    {
                        nextWeaponIndex = index;
                        firstShieldIndex = -1;
                    }
                    if (quickBarToSwitch < 0 && indexOfWeaponNoHands >= 0)
                    {
                        quickBarToSwitch = index;
                        firstShieldIndex = -1;
                    }
                }
            }
            // Matched by resource name; if the name appears twice, the later slot wins.
            if (weaponNoHandsName == itemQuickBar)
            {
                if (indexOfWeaponNoHands >= 0)
                {
                    DebugEx.LogError("Current weapon quick bar index was found more than once: " + weaponNoHandsName);
                }
                indexOfWeaponNoHands = index;
                firstShieldIndex = -1;
            }
        }
        if (equipNextWeapon)
        {
            // Always un-equip current no-hands weapon, even if we don't have new ones
            customizer.UnequipHands();
        }

        // These comparisons use raw slot indices, not display order, and -1 stands for not found.
        if (onlyRangedWithAmmo)
        {
            if (firstMeleeIndex < 0)
            {
                DebugEx.LogWarning("no melee on quick bar");
                if (indexOfWeaponNoHands < 0 && quickBarToSwitch < 0)
                {
                    quickBarToSwitch = nextWeaponIndex;
                }
            }
            else
            {
                // When the current weapon comes before the first melee slot and the next pick is
                // beyond it or absent, nothing is equipped, which leaves room for the melee
                // fallback below.
                if (indexOfWeaponNoHands < firstMeleeIndex && (quickBarToSwitch > firstMeleeIndex || quickBarToSwitch < 0)) // We have melee or nothing in queue
                {
                    quickBarToSwitch = -1;
                }
                else if (quickBarToSwitch < 0)
                {
                    if (nextWeaponIndex < firstMeleeIndex || indexOfWeaponNoHands < 0 || indexOfWeaponNoHands == nextShieldIndex)
                    {
                        quickBarToSwitch = nextWeaponIndex;
                    }
                }
            }
        }
        else
        {
            // Wraps around to the first candidate only when the bar has melee or the current
            // weapon is not on the bar.
            if (quickBarToSwitch < 0)
            {
                if (firstMeleeIndex >= 0 || indexOfWeaponNoHands < 0)
                {
                    quickBarToSwitch =  nextWeaponIndex;
                }
            }
        }

        // Only one TryToEquip call is made for the weapon, after the hands were already emptied
        // above.
        if (quickBarToSwitch >= 0)
        {
            customizer.TryToEquip(items[quickBarToSwitch]);
        }

        // With no shield after the chosen weapon, the first shield on the bar is used.
        if (equipFirstShield)
        {
            if (firstShieldIndex < 0)
            {
                // no next weapon on the quickbar 
                firstShieldIndex = nextShieldIndex;
            }
            if (firstShieldIndex >= 0)
            {
                customizer.TryToEquip(items[firstShieldIndex]);
            }
        }

        // The recursive call passes onlyRangedWithAmmo as false, so this branch cannot run again
        // inside it.
        if (equipNextWeapon && quickBarToSwitch < 0 && firstMeleeIndex >= 0 && onlyRangedWithAmmo)
        {
            customizer.UnequipHands();
            Equip(customizer, true, true, false, true, CharCategory.meleeWeapon);
        }
        // Stops a reload animation that may still be playing for the weapon just put away.
        if (customizer)
        {
    		CharacterAnimationHandler cah = customizer.GetComponent<CharacterAnimationHandler>();
    		if (cah && cah.IsPlaying(AnimationTag.reload))
            {
    			cah.StopRequestedAnim();
            }
        }
    }
    
    /// <summary>
    /// Mathf.Lerp clamps its parameter, so the option maps to a scale from 0.7 to 1.25; for
    /// example, 0.5 gives 0.975.
    /// </summary>
    static float BottomBarSize
    {
        get { return Mathf.Lerp(0.7f, 1.25f, Options.BottomBarSelectedSize); }
    }
    /// <summary>
    /// Slide offset of the bar as a fraction of its height, and the shared icon brightness of slots
    /// that are not equipped.
    /// </summary>
    static float bottomBarHeightPlus = 0;
    static float bottomBarItemsAlpha = 0;
    /// <summary>
    /// Must be called from OnGUI after Awake, and does nothing while the size option is 0. Slots
    /// are drawn left to right as 1 to 9 and then 0.
    /// </summary>
    public static void DrawBottomBarShorcuts(Customizer customizer)
    {
        if (instance == null || Options.BottomBarSelectedSize == 0)
        {
            return;
        }
        // The slide offset moves only on Layout events, so it changes once per GUI pass rather
        // than once for every event in it.
        if (Event.current.type == EventType.Layout)
        {
            if (Ingame.showGameEnd || Ingame.showGamePaused || Ingame.SkippingPauseMenu || Ingame.CCInUse)
            {
                // Advance
                bottomBarHeightPlus = Mathf.Lerp(bottomBarHeightPlus, 1.5f, TimeEx.UpdateDeltaTime * 2);
            }
            else
            {
                // Restore
                bottomBarHeightPlus = Mathf.Lerp(bottomBarHeightPlus, -0.5f, TimeEx.UpdateDeltaTime * 2);
            }
            // The easing targets, 1.5 and -0.5, lie past the clamp range of -0.2 to 1, so the
            // value reaches the bounds instead of only approaching them.
            bottomBarHeightPlus = Mathf.Clamp(bottomBarHeightPlus, -0.2f, 1);
        }
        float size = BottomBarSize;
        float bottomBarHeight = Skins.PlayHUDSkin.BottomItemBar.fixedHeight * size;
        // The top is viewport height minus height × (1 − offset). An offset of 1 puts the bar just
        // below the screen; -0.2 lifts it, for example 72 pixels up for a bar 60 pixels tall.
        Rect bottomArea = new Rect(Ingame.CurrentViewport.x, Ingame.CurrentViewport.height - bottomBarHeight * (1 - bottomBarHeightPlus), Ingame.CurrentViewport.width, bottomBarHeight);
        GUILayout.BeginArea(bottomArea);
        GUILayout.BeginHorizontal();
        GUILayout.FlexibleSpace();
        for (int i = 0; i < Items.Length; i++)
        {
            // The same display order as the key row, with the key digit drawn in each cell.
            int itemIndex = (i+1) % Items.Length;
            GUIStyle itemStyle = new GUIStyle(Skins.PlayHUDSkin.BottomItemBar);
            itemStyle.fixedHeight *= size;
            itemStyle.fixedWidth *= size;
            GUILayout.BeginVertical();
            GUILayout.FlexibleSpace();
            string activatorName = Items[itemIndex];
            // Fraction of the cooldown that has passed since the last activation, kept between 0
            // and 1; 1 means ready.
            float percent = Mathf.Clamp01((Time.time - ActivatedTime) / COOL_DOWN);
            // Prefers the Customizer's equipped instance of the resource and falls back to the
            // loaded resource.
            GameObject resourceGO = customizer ? customizer.GetEquipped(activatorName) : null;
            if (resourceGO == null)
            {
                resourceGO = AtmoResources.Get(activatorName);
            }
            if (resourceGO)
            {
                CResource resource = resourceGO.GetComponent<CResource>();
                if (resource)
                {
                    // Equipped items, other than CharAnimation resources, are drawn toggled on at
                    // full brightness.
                    if (!(resource is CharAnimation) && customizer != null && customizer.IsEquipped(resource.name))
                    {
                        GUILayoutEx.LabelToggle(true, new GUIContent(resource.icon), itemStyle);
                    }
                    else
                    {
                        Color prevColor = GUI.contentColor;
                        if (Event.current.type == EventType.Layout)
                        {
                            if (percent < 1)
                            {
                                if (bottomBarItemsAlpha > 0)
                                {
                                    // The targets overshoot 0 and 1 and are then clamped, so the
                                    // fade ends exactly at the bound. The fade out runs at half
                                    // the rate of the fade in.
                                    bottomBarItemsAlpha = Mathf.Lerp(bottomBarItemsAlpha, -0.01f, Mathf.Clamp01(Time.deltaTime * 0.5f));
                                    bottomBarItemsAlpha = Mathf.Max(bottomBarItemsAlpha, 0);
                                }
                            }
                            else
                            {
                                if (bottomBarItemsAlpha < 1)
                                {
                                    bottomBarItemsAlpha = Mathf.Lerp(bottomBarItemsAlpha, 1.01f, Mathf.Clamp01(Time.deltaTime * 1f));
                                    bottomBarItemsAlpha = Mathf.Min(bottomBarItemsAlpha, 1);
                                }
                            }
                        }

                        // Only RGB is scaled, so the icon darkens toward black rather than
                        // becoming transparent.
                        GUI.contentColor = new Color(GUI.contentColor.r * bottomBarItemsAlpha, GUI.contentColor.g * bottomBarItemsAlpha, GUI.contentColor.b * bottomBarItemsAlpha);
                        GUILayoutEx.LabelToggle(false, new GUIContent(resource.icon), itemStyle);
                        GUI.contentColor = prevColor;
                    }
                    Rect newCellRect = GUILayoutUtility.GetLastRect();
                    Rect DisallowedWarningRect = newCellRect;
                    Rect numberLabelRect = newCellRect;
                    // A 15×15 key number in the cell's bottom-right corner.
                    numberLabelRect.x = numberLabelRect.xMax - 15;
                    numberLabelRect.y = numberLabelRect.yMax - 15;
                    numberLabelRect.width = 15;
                    numberLabelRect.height = 15;
                    GUI.Label(numberLabelRect, itemIndex.ToString(), Skins.PlayHUDSkin.BottomItemNumber);

                    // A value below 1 means the resource is still recharging and selects a spinner
                    // frame.
                    float progress = resource.IsReadyForActivation(customizer);
                    if (Event.current.type == EventType.Repaint)
                    {
                        if (instance.SpinnerImages != null && instance.SpinnerImages.Length > 0 && progress != 1)
                        {
                            // Frame = round((1 − progress) × (frames − 1)); with 9 frames and
                            // progress 0.25, that is round(6) = 6.
                            int imageIndex = Mathf.RoundToInt((1-progress) * (instance.SpinnerImages.Length - 1));
                            if (imageIndex >= 0 && imageIndex < instance.SpinnerImages.Length)
                            {
                                Color prevColor = GUI.color;
                                GUI.color = new Color(GUI.color.r, GUI.color.g, GUI.color.b, 0.75f);
                                // itemStyle is a fresh copy for this slot, so these changes do not
                                // reach the skin.
                                itemStyle.imagePosition = ImagePosition.ImageAbove;
                                itemStyle.Draw(newCellRect, string.Empty, false, false, false, false);
                                float additionalMargin = 2;
                                // The spinner is drawn 2 pixels inside the cell on every side,
                                // over a 75% alpha cell background.
                                itemStyle.normal.background = instance.SpinnerImages[imageIndex];
                                itemStyle.border = new RectOffset();
                                itemStyle.padding.bottom = 4;
                                itemStyle.padding.top = 4;
                                itemStyle.padding.right = 4;
                                itemStyle.padding.left = 4;
                                itemStyle.fixedHeight -= additionalMargin * 2;
                                itemStyle.fixedWidth -= additionalMargin * 2;
                                Rect progressiveRect = newCellRect;
                                progressiveRect.xMax -= additionalMargin;
                                progressiveRect.xMin += additionalMargin;
                                progressiveRect.yMax -= additionalMargin;
                                progressiveRect.yMin += additionalMargin;
                                itemStyle.Draw(progressiveRect, string.Empty, false, false, false, false);
                                GUI.color = prevColor;
                            }
                        }
                        else if (instance.IdleImages != null && instance.IdleImages.Length > 0 && resource.CanBeActivated() && !(resource is CharAnimation))
                        {
                            float updatesPerSecond = 1f;
                            // Cycles frames by elapsed time modulo frames − 1. With 5 frames at t
                            // = 2.3: 2.3 × 4 = 9.2, 9.2 mod 4 = 1.2, which rounds to frame 1.
                            int imageIndex = Mathf.RoundToInt((Time.time * updatesPerSecond) * (instance.IdleImages.Length - 1) % (instance.IdleImages.Length - 1));
                            itemStyle.normal.background = instance.IdleImages[imageIndex];
                            itemStyle.Draw(newCellRect, string.Empty, false, false, false, false);
                        }
                    }
                    
                    // The marker is drawn 2 pixels right and 1 pixel down from the cell's top-left
                    // corner, with its width scaled by 0.45 and its height by size × 0.45.
                    if (disallowedAbilities.Contains(Items[itemIndex]))
                    {
                        DisallowedWarningRect.x = DisallowedWarningRect.xMin + 2;
                        DisallowedWarningRect.y = DisallowedWarningRect.yMin + 1;
                        
                        GUIStyle disallowedStyle = new GUIStyle(Skins.PlayHUDSkin.PerkDisallowed);
                        disallowedStyle.fixedWidth *= 0.45f;
                        disallowedStyle.fixedHeight *= size * 0.45f;
                        GUI.Label(DisallowedWarningRect, string.Empty, disallowedStyle);
                    }
                }
            }

            GUILayout.EndVertical();
        }
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();
        GUILayout.Space(10);
        GUILayout.EndArea();
    }
}
