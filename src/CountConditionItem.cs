/// <summary>
/// Condition item on a counter: whether each activation counts it up or down.
/// </summary>
public class CountConditionItem : ConditionItem
{
	public enum CountType
	{
		Up,
		Down
	}
}
