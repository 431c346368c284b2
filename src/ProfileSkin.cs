/*
 * Skin that holds the profile GUIStyles and exposes, through a static accessor, the first instance
 * to wake up.
 */
using UnityEngine;

public class ProfileSkin : Skin
{
	private static ProfileSkin instance;
	
	// Instance
	public static ProfileSkin Instance
	{
		get { return instance; }
	}

	// Styles
	public GUIStyle Button, AtmosIcon, StratosIcon, WinLittleIcon, LoseLittleIcon, AbandonLittleIcon;
	public GUIStyle MiniprofileBg, StateBackground, AtmoClubIcon,LevelIcon;
	public GUIStyle ProfileSignature, BuyMoreButton, DesignsIcon, DownloadingBigAvatar;

	// First Time Instance
	private void Awake()
	{
		// A later instance logs an error and leaves Instance pointing at the first one.
		if(instance != null)
		{
			DebugEx.LogError("instance of ProfileSkin already exists");
			return;
		}
			
		instance = this;
	}
}
