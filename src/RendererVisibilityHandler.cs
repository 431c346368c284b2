/// <summary>
/// Contract with one boolean query, CanBeVisible, answered by the implementer.
/// </summary>
public interface RendererVisibilityHandler
{
	bool CanBeVisible();
}
