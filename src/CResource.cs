using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Base for every customizable character resource. Most runtime state lives on the prefab copy
/// reached through Prefab, so instances share ownership, price flags and timestamps.
/// </summary>
public class CResource : Exportable {
	public Texture2D icon;
	public bool hidden = false;
	public bool devMode = false;
	public bool testerMode = false;
	[System.NonSerializedAttribute, IgnoreTampering, HideInInspector]
	public long id = 0;
	[System.NonSerializedAttribute, IgnoreTampering, HideInInspector]
	public bool owned = false;
	public bool forceOwned = false;
	[System.NonSerializedAttribute, HideInInspector, IgnoreTampering]
	public bool isFree  = false;
	[System.NonSerializedAttribute, HideInInspector, IgnoreTampering]
	public bool isFeatured = false;
	[System.NonSerializedAttribute, HideInInspector, IgnoreTampering]
	public bool isPro = false;
	[System.NonSerializedAttribute, IgnoreTampering, HideInInspector]
	public bool isGift = false;
	[System.NonSerializedAttribute, IgnoreTampering, HideInInspector]
	public bool rcExtra = false;
	[System.NonSerializedAttribute, IgnoreTampering, HideInInspector]
	public long created = 0;
	[System.NonSerializedAttribute, HideInInspector, IgnoreTampering]
	public long purchasedTimestamp = 0;
	[IgnoreTampering]
	public string description = string.Empty;
	[IgnoreTampering]
	public string upgradeDescription = string.Empty;
	[IgnoreTampering]
	public string title = string.Empty; // Do not use this, use Title, which defaults to gameObject.name when title is empty

	private bool activableItemsCached = false;
	private Component[] activableItemsCache = null;
	private bool genderFiltersCached = false;
	private Component[] genderFiltersCache = null;

	[System.NonSerializedAttribute, IgnoreTampering, HideInInspector]
	public int minXpLevel = 0;

	// dependencies is a whitelist of resources that must be owned
    // to allow this character resource to become active
	public string[] dependencies;

	// Consult the gender filters for this item and return an icon to be used, 
    // taking into account the selected gender filter.
	public Texture2D GetGenderIcon(GenderFilter mainGenderFilter)
	{
		// A null filter skips the gender icons and falls back to the plain icon.
		if ( mainGenderFilter )
		{
			foreach ( GenderFilter gf in GenderFilters )
			{
				if ( gf.customIcon && gf.Matches(mainGenderFilter) )
					return gf.customIcon;
			}
		}
		
		return icon;
	}
	
	public string Title
	{
		get { 
			// Reads the prefab's title, so a title set on an instance field is ignored here.
			string t = Prefab.title;
			return string.IsNullOrEmpty(t) ? Prefab.name : t;
		}
		set { Prefab.title = value; }
	}
	
	// long storage shorthands
	public long Id
	{
		get { return Prefab.id; }
		set { Prefab.id = value; }
	}

	public bool Owned
	{
		get { 
			// Guest and offline play treat everything as owned, before any other check.
			if (Game.GuestMode || Game.OfflineMode) {
				return true;	
			}
			// Logged-out players see free non-pro items as owned while RedCarpet is active.
			return DebugEx.ShowAllPerks || forceOwned || Prefab.owned || (!Net.LoggedIn && RedCarpet.IsActive && IsFree && !IsPro); 
		}
		set { Prefab.owned = value; }
	}

	public bool IsFree
	{
		get { return Prefab.isFree; }
		set { Prefab.isFree = value; }
	}

		
	public bool IsForSale
	{
		get {
			return IsSellWithAtmos || IsSellWithStratos;
		}
	}

	public bool IsSellWithAtmos {
		get {
			// Offers are keyed by the instance name, so a renamed or suffixed object finds no
			// price.
			return RENSADEXItems.AtmosOffersForSale.ContainsKey(name);
		}
	}

	public int AtmoCost {
		get {
			return IsSellWithAtmos ? RENSADEXItems.AtmosOffersForSale[name].cost : 0;
		}
	}

	public int AtmosOfferId {
		get {
			return IsSellWithAtmos ? RENSADEXItems.AtmosOffersForSale[name].id : 0;
		}
	}

	public bool IsSellWithStratos {
		get {
			return RENSADEXItems.StratosOffersForSale.ContainsKey(name);
		}
	}

	public int StratoCost {
		get {
			return IsSellWithStratos ? RENSADEXItems.StratosOffersForSale[name].cost : 0;
		}
	}

	public int StratosOfferId {
		get {
			return IsSellWithStratos ? RENSADEXItems.StratosOffersForSale[name].id : 0;
		}
	}

	public bool IsFeatured {
		get { return Prefab.isFeatured; }
		set { Prefab.isFeatured = value; }
	}

	public bool IsPro
	{
		get { return Prefab.isPro; }
		set { Prefab.isPro = value; }
	}

	public bool IsGift
	{
		get { return Prefab.isGift; }
		set { Prefab.isGift = value; }
	}

	public bool IsRCExtra
	{
		get { return Prefab.rcExtra; }
		set { Prefab.rcExtra = value; }
	}

	public long CreatedTime
	{
		get { return Prefab.created; }
		set { Prefab.created = value; }
	}
	
	// Purchased timestamp while Resource is owned
	public long PurchasedTimestamp
	{
		get { return Prefab.purchasedTimestamp; }
		set { Prefab.purchasedTimestamp = value; } 
	}

	// Use this property to get the time in second since 1970 when this resource is valid until
	public double ExpirationTime
	{
		// PurchasedTimestamp is read as ticks of 100 ns and turned into seconds before Duration in
		// seconds is added; 36,000,000,000 ticks plus a 3600 duration gives 7200.
		get { return Duration + new TimeSpan(PurchasedTimestamp).TotalSeconds; }
	}

	public double TimeLeft
	{
		get { 
			// A zero server time means the clock isn't known yet; time left reads as 0, and
			// IsExpired treats the item as not expired.
			if ( NetworkEx.RENSADEXTime == 0 )
				return 0;

			return ExpirationTime - NetworkEx.RENSADEXTime; 
		}
	}
	
	// A shortcut for the resource component on the prefab instead of the  instance.
	// (handy to poke at members that don't go over the network)
	public CResource Prefab
	{
		get {
			// Unity's overloaded null check also catches a destroyed object.
			if ( gameObject == null  ) {
					DebugEx.LogError("Error: The gameObject has been destroyed ", this);
					return null;
			}
			string resourceName = AtmoResources.GetResourceName(gameObject);
			CResource resource = AtmoResources.GetComponentFromResource<CResource>(resourceName);
			// Callers of Prefab may receive null while resources are still loading, and the
			// wrapper properties then throw.
			if ( resource == null )
				DebugEx.LogWarning("CharResource prefab not loaded yet: "+resourceName);
			return resource;
		}
	}
	public bool IsPerk
	{
		get { return this is CharItem && (this as CharItem).category == CharCategory.perk; }
	}
	
	public bool Hidden
	{
		get { 
			if ( hidden ||
			     (devMode && !Game.DevMode) ||
			     (testerMode && !BuildFlags.AllowTesterItems) ) 
				return true;
			
			// Perk ranks show one at a time: an unowned first rank stays visible, an owned rank
			// hides once the next rank is owned, and other unowned ranks stay hidden.
			if ( IsPerk && !DebugEx.ShowAllPerks) {
				CResource nextRanked = NextRanked;
				CResource prevRanked = PrevRanked;
			
				if (!prevRanked && !Owned) {
					return false;
				} else if (nextRanked && nextRanked.Owned) {
					return true;
				} else {
					return !Owned;		
				}
			}
			
			return false;
		}
	}

	public int RankLevel {
		get {
			// Rank comes from the "_lvl" suffix: "speed_lvl3" gives 3. A missing or non-numeric
			// suffix gives 0.
			int index = name.IndexOf("_lvl");
			if ( index >= 0 ) {
				// Start from after "_lvl"
				int startIndex = index + 4;
				// Get level
				string temp = name.Substring(startIndex, name.Length - startIndex);
				int rankLevel = 0;
				if (!int.TryParse(temp, out rankLevel)) {
					Debug.LogWarning("Couldn't parse the RankLevel");
				}
				return rankLevel;
			} else {
				return 0;
			}
		}
	}
	
	public CResource PrevRanked {
		get {
			// If lvl = 0 we "level down" to nothing by returning null
			int rankLevel = RankLevel;
			int index = name.IndexOf("_lvl");
			// Rank 0 has no neighbours, so both directions return null; "speed_lvl1" looks for
			// "speed_lvl0", which then also yields null.
			if ( rankLevel > 0 ) {
				GameObject prevRankedGo = AtmoResources.Get(name.Substring(0,index+4)+(rankLevel-1));
				if ( prevRankedGo )
					return prevRankedGo.GetComponent<CResource>();
			}
			return null;
		}
	}
	
	public CResource NextRanked {
		get {
			// If lvl = 0 we return null
			int rankLevel = RankLevel;
			int index = name.IndexOf("_lvl");
			if ( rankLevel > 0 ) {
				GameObject nextRankedGo = AtmoResources.Get(name.Substring(0,index+4)+(rankLevel+1));
				if ( nextRankedGo )
					return nextRankedGo.GetComponent<CResource>();
			}
			return null;
		}
	}
	
	public bool IsExpired {
		get { 
			if ( NetworkEx.RENSADEXTime == 0 )
				return false;
			// Items with no duration never expire.
			return Duration > 0 && TimeLeft <= 0;
		}
	}
	
	public int Duration {
		get {
			if (RENSADEXItems.Items.ContainsKey(name)) {
				return RENSADEXItems.Items[name].duration;
			}
			return 0;
		}
	}
	
	public bool CanBeQuickEquipped(bool checkOwning) {
		if ( checkOwning && !Owned )
			return false;
		
		if ( this is CharAnimation )
			return true;
		
		CharItem charItem = this as CharItem;
		// Main gender items are the body itself and can't be quick equipped.
		if ( charItem && charItem.IsMainGender )
			return false;
		
		if ( GetComponent<Weapon>() != null ) // Weapon has no Slots - But is activable
			return true;
		
		return ActivableItems.Length == 0 ? false : true;
	}
	
	public bool ShowWhenEquipped
	{
		get {
			CharItem charItem = this as CharItem;
			if ( charItem )
				return charItem.Slots.Length > 0;
			return true;
		}
	}
	
	public bool NeedsToBeEquipedToActivate
	{
		get {
			return GetComponent<Weapon>() != null;
		}
	}
	
	public bool Activate( Customizer c) {
		bool result = false;
		
		foreach ( ActivableItem activableItem in ActivableItems ) {
			result |= activableItem.Activate(c);
		}
		
		return result;
	}
	
	public bool CanBeActivated() {
		return ActivableItems.Length > 0;
	}
	
	public float IsReadyForActivation(Customizer c) {
		float result = 1f;
		
		foreach ( ActivableItem activableItem in ActivableItems ) {
			result = Mathf.Min( result, activableItem.IsReadyForActivation(c) );	
		}
		
		// An equipped item with nothing to activate would otherwise report 1 only by default; this
		// keeps it at 1 explicitly.
		if ( ActivableItems.Length == 0 && c != null && c.IsEquipped(name) ) {
			result = 1f; // A weapon or shield that is equipped but has no activable item needs to return 1;
		}
		
		return result;
	}
	
	public Component[] ActivableItems
	{
		get {
			// The cache is rebuilt on every call in the editor so hierarchy edits show up; in play
			// it is built once.
			if ( !activableItemsCached || Game.IsEditor ) {
				List<ActivableItem> activableItemsList = new List<ActivableItem>();
				foreach ( ActivableItem a in GetComponentsInChildren(typeof(ActivableItem), true) ) {
					// Dev-only activable items are kept only in dev mode or when tester items are
					// allowed.
					if ( Game.DevMode || !a.devMode || BuildFlags.AllowTesterItems ) { // Don't add activable items that shouldn't be visible to the user
						activableItemsList.Add(a);
					}
				}
				activableItemsCache = activableItemsList.ToArray();
				activableItemsCached = true;
			}
			return activableItemsCache;
		}
	}
	
	public Component[] GenderFilters
	{
		get {
			if ( !genderFiltersCached || Game.IsEditor) {
				genderFiltersCache = GetComponentsInChildren<GenderFilter>(true);
				genderFiltersCached = true;
			}
			return genderFiltersCache;
		}
	}
	
	public FeetHeight FeetHeight
	{
		get {
			FeetHeight fh = GetComponent<FeetHeight>();
			if ( fh != null ) return fh;
			
			// This resource has no feet height, so let's try to find on on the gender items
			foreach ( GenderFilter gf in GenderFilters ) {
				// We want the feetheight of the active gender item - the one there might be more than one
				// where only one is active (activated by the player selecting male or female).
				if ( !gf.gameObject.active ) continue;
				fh = gf.GetComponent<FeetHeight>();
				if ( fh != null ) return fh;
			}
			return null;
		}
	}
	
	public Hat Hat
	{
		get {
			Hat fh = GetComponent<Hat>();
			if ( fh != null ) return fh;
			
			// This resource has no hat, so let's try to find on on the gender items
			foreach ( GenderFilter gf in GenderFilters ) {
				// We want the hat height of the active gender item - as there might be more than one
				// gender item, but only one active (activated by the player selecting male or female).
				if ( !gf.gameObject.active ) continue;
				fh = gf.GetComponent<Hat>();
				if ( fh != null ) return fh;
			}
			return null;
		}
	}
	
	public int MinXpLevel {
		get {
			return Prefab.minXpLevel;
		}
		set {
			Prefab.minXpLevel = value;
		}
	}

	public bool HasAllDependencies
	{
		get {
			// A null dependencies array throws here; an empty one means no requirements.
			if ( dependencies.Length == 0 ) 
				return true;
			
			int numReferences = 0;
			foreach ( string dependency in dependencies ) {
				GameObject resObj = AtmoResources.Get(dependency);
				if ( resObj ) {
					CItem resitem = resObj.GetComponent<CItem>();
					if ( resitem && resitem.Owned ) {
						numReferences ++;
					}
				}
			}
			
			// Every dependency must resolve to an owned CItem; a missing resource counts as unmet.
			return numReferences == dependencies.Length;
		}
	}

	public string[] GetMissingDependenciesTitles() {
		List<string> result = new List<string>();
		foreach ( string dependency in dependencies ) {
			GameObject resObj = AtmoResources.Get(dependency);
			if ( resObj ) {
				CItem resitem = resObj.GetComponent<CItem>();
				if ( resitem && !resitem.Owned ) {
					// Unresolved dependency names aren't listed here even though they block
					// HasAllDependencies.
					result.Add(string.IsNullOrEmpty(resitem.title)? resitem.name : resitem.title);
				}
			}
		}
		return result.ToArray();
	}

	public virtual bool IsLocked {
		get {
			return !HasAllDependencies;
		}
	}
	
	public CResource RightAbilityItem {
		get {
			// For an owned perk, points to the next rank when it can be bought, so the shop offers
			// the upgrade.
			if ( !IsPerk || !Owned)
				return this;
			
			CResource nextRanked = NextRanked;
			if ( nextRanked && nextRanked.HasAllDependencies && !nextRanked.Owned )
				return nextRanked;
			
			return this;
		}
	}
}
