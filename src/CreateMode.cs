

/// <summary>
/// Values start at 1, so a zero-initialized CreateMode matches no named member.
/// </summary>
public enum CreateMode
{
	MainMenu = 1,
	Design = 2,
	Customization = 3,
	LevelBrowser = 4,
	EditLevel = 5,
}
