using UnityEngine;

// Item that can be content of a resource
[AddComponentMenu("Char/CharItem")]
public class CharItem : CItem {
	public CharCategory category;
	
	// Return priority of this item
	public int CategoryPriority {
		get {	
			int lowerValue = (int) category;
			// Weapons, shields and perks keep their raw enum value; skin adds 2000 and other
			// categories 1000, so a category of value 5 scores 1005.
			switch ( category ) {
			case CharCategory.meleeWeapon: 
			case CharCategory.rangedWeapon: 
			case CharCategory.shield: 
			case CharCategory.perk:
				return lowerValue;
			default:
				if ( category == CharCategory.skin) {
					// Prioritze skin prefabs higher
					return lowerValue + 2000;
				}
				return lowerValue + 1000;
			}
		}
	}
}
