/*
 * Collects GUIStyle references for the level browser's bars, level cards, thumbnails, page
 * buttons, dropdowns, difficulty markers and comment fields, and shares them through a static
 * Instance. Nothing in the class assigns the fields. The first LevelBrowserSkin to run Awake is
 * registered, and later ones log an error and are never returned. Code drawing the browser must
 * run after that Awake, since Instance is null before it.
 */
using UnityEngine;

public class LevelBrowserSkin: Skin{
	
	//general
	public GUIStyle Button;
	//top box close elements
	public GUIStyle ButtonLevelInfo;
	public GUIStyle ButtonLevelComments;
	public GUIStyle ButtonLevelLeaderboards;
	public GUIStyle ButtonLevelConfiguration;
	public GUIStyle ButtonLevelCompetitive;
	public GUIStyle ButtonLevelCooperative;
	public GUIStyle ButtonMakeLOTD;
	public GUIStyle ButtonAwardXP;
	
	//bottom bar close elements
	public GUIStyle ButtonBack;
	public GUIStyle ButtonCancelSession;
	public GUIStyle ButtonConvertOrange;
	public GUIStyle ButtonCreateSession;
	public GUIStyle ButtonCustom;
	public GUIStyle ButtonFirstPage;
	public GUIStyle ButtonFirstPageBig;
	public GUIStyle ButtonJoinGreen;
	public GUIStyle ButtonJoinOrange;
	public GUIStyle ButtonJoinRed;
	public GUIStyle ButtonLastPage;
	public GUIStyle ButtonLastPageBig;
	public GUIStyle ButtonMainMenu;
	public GUIStyle ButtonMiniBlue;
	public GUIStyle ButtonNextPageBig;
	public GUIStyle ButtonPlayGreen;
	public GUIStyle ButtonPreviousPageBig;
	public GUIStyle ButtonSearch;
	public GUIStyle MainMenuBarBg;
	public GUIStyle MainMenuLogo;
	public GUIStyle SearchField;
	public GUIStyle RewardXpIconSmall;
	public GUIStyle RewardXpIconBig;
	
	//comp, coop, champ, ahead and score on
	public GUIStyle ButtonAhead;
	public GUIStyle StarLabel;
	public GUIStyle StarMiniLabel;

	
	//left
	public GUIStyle BlueLevelThumbButton;
	public GUIStyle GrayLevelThumbButton;
	public GUIStyle TopBar;
	public GUIStyle BottomBarBlue;
	public GUIStyle BottomBarGray;
	public GUIStyle LogoLevelBrowser;
	public GUIStyle LeftLevelBrowser;
	
	//center
	public GUIStyle CenterLevelBrowser;
	public GUIStyle LevelCardBackground;
	public GUIStyle LevelName;
	public GUIStyle PlaysLabel;
	public GUIStyle StarLabelGray;
	public GUIStyle DesignerName;
	public GUIStyle PlayerProfileLabel;
	public GUIStyle HDivider;
	public GUIStyle VDivider;
	public GUIStyle CustomFilterLabel;
    public GUIStyle SessionOpenSquare;
	
	//right
	public GUIStyle RightLevelBrowser;
	public GUIStyle LevelThumbButton;
	public GUIStyle LevelBtnName;
	public GUIStyle LotdIconSmall;
	public GUIStyle LotdIconBig;
	public GUIStyle LevelBtnDesignerName;
	public GUIStyle WinIcon;
	public GUIStyle LoseIcon;
	public GUIStyle AbandonIcon;
	
	
	
	public GUIStyle CloseCard;
	
	//Dropdown
	public GUIStyle ComboBoxDropdownButton;
	public GUIStyle ComboBoxDropdownButtonBig;
	public GUIStyle ComboBoxDropdownOption;
	public GUIStyle ComboBoxDropdownSelector;	
	public GUIStyle ComboBoxLabel;
	public GUIStyle ComboBoxLabelBig;
	
	//Difficulty
	public GUIStyle DifficultyGray;
	/// <summary>
	/// Five difficulty styles plus five mini variants are separate fields rather than an array, so
	/// code choosing a style for a difficulty number has to map that number to one of these fields
	/// itself.
	/// </summary>
	public GUIStyle Difficulty1Label;
	public GUIStyle Difficulty2Label;
	public GUIStyle Difficulty3Label;
	public GUIStyle Difficulty4Label;
	public GUIStyle Difficulty5Label;
	public GUIStyle Difficulty1MiniLabel;
	public GUIStyle Difficulty2MiniLabel;
	public GUIStyle Difficulty3MiniLabel;
	public GUIStyle Difficulty4MiniLabel;
	public GUIStyle Difficulty5MiniLabel;
	
	
	//commentary text field
	public GUIStyle DefaultTextField;
	public GUIStyle CommentTextArea;
	
	private static LevelBrowserSkin instance;
    /// <summary>
    /// Read-only accessor. It is never reset here, so it stays on the first registered instance.
    /// </summary>
    public static LevelBrowserSkin Instance { get { return instance; } }

    /// <summary>
    /// Stores this component only when no instance exists yet. A duplicate logs an error and
    /// returns, and it is left alive but unreachable through Instance.
    /// </summary>
    private void Awake()
    {
        if (instance != null)
        {
            DebugEx.LogError("instance of LevelBrowserSkin already exists");
            return;
        }
        instance = this;
    }
}
