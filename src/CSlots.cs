/*
 * Describes which slots an equipped object occupies, as public SlotType fields on subclasses, and
 * compares two such objects. ToArray gathers those fields by reflection. FindConflict and
 * MatchInfluence compare two arrays position by position, so both objects must be of the same slot
 * subclass.
 */
using UnityEngine;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;

public class CSlots : MonoBehaviour {
	private SlotType[] toArrayCache = null;
	private bool stackeableMaterialRenderersCached = false;
	private Component[] stackeableMaterialRenderersCache = null;

	[System.NonSerializedAttribute]
	public bool highPriority = true; // PHYISC: A higher priority game item will remove a physical slot of player equipped item

	public int visibilityOrder = 1;
	
	public SlotType[] ToArray() {
		// An empty result is not treated as cached, so a subclass with no SlotType fields reflects
		// again on every call.
		if ( toArrayCache == null || toArrayCache.Length == 0 ) {
			List<SlotType> slotList = new List<SlotType>();
			FieldInfo[] slots = GetType().GetFields();
			foreach ( FieldInfo f in slots ) {
				if ( f.FieldType == typeof(SlotType) ) {
					slotList.Add( (SlotType) (int) (f.GetValue(this)));
				}
			}
			toArrayCache = slotList.ToArray();
		}
		return toArrayCache;
	}

	// Returns: Physic if we are asking for a higher prioritized item, Visibility if there exists no common visible slot
	// or none otherwise (no conflicts)
	public SlotType FindConflict(CSlots other) {
		
		SlotType[] aSlots = this.ToArray();
		SlotType[] bSlots = other.ToArray();
		
		if ( aSlots.Length != bSlots.Length ) {
			DebugEx.LogError("Trying to compare Slots with different Length: " + aSlots.Length  +" vs "+bSlots.Length,this);
			return SlotType.none;
		}
		
		int visibilityChecks = 0;
		for ( int i = 0; i < aSlots.Length; i++ ) {
			
			SlotType sa = aSlots[i];
			SlotType sb = bSlots[i];
			
			if ( sa == SlotType.physic && sb == SlotType.physic ) {
			
				// A shared physic slot is a conflict unless this object is high priority and the
				// other is not.
				if ( !highPriority || other.highPriority ) {
					return SlotType.physic;
				}
			}
			
			// Counts positions where this object wins visibility: its visibilityOrder is at least
			// the other's, or it shows in a slot the other leaves free.
			if ( visibilityOrder >= other.visibilityOrder ||
			     ( (sa == SlotType.visibility || sa == SlotType.physic) && 
						    (sb != SlotType.physic && sb != SlotType.visibility) ) ) {  
				visibilityChecks ++;
			}
		}
		
		// Just so we know that there are no common visible slot
		if ( visibilityChecks == 0 ) {
			// E.g. order 1 against 2, where the other also shows in every slot this shows: no
			// position counts, so visibility is returned. Empty arrays return it too.
			return SlotType.visibility;
		}
		
		return SlotType.none;
	}
	
	public bool MatchInfluence(CSlots other) {
		SlotType[] aSlots = this.ToArray();
		SlotType[] bSlots = other.ToArray();
		
		if ( aSlots.Length != bSlots.Length ) {
			DebugEx.LogError("Trying to compare Slots with different Length",this);
			return false;
		}
		
		for ( int i = 0; i < aSlots.Length; i++ ) {
			
			if ( aSlots[i] == SlotType.influence ) {
				if ( bSlots[i] == SlotType.physic || bSlots[i] == SlotType.visibility ) {
					return true;
				}
			}
		}
		return false;
		
	}
	
	public Component[] StackeableMaterialRenderers
	{
		get {
			if ( !stackeableMaterialRenderersCached ) {
				stackeableMaterialRenderersCache = GetComponentsInChildren<StackeableMaterialRenderer>(true);
				stackeableMaterialRenderersCached = true;
			}
			return stackeableMaterialRenderersCache;
		}
	}
	
	public virtual bool UsesNudeSlots() {
		return false;	
	}
}
