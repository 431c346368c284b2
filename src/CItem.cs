using UnityEngine;
using System;

// Base-class for all sorts of items that can be equipped on a character
public class CItem : CResource {
	
	[System.NonSerializedAttribute, HideInInspector]
	public CSet cSet = null;
	
	// Returns the set this CharItem belongs to
	public CSet CSet
	{
		get {
			// Reads the set from the prefab, where UpdateCharItems stores it.
			return (Prefab as CharItem).cSet as CSet;
		}
	}
	
	private bool slotsCached = false;
	private Component[] slotsCache = null;
	
	public Component[] Slots
	{
		get {
			if ( !slotsCached || Game.IsEditor ) {
				slotsCache = GetComponentsInChildren<CSlots>(true);
				slotsCached = true;
			}
			return slotsCache;
		}
	}
	
	public void PrioritizeSlots()
	{
		foreach ( CSlots s in Slots ) {
			s.highPriority = true;
		}	
	}
	
    // Return true if any slots have high priority
	public bool HighPriority
	{
		get {
			bool result = false;
			foreach ( CSlots s in Slots ) {
				result |= s.highPriority;
			}	
			return result;
		}
		set {
			foreach ( CSlots s in Slots ) {
				s.highPriority = value;
			}
		}
	}
	

    // Returns true if this is a main gender item or any of its slots covers the face or skin
	public bool IsFaceOrSkin
	{
		get {
			if ( IsMainGender ) return true;
			foreach ( CharSlots s in Slots ) {
				if ( s.IsFaceOrSkin ) return true;
			}
			return false;
		}
	}
	
	// Returns true if this has componentTypeOf(MainGender)
	public bool IsMainGender
	{
		get {
            return GetComponent<MainGender>() != null;
		}
	}

	
	// Returns true if mainItem contains a GenderFilter and has a gendered child item matching.
    // If setActive is true this item will be activated and positioned if any children item is matched
	public bool Matches( CItem mainItem, bool setActive)
	{
		if ( mainItem == null ) {
			DebugEx.LogWarning("mainItem is null",this);
			return false;
		}
		GenderFilter gfParent = mainItem.GetComponent<GenderFilter>();
		if ( gfParent == null ) {
			DebugEx.LogWarning("mainItem must have a GenderFilter",this);
			return false;
		}

		// The main item trivially matches itself.
		if ( this == mainItem )
			return true;
		
		int numMatch = 0;
		foreach ( GenderFilter gf in GenderFilters ) {
			if ( gf.Matches( gfParent ) ) {
				if ( setActive ) {
					GameObjectEx.SetActiveRecursively(gf.gameObject, true);
					// A matching item is moved onto the main item's pose.
					transform.localPosition = mainItem.transform.localPosition;
					transform.localRotation = mainItem.transform.localRotation;
				}
				numMatch ++;
			}
			else if ( setActive ) {
				GameObjectEx.SetActiveRecursively(gf.gameObject, false);	
			}
		}
		return numMatch != 0;
	}
}
