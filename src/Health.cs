/// <summary>
/// BaseProp that carries an editor-set health amount, labelled through its Hint attribute.
/// </summary>
public class Health : BaseProp
{
	[Hint("Health Bonus", "Amount of health that will be given.", "0:200:1")]
	public float healthBonus;
}
