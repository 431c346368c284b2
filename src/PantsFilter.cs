using UnityEngine;

/// <summary>
/// Pants shapes (PantType): items show the variant that fits the pants of the main filter.
/// </summary>
[AddComponentMenu("Char/Pants Filter")]
public class PantsFilter : CFilter
{
	[CAFilter("Normal")]
	public bool normal = false;

	[CAFilter("Long")]
	public bool longPants = false;

	/// <summary>
	/// The customizer's Pants filter is the main filter that items are compared against.
	/// </summary>
	public override CFilter GetMainFilterFromCustomizer(Customizer c)
	{
		return c ? c.Pants : null;
	}

	/// <summary>
	/// With no main filter present, items are shown only if they allow normal pants.
	/// </summary>
	public override bool GetDefaultFilterValue()
	{
		return normal;
	}
}
