/// <summary>
/// Base of the trigger-condition items that compare a value with a number. Only their enums are
/// left, which a map's text names and FieldBase.LoadObject reads back.
/// </summary>
public class ConditionItem
{
	public enum Comparision
	{
		Equal,
		NotEqual,
		Greater,
		GreaterOrEqual,
		Less,
		LessOrEqual
	}
}
