/*
 * Turns the tier points and pluses set for four stats into the damage, impulse, block factor and
 * impulse block factor values used at runtime. Each points/pluses pair is passed with gearType to
 * TierSystemMapper. The conversion runs in Awake and from the inspector context menu, so after the
 * points are edited the derived fields only change once UpdateValuesUsingTier runs again.
 * LogGearValues prints each derived value next to its inputs.
 */
using UnityEngine;

public class Gear : MonoBehaviourEx {
    [IgnoreTampering]
    public GearType gearType = GearType.Weapon;

	[IgnoreTampering]
	public int damagePoints = 1;
	[IgnoreTampering]
	public int impulsePoints = 1;
	[IgnoreTampering]
	public int blockFactorPoints = 1;
	[IgnoreTampering]
	public int impulseBlockFactorPoints = 1;
	[IgnoreTampering]
	public int damagePluses = 0;
	[IgnoreTampering]
	public int impulsePluses = 0;
	[IgnoreTampering]
	public int blockFactorPluses = 0;
	[IgnoreTampering]
	public int impulseBlockFactorPluses = 0;

	// Infered values
	[HideInInspector]
	[IgnoreTampering]
	public int damage;
	[HideInInspector]
	[IgnoreTampering]
	public int impulse;
	[HideInInspector]
	[IgnoreTampering]
	public int blockFactor;
	[HideInInspector]
	[IgnoreTampering]
	public int impulseBlockFactor;

	/// <summary>
	/// A subclass that overrides Awake must call this base version, or the derived fields keep
	/// their default of zero.
	/// </summary>
	protected virtual void Awake(){
		UpdateValuesUsingTier();
	}

	[ContextMenu("Update gear values using Tier Points")]
	public void UpdateValuesUsingTier()
	{
		damage = TierSystemMapper.GetConvertedDamage(damagePoints, damagePluses, gearType);
		blockFactor = TierSystemMapper.GetConvertedBlockFactor(blockFactorPoints, blockFactorPluses, gearType);

		impulse = TierSystemMapper.GetConvertedImpulse(impulsePoints, impulsePluses, gearType);
		impulseBlockFactor = TierSystemMapper.GetConvertedImpulseReducerFactor(impulseBlockFactorPoints, impulseBlockFactorPluses, gearType);
	}

	[ContextMenu("Log Gear Values")]
	public void LogGearValues()
	{
		Debug.Log("Gear name: "+name);
		// The 0.0 format applied to an int adds a trailing decimal, so a damage of 5 logs as 5.0.
		Debug.Log(string.Format("Damage:\n{0:0.0} points: {1:0} pluses: {2:0}", damage, damagePoints, damagePluses));
		Debug.Log(string.Format("BlockFactor:\n{0:0.0} points: {1:0} pluses: {2:0}", blockFactor, blockFactorPoints, blockFactorPluses));
		Debug.Log(string.Format("Impulse:\n{0:0.0} points: {1:0} pluses: {2:0}", impulse, impulsePoints, impulsePluses));
		Debug.Log(string.Format("ImpulseBlockFactor:\n{0:0.0} points: {1:0} pluses: {2:0}", impulseBlockFactor, impulseBlockFactorPoints, impulseBlockFactorPluses));
	}
}
