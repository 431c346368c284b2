using UnityEngine;

[AddComponentMenu("Char/Slots")]
public class CharSlots : CSlots {
	public SlotType hat;
	public SlotType hair;
	public SlotType glasses;
	public SlotType eyebrows;
	public SlotType eyes;
	public SlotType nose;
	public SlotType ears;
	public SlotType mouth;
	public SlotType head;
	public SlotType upperBody;
	public SlotType hands;
	public SlotType lowerBody;
	public SlotType legs;
	public SlotType back;
	public SlotType handLeft;
	public SlotType handRight;
	public SlotType flag;
	public SlotType skin;

	// Returns true if this object should use nudity versions of items if it uses any of those slots
	public override bool UsesNudeSlots() {
		// With nudity allowed no nude variants are needed.
		if ( DebugEx.AllowNudity)
			return false;
		return eyebrows == SlotType.physic ||
			eyes == SlotType.physic ||
			mouth == SlotType.physic ||
			upperBody == SlotType.physic ||
			lowerBody == SlotType.physic ||
			legs == SlotType.physic ||
			skin == SlotType.physic ||
			hair == SlotType.physic;
	}
	
	// Returns true if any face or skin slot is physic
	public bool IsFaceOrSkin {
		get {
			return hair == SlotType.physic ||
					eyebrows == SlotType.physic ||
					eyes == SlotType.physic ||
					mouth == SlotType.physic ||
					skin == SlotType.physic;
		}
	}
}
