/*
 * Maps game modes between enum values and display strings, gives per-mode player limits, checks
 * which modes a map's config allows, and draws the lobby popup. The display names in gameModes are
 * the shared key. LobbyDialog turns the Net.selectedGameMode index into a name through
 * availableGameModes, then into a GameMode with GetGameMode, and then into a minimum player count.
 * CanPlayMode matches those same strings against a map's config flags, and UpdateSelectedMode
 * writes Net.selectedGameMode from the flags.
 */
using UnityEngine;
using System.Collections.Generic;

public class Lobby{

	private static string[] gameModes = {"Solo", "Cooperative", "Free Combat", "Team Combat", "Capture the Flag", "Atmo Ball"};  
	public  static string[] coompetitiveGameModes = {gameModes[2], gameModes[3], gameModes[4], gameModes[5]};
	/// <summary>
	/// Holds a reference to the gameModes array itself, not a copy, so changing an element through
	/// either field changes both.
	/// </summary>
	public  static string[] availableGameModes = gameModes;

	public static Rect01 lobbyArea = new Rect01(0.1f,0.1f,0.8f,0.8f);	
	public static Rect01 chatArea = new Rect01(0.1f,0.1f,0.5f,0.5f);
	
	static private Dictionary<string, int> clientStateNames;
	static private Dictionary<string, int> disconnectCauseNames;
		
	public static string GetGameModeName(GameMode gameMode){
		switch(gameMode){
			case GameMode.Solo:
				return gameModes[0];
			case GameMode.Coop:
				return gameModes[1];
			case GameMode.FC:
				return gameModes[2];
			case GameMode.TC:
				return gameModes[3];
			case GameMode.CTF:
				return gameModes[4];
			case GameMode.AtmoBall:
				return gameModes[5];
		}
		// Reached only for enum values that have no display name here, such as GameMode.Test or
		// GameMode.CC.
		return "invalid";
	}
	public static GameMode GetGameMode(string gameModeName){
		// Accepts the full display names and short aliases alike. Any other string, null included,
		// matches no case and falls through to GameMode.Test instead of raising an error.
		switch(gameModeName){
			case("Test"):
				return GameMode.Test;
			case("Solo"):
				return GameMode.Solo;
			case("Coop"): case("Cooperative"):
				return GameMode.Coop;
			case("DM"): case("FC"): case("Free Combat"):
				return GameMode.FC;
			case("TDM"): case("TC"): case("Team Combat"):
				return GameMode.TC;
			case("CTF"): case("Capture the Flag"):
				return GameMode.CTF;
			case("AtmoBall"): case("Atmo Ball"):
				return GameMode.AtmoBall;
			case("CC"):
				return GameMode.CC;
		}
		return GameMode.Test;
	}
	public static int GetMaxPlayers(GameMode gameMode)
	{	
		switch(gameMode){
			case(GameMode.Solo):
				return 1;
			case(GameMode.Coop):
				return Rulebook.maxAmountPlayersCooperative;
			case(GameMode.FC): case(GameMode.TC): case(GameMode.CTF): case(GameMode.AtmoBall):
				return Rulebook.maxAmountPlayersCompetitive;
		}
		// Modes not listed above, such as Test and CC, get the cooperative maximum.
		return Rulebook.maxAmountPlayersCooperative;
	}
	public static int GetMinPlayers(GameMode gameMode)
	{	
		switch(gameMode){
			case(GameMode.Solo):
				return 1;
			case(GameMode.Coop):
				return Rulebook.minAmountPlayersCooperative;
			case(GameMode.FC): case(GameMode.TC): case(GameMode.CTF): case(GameMode.AtmoBall):
				return Rulebook.minAmountPlayersCompetitive;
		}
		// Modes not listed above, such as Test and CC, get the cooperative minimum.
		return Rulebook.minAmountPlayersCooperative;
	}
	
	public static DialogAction LobbyDialog(Popup popup)

	{
		// Center the dialog and the chat area on the screen
		popup.area.x = (Screen.width - popup.area.width) / 2;
		popup.area.y = (Screen.height - popup.area.height) / 2;
		chatArea.x = (Screen.width - chatArea.width) / 2;
		chatArea.y = (Screen.height - chatArea.height) / 2;
		
		DialogAction action = DialogAction.None;
		
		GUILayoutEx.DrawTitle(popup.area, "Lobby");
		
		GUILayoutEx.BeginDialog(popup.area);
		GUI.skin = Interface.Skin;
		GUI.depth = 0;
	
		// Window Area
		GUILayout.BeginArea(lobbyArea.Rect,Skins.AtmoSkin.BoxDialog); {	
			Net.NetworkGUI(true);
			// Goes from index to name to enum. With Net.selectedGameMode at 1, the name is
			// "Cooperative", which maps to Coop and so to Rulebook.minAmountPlayersCooperative.
			// The index must lie within the six entries of availableGameModes.
			int minPlayers = GetMinPlayers(GetGameMode(availableGameModes[Net.selectedGameMode]));

			if(minPlayers > 1)		
				GUILayout.Label("This map configuration needs "+minPlayers+" players to play.");
			
		
			GUILayout.FlexibleSpace();
	    	GUILayout.BeginHorizontal(); {
				GUILayout.FlexibleSpace();	
				// The dialog asks to be dismissed only when this button is clicked; on every other
				// call it returns None.
				if (GUILayout.Button("Close", GUILayout.Width(200))){
					action = DialogAction.Close;
				}			
				GUILayout.FlexibleSpace();
			}
			GUILayout.EndHorizontal();
		} 
		GUILayout.EndArea();
		GUILayoutEx.EndDialog(false);
		
	    return action;
	}

	/* IMPORTANT this is visual and rules combined this defines in what modes a map should be playable*/
	public static bool CanPlayMode(MapInfo map, string mode)
	{
		if(map != null && map.configInfo != null)
		{
			// Only the full display names from gameModes match here. Aliases that GetGameMode
			// accepts, such as "Coop" or "CTF", fall to default and return false.
			switch (mode)
			{
				case "Solo":
					return map.configInfo.canPlaySolo;
				case "Cooperative":
					return map.configInfo.canHostCoop;
				case "Free Combat":
					return map.configInfo.canHostFreeCombat;
				case "Team Combat":
					return map.configInfo.canHostTeamCombat;
				case "Capture the Flag":
					return map.configInfo.canHostCTF;
				case "Atmo Ball":
					return map.configInfo.canHostAtmoBall;
				default:
					return false;
			}
		}
		return false;
	}
	
	public static void UpdateSelectedMode(MapInfo map)
	{
		if(map != null && map.configInfo != null)
		{
			// Flags are checked in a fixed order and the first true one wins. Solo and coop also
			// require the level browser to be in the matching mode, while the combat flags do not.
			// If no branch matches, Net.selectedGameMode keeps its previous value.
			if(map.configInfo.canPlaySolo && LevelBrowser.CurrentMode == LevelBrowserMode.Solo )
			{
				DebugEx.Log("UpdateSelectedMode 1");
				Net.selectedGameMode = 0;				 
			}
			else if(map.configInfo.canHostCoop && LevelBrowser.CurrentMode == LevelBrowserMode.Coop)
			{
				DebugEx.Log("UpdateSelectedMode 2");
				Net.selectedGameMode = 0;				 
			}
			else if(map.configInfo.canHostFreeCombat)
			{
				DebugEx.Log("UpdateSelectedMode 3");
				Net.selectedGameMode = 0;
			}
			else if(map.configInfo.canHostTeamCombat)
			{
				DebugEx.Log("UpdateSelectedMode 4");
				Net.selectedGameMode = 1;
			}
			else if(map.configInfo.canHostCTF)
			{
				DebugEx.Log("UpdateSelectedMode 5");
				Net.selectedGameMode = 2;
			}
			else if(map.configInfo.canHostAtmoBall)
			{
				DebugEx.Log("UpdateSelectedMode 6");
				Net.selectedGameMode = 3;
			}
		}
	}
}
