/// <summary>
/// Kinds of synced object, numbered 0 to 5 from Projectile to AccurateObject.
/// </summary>
public enum SyncTypeTag
{
	Projectile,
	Enemy,
	Character,
	MovingPlatform,
	Interactive,
	AccurateObject,
}
