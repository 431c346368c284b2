/// <summary>
/// Contract whose implementers each answer one boolean query, CanBeVisible.
/// </summary>
public interface VisibilityHandler
{
	
	bool CanBeVisible();
}
