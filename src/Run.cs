/// <summary>
/// BaseProp that carries an editor-set run speed amount, labelled through its Hint attribute.
/// </summary>
public class Run : BaseProp
{
	[Hint("Run Bonus", "Amount of run speed that will be given.", "0:30:0.25")]
	public float runBonus;
}
