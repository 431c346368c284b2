/*
 * Polls at each frame end until GUI resources are loaded, without requesting them.
 */
using System.Collections;
using UnityEngine;

public class LoaderGUI : CoroutineLoader
{
	public LoaderGUI() {}

	protected override IEnumerator Run()
	{
		while (!AtmoResources.AreResourcesLoaded(Exportable.GUI))
			yield return new WaitForEndOfFrame();
	}
}
