/// <summary>
/// Screen tags where none is set to -1, which leaves loading at 0.
/// </summary>
public enum ScreenTag
{
	none = -1,
	loading
}
