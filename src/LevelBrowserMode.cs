/// <summary>
/// Level browser modes: Solo (the default 0), Coop or Comp.
/// </summary>
public enum LevelBrowserMode
{
	Solo,
	Coop,
	Comp
}
