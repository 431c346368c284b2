/// <summary>
/// View modes: normal with value 0, and sniper with value 1.
/// </summary>
public enum ViewMode
{
	normal,
	sniper
}
