/*
 * Completes a login begun from the design screen. When logged in, it clears guest and offline
 * mode, loads player info and fetches the miniprofile; otherwise it logs an error.
 */
using System.Collections;

public class LoaderLoginFromDesign : CoroutineLoader
{
	public override string GetTitle()
	{
		return "Loggin in...";
	}

	protected override IEnumerator Run()
	{
		// One point in total; the not-logged-in branch adds it directly.
		totalProgressPoints = 1f;
		if (Net.LoggedIn)
		{
			Game.GuestMode = false;
			Game.OfflineMode = false;
		}
		status = "LoggedIn";
		if (Net.LoggedIn)
		{
			status = "LoggedIn";
			yield return StartCoroutine(WaitForLoader(new LoaderPlayerInfo(), 1f));
			status = "Miniprofile";
			Miniprofile.Fetch(Net.LoginId);
		}
		else
		{
			status = "Not Logged In";
			DebugEx.LogError("It should be logged in!");
			currentProgressPoints++;
		}
		// Any failure recorded on this loader is shown as a light error before finishing.
		if (Failed)
		{
			Interface.ShowErrorLite(LastError);
		}
        yield break;
	}
}
