/// <summary>
/// BaseProp that carries an editor-set number of lives, labelled through its Hint attribute.
/// </summary>
public class Live : BaseProp
{
	[Hint("Live Bonus", "Amount of lives that will be given.", "1:10:1")]
	public float liveBonus;
}
