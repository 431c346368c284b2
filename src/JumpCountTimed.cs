/// <summary>
/// BaseProp that carries an editor-set jump count and the time that count lasts.
/// </summary>
public class JumpCountTimed : BaseProp
{
	[Hint("Jump Count Value", "Amount of jumps that the player will get.", "1:10:1")]
	public int jumpCountTimedValue = 2;
	[Hint("Jump Count Time", "Time the multiple jump value will last.", "0:60:1")]
	public float jumpCountTimedTime = 30;
}
