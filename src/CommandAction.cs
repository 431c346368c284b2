/// <summary>
/// Command kinds, with None as the default 0 and MultiCommand last at 4.
/// </summary>
public enum CommandAction
{
	None,
	Set,
	Erase,
	Replace,
	MultiCommand,
}
