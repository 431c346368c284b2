/*
 * Collects GUIStyle references for the screen with category buttons, item cards, price and
 * equipped tags, purchase and snapshot buttons, lock overlays, club styles and scrollbars, and
 * exposes them through one static Instance. Nothing in the class assigns these fields. The first
 * CCSkin whose Awake runs is registered, and later ones only log an error. Any drawing code that
 * uses these styles must run after that Awake, because Instance returns null before it.
 */
using UnityEngine;
using System.Threading;


/** Redcarpet **/

public class CCSkin : Skin
{
    public GUIStyle Atmos;
    public GUIStyle Atmos14;
    public GUIStyle DownArrowSmall;
    public GUIStyle Back;
    public GUIStyle BuyMore;
    public GUIStyle BlueTitle;
    public GUIStyle CategoryButton;
    public GUIStyle CCDialog;
    public GUIStyle CheckoutError;
    public GUIStyle ClubIcon;
    public GUIStyle ClubIconFull;
    public GUIStyle ClubIconBig;
    public GUIStyle ClubBackground;
    public GUIStyle ClubImage;
    public GUIStyle DarkCategoryButton;
    public GUIStyle GreenTitle;
    public GUIStyle ItemsBox;
    public GUIStyle ItemsHot;
    public GUIStyle MiniCart;
    public GUIStyle RedTitle;
    public GUIStyle PerkLevelOn;
    public GUIStyle PerkLevelOff;
    public GUIStyle QuestionButton;
    public GUIStyle SnapshotBox;
    public GUIStyle SpecialCategoryButton;
    public GUIStyle Stratos;
    public GUIStyle Stratos14;
    public GUIStyle TitleLabel;
    public GUIStyle Titles;
    public GUIStyle LightCategoryButton;

    public GUIStyle HDivider;

    public GUIStyle CCItem;
    public GUIStyle CCItemDebug;
    public GUIStyle PriceTagAtmo;
    public GUIStyle PriceTagStrato;
    public GUIStyle EquippedTag;
    public GUIStyle ItemOptions;
    public GUIStyle ItemTitle;
    public GUIStyle ItemDescription;
    public GUIStyle TakePictureDescription;
    public GUIStyle TakeLevelSnapshotDescription;
    public GUIStyle TextFieldRedCarpet;
    public GUIStyle OptionsArrow;
    public GUIStyle OptionsHotKey;

    public GUIStyle BottomBar;
    public GUIStyle ButtonBack;
    public GUIStyle ButtonSave;
    public GUIStyle ButtonSnapShot;
    public GUIStyle ButtonRevert;
    public GUIStyle ButtonEmpty;
    public GUIStyle ButtonCancel;
    public GUIStyle ButtonPurchase;
    public GUIStyle ButtonPurchaseDisabled;
    public GUIStyle ButtonTakeSnapshot;
    public GUIStyle ButtonLabel;
    public GUIStyle ButtonSimple;
    public GUIStyle ButtonBig;

    public GUIStyle LockedBackground;
    public GUIStyle Lock;

    public GUIStyle CheckOutBkg;
    public GUIStyle ClubCallOutBkg;

    public GUIStyle ButtonJoin;
    public GUIStyle ButtonJoinClub;

    public GUIStyle ScrollView;
    public GUIStyle HorizontalScrollbar;
    public GUIStyle HorizontalScrollbarThumb;
    public GUIStyle VerticalScrollbar;
    public GUIStyle VerticalScrollbarThumb;
    public GUIStyle PictureTakedFrame;
    //Singleton
    private static CCSkin instance;
    /// <summary>
    /// Read-only accessor. It is never cleared here, so it keeps pointing at the first registered
    /// CCSkin.
    /// </summary>
    public static CCSkin Instance { get { return instance; } }

    private void Awake()
    {
        // First-wins check: a second CCSkin finds the slot taken, logs an error and returns
        // without touching instance.
        if (instance != null)
        {
            DebugEx.LogError("instance of CCSkin already exists");
            return;
        }
        instance = this;
    }
}
