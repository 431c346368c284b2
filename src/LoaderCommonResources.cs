/*
 * First setup step: waits for COMMON resources, a defined game state, no pending web level edit
 * and no running login environment routine, weighting resource progress twice as heavily as item
 * progress.
 */
using UnityEngine;

public class LoaderCommonResources : Loader
{
	public LoaderCommonResources() {}

	public override string GetTitle() { return "Setting Up, Just A Second..."; }

	protected override void UpdateInternal()
	{
		base.UpdateInternal();

		loadingTag = LoadingTag.CommonResources;

		AddFlag(AtmoResources.AreResourcesLoaded(Exportable.COMMON), 10, "Common Resources");

		AddFlag(!Game.NoGameStateDefinedYet,					10, "NoGameStateDefinedYet");
		AddFlag(!Game.IsGoingToEditLevelFromWeb,				10, "IsGoingToEditLevelFromWeb");
		AddFlag(!Login.InitializeEnvironmentRoutineRunning,		10, "InitializeEnvironmentRoutineRunning");

		AddProgress(AtmoResources.LoadingProgress, 200);
		AddProgress(
			 RENSADEXItems.LoadingProgress()
			, 100);

		// Requested again on each update while not done.
		if(!done)
			AtmoResources.Request(Exportable.COMMON);
	}
}
