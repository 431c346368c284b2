/// <summary>
/// Secondary action choices, where none is 0 and so is the default value.
/// </summary>
public enum AlternateAction
{
	none,
	block,
	sniper,
}
