/*
 * Character filter with three arm-length flags. Its main filter comes from the customizer's Arms,
 * and the Normal flag decides the result when there is no main filter.
 */
using System;
using UnityEngine;

[AddComponentMenu("Char/Arms Filter")]
public class ArmsFilter : CFilter
{
	[CAFilter("Normal")]
	public bool normal = false;
	
	[CAFilter("Medium")]
	public bool mediumArms = false;

	[CAFilter("Long")]
	public bool longArms = false;

	public override CFilter GetMainFilterFromCustomizer(Customizer c)
	{
		return c ? c.Arms : null;
	}
	
	public override bool GetDefaultFilterValue()
	{
		return normal;
	}
}
