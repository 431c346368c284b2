/*
 * Hair length filter with Normal and Long flags, taking its main filter from the customizer and
 * defaulting to normal.
 */
using UnityEngine;

[AddComponentMenu("Char/Hair Filter")]
public class HairFilter : CFilter
{
	[CAFilter("Normal")]
	public bool normal;

	[CAFilter("Long")]
	public bool longHair;

	public override CFilter GetMainFilterFromCustomizer(Customizer c)
	{
		return c ? c.HairFilter : null;
	}

	public override bool GetDefaultFilterValue()
	{
		return normal;
	}
}
