/*
 * Switches the game to WebCC, then yields one frame before finishing.
 */
using System.Collections;
using UnityEngine;

public class LoaderCaseWebCC : CoroutineLoader
{
	protected override IEnumerator Run()
	{
		DebugEx.Log("Handy switch to WebCC");
		Game.SwitchToWebCC();
		yield return new WaitForEndOfFrame();
	}
}
