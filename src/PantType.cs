/// <summary>
/// Pant style choices: normal with value 0, or longPants with value 1.
/// </summary>
public enum PantType
{
	normal,
	longPants
}
