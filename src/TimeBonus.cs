/// <summary>
/// BaseProp that carries an editor-set amount of extra time, labelled through its Hint.
/// </summary>
public class TimeBonus : BaseProp
{
	[Hint("Time Bonus", "The amount of extra time collected.", "0:90:1")]
	public float timeBonus;
}
