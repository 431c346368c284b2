/*
 * Holds GUIStyle references for in-game bars, titles, level-up panels and edit buttons, shared
 * through a static Instance. The first InGameSkin to run Awake is kept, later ones only log an
 * error, and Instance is null before that first Awake.
 */
using UnityEngine;

public class InGameSkin : Skin
{
    // Public variables
    public GUIStyle BigTitle;
    public GUIStyle BottomBar;
    public GUIStyle BPIEdit;
    public GUIStyle BPIPlus;
    public GUIStyle BPIMinus;
    public GUIStyle BPIAdd;
    public GUIStyle Go;
    public GUIStyle GuestPlayWarning;
    public GUIStyle LevelUpBg;
    public GUIStyle LevelUpLevel;
    public GUIStyle LevelUpStratos;
    public GUIStyle MapName;
    public GUIStyle Orangelabel;
    public GUIStyle PleaseRate;
    public GUIStyle TopBar;
    public GUIStyle Whitelabel;

    //Singleton
    private static InGameSkin instance;
    public static InGameSkin Instance { get { return instance; } }

    private void Awake()
    {
        if (instance != null)
        {
            DebugEx.LogError("instance of InGameSkin already exists");
            return;
        }
        instance = this;
    }
}
