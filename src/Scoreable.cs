/// <summary>
/// BaseProp that carries an editor-set number of points, labelled through its Hint attribute.
/// </summary>
public class Scoreable : BaseProp
{
	[Hint("Points", "Points granted on collection.", "0:900:25")]
	public float pointsCustom;
}
