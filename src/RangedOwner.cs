/*
 * Holds the aim spread, precision, that Ranged weapons read and increase under HardcoreAim. Each
 * frame it raises precision to a floor set by being airborne and by planar speed. It then eases
 * precision toward zero at recovery plus the current weapon's recoveryGain per second.
 */
using UnityEngine;

public class RangedOwner : MonoBehaviourEx
{
	public float precision = 0f;
	public float jumpingPrecision = 0.15f;
	public float movingPrecisionK = 0.03f;
	public float recovery = 1f;

	private Ranged currentRanged = null;
	private Customizer customizer = null;
	private CharacterBehaviour cb = null;

	private void OnCustomized(Customizer c)
	{
		customizer = c;
		currentRanged = customizer.CurrentWeapon as Ranged;
		cb = c.GetComponent<CharacterBehaviour>();
	}

	private void Update()
	{
		if(!DebugEx.HardcoreAim)
		{
			precision = 0f;
			return;
		}

		if(cb != null)
		{
			if(!cb.IsOnFloor)
			{
				precision = Mathf.Max(precision, jumpingPrecision);
			}

			precision = Mathf.Max(precision,cb.PlanarVelocity.magnitude * movingPrecisionK);
		}

		float recoveryTotal = recovery + (currentRanged != null? currentRanged.recoveryGain : 0f);
		// Example: total recovery 2 at 0.02 s per frame removes 4% of the spread that frame.
		precision = Mathf.Lerp(precision, 0f, Mathf.Max(recoveryTotal * Time.deltaTime, 0f));
	}

	private void OnRenderObject()
	{
	}
}
