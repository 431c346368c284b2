/// <summary>
/// Struct carrying a single user name string for player sync.
/// </summary>
public struct NetworkPlayerSyncData
{
	public string userName;
}
