/// <summary>
/// Level versions as the server keeps them. Levels of version 1 are in the old format and are
/// marked old when they are read.
/// </summary>
public enum MapVersion
{
	OLD_ONE = 1
}
