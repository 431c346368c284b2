/// <summary>
/// Store categories with none as the zero default and extra as 1.
/// </summary>
public enum StoreCategory
{
	none,
	extra,
}
