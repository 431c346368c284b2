/// <summary>
/// Game modes, with Unset as the default 0 and the others following in declaration order.
/// </summary>
public enum GameMode
{
	Unset,
	Test,
	Solo,
	Coop,
	FC,
	TC,
	CTF,
	AtmoBall,
	CC
}
