/*
 * Holds a large set of GUIStyle references for the general interface (buttons, labels, bars,
 * dialogs, list backgrounds, cursor and slider arrows) and shares them through one static
 * accessor. Nothing in the class assigns the style fields, so each one holds whatever was set on
 * the component before use, or null. The first AtmoSkin whose Awake runs becomes the shared
 * instance, and later ones only log an error. Drawing code reaches the styles through Instance,
 * which stays null until that first Awake, so it must not run before it.
 */
using UnityEngine;


/// <summary>
/// Adds only the style list and the first-wins registration on top of Skin.
/// </summary>
public class AtmoSkin : Skin
{
    // Public variables
    public GUIStyle AlphaRoundedBox;
    /// <summary>
    /// These fields are plain public references with no initializers, so an unassigned one reads as
    /// null.
    /// </summary>
    public GUIStyle AmmoPickStyle;
    public GUIStyle AtmoWindowRounded;
    public GUIStyle BlueDialog;
    public GUIStyle RunPickStyle;
    public GUIStyle JumpPickStyle;
    public GUIStyle MultiJumpPickStyle;
    public GUIStyle StickyPickStyle;
    public GUIStyle CometPickStyle;
    public GUIStyle BoxDialog;
    public GUIStyle BoxLabel;
    public GUIStyle BoxRoundedShadow;
    public GUIStyle BoxTitleRounded;
    public GUIStyle BoxTopRounded;
    public GUIStyle BPField;
    public GUIStyle BPTextField;
    public GUIStyle ButtonGreenGeneric;
    public GUIStyle ButtonWhiteGeneric;
    public GUIStyle ButtonCCItem;
    public GUIStyle ButtonDelete;
    public GUIStyle ButtonDummy;
    public GUIStyle ButtonFirst;
    public GUIStyle ButtonFirstClear;
    public GUIStyle ButtonFirstPage;
    public GUIStyle ButtonFloorDown;
    public GUIStyle ButtonFloorUp;
    public GUIStyle ButtonGridDesign;
    public GUIStyle ButtonHomeDesign;
    public GUIStyle ButtonIngameCheckpoint;
    public GUIStyle ButtonIngameOptions;
    public GUIStyle ButtonIngamePrevious;
    public GUIStyle ButtonIngameQuit;
    public GUIStyle ButtonIngameReady;
    public GUIStyle ButtonIngameReplay;
    public GUIStyle ButtonIngameResume;
    public GUIStyle ButtonIngameStart;
    public GUIStyle ButtonLast;
    public GUIStyle ButtonLastClear;
    public GUIStyle ButtonLastPage;
    public GUIStyle ButtonMapItem;
    public GUIStyle ButtonMapItemDebug;
    public GUIStyle ButtonNewDesign;
    public GUIStyle ButtonNext;
    public GUIStyle ButtonNextClear;
    public GUIStyle ButtonNextOpaque;
    public GUIStyle ButtonOpenDesign;
    public GUIStyle ButtonOrbitDesign;
    public GUIStyle ButtonPanDesign;
    public GUIStyle ButtonPlayBrowser;
    public GUIStyle ButtonPlayDesign;
    public GUIStyle ButtonPrevious;
    public GUIStyle ButtonPreviousClear;
    public GUIStyle ButtonPreviousOpaque;
    public GUIStyle ButtonPropertiesDesign;
    public GUIStyle ButtonRotateDesign;
    public GUIStyle ButtonRulesDesign;
    public GUIStyle ButtonSaveDesign;
    public GUIStyle ButtonSelectDesign;
    public GUIStyle ButtonSimulationDesign;
    public GUIStyle ButtonUploadDesign;
    public GUIStyle ButtonVisibilityDesign;
    public GUIStyle ButtonZoomDesign;
    public GUIStyle CapacityBarLetter;
    public GUIStyle CheckBox;
    public GUIStyle CollapseArrow;
    public GUIStyle ComboDropDown;
    public GUIStyle DescriptionLetter;
    public GUIStyle DesignShadow;
    public GUIStyle Empty;
    public GUIStyle FloorLabel;
    public GUIStyle gradient;
    public GUIStyle HealthbarBkg;
    public GUIStyle HealthBarSyle;
    public GUIStyle HintLabel;
    public GUIStyle IGBottombar;
    public GUIStyle IGTopbar;
    public GUIStyle KeyPickStyle;
    public GUIStyle LabelMediumDynamic;
    public GUIStyle LabelSemiboldDynamic;
    public GUIStyle Label8Light;
    public GUIStyle Label11;
    public GUIStyle Label11Medium;
    public GUIStyle Label12;
    public GUIStyle Label12Gray;
    public GUIStyle Label13Light;
    public GUIStyle Label14;
    public GUIStyle Label14Medium;
    public GUIStyle Label14Center;
    public GUIStyle Label14Right;
    public GUIStyle Label14Bold;
    public GUIStyle Label15;
    public GUIStyle Label15NoWrap;
    public GUIStyle Label15Center;
    public GUIStyle Label15Right;
    public GUIStyle Label16;
    public GUIStyle Label16noOverflow;
    public GUIStyle Label18SemiBold;
    public GUIStyle Label20;
    public GUIStyle Label20Center;
    public GUIStyle Label20Right;
    public GUIStyle Label24Center;
    public GUIStyle Label24;
    public GUIStyle Label24Right;
    public GUIStyle Label27;
    public GUIStyle Label36Center;
    public GUIStyle Label42;
    public GUIStyle LabelChat;
    public GUIStyle LabelInformer;
    public GUIStyle LBBasicLetter15;
    public GUIStyle LBBottombar;
    public GUIStyle LBCenterLevelBrowser;
    public GUIStyle LBHomeLogo;
    public GUIStyle LBLeftLevelBrowser;
    public GUIStyle LBNextPageArrow;
    public GUIStyle LBPreviousPageArrow;
    public GUIStyle LBRightLevelBrowser;
    public GUIStyle LBSCustomize;
    public GUIStyle LBSearchButton;
    public GUIStyle LBTopbar;
    public GUIStyle LeaderboardLetter;
    public GUIStyle ListDarkGrayBackground;
    public GUIStyle ListGrayBackground;
    public GUIStyle ListWhiteBackground;
    public GUIStyle UserRecordBackground;
    public GUIStyle MiniprofileCard;
    public GUIStyle MMBottombar;
    public GUIStyle MMButtonBack;
    public GUIStyle MMButtonFullScreen;
    public GUIStyle MMButtonWindowed;
    public GUIStyle MMCancel;
    public GUIStyle MMCancelDisabled;
    public GUIStyle MMTopbar;
    public GUIStyle MMWallpaper;
    public GUIStyle MMWallpaperBack;
    public GUIStyle MouseCursor;
    public GUIStyle MPBackground;
    public GUIStyle MPFriends;
    public GUIStyle MPInbox;
    public GUIStyle MPLvl;
    public GUIStyle MPVs;
    public GUIStyle MPWins;
    public GUIStyle MPXpBar;
    public GUIStyle OPComboBox;
    public GUIStyle OPComboOptions;
    public GUIStyle OPKeyBindingDialog;
    public GUIStyle OPKeyButton;
    public GUIStyle OPMiniOption;
    public GUIStyle OPTitle;
    public GUIStyle OPTitleLeft;
    public GUIStyle RuleLabel12;
    public GUIStyle RuleLabel15;
    public GUIStyle small;
    public GUIStyle Tab;
    public GUIStyle TextFieldCentered;
    public GUIStyle TextFieldLeft;
    public GUIStyle TextFieldCenteredDark;
    public GUIStyle Title;
    public GUIStyle Tooltip;
    public GUIStyle TextBullet;
    public GUIStyle UserLink;
    public GUIStyle UserLinkTopLeft;
    public GUIStyle ArrowSliderUp;
    public GUIStyle ArrowSliderDown;

    //Singleton
    private static AtmoSkin instance;
    /// <summary>
    /// Read-only accessor. It returns null before any AtmoSkin has run Awake. After that it keeps
    /// returning the first registered one, because nothing here clears or replaces it.
    /// </summary>
    public static AtmoSkin Instance { get { return instance; } }

    /// <summary>
    /// Registers this component as the shared instance only when none is stored yet, so the first
    /// one to wake wins.
    /// </summary>
    private void Awake()
    {
        // A second AtmoSkin finds the slot taken here. Without this check it would overwrite the
        // first, and Instance would start returning the newer object's styles.
        if (instance != null)
        {
            DebugEx.LogError("instance of AtmoSkin already exists");
            // Returning early keeps the earlier instance registered. The duplicate is not
            // destroyed or disabled here; it is simply never reachable through Instance.
            return;
        }
        // Reached only while the slot is empty, as on the very first Awake.
        instance = this;
    }
}
