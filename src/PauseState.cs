/// <summary>
/// Pause modes: none with value 0, or snapshot with value 1.
/// </summary>
public enum PauseState
{
	none,
	snapshot
}
