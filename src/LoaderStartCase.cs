/*
 * Chooses and defines the case loaders that run after startup, each a coroutine loader that puts
 * the game into one starting screen. LoaderFactory reads the login variables in priority order:
 * create session, join session, create mode, a developer key, then the level browser default. The
 * session cases start network requests whose callbacks change status fields, which the running
 * coroutine polls each frame before continuing.
 */
using System.Collections;
using UnityEngine;

public class LoaderFactory
{	
	public static Loader CreateFromNetVariables()
	{
		// Example: levelId 7 with mode 3 creates a session. levelId 7 with mode 5 fails the range
		// check and falls through to the session and mode checks.
		if(Net.LoginSession.levelId > 0 && Net.LoginCreateMode > 0 && Net.LoginCreateMode < 5)
		{
			return new LoaderCaseCreateSession();
		}
		
		if(Net.LoginSession.sessionId > 0)
		{
			return new LoaderCaseJoinSession();
		}
		
        if (Net.LoginCreateMode > 0)
        {
            switch (Net.LoginCreateMode)
            {
                case 1: return new LoaderCaseMainMenu();
                case 2: return new LoaderCaseDesign();
                case 3: return new LoaderCaseCustomization();
                case 4: return new LoaderCaseLevelBrowser();
                case 5: return new LoaderCaseEdit();

                default:
                    // Any create mode above 5 lands here.
                    return new LoaderCaseLevelBrowser();
            }
        }
		
		// Only reached when the create mode is 0 or below and there is no positive session id.
		if(Game.DevMode && Input.GetKey(KeyCode.W))
			return new LoaderCaseWebCC();
		
		DebugEx.LogWarning("Undefined loading case.");
		return new LoaderCaseLevelBrowser();
	}
}

public class LoaderCaseCreateSession : CoroutineLoader
{
	public override string GetTitle()
	{
		string s = "Setting up";
		// Later assignments win: a map name other than Unnamed beats Loading level, which beats
		// Setting up.
		s = Map.currentMap != null ? "Loading level" : s;
		s = Map.CurrentMapName != "Unnamed" ? Map.CurrentMapName : s;
		return s;
	}

    protected override IEnumerator Run()
    {
		status = "Creating Session";
		// Either branch earns 1 + 1 + 5 + 5 = 12 points.
		totalProgressPoints = 12;
		
		if(Net.LoginCreateMode == 1)
		{
			Request.PostEventGuestPlayLevel(Net.LoginMapSession.levelId);
		}
		
		DebugEx.Log("Create a session! LEVEL ID: " + Net.LoginSession.levelId + ", MODE: " + Net.LoginCreateMode);
		
		Net.IsCreatingSessionFromLogin = true;
		
		DebugEx.LogVerbose("* Reguesting Map to create a session...");
		
		status = "Getting map " + Net.LoginSession.levelId;
		// The success and failure callbacks set getSessionsListStatus, which the loop below polls
		// each frame.
		Request.GetMap(Net.LoginSession.levelId, Net.LoginMap, OnGetMapSucceed, OnGetMapFailed);
		
		while(getSessionsListStatus == CoroutineStatus.running)
		{
			yield return new WaitForEndOfFrame();
		}
		
		currentProgressPoints++;
		
		if(getSessionsListStatus == CoroutineStatus.error)
		{
			// Setting lastError makes a parent waiting through WaitForLoader see Failed.
			lastError = "GetMap failed";
			
			Interface.ShowError("Sorry, couldn't load the map given on login.");
			yield break;
		}
		
		
		status = "Setting level browser mode";
		
		// Login create mode 1 becomes enum value 0, mode 2 becomes 1, and so on.
		LevelBrowserMode mode = (LevelBrowserMode)(Net.LoginCreateMode-1);
		
		if(mode == LevelBrowserMode.Solo)
		{
			if (!Game.GuestMode && !Game.OfflineMode)
			{
				status = "Getting map session";
				
				// The same handler serves success and failure, so the wait ends either way.
				Request.GetMapSession(User.LocalPlayerInfo, Net.LoginMap, Net.LoginMapSession, OnMapSessionArrived, OnMapSessionArrived);
			
				while(getMapSession == CoroutineStatus.running)
				{
					yield return new WaitForEndOfFrame();
				}
				
				currentProgressPoints += 1;
			}
			else
			{
				// Guest and offline play skip the request. Calling the handler with no arguments
				// skips the cache update but still starts the level.
				OnMapSessionArrived();
				currentProgressPoints += 1;
			}
			
			yield return StartCoroutine(WaitForLoader(new LoaderCommonResources(), 5));
			yield return StartCoroutine(WaitForLoader(new LoaderLoadLevel(), 5));
		}
		else
		{
			Game.SwitchToLevelBrowser(mode);
			currentProgressPoints++;
			
			yield return StartCoroutine(WaitForLoader(new LoaderCommonResources(), 5));
			yield return StartCoroutine(WaitForLoader(new LoaderCaseLevelBrowser(), 5));
		}
    }
	
	CoroutineStatus getSessionsListStatus = CoroutineStatus.running;
	void OnGetMapSucceed()
	{
		getSessionsListStatus = CoroutineStatus.success;
	}
	
	void OnGetMapFailed()
	{
		getSessionsListStatus = CoroutineStatus.error;
	}
	
	CoroutineStatus getMapSession = CoroutineStatus.running;
	void OnMapSessionArrived(params object[] args)
	{
		getMapSession = CoroutineStatus.success;
		// Only a MapSessionInfo in the first argument updates the map cache.
		if (args.Length > 0 && args[0] != null && args[0] is MapSessionInfo)
		{
			MapCache.UpdateMapState(args[0] as MapSessionInfo);
		}
		LevelBrowser.PlayLevel(Net.LoginMap, Net.LoginMapSession);
	}
}

public class LoaderCaseJoinSession : CoroutineLoader
{	
	public override string GetTitle()
	{
		return "Joining Session";
	}
	
    protected override IEnumerator Run()
    {
		// The normal path earns 2 + 8 = 10 points.
		totalProgressPoints = 10;
		
		status = "Joining Session";
		
		if(Game.GuestMode)
		{
			DebugEx.LogError("Trying to join a session as a GUEST");
			// For guests the dialog is shown and Run ends at once, so the loader reports done
			// while the popup stays up.
			Popup.Create(Game.Instance, MultiplayerGuestDialog, new Rect((Screen.width - 400) * 0.5f, (Screen.height - 250) * 0.5f, 400, 250), DialogBehaviour.IsModal);
		}
		else
		{
			Login.InitialState = InitialLoadingState.joinSession;
			
			DebugEx.Log("Join a MP session! SESSION ID: " + Net.LoginSession.sessionId);
			
			// Filters on the single session id given at login.
			Game.autoJoinFilter.maxResults = 1;
			Game.autoJoinFilter.sessionId = Net.LoginSession.sessionId;
			Request.GetSessionsList(Game.autoJoinFilter, OnGetSessionSucceed, OnGetSessionFailed);
			
			while(getSession == CoroutineStatus.running)
			{
				yield return new WaitForEndOfFrame();
			}
			
			// A failed or empty lookup falls back to the level browser without setting lastError.
			if(getSession == CoroutineStatus.error || Net.sessionData.Length == 0)
			{
				Game.SwitchToLevelBrowser(LevelBrowser.CurrentMode);
				yield break;
			}
			
			currentProgressPoints += 2;

			Net.IsJoiningSessionFromLogin = true;
			// The first returned entry replaces the login session, so the join uses the server's
			// data.
			Net.LoginSession = Net.sessionData[0];
			
			Game.SwitchToLevelBrowser(LevelBrowser.CurrentMode);
			LevelBrowser.JoinSession(Net.LoginSession, Game.Instance, false);
			
			yield return StartCoroutine(WaitForLoader(new LoaderLevelBrowser(), 8));
		}
	}
	
	CoroutineStatus getSession = CoroutineStatus.running;
	
	public void OnGetSessionSucceed()
	{
		getSession = CoroutineStatus.success;
	}
	
	public void OnGetSessionFailed()
	{
		getSession = CoroutineStatus.error;
	}
	
	/// <summary>
	/// Immediate-mode GUI callback for the popup: returning None keeps it open and Close dismisses
	/// it.
	/// </summary>
	private DialogAction MultiplayerGuestDialog(Popup popup)
	{
        DialogAction action = DialogAction.None;

        GUILayoutEx.DrawTitle(popup.area, "Oops");
        GUILayoutEx.BeginDialog(popup.area);
        GUILayout.Label("You can not join an active multiplayer session while playing as a Guest. Please login or register and try again.");
        GUILayoutEx.EndDialog(true);

		GUILayoutEx.BeginDialogButtonArea(popup.area);
		if (GUILayout.Button("LOG IN", Interface.Skin.button))
		{
			// Opens the login dialog but leaves this popup open; the popup closes once
			// Net.LoggedIn turns true below.
			Login.CreateDialog(true);
		}

		if (GUILayout.Button("REGISTER", Interface.Skin.button))
		{	
			action = DialogAction.Close;	
			DebugEx.LogError("Implement this...");
			Loaders.Add(new LoaderGoToRedCarpet());
		}

		if (GUILayout.Button("PLAY SOLO", Interface.Skin.button))
		{
			action = DialogAction.Close;
			Login.InitialState = InitialLoadingState.levelBrowser;
			Game.SwitchToLevelBrowser(LevelBrowserMode.Solo);
		}
		GUILayoutEx.EndDialogButtonArea();

		if(Net.LoggedIn)
		{
			action = DialogAction.Close;
		}

        return action;
	}
}

public class LoaderCaseMainMenu : CoroutineLoader
{	
	public override string GetTitle()
	{
		return "Main Menu";
	}
	
    protected override IEnumerator Run()
    {
		// Only the 1 point set by RunInternal is used here, matched by the single point given to
		// the common resources wait.
		Login.InitialState = InitialLoadingState.levelBrowser;
		Game.SwitchToLevelBrowser(LevelBrowser.CurrentMode);
		MainMenu.currentButtonState = MainMenu.MainMenuButtonState.ChooseGameType;
		
		yield return StartCoroutine(WaitForLoader(new LoaderCommonResources(), 1));
	}
}

public class LoaderCaseLevelBrowser : CoroutineLoader
{	
	public override string GetTitle()
	{
		return "Level Browser";
	}
	
    protected override IEnumerator Run()
    {
		// The two child loaders split 8 + 2 = 10 points.
		totalProgressPoints = 10;
		
		Login.InitialState = InitialLoadingState.levelBrowser;
		Game.SwitchToLevelBrowser(LevelBrowserMode.Solo);
		yield return StartCoroutine(WaitForLoader(new LoaderLevelBrowser(), 8));
		
		yield return StartCoroutine(WaitForLoader(new LoaderCommonResources(), 2));
	}
}

public class LoaderCaseDesign : CoroutineLoader
{	
	public override string GetTitle()
	{
		return "Design";
	}
	
    protected override IEnumerator Run()
    {
    	Request.PostEventGuestDesign ();
		Login.InitialState = InitialLoadingState.design;
		// Clears the map, network instances, rules and particles before switching, so design
		// starts from an empty scene.
		Map.EraseAll();
		Map.Restore();
		NetInstance.RemoveAll();
        Rulebook.ResetToDefault(true);

		Map.DestroyLocalParticles();

		Game.SwitchToDesign();
		yield return StartCoroutine(WaitForLoader(new LoaderDesign(), 1));
	}
}
