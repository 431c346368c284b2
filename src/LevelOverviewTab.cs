/// <summary>
/// Level overview tabs in declaration order, with Info first as the default 0.
/// </summary>
public enum LevelOverviewTab
{
	Info,
	Comments,
	Leaderboards,
	Configuration,
	Cooperative,
	Competitive
}
