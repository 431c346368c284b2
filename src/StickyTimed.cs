/// <summary>
/// BaseProp that carries an editor-set duration for the sticky effect, labelled through Hint.
/// </summary>
public class StickyTimed : BaseProp
{
	[Hint("Sticky Time", "Time the sticky effect will last.", "0:60:1")]
	public float stickyTimedTime = 30f;
}
