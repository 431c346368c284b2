/// <summary>
/// Visibility filters: all is 0, below 1, current 2 and above 3.
/// </summary>
public enum VisibilityType
{
	all,
	below,
	current,
	above
}
