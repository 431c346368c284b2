/// <summary>
/// How a change treats history: ignore (the default 0), update or invalidate.
/// </summary>
public enum HistoryType
{
	ignore,
	update,
	invalidate
}
