/// <summary>
/// BaseProp that carries an editor-set jump speed amount, labelled through its Hint attribute.
/// </summary>
public class Jump: BaseProp
{
	[Hint("Jump Bonus", "Amount of jump speed that will be given.", "0:30:0.25")]
	public float jumpBonus = 0;
}
