/// <summary>
/// Three sphere damage modes: closestOnly is 0, allConstantDamage 1, allRadialDamage 2.
/// </summary>
public enum SphereDamageType
{
	closestOnly,
	allConstantDamage,
	allRadialDamage
}
