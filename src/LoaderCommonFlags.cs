/*
 * Shared static readiness checks for loaders: the ingame resource flag set, whether it and the
 * equipped items are loaded, and a weighted map-plus-items progress value.
 */
using UnityEngine;

public class LoaderCommonFlags : Loader
{
	public LoaderCommonFlags() {}

	public static ResourceUsageFlags CCUsageFlags
	{ get { return Ingame.RequiredCCResourceUsageFlags; } }

	public static ResourceUsageFlags ingameRUF
	{
		get{
			ResourceUsageFlags tmp = new ResourceUsageFlags(false);
			tmp = new ResourceUsageFlags(false);
			// Built fresh on each get from the CC flags, adding DESIGN only with a synchronized
			// rulebook in Test mode.
			tmp .Or(CCUsageFlags);

			if (Map.IsSynchronizedRulebook)
				// test from design
				if (Rulebook.GameMode == GameMode.Test)
					tmp .Or(Exportable.DESIGN);

			return tmp;
		}
	}

	public static bool CCLoaded
	{ get { return Ingame.AreRequiredCCResourcesLoaded; } }

	public static bool ingameLoaded
	{
		get{
			// Offline with ingame resources loaded but neither equipped items nor CC resources
			// loaded still yields false.
			bool tmp =
				(
					Game.GuestMode
					|| Game.OfflineMode
					|| CCLoaded
				)
				&& AtmoResources.AreResourcesLoaded(ingameRUF);
			tmp &= RENSADEXItems.EquippedItemsLoaded || CCLoaded;

			return tmp;
		}
	}

	public static float mapLoadingAndRENSADEXItems
	{
		get
		{
			// An 80/20 weighting: map at 0.5 and items at 1.0 give 0.4 + 0.2 = 0.6.
			return
				Map.LoadingProgressWithResourcesLoading * 0.8f
				+ RENSADEXItems.LoadingProgress() * 0.2f;
		}
	}
}
