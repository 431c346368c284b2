/*
 * While design mode is active, waits for DESIGN resources, reporting overall resource progress and
 * requesting DESIGN on each update until done.
 */
using UnityEngine;

public class LoaderDesign : LoaderCommonFlags
{
	public LoaderDesign() {}

	public override string GetTitle() { return "Design"; }

	protected override void UpdateInternal()
	{
		base.UpdateInternal();

		loadingTag = LoadingTag.LoadingDesign;

		if (Design.IsActive)
		{
			AddFlag(AtmoResources.AreResourcesLoaded(Exportable.DESIGN), 5, "Exportable.DESIGN");

			AddProgress(AtmoResources.LoadingProgress, 200);

			if(!done)
				AtmoResources.Request(Exportable.DESIGN);
		}
	}
}
