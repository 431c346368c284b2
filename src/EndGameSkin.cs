/*
 * Holds GUIStyle references for the end-of-game screen: per-team point backgrounds, score labels,
 * XP bar pieces and reward icons. A static Instance shares them. The first EndGameSkin to run
 * Awake is kept, and Instance is null until then.
 */
using UnityEngine;

public class EndGameSkin : Skin
{
    public GUIStyle LeftBackground;
    public GUIStyle BluePointsBack;
    public GUIStyle RedPointsBack;
    public GUIStyle GreyPointsBack;
    public GUIStyle GreenPointsBack;
    public GUIStyle YourScore;
    public GUIStyle ScoreNumbers;
    public GUIStyle Calculations;
    public GUIStyle AnotherLevelBG;
    public GUIStyle AnotherLevelBGTop;
	public GUIStyle EndGameOption;
	public GUIStyle EndGameMakeLOTD;
	public GUIStyle EndGameXpReward;
	public GUIStyle AtmoScoreIconBig;
    public GUIStyle XPBackground;
    public GUIStyle XPBarGreen;
    public GUIStyle XPBarGray;
    public GUIStyle XPBarSeparator;
    public GUIStyle LVLIcon;
    public GUIStyle StratosIcon;

    private static EndGameSkin instance;
    public static EndGameSkin Instance { get { return instance; } }

    private void Awake()
    {
        // A later EndGameSkin logs an error and returns, leaving the first registered.
        if (instance != null)
        {
            DebugEx.LogError("instance of EndGameSkin already exists");
            return;
        }
        instance = this;
    }
}
