/// <summary>
/// Damage, impulse and radius bundle that modifier callbacks edit in place through a ref parameter.
/// </summary>
public struct HitModifierData
{
	public float damage;
	public float impulse;
	public float radius;
}


public delegate void HitModifierHandler (ref HitModifierData data);
