/*
 * Loading phases numbered implicitly from None (0) to Start (14), so inserting a member renumbers
 * every one after it.
 */
using UnityEngine;

public enum LoadingTag
{
	None,
	CommonResources   ,
	MainMenu          ,
	ConnectingToHost  ,
	WaitingForSessions,
	LoadingLevelBrowser,
	CreatingSession,
	JoiningSession,
	RedCarpetCharacterCreator,
	CharacterCreator,
	LoadingLevel,
	LoadingDesign,
	DownloadError, 
	LoadingWebCC,
	Start
}
