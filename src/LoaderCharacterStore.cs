/*
 * Tracks the character store step: while ingame in CC mode or on a CC menu request, it registers
 * map and ingame readiness flags and blended progress, and requests ingame resources until done.
 */
using UnityEngine;

public class LoaderCharacterStore : LoaderCommonFlags
{
	public LoaderCharacterStore() {}

	public override string GetTitle() { return "Character Store"; }

	protected override void UpdateInternal()
	{
		base.UpdateInternal();

		loadingTag = LoadingTag.CharacterCreator;

		if (Ingame.IsActive)
		{
			if (Rulebook.GameMode == GameMode.CC || Ingame.RequestCCMenu)
			{
				AddFlag(Map.IsReadyWithoutRestorePending,	10, "Map.IsReadyWithoutRestorePending");
				AddFlag(ingameLoaded, 10, "ingameLoaded");

				AddProgress(mapLoadingAndRENSADEXItems, 50);

				if(!done)
					AtmoResources.Request(ingameRUF);
			}
		}
	}
}
