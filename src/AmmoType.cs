/// <summary>
/// none is -1, so a zero-initialized value is explosive; light's explicit 4 matches the next
/// implicit value, so medium is 5 and heavy 6.
/// </summary>
public enum AmmoType
{
	none = -1,
	explosive,
	laser,
	shotgun,
	mutation,
	light = 4,
	medium,
	heavy,
}
