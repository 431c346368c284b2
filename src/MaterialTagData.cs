/*
 * Serializable pair of a MaterialTag and a color; floor separation is refused only for
 * instant_kill, low_damage and medium_damage.
 */
using UnityEngine;


[System.Serializable]
public class MaterialTagData {
	public MaterialTag tag;
	public Color color = Color.white;
	
	public bool AllowFloorSeparation {
		get {
			return tag != MaterialTag.instant_kill && tag != MaterialTag.low_damage && tag != MaterialTag.medium_damage;
		}
	}
}
