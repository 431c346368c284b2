/// <summary>
/// Four paging moves: jump to first or last, or step to next or previous.
/// </summary>
public enum PageCommand
{
	First,
	Next,
	Previous,
	Last
}
