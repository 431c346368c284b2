/*
 * Holds GUIStyle references for the play HUD: team scores and labels, overlays, flag icons, the
 * bottom item bar and a disallowed-perk marker. A static Instance shares them. The first
 * PlayHUDSkin to run Awake is kept, and Instance is null until then.
 */
using UnityEngine;


public class PlayHUDSkin : Skin
{
    public GUIStyle blueLabel;
    public GUIStyle blueScore;
    public GUIStyle infinity;
    public GUIStyle KickButton;
    public GUIStyle redLabel;
    public GUIStyle redScore;
    public GUIStyle TabLetter;
    public GUIStyle TabOverlay;
    public GUIStyle RedOverlay;
    public GUIStyle GreenOverlay;
    public GUIStyle RedFlagHUD;
    public GUIStyle BlueFlagHUD;
    public GUIStyle GrayFlagHUD;

    public GUIStyle BottomItemBar;
    public GUIStyle BottomItemNumber;

    public GUIStyle PerkDisallowed;
    //Singleton
    private static PlayHUDSkin instance;
    public static PlayHUDSkin Instance { get { return instance; } }

    private void Awake()
    {
        if (instance != null)
        {
            DebugEx.LogError("instance of PlayHUDSkin already exists");
            return;
        }
        instance = this;
    }
}
