/*
 * Only stores the comet bonus length, hinted to a 0 to 60 range.
 */
using UnityEngine;

public class Comet : BaseProp
{
	[Hint("Comet Bonus", "How long the comet bonus will last.", "0:60:1")]
	public float cometBonus = 30;
}
