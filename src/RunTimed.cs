/// <summary>
/// BaseProp that carries an editor-set run speed value and the time that value lasts.
/// </summary>
public class RunTimed : BaseProp
{
	[Hint("Run Value", "Amount of run speed that the player will get.", "0:30:0.25")]
	public float runTimedValue = 10;
	[Hint("Run Time", "Time the run value will last.", "0:60:1")]
	public float runTimedTime = 30;
}
