/// <summary>
/// Condition item on a value of the player that is compared.
/// </summary>
public class PlayerConditionItem : ConditionItem
{
	public enum ComparisionTarget
	{
		Lives,
		Health,
		Score,
		Frags
	}
}
