using UnityEngine;

public enum MaterialTag { empty, acid, lava, water, low_damage, medium_damage, high_damage, instant_kill, electric, indestructible, slime, // special tags 
	rock, mud, metal, grass, wood, concrete }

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
