/// <summary>
/// Game phases: Undefined (the default 0), NotReady, Playing and Ended.
/// </summary>
public enum GameState
{
	Undefined,
	NotReady,
	Playing,
	Ended
}
