/// <summary>
/// View group ids where rpcs is pinned to 3, so chat becomes 4 and players 5.
/// </summary>
public enum NetworkViewGroup
{
	general,
	map,
	rpcs = 3,
	chat,
	players
}
