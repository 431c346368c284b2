/// <summary>
/// BaseProp that carries an editor-set number of extra jumps, labelled through its Hint.
/// </summary>
public class JumpCount: BaseProp
{
	[Hint("Jump Count Bonus", "Amount of extra jumps that will be given.", "1:10:1")]
	public int jumpCountBonus = 0;
}
