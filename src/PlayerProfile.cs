/*
 * Shows a modal, draggable profile card for one player id and lets the viewer act on it. Show
 * stores the id in shared static state and opens a popup whose draw callback, DrawProfile, calls
 * Paint every frame. For anyone other than the logged-in player, Show also starts a presence
 * request whose callbacks only clear a loading flag. Paint reads the name, stats, avatar and
 * profile from User caches keyed by that id, so it shows loading placeholders until they arrive.
 * Friend buttons send requests that report back through the single scene instance, and the stat
 * and design buttons route into the level browser, either directly or through a confirmation
 * popup.
 */
using UnityEngine;

public class PlayerProfile : MonoBehaviour
{
	/// <summary>
	/// The one scene instance; it owns the popups and receives the friend-request callbacks, so
	/// Show and the friend buttons depend on Awake having run.
	/// </summary>
	private static PlayerProfile instance;
	/// <summary>
	/// Set by Show; IsVisible reports visibility from whether this reference is set.
	/// </summary>
	public static Popup ProfilePopup;
	/// <summary>
	/// Reused presence object: Show resets it and hands it to the presence request, and Paint reads
	/// its state once the request has ended.
	/// </summary>
	private static PresenceInfo currentPresence;
	/// <summary>
	/// True while a presence request is outstanding; meanwhile Paint shows a loading label in place
	/// of the status.
	/// </summary>
	private static bool isRequestingPresence = false;
	/// <summary>
	/// Shared lock for the add and remove friend requests; while it is set, the friend and message
	/// buttons are drawn as faded labels that cannot be clicked.
	/// </summary>
	private static bool isBusy = false;
	/// <summary>
	/// Hide only sets this flag; the popup actually closes on its next DrawProfile call, and Show
	/// clears the flag.
	/// </summary>
	private static bool requestHide = false;
	
	public static Color signatureColor = new Color(0.47f, 0.47f, 0.47f);
	public static Color onlineStatusColor = new Color (0.31f, 0.48f, 0.075f);
	public static Color offlineStatusColor = new Color (0.48f, 0.078f, 0.078f);
	public static Color backgroundColor = new Color (0f, 0.46f, 0.08f, 0.75f);
	
	/// <summary>
	/// Id of the player being shown; every cache lookup in Paint and both friend callbacks use it.
	/// </summary>
	private static long lastId;
	public static long CurrentPlayerId
	{
		get { return lastId; }
	}
	
	private void Awake()
	{
		// A second instance is logged but still replaces the first, so callbacks go to the newest
		// one.
		if (instance != null)
			DebugEx.LogError("There can be only one PlayerProfile instance!", this);
		
		instance = this;
		currentPresence = new PresenceInfo();
	}
	
	private void OnEnable()
	{
		// Refreshes the friend cache on enable, since the ADD FRIEND and BLOCK buttons are chosen
		// from it.
		User.RefreshLocalFriends();
	}
	
	private void OnFriendAdded()
	{
		// Updates the local list directly, so the buttons switch from ADD FRIEND to BLOCK on the
		// next frame without another refresh.
		User.GetFriends(Net.LoginId).Add(lastId);
		isBusy = false;
	}
	
	private void OnFriendRemoved()
	{
		// Removing the id locally brings ADD FRIEND back on the next frame.
		User.GetFriends(Net.LoginId).Remove(lastId);
		isBusy = false;
	}
	
	/// <summary>
	/// On failure only the lock is released; the friend list is left unchanged.
	/// </summary>
	private void OnFriendUpdateFailed()
	{
		isBusy = false;
	}
	
	/// <summary>
	/// Draws the card with immediate-mode layout, so it runs on every GUI event; each Begin call
	/// must stay paired with its End call or the layout breaks. The area argument is not read here.
	/// </summary>
	public static void Paint(ref Rect area) 
	{			
		GUI.skin = Interface.Skin;
		GUIStyle norm = GUILayoutEx.LabelStyle(14, FontStyle.Normal, TextAnchor.MiddleLeft);
		
		GUILayout.BeginHorizontal (Skins.LevelBrowserSkin.LevelCardBackground);
		GUILayout.Label(string.Empty, Skins.LevelBrowserSkin.PlayerProfileLabel);
		
		GUILayout.BeginVertical();
		
		GUILayout.Space(15);
		
		// With no avatar yet, a downloading placeholder styled by the skin takes its place.
		Texture2D avatar = User.GetAvatar(lastId).image;
		if (avatar != null)
		{
			GUILayout.Label(avatar, GUILayout.Width(200), GUILayout.Height(200));
		}
		else
		{
			GUILayout.Label(string.Empty, Skins.ProfileSkin.DownloadingBigAvatar);
		}
		
		GUILayout.BeginHorizontal();
			string userName = User.GetInfo(lastId).name;
			if (string.IsNullOrEmpty(userName))
				userName = "loading" + Game.MsgPoints;
			GUILayout.Label(userName, norm);
			
			GUILayout.Space(5);
			
			if (User.GetInfo(lastId).IsClubMember)
				GUILayout.Label(string.Empty, Skins.ProfileSkin.AtmoClubIcon);					
			
			GUILayout.FlexibleSpace();
		GUILayout.EndHorizontal();
		
		GUILayout.Space(4);
		
		GUILayout.Label(User.GetInfo(lastId).Level.ToString(), Skins.EndGameSkin.LVLIcon, GUILayout.Width(17), GUILayout.Height(17));
		
		GUILayout.Space(4);
		
		if (isRequestingPresence)
		{
			GUILayout.Label("loading" + Game.MsgPoints, Skins.AtmoSkin.Label14, GUILayout.Width(200), GUILayout.Height(40));
		}
		else
		{
			GUIStyle onlineStyle = new GUIStyle(Skins.AtmoSkin.Label14);
			onlineStyle.wordWrap = false;
			
			string state = string.Empty;
			// The local player needs no presence request, so the game's own current status is
			// used.
			if (Net.LoginId == lastId)
			{
				state = Game.CurrentStatus;
			}
			else if (currentPresence != null && !string.IsNullOrEmpty(currentPresence.state))
			{
				state = currentPresence.state;
			}
			// Status text is shortened with a limit of 65 so it fits the 200-wide, unwrapped
			// label.
			string s = StringUtils.ShortenText(state, 65);
			// An empty shortened state reads as offline. Only the local player's own status or a
			// non-empty presence state counts as online; anything else stays empty and so
			// reads as offline.
			GUILayoutEx.Label(s != string.Empty?"Online: " + s : "Offline", onlineStyle, string.IsNullOrEmpty(s)?offlineStatusColor : onlineStatusColor, GUILayout.Width(200), GUILayout.Height(40));
		}
			
		GUILayout.EndVertical();
		
		GUILayout.Space(10);
				
		GUILayout.BeginVertical();
		GUILayout.Space(15);
		
			string shortSignature = string.Empty;
			// A missing profile leaves both the shown text and the tooltip empty. Otherwise the
			// label shows the signature shortened to 200 and the tooltip carries the full text,
			// which Tooltip draws at the end of Paint.
			ProfileInfo info = User.GetProfile(lastId);
			if (info != null)
				shortSignature = StringUtils.ShortenText(info.signature, 200);

			GUILayout.Label(new GUIContent(shortSignature, info!=null?info.signature: shortSignature), Skins.ProfileSkin.ProfileSignature, GUILayout.Width(375), GUILayout.Height(55));
			
			GUILayout.FlexibleSpace();
			
			GUILayout.Space(4);
			
			GUILayoutEx.DrawHorizontalSeparator(Skins.LevelBrowserSkin.HDivider);
			
			GUILayout.Space(4);
			
			GUILayout.BeginHorizontal();
			
				GUILayout.BeginVertical();
				
					// A default DateTime (zero ticks) means the stats have not arrived yet, so a
					// loading line stands in for the join date.
					if (User.GetInfo(lastId).created.Ticks > 0)
					{
						GUILayout.BeginHorizontal();
							GUILayoutEx.Label("Member since:", norm, signatureColor, GUILayout.Width(150));
							GUILayout.FlexibleSpace();
							GUILayoutEx.Label(User.GetInfo(lastId).created.ToString("MM.dd.yy"), norm, Color.white);
						GUILayout.EndHorizontal();
					}
					else
					{
						GUILayoutEx.Label("loading" + Game.MsgPoints, norm, signatureColor);						
					}
					
					if(User.GetInfo(lastId).IsClubMember)
					{
						GUILayout.BeginHorizontal();
							GUILayoutEx.Label ("Club Member since:", norm, signatureColor, GUILayout.Width(150));
							GUILayout.FlexibleSpace();
							GUILayoutEx.Label (User.GetInfo(lastId).memberSince.ToString("MM.dd.yy"), norm, Color.white);
						GUILayout.EndHorizontal();
					}
					
					GUILayout.BeginHorizontal();
						GUILayoutEx.Label("Wins:", norm, signatureColor, GUILayout.Width(150));
						GUILayout.FlexibleSpace();
						// Each result count is a button that searches levels with that session
						// result.
						if (GUILayoutEx.Button(User.GetInfo(lastId).won.ToString(), norm, ButtonSound.yes))
						{
							GetLevelsByState(LevelSessionState.WON);
						}
					GUILayout.EndHorizontal();
					
					GUILayout.BeginHorizontal();
						GUILayoutEx.Label("Losses:", norm, signatureColor, GUILayout.Width(150));
						GUILayout.FlexibleSpace();
						if (GUILayoutEx.Button(User.GetInfo(lastId).lost.ToString(), norm, ButtonSound.yes))
						{
							GetLevelsByState(LevelSessionState.LOST);
						}
					GUILayout.EndHorizontal();
					
					GUILayout.BeginHorizontal();
						GUILayoutEx.Label("Abandons:", norm, signatureColor, GUILayout.Width(150));
						GUILayout.FlexibleSpace();
						if (GUILayoutEx.Button(User.GetInfo(lastId).abandoned.ToString(), norm, ButtonSound.yes))
						{
							GetLevelsByState(LevelSessionState.ABANDONED);
						}
					GUILayout.EndHorizontal();
					
					GUILayout.BeginHorizontal();
						GUILayoutEx.Label("Levels Designed:", norm, signatureColor, GUILayout.Width(150));
						GUILayout.FlexibleSpace();
						if (GUILayoutEx.Button(User.GetInfo(lastId).totalLevelsOwned.ToString(), norm, ButtonSound.yes))
						{
							GetLevelsByDesigner();
						}
					GUILayout.EndHorizontal();
					
					GUILayout.BeginHorizontal();
						GUILayoutEx.Label("Forum Posts:", norm, signatureColor, GUILayout.Width(150));
						GUILayout.FlexibleSpace();
						GUILayoutEx.Label(User.GetInfo(lastId).forumPosts.ToString(), norm, Color.white);
					GUILayout.EndHorizontal();
					
					GUILayout.BeginHorizontal();
						GUILayoutEx.Label("Levels Comments:", norm, signatureColor, GUILayout.Width(150));
						GUILayout.FlexibleSpace();
						GUILayoutEx.Label(User.GetInfo(lastId).levelComments.ToString(), norm, Color.white);
					GUILayout.EndHorizontal();
					
					GUILayout.BeginHorizontal();
						GUILayoutEx.Label("Design Mode Time:", norm, signatureColor, GUILayout.Width(150));
						GUILayout.FlexibleSpace();
					
						// The divisions below treat the value as seconds.
						long time = User.GetInfo(lastId).designTime;						
						string timeString = string.Empty;
						
						// Example: 100000 gives 27 hours, which is above 24, so the text is 1d
						// plus 13600/3600 = 3, i.e. "1d 3h"; 7500 gives "2h 5m". Exactly 24 whole
						// hours is not above 24, so the day format starts at 90000 (25 hours).
						if (time / 3600 > 24)
							timeString = time / 86400 + "d " + (time % 86400) / 3600 + "h";
						else
							timeString = time / 3600 + "h " + (time % 3600) / 60 + "m";
						
						GUILayoutEx.Label(timeString, norm, Color.white);
					GUILayout.EndHorizontal();
					
				GUILayout.EndVertical();
				
				GUILayout.Space(8);
				
				GUILayoutEx.DrawVerticalSeparator(Skins.LevelBrowserSkin.VDivider);
				
				GUILayout.Space(4);
				
				GUILayout.BeginVertical();
				
					if (GUILayoutEx.Button("SEE DESIGNS", Skins.LevelBrowserSkin.Button, ButtonSound.yes, GUILayout.Width(100)))
					{
						GetLevelsByDesigner();
					}
					
					// Hidden in social mode and until the name has loaded, because the profile
					// page address is built from the name.
					if (!Game.IsSocial && !string.IsNullOrEmpty(User.GetInfo(lastId).name))
					{ 
						if (GUILayoutEx.Button((lastId == Net.LoginId ? "EDIT" : "VIEW") + " PROFILE", Skins.LevelBrowserSkin.Button, ButtonSound.yes, GUILayout.Width(100)))
						{
							Interface.ShowLeaveDialog(
											"Leaving Game", 
											"You are about to leave the game and load " + (lastId == Net.LoginId ? "your" : "the") + " player's profile page.", 
											"http://www.levelgame.example/profile/" + User.GetInfo(lastId).name);
						}
						
						// Friend and message actions only appear for other players.
						if (lastId != Net.LoginId)
						{
							if (!User.GetFriends(Net.LoginId).Contains(lastId))
							{
								// While a request is pending, the button is drawn as a faded label
								// so a second request cannot start; alpha is set back to 1
								// afterwards.
								if (isBusy)
								{
									Color c = GUI.color;
									c.a = 0.2f;
									GUI.color = c;
									GUILayout.Label("ADD FRIEND", Skins.LevelBrowserSkin.Button, GUILayout.Width(100));
									c.a = 1.0f;
									GUI.color = c;							
								} 
								else if (GUILayoutEx.Button("ADD FRIEND", Skins.LevelBrowserSkin.Button, ButtonSound.yes, GUILayout.Width(100)))
								{
									// The lock is taken before sending; OnFriendAdded or
									// OnFriendUpdateFailed releases it.
									isBusy = true;
									Request.AddPlayerFriend(Net.LoginId, lastId, instance.OnFriendAdded, instance.OnFriendUpdateFailed);
								}
							}
							
							if (isBusy)
							{
								Color c = GUI.color;
								c.a = 0.2f;
								GUI.color = c;
								GUILayout.Label("MESSAGE", Skins.LevelBrowserSkin.Button, GUILayout.Width(100));
								c.a = 1.0f;
								GUI.color = c;
							} 
							else if (GUILayoutEx.Button("MESSAGE", Skins.LevelBrowserSkin.Button, ButtonSound.yes, GUILayout.Width(100)))
							{
								Interface.ShowLeaveDialog(
												"Compose Message", 
												"You are about to leave the game and load the MailBox page to send a message.", 
												Request.MailboxURL+ "/compose?to=" + User.GetInfo(lastId).name);
							}
							
							// BLOCK sends a remove-friend request and only appears for players
							// already in the local friend list.
							if (User.GetFriends(Net.LoginId).Contains(lastId))
							{
								if (isBusy)
								{
									Color c = GUI.color;
									c.a = 0.2f;
									GUI.color = c;
									GUILayout.Label("BLOCK", Skins.LevelBrowserSkin.Button, GUILayout.Width(100));
									c.a = 1.0f;
									GUI.color = c;
								} 
								else if (GUILayoutEx.Button("BLOCK", Skins.LevelBrowserSkin.Button, ButtonSound.yes, GUILayout.Width(100)))
								{
									isBusy = true;
									Request.RemovePlayerFriend(Net.LoginId, lastId, instance.OnFriendRemoved, instance.OnFriendUpdateFailed);
								}
							}	
						}
						
					}
					
					GUILayout.FlexibleSpace();
					
				GUILayout.EndVertical();
				
			GUILayout.EndHorizontal();
			
		GUILayout.EndVertical();
		
		GUILayout.Space(10);
		
		GUILayout.EndHorizontal();
			
		// Tooltips are cleared while the cursor is locked and drawn otherwise.
		if (Cursor.Lock)
		{
			Tooltip.ClearTooltip();
		}
		else
		{
			Tooltip.DrawTooltip();
		}
		
	}
	
	/// <summary>
	/// Centres a 693 by 287 popup; on a 1920 by 1080 screen it sits at x 613.5, y 396.5.
	/// </summary>
	public static void Show(long id)
	{
		lastId = id;
		requestHide = false;
		ProfilePopup = Popup.Create(instance,
									new Popup.Draw(DrawProfile), 
									new Rect((Screen.width - 693) * 0.5f, (Screen.height - 287) * 0.5f, 693, 287), 
									DialogBehaviour.CanBeDragged | DialogBehaviour.IsModal);
		ProfilePopup.backgroundColor = backgroundColor;
		if (Net.LoginId != lastId)
		{
			// Presence fields are reset before the request so the previous player's state never
			// shows for the new one.
			currentPresence.uid = id;
			currentPresence.levelId = 0;
			currentPresence.gameURL = 0;
			currentPresence.state = string.Empty;
			
			isRequestingPresence = true;
			Request.GetPresence(currentPresence, OnPresenceSucceed, OnPresenceFailed);
		}
		// Stats are refreshed for every shown id, the local player included.
		User.RefreshStats(lastId, true);
	}
	
	public static void Hide()
	{
		requestHide = true;
	}
	
	private static void OnPresenceSucceed()
	{
		isRequestingPresence = false;
	}
	
	private static void OnPresenceFailed()
	{
		isRequestingPresence = false;
	}
	
	private static DialogAction DrawProfile(Popup popup)
	{
		// Escape or a pending Hide consumes the event and closes the popup.
		if (Event.current.keyCode == KeyCode.Escape || requestHide)
		{
			Event.current.Use();
			return DialogAction.Close;
		}
		
		// The area is recomputed every frame, which keeps the card centred after a screen resize.
		popup.area = new Rect((Screen.width - 693) * 0.5f, (Screen.height - 287) * 0.5f, 693, 287);
		Paint(ref popup.area);
		
		return DialogAction.None;
	}
	
	public static bool IsVisible
	{
		get 
		{ 
			// Without an instance no popup can exist, so false is returned even if a reference
			// remains.
			if (instance == null)
				return false;
			
			return ProfilePopup != null;
		}
	}
	
	/// <summary>
	/// Set by GetLevelsByState before either search path runs and exposed through StateToFind,
	/// since FindSoloLevelsByState takes no argument.
	/// </summary>
	static LevelSessionState stateToFind;
	public static LevelSessionState StateToFind
	{
		get
		{ 
			return stateToFind;
		}
	}
	
	static void GetLevelsByState(LevelSessionState state)
	{
		// A click is ignored while the browser is picking a level or creating a session.
		if(LevelBrowser.IsActive)
		{
			if (LevelBrowser.IsPickingLevel || LevelBrowser.IsCreatingSession)
				return;
		}
		
		stateToFind = state;
		
		// When solo browsing is already open, the search runs immediately and the profile closes;
		// otherwise the user is asked first.
		if(LevelBrowser.IsActive && LevelBrowser.CurrentMode == LevelBrowserMode.Solo)
		{	
			LevelBrowser.FindSoloLevelsByState();	
			Hide();
			return;
		}
		
		// Tells the confirmation popup which search its OK button should run.
		wantToFindLevelsByState = true;
		Popup.Create(instance,
					new Popup.Draw(DrawGoToLevelBrowser), 
					new Rect(Screen.width / 2 - 175, Screen.height / 2 - 100, 350, 200), 
					DialogBehaviour.alwaysOnTop | DialogBehaviour.IsModal | DialogBehaviour.dialog);
	}
	
	static void GetLevelsByDesigner()
	{	
		// An active browser searches in its current mode, solo or not, and the profile closes;
		// otherwise a confirmation popup opens, as in GetLevelsByState.
		if(LevelBrowser.IsActive)
		{
			if (LevelBrowser.CurrentMode == LevelBrowserMode.Solo)
			{
				LevelBrowser.FindAllSoloLevelsByDesigner();	
			}
			else
			{
				LevelBrowser.FindLevelsByDesigner(LevelBrowser.CurrentMode);
			}
			Hide();
			return;
		}
		
		wantToFindLevelsByState = false;
		Popup.Create(instance,
					new Popup.Draw(DrawGoToLevelBrowser), 
					new Rect(Screen.width / 2 - 175, Screen.height / 2 - 100, 350, 200), 
					DialogBehaviour.alwaysOnTop | DialogBehaviour.IsModal | DialogBehaviour.dialog);
	}
	
	/// <summary>
	/// Chooses the search that the confirmation's OK button runs; set by whichever Get method
	/// opened the popup.
	/// </summary>
	private static bool wantToFindLevelsByState = false;
	static DialogAction DrawGoToLevelBrowser(Popup popup)
	{
		DialogAction action = DialogAction.None;
		
		GUILayoutEx.DrawTitle(popup.area, "Go to LevelBrowser");
		
		GUILayoutEx.BeginDialog(popup.area);
		GUILayout.Label("You are about to leave to the Level Browser. Any unsaved progress will be lost. Are you sure?");
		GUILayoutEx.EndDialog();
		
		GUILayoutEx.BeginDialogButtonArea(popup.area);
			// OK runs the chosen solo search and also hides the profile; OK and CANCEL both close
			// only this confirmation popup, by returning Close.
			if (GUILayoutEx.Button("OK", ButtonSound.yes))
			{
				if(wantToFindLevelsByState)
				{	
					LevelBrowser.FindSoloLevelsByState();
				}
				else
				{
					LevelBrowser.FindAllSoloLevelsByDesigner();
				}
				Hide();
				action = DialogAction.Close;
			}	
			if (GUILayoutEx.Button("CANCEL", ButtonSound.no))
			{
				action = DialogAction.Close;
			}
		GUILayoutEx.EndDialogButtonArea();
		
		return action;
	}
}
