using System.Collections.Generic;
using System.Text;
using UnityEngine;

/// <summary>
/// The client's copy of the RENSADEX catalogue (items, item sets, the offers for sale) and of the
/// local player's inventory (item instances, the equipped set, the active timed items). The
/// requests fill the collections; the methods here carry the data over to the character resources
/// (ids, flags, gear values, ownership) as the lists arrive and as resources load.
/// </summary>
public static class RENSADEXItems
{
	// catalogue: item name -> info, item id -> name (ItemsRequest); the same for item sets (ItemSetsRequest)
	public static Dictionary<string, CharItemInfo> Items = new Dictionary<string, CharItemInfo>();
	public static Dictionary<long, string> ItemsById = new Dictionary<long, string>();
	public static Dictionary<string, CharSetInfo> ItemSets = new Dictionary<string, CharSetInfo>();
	public static Dictionary<long, string> ItemSetsById = new Dictionary<long, string>();
	
	// player's items (PlayerItemsRequest): instance id -> item id, item id -> instance id, and the
	// instances in the equipped set
	public static Dictionary<long, long> ItemInstances = new Dictionary<long, long>();
	public static Dictionary<long, long> ItemInstancesByItemId = new Dictionary<long, long>();
	public static List<long> PlayerEquippedItems = new List<long>();
	
	// item ids of the timed items the server still counts as active (MultiplierItemsRequest)
	public static List<long> ActiveExpirableItems = new List<long>();
	
	// offers keyed by the name of the item or item set they sell (OffersRequest, Response.SetValue)
	public static Dictionary<string, OfferInfo> AtmosOffersForSale = new Dictionary<string, OfferInfo>();
	public static Dictionary<string, OfferInfo> StratosOffersForSale = new Dictionary<string, OfferInfo>();
	public static int totalOffers = 0;
	public static int receivedOffers = 0;
	
	// instances to add to / remove from the equipped set, from ComputeCurrentItems (UpdatePlayerItemsRequest)
	public static long[] AddedItems = new long[0];
	public static long[] RemovedItems = new long[0];
	
	public static bool ItemsReceived = false;
	public static bool ItemSetsReceived = false;
	public static bool OffersReceived = false;
	public static bool PlayerItemsReceived = false;
	public static bool MultiplierItemsReceived = false;
	
	static bool playerItemsAreReady = false;
	static bool multiplierItemsAreReady = false;
	
	public static bool PlayerItemsAreReady { get { return playerItemsAreReady; } }
	public static bool MultiplierItemsAreReady { get { return multiplierItemsAreReady; } }
	
	/// <summary>
	/// The equipped set is known: the catalogue and the player's items have arrived. Guests and
	/// offline players dress from local strings, so theirs always are.
	/// </summary>
	public static bool EquippedItemsLoaded {
		get {
			if (!Game.LiveLogin || Game.GuestMode || Game.OfflineMode)
				return true;
			return ItemsReceived && PlayerItemsReceived;
		}
	}
	
	/// <summary>
	/// Resource names of the equipped instances, in the order of Customizer.GetResourcesList.
	/// </summary>
	public static string[] EquippedItemsNames {
		get {
			List<string> names = new List<string>();
			foreach (long instance in PlayerEquippedItems) {
				long itemId;
				string name;
				if (ItemInstances.TryGetValue(instance, out itemId) && ItemsById.TryGetValue(itemId, out name) && !names.Contains(name)) {
					names.Add(name);
				}
			}
			names.Sort(System.StringComparer.Ordinal);
			return names.ToArray();
		}
	}
	
	/// <summary>
	/// The equipped items in Customizer.SetResources format: each name followed by '#'.
	/// </summary>
	public static string EquippedItems {
		get { return JoinEquipped(false); }
	}
	
	public static string EquippedItemsWithoutWeapons {
		get { return JoinEquipped(true); }
	}
	
	static string JoinEquipped(bool ignoreWeapons) {
		StringBuilder sb = new StringBuilder();
		foreach (string name in EquippedItemsNames) {
			if (ignoreWeapons && name.StartsWith("ci_w_")) continue;
			sb.Append(name + '#');
		}
		return sb.ToString();
	}
	
	/// <summary>
	/// Share of the five lists that have arrived (items, item sets, offers, player items,
	/// multiplier items), the offers counting as they come in. 1 when nothing is to be loaded.
	/// </summary>
	public static float LoadingProgress() {
		if (!Game.LiveLogin || Game.GuestMode || Game.OfflineMode)
			return 1f;
		
		float progress = 0;
		if (ItemsReceived) progress++;
		if (ItemSetsReceived) progress++;
		if (OffersReceived) progress++;
		else if (totalOffers > 0) progress += Mathf.Clamp01((float)receivedOffers / totalOffers);
		if (PlayerItemsReceived) progress++;
		if (MultiplierItemsReceived) progress++;
		return progress / 5f;
	}
	
	/// <summary>
	/// Forgets everything (log out): the resources lose the ownership they had from this player.
	/// </summary>
	public static void Reset() {
		ItemInstances.Clear();
		ItemInstancesByItemId.Clear();
		PlayerEquippedItems.Clear();
		ActiveExpirableItems.Clear();
		UpdateOwnedItems();
		UpdateOwnedItemSets();
		
		Items.Clear();
		ItemsById.Clear();
		ItemSets.Clear();
		ItemSetsById.Clear();
		AtmosOffersForSale.Clear();
		StratosOffersForSale.Clear();
		totalOffers = 0;
		receivedOffers = 0;
		AddedItems = new long[0];
		RemovedItems = new long[0];
		
		ItemsReceived = false;
		ItemSetsReceived = false;
		OffersReceived = false;
		PlayerItemsReceived = false;
		MultiplierItemsReceived = false;
		playerItemsAreReady = false;
		multiplierItemsAreReady = false;
	}
	
	/// <summary>
	/// Compares the resources on the character with the equipped set: AddedItems gets the owned
	/// instances not in the set yet, RemovedItems the set's instances whose item is no longer worn.
	/// Items the player has no instance of are left out.
	/// </summary>
	public static void ComputeCurrentItems(List<string> resourceNames) {
		List<long> added = new List<long>();
		List<long> removed = new List<long>();
		List<long> equippedItemIds = new List<long>();
		
		foreach (long instance in PlayerEquippedItems) {
			long itemId;
			string name;
			if (ItemInstances.TryGetValue(instance, out itemId) && ItemsById.TryGetValue(itemId, out name) && resourceNames.Contains(name)) {
				equippedItemIds.Add(itemId);
			}
			else {
				removed.Add(instance);
			}
		}
		
		foreach (string name in resourceNames) {
			CharItemInfo info;
			long instance;
			if (Items.TryGetValue(name, out info) && !equippedItemIds.Contains(info.id) && ItemInstancesByItemId.TryGetValue(info.id, out instance)) {
				added.Add(instance);
				equippedItemIds.Add(info.id);
			}
		}
		
		AddedItems = added.ToArray();
		RemovedItems = removed.ToArray();
		DebugEx.Log("ComputeCurrentItems: " + AddedItems.Length + " added, " + RemovedItems.Length + " removed");
	}
	
	/// <summary>
	/// Asks for the offers once the items and item sets are in, since the offers' values name them
	/// by id. False while it has to wait.
	/// </summary>
	public static bool UpdateOffers() {
		if (!ItemsReceived || !ItemSetsReceived)
			return false;
		
		Game.offersRequestedTime = Time.realtimeSinceStartup;
		Request.GetMarketPlaceOffers(OnOffersSucceed, OnOffersFailed);
		return true;
	}
	
	static void OnOffersSucceed() {
		DebugEx.Log("Market Place Offers Succeed. It took: " + (Time.realtimeSinceStartup - Game.offersRequestedTime));
	}
	
	static void OnOffersFailed() {
		// Game.Update asks again
		Game.offersRequested = false;
		DebugEx.LogWarning("OnMarketPlaceOffersFailed");
	}
	
	public static void ConfirmPlayerItemsReadyStatus() {
		playerItemsAreReady = true;
		DebugEx.Log("Player items ready: " + EquippedItems);
	}
	
	public static void ConfirmMultiplierItemsReadyStatus() {
		multiplierItemsAreReady = true;
		// the store shows the timed items with their new owned state
		Customization.ClearCache();
	}
	
	// -------------------------------
	// Catalogue data on the resources
	
	public static void UpdateCharacterItems() {
		foreach (string name in Items.Keys) {
			UpdateCharacterItem(name);
		}
	}
	
	public static void UpdateCharacterGears() {
		foreach (string name in Items.Keys) {
			UpdateCharacterGear(name);
		}
	}
	
	public static void UpdateCharacterItemSets() {
		foreach (string name in ItemSets.Keys) {
			UpdateCharacterItemSet(name);
		}
	}
	
	/// <summary>
	/// Copies the catalogue entry of an item onto its resource, if both exist.
	/// </summary>
	public static void UpdateCharacterItem(string resourceName) {
		CharItemInfo info;
		if (!Items.TryGetValue(resourceName, out info)) return;
		CResource res = AtmoResources.GetComponentFromResource<CResource>(resourceName);
		if (res == null || res is CSet) return;
		
		res.id = info.id;
		res.isFree = info.isFree;
		res.isPro = info.isPro;
		res.isGift = info.isGift;
		res.isFeatured = info.isFeatured;
		res.rcExtra = info.isRCextra;
		res.created = info.created;
		res.minXpLevel = info.minXpLevel;
		if (!string.IsNullOrEmpty(info.label)) res.title = info.label;
		if (!string.IsNullOrEmpty(info.description)) res.description = info.description;
	}
	
	/// <summary>
	/// Gives the gear of an item the tier points of its catalogue entry, when the entry has any.
	/// </summary>
	public static void UpdateCharacterGear(string resourceName) {
		CharItemInfo info;
		if (!Items.TryGetValue(resourceName, out info)) return;
		EquipmentItemInfo e = info.equipmentInfo;
		if (e == null || e.damagePoints + e.impulsePoints + e.blockFactorPoints + e.impulseBlockFactorPoints == 0) return;
		GameObject go = AtmoResources.Get(resourceName);
		if (go == null) return;
		
		foreach (Gear gear in go.GetComponentsInChildren<Gear>(true)) {
			gear.gearType = e.gearType;
			gear.damagePoints = e.damagePoints;
			gear.damagePluses = e.damagePluses;
			gear.impulsePoints = e.impulsePoints;
			gear.impulsePluses = e.impulsePluses;
			gear.blockFactorPoints = e.blockFactorPoints;
			gear.blockFactorPluses = e.blockFactorPluses;
			gear.impulseBlockFactorPoints = e.impulseBlockFactorPoints;
			gear.impulseBlockFactorPluses = e.impulseBlockFactorPluses;
			gear.UpdateValuesUsingTier();
		}
	}
	
	/// <summary>
	/// Copies the catalogue entry of an item set onto its CSet; a set without items of its own gets
	/// the catalogue's.
	/// </summary>
	public static void UpdateCharacterItemSet(string resourceName) {
		CharSetInfo info;
		if (!ItemSets.TryGetValue(resourceName, out info)) return;
		CSet cs = AtmoResources.GetComponentFromResource<CSet>(resourceName);
		if (cs == null) return;
		
		cs.id = info.id;
		cs.isFree = info.isFree;
		cs.isPro = info.isPro;
		cs.isGift = info.isGift;
		cs.isFeatured = info.isFeatured;
		cs.rcExtra = info.isRCextra;
		cs.minXpLevel = info.minXpLevel;
		if (info.created > cs.created) cs.created = info.created;
		if (!string.IsNullOrEmpty(info.label)) cs.title = info.label;
		if (!string.IsNullOrEmpty(info.description)) cs.description = info.description;
		
		if ((cs.items == null || cs.items.Length == 0) && info.items != null) {
			List<string> names = new List<string>();
			foreach (long itemId in info.items) {
				string name;
				if (ItemsById.TryGetValue(itemId, out name)) names.Add(name);
			}
			cs.items = names.ToArray();
		}
	}
	
	/// <summary>
	/// An offer for the item arrived: its resource gets the catalogue data and the store lists
	/// are built again.
	/// </summary>
	public static void UpdateItemForSale(string resourceName) {
		UpdateCharacterItem(resourceName);
		Customization.ClearCache();
	}
	
	public static void UpdateItemSetForSale(string resourceName) {
		UpdateCharacterItemSet(resourceName);
		Customization.ClearCache();
	}
	
	// -------------------------------
	// Ownership
	
	public static void UpdateOwnedItems() {
		foreach (string name in Items.Keys) {
			UpdateOwnedItem(name);
		}
	}
	
	public static void UpdateOwnedItemSets() {
		foreach (CSet cs in AtmoResources.GetCharSets()) {
			cs.UpdateOwned();
		}
	}
	
	/// <summary>
	/// An item is owned when the player has an instance of it; a timed item (with a duration) only
	/// while the server lists it among the active ones. A build that owns all items (Game.GuiPet)
	/// keeps its ownership.
	/// </summary>
	public static void UpdateOwnedItem(string resourceName) {
		CharItemInfo info;
		if (!Items.TryGetValue(resourceName, out info)) return;
		CResource res = AtmoResources.GetComponentFromResource<CResource>(resourceName);
		if (res == null || res is CSet) return;
		
		bool owned = info.duration > 0 ? ActiveExpirableItems.Contains(info.id) : ItemInstancesByItemId.ContainsKey(info.id);
		if (owned || !BuildFlags.AllowOwnAllCharItems) {
			res.owned = owned;
		}
	}
	
	public static void UpdateOwnedItemSet(string resourceName) {
		if (!ItemSets.ContainsKey(resourceName)) return;
		CSet cs = AtmoResources.GetComponentFromResource<CSet>(resourceName);
		if (cs != null) {
			cs.UpdateOwned();
		}
	}
}
