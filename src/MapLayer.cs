/// <summary>
/// Map layers numbered 0 to 5, with all set apart at 255.
/// </summary>
public enum MapLayer
{
	floor = 0,
	prop = 1,
	path = 2,
	interactive = 3,
	vegetation = 4,
	level = 5,
	all = 255,
}
