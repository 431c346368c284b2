/// <summary>
/// BaseProp that carries an editor-set jump speed value and the time it lasts.
/// </summary>
public class JumpTimed : BaseProp
{
	[Hint("Jump Value", "Amount of jump speed that the player will get.", "0:30:0.25")]
	public float jumpTimedValue = 10;
	[Hint("Jump Time", "Time the jump value will last.", "0:60:1")]
	public float jumpTimedTime = 30;
}
