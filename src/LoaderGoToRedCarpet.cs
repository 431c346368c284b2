/*
 * Moves the player into the red carpet flow. It cancels map loading, marks the player as a new
 * non-guest user, replaces all maps with the character creator map and waits for LoaderRedCarpet.
 */
using System.Collections.Generic;
using System.Collections;

public class LoaderGoToRedCarpet : CoroutineLoader
{
	protected override IEnumerator Run()
	{
		Map.CancelLoading();
		Login.InitialState = InitialLoadingState.newUser;
		Game.GuestMode = false;
		DebugEx.Log("User is not logged in. Switching to CharacterCustomization using quickCC.");
		// EraseAll runs before Load, so ccMap is loaded after everything else has been cleared.
		Map.EraseAll();
		Map.Load(MainMenu.ccMap, true);
		Game.SwitchToRedCarpet();
		yield return StartCoroutine(WaitForLoader(new LoaderRedCarpet(), 1f));
	}
}
