/// <summary>
/// Slot kinds: none is 0, then physic, visibility and influence are 1 to 3.
/// </summary>
public enum SlotType
{
	none,
	physic,
	visibility,
	influence
}
