/*
 * Loads what a logged-in session needs: player info and the mini profile, then either character
 * creation for a first-time user or, on a reload, the active level and red carpet. If there is no
 * login it logs an error and ends without setting lastError, so the loader simply reports done.
 */
using UnityEngine;
using System.Collections;

public class LoaderLogIn : CoroutineLoader
{
	public override string GetTitle()
	{
		return "Logging in...";
	}
	
    protected override IEnumerator Run()
    {
		totalProgressPoints = 2;
				
		if(!Net.LoggedIn)
		{
			DebugEx.LogError("LoaderLogIn is running while not being logged in");
			yield break;
		}
		
		Game.GuestMode = false;
		Game.OfflineMode = false;
		
		yield return StartCoroutine(WaitForLoader(new LoaderPlayerInfo(), 1));
		
		Miniprofile.Fetch(Net.LoginId);	
		
		// FIRST TIME USER HAS TO GO THROUGH CHARACTER CREATION
        {
			if(!User.LocalProfile.redCarpetDone)
			{
				yield return StartCoroutine(WaitForLoader(new LoaderCaseRedCarpet(), 1));
			}
		
			else // Red Carpet already done and reloading
			{
				if(Ingame.IsActive)
				{
					if(!NetworkEx.isClient)
						Map.Restore();
					
					yield return StartCoroutine(WaitForLoader(new LoaderLoadLevel(), 1));
				}
				
				if(RedCarpet.IsActive)
				{
					Game.SwitchToLevelBrowser(LevelBrowserMode.Solo);
					yield return StartCoroutine(WaitForLoader(new LoaderRedCarpet(), 1));
				}
			}
		}
	}
}
