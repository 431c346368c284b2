/*
 * Groups char items, listed by resource name, into a set whose ownership and creation time come
 * from its members. CharItems resolves the names on each call, and Matches, UpdateOwned and
 * UpdateCharItems all walk that resolved list.
 */
using UnityEngine;
using System.Collections.Generic;

[AddComponentMenu("Char/CharSet")]
public class CSet : CResource {
	public string[] items;
	
	/// <summary>
	/// Rebuilt on every access. Names that do not load, or that lack a CharItem, are logged and
	/// skipped, so the result can be shorter than items.
	/// </summary>
	public CharItem[] CharItems {
		get { 
			List<CharItem> charItems = new List<CharItem>();
			if ( items != null ) {
				foreach ( string item in items ) {
					GameObject g = AtmoResources.Get(item);
					if ( g == null )
						DebugEx.LogWarning("CharItem is not loaded or does not exist: "+item);
					else {
						CharItem cs = g.GetComponent<CharItem>();
						if ( cs != null ) {
							charItems.Add(cs);
						}
						else 
							DebugEx.LogWarning("CharSet has an item that does not contain a CharItem: "+item, this);
					}
				}
			}
			return charItems.ToArray();
		}
	}
	
	public bool Matches(GenderFilter mainGenderFilter) {
		foreach( CharItem ci in CharItems ) {
			foreach ( GenderFilter gf in ci.GenderFilters ) {
				if ( gf.Matches(mainGenderFilter) )
					return true;
			}
		}
		return false;
	}
	
	// Updates owned state
	public void UpdateOwned() {
		// Starts true and drops to false at the first unowned member, so an empty set counts as
		// owned.
		Owned = true;
		foreach ( CharItem ci in CharItems ) {
			if ( ci == null || !ci.Owned ) {
				Owned = false;
				break;
			}
		}
	}
	
	// Updates cSet for all char items i the set
	public void UpdateCharItems() {
		// Poke all CharItems
		foreach ( CharItem ci in CharItems ) {
			// Warn if CharItem already is in another set
			if ( ci.cSet != null && ci.cSet != this ) {
				DebugEx.LogWarning("CharItem found on multiple sets!!! " + ci.name + " was on: "+ci.cSet.name+ " and now is on: "+ name, ci);
			}
			ci.cSet = this;
			if ( ci.CreatedTime > this.CreatedTime )
				this.CreatedTime = ci.CreatedTime;
		}
	}
	
	public static void UpdateAllCharItems() {
		foreach ( CSet s in AtmoResources.GetCharSets() ) {
			s.UpdateCharItems();
		}
	}
}
