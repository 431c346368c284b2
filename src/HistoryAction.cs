/// <summary>
/// Direction of a history step: Undo (the default 0) or Redo.
/// </summary>
public enum HistoryAction
{
	Undo,
	Redo
}
