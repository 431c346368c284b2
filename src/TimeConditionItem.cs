/// <summary>
/// Condition item on a time: whether it counts up from zero or down to zero.
/// </summary>
public class TimeConditionItem : ConditionItem
{
	public enum CountType
	{
		Up,
		Down
	}
}
