/*
 * Top-level startup sequence. It picks the platform start loader, chooses a case loader from the
 * login variables, and loads game context, GUI and default maps. When logged in it also fetches
 * player data, then hands the last five points to the case loader. Child errors accumulate in
 * lastError through WaitForLoader, and each Failed check shows the message and stops.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class LoaderStart : CoroutineLoader
{
    private Loader caseLoader;

    public override string GetTitle()
    {
        // Once a case loader is chosen, its title replaces the generic one.
        return caseLoader != null ? caseLoader.GetTitle() : "Setting Up, Just A Second...";
    }

    protected override IEnumerator Run()
    {
        Game.GuestMode = true;
        
        // Logged in, the child waits assign 1+1+1+1+1+5 = 10 points. Without a login the
        // player-info step is skipped, leaving 9, and RunInternal fills the rest at the end.
        totalProgressPoints = 10;
        
        yield return new WaitForEndOfFrame();
        yield return new WaitForEndOfFrame();
        
        if (Game.IsBrowserClient)
			yield return StartCoroutine(WaitForLoader(new LoaderStartBrowser(), 1));
		else if (Game.IsStandAlone)
			yield return StartCoroutine(WaitForLoader(new LoaderStartStandAlone(), 1));
		else
			yield return StartCoroutine(WaitForLoader(new LoaderStartEditor(), 1));
			
		caseLoader = LoaderFactory.CreateFromNetVariables();
		DebugEx.LogWarning("Loader case: " + (caseLoader != null ? caseLoader.GetType().ToString() : "null"));
		
		yield return StartCoroutine(WaitForLoader(new LoaderGameContext(), 1));
		yield return StartCoroutine(WaitForLoader(new LoaderGUI(), 1));
		
		if(Failed)
		{
			Interface.ShowErrorLite("Login: " + LastError);
			yield break;
		}
		
		if (Net.LoggedIn)
		{
			DebugEx.Log("Already logged in LoginCoroutine!");
			Game.GuestMode = false;
			Game.OfflineMode = false;
		}

		Net.UpdateMasterServerConfig();
		
		status = "LoggedIn";
		yield return StartCoroutine(WaitForLoader(new LoaderDefaultMaps(), 1));
		
		
		if(Failed)
		{
			Interface.ShowErrorLite(LastError);
			yield break;
		}
		
		if (Net.LoggedIn)
		{
			status = "LoggedIn";
			
			yield return StartCoroutine(WaitForLoader(new LoaderPlayerInfo(), 1));

			status = "Miniprofile";
			Miniprofile.Fetch(Net.LoginId);
			
			if (Game.DevMode && DebugEx.Instance.debugForceRedCarpet)
			{
				DebugEx.LogWarning("Forcing Red Carpet!");
				User.LocalProfile.redCarpetDone = false;
			}
			
			status = "AlmostDone";
			
			if(!User.LocalProfile.redCarpetDone)
			{
				// A first-time user is sent to character creation whatever the factory chose.
				caseLoader = new LoaderCaseRedCarpet();
			}
		}
		else // !Net.LoggedIn
		{
			status = "Not Logged In";
			
			if (Game.GuestMode)
			{
				status = "InitializeWithWebParams (GM)";
				
				DebugEx.Log("User is not logged in. But is trying to play as a guest.");
			}
			else
			{
				DebugEx.LogError("This loading case should never happen: Net.LoggedIn == false, Game.GuestMode == false");
				// Being neither logged in nor a guest falls back to character creation.
				caseLoader = new LoaderCaseRedCarpet();
			}
		}
		
		if(Failed)
		{
			Interface.ShowErrorLite(LastError);
			yield break;
		}
		
		status = "Waiting for case: " + caseLoader.GetType();
        yield return StartCoroutine(WaitForLoader(caseLoader, 5));
		
		if(Failed)
		{
			Interface.ShowErrorLite(LastError);
			yield break;
		}
    }

}
