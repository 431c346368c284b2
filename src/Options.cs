/*
 * Holds the game's player settings as static state and draws the tabbed options dialog that edits
 * them with Unity's immediate-mode GUI. The draw methods write straight into the static fields on
 * every pass, so edits are live at once; Save persists them, and CANCEL calls Load to reread the
 * stored values. Save and Load walk the private static fields by reflection, storing each bool,
 * float or int field marked StoreableOption under "O:" plus the field name. Resolution, quality,
 * shadows, fullscreen and key bindings use explicit keys instead. Display changes go through
 * UpdateScreenResolution, and the fullscreen setters may open confirmation popups instead of
 * applying at once, except while isLoading is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;


/// <summary>
/// Every member is static, so the whole process shares one set of settings and no instance is ever
/// needed.
/// </summary>
public class Options
{
    // -------------------------------------------------------------------
    // OPTIONS VARIABLES
    // -------------------------------------------------------------------
    // Dialog sizes
    const int DIALOG_WIDTH = 515;
    /// <summary>
    /// DrawOptionsDialog caps the height to the screen, so on a 500-pixel-tall screen the dialog is
    /// 500 high, not 600.
    /// </summary>
    const int DIALOG_HEIGHT = 600;

    // Resolution selection
    private static string[] supportedFSResolutions;
    /// <summary>
    /// Both resolution arrays are built lazily on first access and then reused for the rest of the
    /// process. Entries have the form width x height @ refresh, e.g. "1920x1080@60", which
    /// UpdateScreenResolution splits back apart.
    /// </summary>
    private static string[] supportedWSResolutions;
    /// <summary>
    /// Indices into the matching cached arrays. SaveInternal does not write them because they lack
    /// the attribute; the chosen strings are saved under O:FSResolution and O:WSResolution and
    /// turned back into indices by the CurrentFSResolution and CurrentWSResolution setters.
    /// </summary>
    private static int selectedFSResolution;
    private static int selectedWSResolution;

    // Layout sizes
    private static float sliderValueWidth = 270f;
    private static float labelInputHeight = 32f;
    private static float labelInputWidth = 120f;
    private static float labelHelpersWidth = 280f;
    private static float comboBoxWidth = 310f;

    // Quality and tabs
    private static int qualityLevel = 2;
    /// <summary>
    /// The tab strings double as the case labels in DrawOptionsDialog's switch, so renaming a tab
    /// means renaming its case too. currentSelectedTab indexes this array.
    /// </summary>
    private static string[] optionsTabs = new string[] { "Graphics", "Keys", "Audio", "Misc" };
    private static int currentSelectedTab = 0;
    /// <summary>
    /// A single scroll position shared by every tab, not only Keys, so switching tabs keeps the
    /// offset left by the previous tab.
    /// </summary>
    public static Vector2 KeysScroll = new Vector2(0, 0);

    #region Public Properties
    /// <summary>
    /// Lists the fullscreen modes as strings built from Screen.resolutions.
    /// </summary>
    public static string[] SupportedFSResolutions
    {
        get
        {
            // Built only once; every later call returns the cached array, even if the display's
            // mode list has since changed.
            if (supportedFSResolutions == null)
            {
                List<string> suppRes = new List<string>();

                foreach (Resolution r in Screen.resolutions)
                {
                    // Let 900x600 pass for the browser client, don't show resolutions less than that.
                    if ((r.width >= 900 && r.height >= 600) || Application.isEditor)
                    {
                        // Example: a 1280x720 mode at 60 Hz becomes "1280x720@60". Outside the
                        // editor an 800x600 mode is dropped because 800 < 900.
                        suppRes.Add((r.width + "x" + r.height + "@" + r.refreshRate));
                    }
                }
                supportedFSResolutions = suppRes.ToArray();
            }
            return supportedFSResolutions;
        }
    }


    /// <summary>
    /// Windowed modes: the same filtered list as fullscreen, with one extra entry in front.
    /// </summary>
    public static string[] SupportedWSResolutions
    {
        get
        {
            if (supportedWSResolutions == null)
            {
                List<string> suppRes = new List<string>();
                // Index 0 is always 900x600 at the current display refresh rate, added even when
                // the display reports no such mode. If the mode list holds that exact string too,
                // it appears twice, and the setter's IndexOf maps a pick of either copy to index
                // 0.
                suppRes.Add("900x600@" + Screen.currentResolution.refreshRate);

                foreach (Resolution r in Screen.resolutions)
                {
                    // Let 900x600 pass for the browser client, don't show resolutions less than that.
                    if ((r.width >= 900 && r.height >= 600) || Application.isEditor)
                    {
                        suppRes.Add((r.width + "x" + r.height + "@" + r.refreshRate));
                    }
                }

                supportedWSResolutions = suppRes.ToArray();
            }
            return supportedWSResolutions;
        }
    }


    public static string QualityLevelLabel
    {
        // Indexes supportedQuality with the clamped 0..3 level, so the label is always one of the
        // four names.
        get { return supportedQuality[QualityLevel]; }
    }


    public static int QualityLevel
    {
        get { return qualityLevel; }
        set 
        {
            // The clamp keeps every supportedQuality lookup in range, e.g. a stored 7 becomes 3.
            qualityLevel = Mathf.Clamp(value, 0, 3);
            // The engine enum is offset by two, so levels 0..3 become engine quality values 2..5;
            // picking "High" (2) sets engine value 4.
            QualitySettings.currentLevel = (UnityEngine.QualityLevel)(qualityLevel + 2);
        }
    }


    public static Rect OptionsDialogRect
    {
        get
        {
            // Integer arithmetic centres the default-size dialog with a 20-pixel shift. On
            // 1024x768, x = (1024-515+20)/2 = 264 and y = (768-600+20)/2 = 94. DrawOptionsDialog
            // then replaces x, y and height.
            return new Rect((Screen.width - DIALOG_WIDTH + 20) / 2, (Screen.height - DIALOG_HEIGHT + 20) / 2,
                            DIALOG_WIDTH, DIALOG_HEIGHT);
        }
    }
    #endregion

    #region Draw Functions
    /// <summary>
    /// Draws the whole options dialog for one GUI pass. Returns DialogAction.Close when CANCEL or
    /// SAVE was pressed, otherwise None. The recentred rectangle is written back through area for
    /// the caller, and mb is handed on to the combo boxes.
    /// </summary>
    public static DialogAction DrawOptionsDialog(ref Rect area, MonoBehaviour mb)
    {
        area = OptionsDialogRect;
        // The height shrinks to fit small screens and the rectangle is recentred in float math. An
        // 800x500 screen gives height 500, y 0 and x (800-515)/2 = 142.5.
        area.height = Mathf.Min(DIALOG_HEIGHT, Screen.height);
        area.y = (Screen.height - area.height) * 0.5f;
        area.x = (Screen.width - area.width) * 0.5f;

        DialogAction action = DialogAction.None;

        GUILayoutEx.DrawTitle(area, "Options");
        GUILayoutEx.BeginDialog(area);

        // Tabs
        currentSelectedTab = GUILayout.SelectionGrid(currentSelectedTab,
                                                     optionsTabs,
                                                     optionsTabs.Length,
                                                     Skins.AtmoSkin.Tab,
                                                     GUILayout.Width(300));
        GUILayoutEx.DrawHorizontalSeparator();

        // Every tab's content shares this one scroll view and its KeysScroll offset.
        KeysScroll = GUILayout.BeginScrollView(KeysScroll, false, false);
        // Dispatch is by tab text, not by index. The Keys tab draws the keyboard bindings, a
        // separator, then the mouse and joystick settings.
        switch (optionsTabs[currentSelectedTab])
        {
            case "Graphics":
                DrawScreenOptions(mb);
                break;
            case "Keys":
                DrawKeyOptions(mb);
                GUILayoutEx.DrawHorizontalSeparator();
                DrawMouseOptions(mb);
                break;
            case "Misc":
                DrawHelpersOptions(mb);
                break;
            case "Audio":
                DrawSoundOptions();
                break;
        }
        GUILayout.EndScrollView();

        GUILayoutEx.EndDialog();

        // The three buttons are tested in order within the same pass; a SAVE click both saves and
        // returns Close.
        GUILayoutEx.BeginDialogButtonArea(area);
        if (GUILayoutEx.Button("CANCEL", ButtonSound.no))
        {
            // The controls edit the static fields directly, so CANCEL reloads the stored values
            // through Load. This discards this session's unsaved edits and reapplies the stored
            // display mode before closing.
            Load();
            action = DialogAction.Close;
        }
        // APPLY persists the settings and applies the display mode but keeps the dialog open.
        if (GUILayoutEx.Button("APPLY", ButtonSound.yes))
        {
            Save();
        }
        if (GUILayoutEx.Button("SAVE", ButtonSound.yes))
        {
            Save();
            action = DialogAction.Close;
        }
        GUILayoutEx.EndDialogButtonArea();

        return action;
    }
    #endregion

    // -------------------------------------------------------------------
    // MOUSE SETTINGS
    // -------------------------------------------------------------------
    #region Mouse Settings
    [StoreableOption]
    private static bool invertMovementY = false;
    [StoreableOption]
    private static bool invertMovementX = false;
    [StoreableOption]
    private static bool invertMouseY = false;
    [StoreableOption]
    private static bool invertMouseX = false;
    /// <summary>
    /// Stored on the slider's 0..150 scale. MouseSensitivity divides by 100, so the default 100
    /// gives a multiplier of 1.0 and the maximum 150 gives 1.5.
    /// </summary>
    [StoreableOption]
    private static float mouseSensitivity = 100;

    public static bool InvertMovementY
    {
        get { return invertMovementY; }
    }
    public static bool InvertMovementX
    {
        get { return invertMovementX; }
    }
    public static bool InvertMouseY
    {
        get { return invertMouseY; }
    }
    public static bool InvertMouseX
    {
        get { return invertMouseX; }
    }
    public static float MouseSensitivity
    {
        get { return Options.mouseSensitivity / 100.0f; }
    }

    /// <summary>
    /// Lays out the Movement and View invert toggles, the four joystick-axis combo boxes and the
    /// sensitivity slider, writing each result straight into its static field.
    /// </summary>
    public static void DrawMouseOptions(MonoBehaviour mb)
    {
        GUILayout.BeginVertical();
        GUILayout.BeginHorizontal(GUILayout.Height(labelInputHeight));
        GUILayout.Label("Movement", Skins.AtmoSkin.OPTitle, GUILayout.Width(labelInputWidth));
        GUILayout.FlexibleSpace();
        // The toggles have empty captions; the label drawn right after each one is its visible
        // text, so a toggle and its label must stay next to each other.
        invertMovementX = GUILayout.Toggle(invertMovementX, string.Empty);
        GUILayout.Label("Invert X Axis", Skins.AtmoSkin.OPMiniOption);
        GUILayout.FlexibleSpace();
        invertMovementY = GUILayout.Toggle(invertMovementY, string.Empty);
        GUILayout.Label("Invert Y Axis", Skins.AtmoSkin.OPMiniOption);
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();

        GUILayout.BeginHorizontal(GUILayout.Height(labelInputHeight));
        GUILayout.Label("View", Skins.AtmoSkin.OPTitle, GUILayout.Width(labelInputWidth));
        GUILayout.FlexibleSpace();
        invertMouseX = GUILayout.Toggle(invertMouseX, string.Empty);
        GUILayout.Label("Invert X Axis", Skins.AtmoSkin.OPMiniOption);
        GUILayout.FlexibleSpace();
        invertMouseY = GUILayout.Toggle(invertMouseY, string.Empty);
        GUILayout.Label("Invert Y Axis", Skins.AtmoSkin.OPMiniOption);
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();
        GUILayoutEx.DrawHorizontalSeparator();

        // Joystick axes
        GUILayout.BeginHorizontal();
        GUILayout.Label("Movement X-Axis", Skins.AtmoSkin.OPTitle, GUILayout.Width(labelInputWidth));
        GUILayout.FlexibleSpace();
        // The combo shows the name of the selected axis and lists all eight entries; its callback
        // writes the pick back into selectedMovHAxis. The three rows below follow the same pattern
        // for their own fields.
        GUILayoutEx.ComboBox(joystickAxis[selectedMovHAxis], joystickAxis.Length, MovHAxisSelectionComboBox, mb, GUILayout.Width(comboBoxWidth));
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();
        GUILayout.Space(5);

        GUILayout.BeginHorizontal();
        GUILayout.Label("Movement Y-Axis", Skins.AtmoSkin.OPTitle, GUILayout.Width(labelInputWidth));
        GUILayout.FlexibleSpace();
        GUILayoutEx.ComboBox(joystickAxis[selectedMovVAxis], joystickAxis.Length, MovVAxisSelectionComboBox, mb, GUILayout.Width(comboBoxWidth));
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();
        GUILayout.Space(5);

        GUILayout.BeginHorizontal();
        GUILayout.Label("Camera X-Axis", Skins.AtmoSkin.OPTitle, GUILayout.Width(labelInputWidth));
        GUILayout.FlexibleSpace();
        GUILayoutEx.ComboBox(joystickAxis[selectedCamHAxis], joystickAxis.Length, CamHAxisSelectionComboBox, mb, GUILayout.Width(comboBoxWidth));
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();
        GUILayout.Space(5);

        GUILayout.BeginHorizontal();
        GUILayout.Label("Camera Y-Axis", Skins.AtmoSkin.OPTitle, GUILayout.Width(labelInputWidth));
        GUILayout.FlexibleSpace();
        GUILayoutEx.ComboBox(joystickAxis[selectedCamVAxis], joystickAxis.Length, CamVAxisSelectionComboBox, mb, GUILayout.Width(comboBoxWidth));
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();
        GUILayoutEx.DrawHorizontalSeparator();

        // Sensitivity
        GUILayout.BeginHorizontal();
        GUILayout.Label("Camera Control Sensitivity", Skins.AtmoSkin.OPTitle, GUILayout.Width(labelInputWidth));
        GUILayout.FlexibleSpace();
        // The stored value is rounded before it is handed to the slider, so a fractional drag
        // result snaps to a whole number on the next draw. The label divides by the slider
        // maximum, not 100: the default 100 reads 67% while MouseSensitivity returns 1.0.
        mouseSensitivity = GUILayout.HorizontalSlider(Mathf.Round(mouseSensitivity), 0, 150, GUILayout.Width(sliderValueWidth));
        GUILayout.Label(string.Format("{0:0%}", mouseSensitivity / 150), Interface.Label15SemiBoldMiddleRight, GUILayout.Width(40));
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();
        GUILayoutEx.DrawHorizontalSeparator();
        GUILayout.EndVertical();
    }

    /// <summary>
    /// Each of these four wrappers passes one stored axis index by ref, so the shared
    /// AxisSelectionComboBox can write the player's pick into the right field.
    /// </summary>
    private static DialogAction MovHAxisSelectionComboBox(Popup popup)
    {
        return AxisSelectionComboBox(ref popup.area, ref selectedMovHAxis);
    }

    private static DialogAction MovVAxisSelectionComboBox(Popup popup)
    {
        return AxisSelectionComboBox(ref popup.area, ref selectedMovVAxis);
    }

    private static DialogAction CamHAxisSelectionComboBox(Popup popup)
    {
        return AxisSelectionComboBox(ref popup.area, ref selectedCamHAxis);
    }

    private static DialogAction CamVAxisSelectionComboBox(Popup popup)
    {
        return AxisSelectionComboBox(ref popup.area, ref selectedCamVAxis);
    }

    /// <summary>
    /// Draws one button per joystickAxis entry. When a button is clicked, its position in the array
    /// becomes selectedAxis and the method returns Close; otherwise the index is left alone and
    /// None is returned.
    /// </summary>
    private static DialogAction AxisSelectionComboBox(ref Rect area, ref int selectedAxis)
    {
        DialogAction action = DialogAction.None;
        int i = 0;
        foreach (string label in joystickAxis)
        {
            if (GUILayout.Button(label, Skins.AtmoSkin.OPComboOptions))
            {
                selectedAxis = i;
                action = DialogAction.Close;
            }
            i++;
        }
        return action;
    }
    #endregion


    // -------------------------------------------------------------------
    // SOUND SETTINGS
    // -------------------------------------------------------------------

    #region Sound Settings
    [StoreableOption]
    private static float bottomBarSelectedSize = 0.01f;
    /// <summary>
    /// Volumes are stored on a 0..100 scale and exposed as 0..1. The setters multiply back, so
    /// setting MusicVolume to 0.5f stores 50.
    /// </summary>
    [StoreableOption]
    private static float musicVolume = 100;
    [StoreableOption]
    private static float soundFXVolume = 100;

    /// <summary>
    /// A 0..1 fraction set by the Quick Bar Size slider in the Misc tab; the default 0.01 shows as
    /// 1%.
    /// </summary>
    public static float BottomBarSelectedSize { get { return bottomBarSelectedSize; } }
    public static float MusicVolume { get { return musicVolume / 100; } set { musicVolume = value * 100; } }
    public static float SoundFXVolume { get { return soundFXVolume / 100; } set { soundFXVolume = value * 100; } }

    /// <summary>
    /// Draws the Audio tab: two 0..100 volume sliders with percent labels, then the main menu music
    /// toggle.
    /// </summary>
    public static void DrawSoundOptions()
    {
        GUILayoutEx.Label("Sound", Skins.AtmoSkin.OPTitle, Color.black);

        GUILayout.BeginHorizontal();
        GUILayout.Label("Music Volume", Skins.AtmoSkin.OPTitle, GUILayout.Width(labelInputWidth));
        GUILayout.FlexibleSpace();
        // As with sensitivity, rounding before the slider keeps the stored volume a whole number
        // after the next draw; 75 is stored as 75 and shows as 75%.
        musicVolume = GUILayout.HorizontalSlider(Mathf.Round(musicVolume), 0, 100, GUILayout.Width(sliderValueWidth));
        GUILayout.Label(string.Format("{0:0%}", musicVolume / 100), Interface.Label15SemiBoldMiddleRight, GUILayout.Width(40));
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();
        GUILayoutEx.DrawHorizontalSeparator();

        GUILayout.BeginHorizontal();
        GUILayout.Label("Sound FX Volume", Skins.AtmoSkin.OPTitle, GUILayout.Width(labelInputWidth));
        GUILayout.FlexibleSpace();
        soundFXVolume = GUILayout.HorizontalSlider(Mathf.Round(soundFXVolume), 0, 100, GUILayout.Width(sliderValueWidth));
        GUILayout.Label(string.Format("{0:0%}", soundFXVolume / 100), Interface.Label15SemiBoldMiddleRight, GUILayout.Width(40));
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();
        GUILayoutEx.DrawHorizontalSeparator();

        GUILayout.BeginHorizontal();
        GUILayout.Label("Main Menu Music", Skins.AtmoSkin.OPTitle, GUILayout.Width(labelInputWidth));
        GUILayout.Space(12);
        playMainMenuMusic = GUILayoutEx.ToggleOnOff(playMainMenuMusic);
        GUILayout.EndHorizontal();
        GUILayoutEx.DrawHorizontalSeparator();
    }
    #endregion

    // -------------------------------------------------------------------
    // DEFENSE PROPERTIES
    // -------------------------------------------------------------------

    #region Helper Properties
    // Sight off, Iron, Rifle Scope
    [StoreableOption]
    private static int selectedSight = 0;
    /// <summary>
    /// A public field, so the NonPublic reflection passes in SaveInternal and LoadInternal skip it
    /// and the toggle's value is never persisted.
    /// </summary>
    public static bool playMainMenuMusic = false;

    public static int SelectedSight { get { return Options.selectedSight; } }
    #endregion

    #region Fullscreen Settings
    // Fullscreen Propety
    private static float visibility = 200;
    /// <summary>
    /// The backing flag for Fullscreen. The popup dialogs write it directly, which bypasses the
    /// setter's prompts and its UpdateScreenResolution call.
    /// </summary>
    private static bool fullscreen = false;

    /// <summary>
    /// Written under two key names: by the reflection pass as O:autoSwitchFullscreen and explicitly
    /// as O:AutoSwitchFullscreen. LoadInternal reads the first straight into the field, then the
    /// second through the property.
    /// </summary>
    [StoreableOption]
    private static bool autoSwitchFullscreen = false;
    /// <summary>
    /// Set once the player picks a resolution from either combo box, and persisted as
    /// O:SavedResolution.
    /// </summary>
    public static bool hasSavedResolution = false;

    public static int Visibility
    {
        get
        {
            // Rounds the float and clamps it to farClip's first and last entries, so a stored 5
            // reads as 20 and 500 reads as 200. The setter stores values unclamped, so every
            // reader must go through this getter.
            return Mathf.Clamp(Mathf.RoundToInt(visibility), farClip[0], farClip[farClip.Length-1]);
        }
        set 
        { 
            visibility = value;
        }
    }   

    public static bool Fullscreen
    {
        get { return fullscreen; }
        set
        {
            // Only a real change does anything. The Graphics tab reassigns the toggle's value on
            // every pass, and without this guard UpdateScreenResolution would run each frame.
            if (value != fullscreen)
            {
                // Prompts only when enabling, with a live Game instance, and outside Load.
                // Disabling, and any change made while loading, takes effect immediately through
                // the else branch.
                if (value && Game.Instance && !isLoading)
                {
                    if (!Game.SupportsFullscreen)
                    {
                        // Where fullscreen is unsupported, the notice opens and the flag is forced
                        // off.
                        Popup.Create(Game.Instance, FullscreenNotSupportedDialog,
                                     new Rect((Screen.width - 400) / 2, (Screen.height - 300) / 2, 400, 300));
                        fullscreen = false;
                    }
                    else if (showFullscreenDialog)
                    {
                        // The flag stays false here; FullscreenDialog's OKAY sets it. Until then
                        // the toggle keeps reading false.
                        Popup.Create(Game.Instance, FullscreenDialog,
                                    new Rect((Screen.width - 400) / 2, (Screen.height - 300) / 2, 400, 300));
                    }
                    else
                    {
                        fullscreen = value;
                    }
                }
                else fullscreen = value;

                // Runs after every change attempt, including the prompt branches where the flag
                // did not move, so the screen always matches the current value of fullscreen.
                UpdateScreenResolution();
            }
        }
    }

    public static bool AutoSwitchFullscreen
    {
        get { return autoSwitchFullscreen; }
        set
        {
            // Enabling is refused where fullscreen is unsupported: the notice popup opens and the
            // method returns before the change check, leaving the field as it was.
            if (value)
            {
                if (!Game.SupportsFullscreen)
                {
                    Popup.Create(Game.Instance, FullscreenNotSupportedDialog,
                                 new Rect((Screen.width - 400) / 2, (Screen.height - 300) / 2, 400, 300));
                    return;
                }
            }

            if (value != autoSwitchFullscreen)
            {
                // When the player enables it interactively, the notice dialog sets the final
                // value. During Load, with the notice turned off, or without a Game instance, the
                // value is stored at once.
                if (!isLoading && value && showAutoSwitchFullscreenDialog && Game.Instance)
                {
                    Popup.Create(Game.Instance, AutoSwitchFullscreenDialog,
                                new Rect((Screen.width - 400) / 2, (Screen.height - 300) / 2, 400, 300));
                }
                else autoSwitchFullscreen = value;
            }
        }
    }


    /// <summary>
    /// Chooses the target mode and applies it only when it differs from the current screen. The
    /// strings split on 'x' and '@', so "1280x720@60" gives width 1280, height 720 and refresh 60.
    /// Fullscreen uses the fullscreen choice. Windowed browser clients get a fixed 900x600 but keep
    /// the fullscreen refresh rate, and windowed standalone builds use the windowed choice. Any
    /// other windowed build keeps the fullscreen size.
    /// </summary>
    private static void UpdateScreenResolution()
    {
        string[] resolution = CurrentFSResolution.Split('x', '@');
        int width = int.Parse(resolution[0]);
        int height = int.Parse(resolution[1]);
        int refreshRate = int.Parse(resolution[2]);
        if (Game.IsBrowserClient && !Fullscreen)
        {
            width = 900;
            height = 600;
        }
        else if(Game.IsStandAlone && !Fullscreen)
        {
            resolution = CurrentWSResolution.Split('x', '@');
            width = int.Parse(resolution[0]);
            height = int.Parse(resolution[1]);
            refreshRate = int.Parse(resolution[2]);
        }
        // The refresh rate is not compared, so changing only the rate at the same size and mode
        // does not call SetResolution.
        if (Screen.width != width || Screen.height != height || Fullscreen != Screen.fullScreen)
        {
            Screen.SetResolution(width, height, Fullscreen, refreshRate);
        }
    }

    /// <summary>
    /// Notice popup for platforms without fullscreen. OKAY clears both fullscreen flags and saves
    /// at once; the save also reapplies the windowed mode.
    /// </summary>
    private static DialogAction FullscreenNotSupportedDialog(Popup popup)
    {
        DialogAction action = DialogAction.None;

        GUILayoutEx.DrawTitle(popup.area, "Fullscreen Not Supported");
        GUILayoutEx.BeginDialog(popup.area);
        GUILayout.Label("Fullscreen mode is not supported at this point by Safari on MacOS and Internet Explorer on Windows Vista and Windows Seven due to a bug not related to atmosphir. Please install firefox web browser, you can get it at firefox.com");
        GUILayoutEx.EndDialog();

        GUILayoutEx.BeginDialogButtonArea(popup.area, true);
        if (GUILayoutEx.Button("OKAY", ButtonSound.yes))
        {
            action = DialogAction.Close;
            autoSwitchFullscreen = false;
            fullscreen = false;
            Save();
        }
        GUILayoutEx.EndDialogButtonArea();

        return action;
    }

    /// <summary>
    /// Confirmation shown before entering fullscreen. It writes the fullscreen field directly, so
    /// the setter's prompt logic and its resize are skipped. The mode change comes from the Save
    /// call below or from the options dialog's APPLY or SAVE.
    /// </summary>
    private static DialogAction FullscreenDialog(Popup popup)
    {
        DialogAction action = DialogAction.None;

        GUILayoutEx.DrawTitle(popup.area, "Fullscreen Notice");
        GUILayoutEx.BeginDialog(popup.area);

        // The text area is placed at 15,45 inside the popup and made 45 pixels narrower. BeginArea
        // does not advance the surrounding layout, so the Space(140) below pushes the later
        // controls past the message.
        Rect textArea = new Rect(15, 45, popup.area.width - 45, popup.area.height);
        GUILayout.BeginArea(textArea);
        // The pause key's name is read from the live binding each time the popup draws, so a
        // rebinding shows up at once.
        string message = "You are about to switch to fullscreen mode, you can use the ^3" + InputEx.pause.Key.ToString() + "^^ key to pause the game while in fullscreen.\nAlso you can set the 'pause' under any key you want in the options section, 'keys' tab.";
        if (Game.IsBrowserClient)
        {
            message += "\n\nPress ESC key to leave fullscreen mode at any time.";
        }
        GUILayoutEx.DrawColoredText(textArea, message, 1f, Color.clear, Skins.AtmoSkin.LabelInformer);
        GUILayout.EndArea();

        GUILayout.Space(140);
        GUILayout.BeginHorizontal();
        GUILayout.BeginVertical();
        GUILayout.FlexibleSpace();
        GUILayout.Label("Show this message again.");
        GUILayout.EndVertical();
        GUILayout.BeginVertical();
        GUILayout.FlexibleSpace();
        showFullscreenDialog = GUILayoutEx.ToggleOnOff(showFullscreenDialog);
        GUILayout.EndVertical();
        GUILayout.EndHorizontal();
        GUILayout.Space(10);

        GUILayoutEx.EndDialog();

        GUILayoutEx.BeginDialogButtonArea(popup.area, true);
        if (GUILayoutEx.Button("CANCEL", ButtonSound.no))
        {
            action = DialogAction.Close;
            fullscreen = false;
        }
        if (GUILayoutEx.Button("OKAY", ButtonSound.yes))
        {
            // The show-again choice is written straight away, so it is kept even when the Save
            // call below is skipped.
            PlayerPrefsEx.SetInt("O:FSDialog", showFullscreenDialog ? 1 : 0);
            fullscreen = true;
            action = DialogAction.Close;
        }
        GUILayoutEx.EndDialogButtonArea();

        // While a popup named Options is open, its own APPLY or SAVE persists the change.
        // Otherwise the save happens here, and Save is also what switches the screen mode.
        if (action == DialogAction.Close && !Popup.IsPopupOpen("Options"))
        {
            Save();
        }

        return action;
    }

    /// <summary>
    /// Confirms enabling auto-switch. CANCEL leaves the field false; OKAY sets it and stores the
    /// show-again choice. Unlike FullscreenDialog, nothing is saved here, so persistence waits for
    /// the options dialog's APPLY or SAVE or a later Save.
    /// </summary>
    private static DialogAction AutoSwitchFullscreenDialog(Popup popup)
    {
        DialogAction action = DialogAction.None;

        GUILayoutEx.DrawTitle(popup.area, "Auto Switch Fullscreen Notice");
        GUILayoutEx.BeginDialog(popup.area);
        GUILayout.Label("You are enabling the auto switch to fullscreen feature. Enabling this means that the game will switch to fullscreen mode automatically when you enter Play mode.\nAlso pressing the WINDOWED button anywhere in the game will turn this feature off automatically.");
        GUILayout.FlexibleSpace();
        GUILayout.BeginHorizontal();
        GUILayout.Label("Show this message again");
        showAutoSwitchFullscreenDialog = GUILayoutEx.ToggleOnOff(showAutoSwitchFullscreenDialog);
        GUILayout.EndHorizontal();
        GUILayoutEx.EndDialog();

        GUILayoutEx.BeginDialogButtonArea(popup.area, true);
        if (GUILayoutEx.Button("CANCEL", ButtonSound.no))
        {
            autoSwitchFullscreen = false;
            action = DialogAction.Close;
        }
        if (GUILayoutEx.Button("OKAY", ButtonSound.yes))
        {
            PlayerPrefsEx.SetInt("O:AFSDialog", showAutoSwitchFullscreenDialog ? 1 : 0);
            autoSwitchFullscreen = true;
            action = DialogAction.Close;
        }
        GUILayoutEx.EndDialogButtonArea();

        return action;
    }
    #endregion

    #region Quality Settings
    public static bool ShadowsEnabled
    {
        // Both directions AND the value with device support. On hardware without shadows the
        // property therefore always reads false, and setting it to true stores false on
        // Sun.Shadows.
        get { return Sun.Shadows && SystemInfo.supportsShadows; }
        set { Sun.Shadows = value && SystemInfo.supportsShadows; }
    }

    /// <summary>
    /// A pick sets QualityLevel first, then resets Visibility from farClip indexed by the engine
    /// quality value that setter just applied. Low (0) gives engine 2 and visibility 60, Medium
    /// gives 80, High gives 100, and Highest (3) gives engine 5 and visibility 200. Swapping the
    /// two lines would read the old level.
    /// </summary>
    private static DialogAction QualitySettingsComboBox(Popup popup)
    {
        DialogAction action = DialogAction.None;
        int i = 0;
        foreach (string label in supportedQuality)
        {
            if (GUILayout.Button(label, Skins.AtmoSkin.OPComboOptions))
            {
                QualityLevel = i;
                Visibility = farClip[(int)QualitySettings.currentLevel];
                action = DialogAction.Close;
            }
            i++;
        }
        return action;
    }
    #endregion

    // -------------------------------------------------------------------
    // SCREEN SETTINGS
    // -------------------------------------------------------------------


    #region Screen Settings
    static string[] supportedQuality = new string[] { "Low", "Medium", "High", "Highest" };

    /// <summary>
    /// Maps the selected index to its resolution string and back. An empty list reads as an empty
    /// string. Setting a string that is not in the list logs a warning and falls back to index 0,
    /// the first listed mode.
    /// </summary>
    public static string CurrentFSResolution
    {
        get
        {
            string[] supported = SupportedFSResolutions;
            if (supported == null || supported.Length == 0) return string.Empty;

            int index = Mathf.Clamp(selectedFSResolution, 0, supported.Length);
            return supported[index];
        }
        set
        {
            string[] supported = SupportedFSResolutions;
            if (supported != null)
            {
                // IndexOf needs an exact match, refresh rate included; a stored "1920x1080@59"
                // will not match "1920x1080@60" and resets to index 0.
                int index = Array.IndexOf(supported, value);
                if (index < 0)
                {
                    DebugEx.LogWarning("Trying to set an unsupported resolution: " + value + " .Switching to lower.");

                    selectedFSResolution = 0;
                }
                else selectedFSResolution = index;
            }
        }
    }


    /// <summary>
    /// The same mapping for the windowed list. Its index 0 is the prepended 900x600 entry, so an
    /// unknown value falls back to 900x600.
    /// </summary>
    public static string CurrentWSResolution
    {
        get
        {
            string[] supported = SupportedWSResolutions;
            if (supported == null || supported.Length == 0) return string.Empty;

            int index = Mathf.Clamp(selectedWSResolution, 0, supported.Length);
            return supported[index];
        }
        set
        {
            string[] supported = SupportedWSResolutions;
            if (supported != null)
            {
                int index = Array.IndexOf(supported, value);
                if (index < 0)
                {
                    DebugEx.LogWarning("Trying to set an unsupported resolution: " + value + " .Switching to lower.");

                    selectedWSResolution = 0;
                }
                else selectedWSResolution = index;
            }
        }
    }

    /// <summary>
    /// Draws the Graphics tab. The fullscreen properties act only when their value changes, while
    /// Visibility and ShadowsEnabled are reassigned on every pass.
    /// </summary>
    public static void DrawScreenOptions(MonoBehaviour mb)
    {
        GUILayout.BeginVertical();

        // Fullscreen resolution
        GUILayout.BeginHorizontal();
        GUILayout.Label("Fullscreen Resolution", Skins.AtmoSkin.OPTitle, GUILayout.Width(labelInputWidth));
        GUILayout.FlexibleSpace();
        string[] fsResolutions = SupportedFSResolutions;
        // The combo is left out when the list is empty or the selected index is out of range, so
        // only the label is drawn.
        if (fsResolutions != null && selectedFSResolution >= 0 && selectedFSResolution < fsResolutions.Length)
        {
            GUILayoutEx.ComboBox(StringUtils.ScreenResolutionLabel(fsResolutions[selectedFSResolution]), fsResolutions.Length, FSResolutionComboBox, mb, GUILayout.Width(comboBoxWidth));
        }
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();

        // Windowed resolution
        if (Game.IsStandAlone)
        {
            // Only standalone builds offer a windowed size; the browser's windowed size is fixed
            // in UpdateScreenResolution.
            GUILayout.BeginHorizontal();
            GUILayout.Label("Windowed Resolution", Skins.AtmoSkin.OPTitle, GUILayout.Width(labelInputWidth));
            GUILayout.FlexibleSpace();
            string[] wsResolutions = SupportedWSResolutions;
            if (wsResolutions != null && selectedWSResolution >= 0 && selectedWSResolution < wsResolutions.Length)
            {
                GUILayoutEx.ComboBox(StringUtils.ScreenResolutionLabel(wsResolutions[selectedWSResolution]), wsResolutions.Length, WSResolutionComboBox, mb, GUILayout.Width(comboBoxWidth));
            }
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
        }
        GUILayoutEx.DrawHorizontalSeparator();

        // Fullscreen
        GUILayout.BeginHorizontal();
        GUILayout.Label("FullScreen", Skins.AtmoSkin.OPTitle, GUILayout.Width(labelInputWidth));
        // Reassigning on every pass is harmless because the setter ignores unchanged values.
        Fullscreen = GUILayoutEx.ToggleOnOff(Fullscreen);
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();
        GUILayoutEx.DrawHorizontalSeparator();

        // Auto switch fullscreen
        GUILayout.BeginHorizontal();
        GUILayout.Label("Auto Switch Fullscreen", Skins.AtmoSkin.OPTitle, GUILayout.Width(labelInputWidth));
        bool autoSwitch = AutoSwitchFullscreen;
        autoSwitch = GUILayoutEx.ToggleOnOff(autoSwitch);
        AutoSwitchFullscreen = autoSwitch;
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();
        GUILayoutEx.DrawHorizontalSeparator();

        // Visibility
        GUILayout.BeginHorizontal();
        GUILayout.Label("Visibility", Skins.AtmoSkin.OPTitle, GUILayout.Width(labelInputWidth));
        GUILayout.FlexibleSpace();
        // The slider spans farClip's ends, 20..200, and its result is truncated to int. The label
        // shows the fraction of 200, so 100 reads 50%.
        Visibility = (int)GUILayout.HorizontalSlider(Visibility, farClip[0], farClip[farClip.Length - 1], GUILayout.Width(sliderValueWidth));
        GUILayout.Label(string.Format("{0:0%}", (float)Visibility / farClip[farClip.Length - 1]), Interface.Label15SemiBoldMiddleRight, GUILayout.Width(40));
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();
        GUILayoutEx.DrawHorizontalSeparator();

        // Quality
        GUILayout.BeginHorizontal();
        GUILayout.Label("Quality settings", Skins.AtmoSkin.OPTitle, GUILayout.Width(labelInputWidth));
        GUILayout.FlexibleSpace();
        // QualityLevel is clamped to 0..3, so this index into the four labels always stays valid.
        GUILayoutEx.ComboBox(supportedQuality[QualityLevel], supportedQuality.Length, QualitySettingsComboBox, mb, GUILayout.Width(comboBoxWidth));
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();
        GUILayoutEx.DrawHorizontalSeparator();

        // Shadows
        GUILayout.BeginHorizontal();
        GUILayout.Label("Shadows", Skins.AtmoSkin.OPTitle, GUILayout.Width(labelInputWidth));
        bool shadows = ShadowsEnabled;
        shadows = GUILayoutEx.ToggleOnOff(shadows);
        ShadowsEnabled = shadows;
        GUILayout.EndHorizontal();
        if (ShadowsEnabled && !SystemInfo.supportsShadows)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Space(labelInputWidth);
            GUILayoutEx.Label("Sorry! Your graphics device doesn't support shadows.", Skins.AtmoSkin.Label11Medium, Color.red);
            GUILayout.EndHorizontal();
        }
        GUILayoutEx.DrawHorizontalSeparator();

        GUILayout.EndVertical();
    }

    /// <summary>
    /// Lists each cached fullscreen mode by its display label. A pick marks hasSavedResolution and
    /// sets the index, then the CurrentFSResolution setter recomputes the index from the string, so
    /// with duplicate strings the first copy wins. The screen does not change until Save.
    /// </summary>
    private static DialogAction FSResolutionComboBox(Popup popup)
    {
        DialogAction action = DialogAction.None;
        string[] supported = SupportedFSResolutions;
        if (supported != null)
        {
            int i = 0;
            foreach (string resolution in supported)
            {
                if (GUILayout.Button(StringUtils.ScreenResolutionLabel(resolution), Skins.AtmoSkin.OPComboOptions))
                {
                    hasSavedResolution = true;
                    selectedFSResolution = i;
                    CurrentFSResolution = resolution;
                    action = DialogAction.Close;
                }
                i++;
            }
        }
        return action;
    }

    /// <summary>
    /// The windowed counterpart of FSResolutionComboBox. A pick of either 900x600 copy lands on
    /// index 0 through the setter's IndexOf.
    /// </summary>
    private static DialogAction WSResolutionComboBox(Popup popup)
    {
        DialogAction action = DialogAction.None;
        string[] supported = SupportedWSResolutions;
        if (supported != null)
        {
            int i = 0;
            foreach (string resolution in supported)
            {
                if (GUILayout.Button(StringUtils.ScreenResolutionLabel(resolution), Skins.AtmoSkin.OPComboOptions))
                {
                    hasSavedResolution = true;
                    selectedWSResolution = i;
                    CurrentWSResolution = resolution;
                    action = DialogAction.Close;
                }
                i++;
            }
        }
        return action;
    }
    #endregion

    // -------------------------------------------------------------------
    // KEYS SETTINGS
    // -------------------------------------------------------------------


    #region Keys-Keyboard Settings
    static string[] controlSchemes = new string[] { "Simple", "Veteran", "Custom" };
    /// <summary>
    /// Index into controlSchemes; the default 1 is Veteran. It is stored by reflection,
    /// LoadInternal's SwitchScheme call reapplies the matching preset, and only the Custom scheme
    /// saves keys one by one.
    /// </summary>
    [StoreableOption]
    private static int selectedScheme = 1;
    /// <summary>
    /// The setter accepts only exact names from controlSchemes; anything else is logged and
    /// ignored. It changes only the index; the bindings change only when SwitchScheme runs.
    /// </summary>
    public static string CurrentScheme
    {
        get
        {
            return controlSchemes[selectedScheme];
        }
        set
        {
            int index = Array.IndexOf(controlSchemes, value);
            if (index >= 0)
            {
                selectedScheme = index;
            }
            else
            {
                DebugEx.Log("Options - Invalid scheme set: " + value);
            }
        }
    }
    #endregion

    #region Helper Settings
    /// <summary>
    /// Draws the Misc tab's helper toggles and quick bar slider. The Auto Aim row appears only when
    /// the DebugEx instance's debugAutoAim flag is set, but autoAim is saved and loaded either way.
    /// </summary>
    public static void DrawHelpersOptions(MonoBehaviour mb)
    {
        GUILayout.BeginVertical();
        GUILayout.BeginHorizontal();
        GUILayout.Label("Camera Auto Control", Skins.AtmoSkin.OPTitle, GUILayout.MinWidth(labelHelpersWidth / 2));
        autoRotateCamera = GUILayoutEx.ToggleOnOff(autoRotateCamera);
        GUILayout.EndHorizontal();

        GUILayoutEx.DrawHorizontalSeparator();
        if (DebugEx.Instance.debugAutoAim)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label("Auto Aim", Skins.AtmoSkin.OPTitle, GUILayout.MinWidth(labelHelpersWidth / 2));
            autoAim = GUILayoutEx.ToggleOnOff(autoAim);
            GUILayout.Space(5);
            GUILayoutEx.Label("Auto Aim will be disabled in First Person Aim mode",
                GUILayoutEx.LabelStyle(12, FontStyle.Normal, TextAnchor.MiddleLeft, true, Skins.AtmoSkin.LabelMediumDynamic),
                Interface.XB2B2B2);
            GUILayout.EndHorizontal();
            GUILayoutEx.DrawHorizontalSeparator();
        }

        GUILayout.BeginHorizontal();
        GUILayout.Label("Auto Block", Skins.AtmoSkin.OPTitle, GUILayout.MinWidth(labelHelpersWidth / 2));
        autoBlockEnabled = GUILayoutEx.ToggleOnOff(autoBlockEnabled);
        GUILayout.EndHorizontal();
        GUILayoutEx.DrawHorizontalSeparator();

        GUILayout.BeginHorizontal();
        GUILayout.Label("Quick Bar Size", Skins.AtmoSkin.OPTitle, GUILayout.MinWidth(labelHelpersWidth / 2));
        bottomBarSelectedSize = GUILayout.HorizontalSlider(bottomBarSelectedSize, 0, 1, GUILayout.Width(sliderValueWidth));
        // The label formats the 0..1 fraction directly as a percent, so 0.25 reads 25%.
        bottomBarSelectedSize = Mathf.Clamp01(bottomBarSelectedSize);
        GUILayout.Label(string.Format("{0:0%}", bottomBarSelectedSize), Interface.Label15SemiBoldMiddleRight, GUILayout.Width(40));
        GUILayout.EndHorizontal();

        GUILayout.FlexibleSpace();
        GUILayout.EndVertical();
    }
    #endregion

    #region Key Settings
    /// <summary>
    /// Draws the scheme picker above a three-column grid of action labels, primary keys and
    /// alternate keys. The columns are separate vertical groups spaced by FlexibleSpace, so rows
    /// line up only if each column draws the same rows in the same order under the same DebugEx
    /// conditions. Adding a binding means editing all three columns.
    /// </summary>
    public static void DrawKeyOptions(MonoBehaviour mb)
    {
        GUILayout.BeginHorizontal();
        GUILayout.Label("Controls: ", Skins.AtmoSkin.OPTitle, GUILayout.Width(labelInputWidth));
        GUILayout.FlexibleSpace();
        // Picking a scheme applies its preset at once through SchemeComboBox.
        GUILayoutEx.ComboBox(controlSchemes[selectedScheme], controlSchemes.Length, SchemeComboBox, mb, GUILayout.Width(comboBoxWidth));
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();
        GUILayoutEx.DrawHorizontalSeparator();

        GUILayout.BeginHorizontal();
        #region Labels
        GUILayout.BeginVertical();
        //Playing keys
        GUILayout.Label("ACTION", Skins.AtmoSkin.OPTitle, GUILayout.Height(labelInputHeight));
        GUILayout.FlexibleSpace();
        GUILayout.Label("Jump", Skins.AtmoSkin.OPTitle, GUILayout.Height(labelInputHeight));
        GUILayout.FlexibleSpace();
        GUILayout.Label("Go Forward", Skins.AtmoSkin.OPTitle, GUILayout.Height(labelInputHeight));
        GUILayout.FlexibleSpace();
        GUILayout.Label("Go Backward", Skins.AtmoSkin.OPTitle, GUILayout.Height(labelInputHeight));
        GUILayout.FlexibleSpace();
        GUILayout.Label("Strafe Left", Skins.AtmoSkin.OPTitle, GUILayout.Height(labelInputHeight));
        GUILayout.FlexibleSpace();
        GUILayout.Label("Strafe Right", Skins.AtmoSkin.OPTitle, GUILayout.Height(labelInputHeight));
        GUILayout.FlexibleSpace();
        GUILayout.Label("Use", Skins.AtmoSkin.OPTitle, GUILayout.Height(labelInputHeight));
        GUILayout.FlexibleSpace();
        GUILayout.Label("Alt. Use", Skins.AtmoSkin.OPTitle, GUILayout.Height(labelInputHeight));
        GUILayout.FlexibleSpace();
        GUILayout.Label("Equip", Skins.AtmoSkin.OPTitle, GUILayout.Height(labelInputHeight));
        GUILayout.FlexibleSpace();
        // The Next/Previous and Reload rows depend on DebugEx flags; the same flags guard the
        // matching entries in the key and alt columns.
        if (DebugEx.UseNextPreviousElements)
        {
            GUILayout.Label("Next", Skins.AtmoSkin.OPTitle, GUILayout.Height(labelInputHeight));
            GUILayout.FlexibleSpace();
            GUILayout.Label("Previous", Skins.AtmoSkin.OPTitle, GUILayout.Height(labelInputHeight));
            GUILayout.FlexibleSpace();
        }
        if (DebugEx.ReloadAndClips)
        {
            GUILayout.Label("Reload", Skins.AtmoSkin.OPTitle, GUILayout.Height(labelInputHeight));
            GUILayout.FlexibleSpace();
        }
        GUILayout.Label("Zoom In", Skins.AtmoSkin.OPTitle, GUILayout.Height(labelInputHeight));
        GUILayout.FlexibleSpace();
        GUILayout.Label("Zoom Out", Skins.AtmoSkin.OPTitle, GUILayout.Height(labelInputHeight));
        GUILayout.FlexibleSpace();
        GUILayout.Label("Toggle FPS", Skins.AtmoSkin.OPTitle, GUILayout.Height(labelInputHeight));
        GUILayout.FlexibleSpace();
        GUILayout.Label("Pause", Skins.AtmoSkin.OPTitle, GUILayout.Height(labelInputHeight));
        GUILayout.FlexibleSpace();
        GUILayout.Label("Reset Camera", Skins.AtmoSkin.OPTitle, GUILayout.Height(labelInputHeight));

        GUILayout.EndVertical();
        #endregion


        GUILayout.FlexibleSpace();
        GUILayout.BeginVertical();

        GUILayout.Label("KEY", Skins.AtmoSkin.OPTitle, GUILayout.Height(labelInputHeight));
        GUILayout.FlexibleSpace();
        InputEx.jump.Draw();
        GUILayout.FlexibleSpace();
        InputEx.forward.Draw();
        GUILayout.FlexibleSpace();
        InputEx.backward.Draw();
        GUILayout.FlexibleSpace();
        InputEx.strafeLeft.Draw();
        GUILayout.FlexibleSpace();
        InputEx.strafeRight.Draw();
        GUILayout.FlexibleSpace();
        InputEx.use.Draw();
        GUILayout.FlexibleSpace();
        InputEx.secondUse.Draw();
        GUILayout.FlexibleSpace();
        InputEx.equip.Draw();
        if (DebugEx.UseNextPreviousElements)
        {
            GUILayout.FlexibleSpace();
            InputEx.nextElement.Draw();
            GUILayout.FlexibleSpace();
            InputEx.previousElement.Draw();
        }
        if (DebugEx.ReloadAndClips)
        {
            GUILayout.FlexibleSpace();
            InputEx.reload.Draw();
        }
        GUILayout.FlexibleSpace();
        InputEx.zoomIn.Draw();
        GUILayout.FlexibleSpace();
        InputEx.zoomOut.Draw();
        GUILayout.FlexibleSpace();
        InputEx.toggleFPS.Draw();
        GUILayout.FlexibleSpace();
        InputEx.pause.Draw();
        GUILayout.FlexibleSpace();
        InputEx.resetCamera.Draw();

        GUILayout.EndVertical();

        GUILayout.FlexibleSpace();

        GUILayout.BeginVertical();

        GUILayout.Label("ALT", Skins.AtmoSkin.OPTitle, GUILayout.Height(labelInputHeight));
        GUILayout.FlexibleSpace();
        InputEx.jumpAlt.Draw();
        GUILayout.FlexibleSpace();
        InputEx.forwardAlt.Draw();
        GUILayout.FlexibleSpace();
        InputEx.backwardAlt.Draw();
        GUILayout.FlexibleSpace();
        InputEx.strafeLeftAlt.Draw();
        GUILayout.FlexibleSpace();
        InputEx.strafeRightAlt.Draw();
        GUILayout.FlexibleSpace();
        InputEx.useAlt.Draw();
        GUILayout.FlexibleSpace();
        InputEx.secondUseAlt.Draw();
        GUILayout.FlexibleSpace();
        InputEx.equipAlt.Draw();
        if (DebugEx.UseNextPreviousElements)
        {
            GUILayout.FlexibleSpace();
            InputEx.nextElementAlt.Draw();
            GUILayout.FlexibleSpace();
            InputEx.previousElementAlt.Draw();
        }
        if (DebugEx.ReloadAndClips)
        {
            GUILayout.FlexibleSpace();
            InputEx.reloadAlt.Draw();
        }
        GUILayout.FlexibleSpace();
        InputEx.zoomInAlt.Draw();
        GUILayout.FlexibleSpace();
        InputEx.zoomOutAlt.Draw();
        GUILayout.FlexibleSpace();
        InputEx.toggleFPSAlt.Draw();
        GUILayout.FlexibleSpace();
        InputEx.pauseAlt.Draw();
        GUILayout.FlexibleSpace();
        InputEx.resetCameraAlt.Draw();

        GUILayout.EndVertical();

        GUILayout.FlexibleSpace();

        GUILayout.EndHorizontal();
    }

    /// <summary>
    /// A pick sets selectedScheme and rewrites the bindings at once through SwitchScheme. They
    /// persist only on Save, and only the Custom scheme writes individual keys.
    /// </summary>
    private static DialogAction SchemeComboBox(Popup popup)
    {
        DialogAction action = DialogAction.None;
        int i = 0;
        foreach (string label in controlSchemes)
        {
            if (GUILayout.Button(label, Skins.AtmoSkin.OPComboOptions))
            {
                selectedScheme = i;
                SwitchScheme();
                action = DialogAction.Close;
            }
            i++;
        }
        return action;
    }

    /// <summary>
    /// Applies the preset for selectedScheme: 0 rewrites the bindings inline, 1 calls
    /// SetDefaultScheme, and any other value reloads the stored custom keys. Neither preset assigns
    /// zoom, pause or reset camera, so those keep their current keys across a switch.
    /// </summary>
    private static void SwitchScheme()
    {
        // Scheme 0 is the first controlSchemes entry, shown to the player as Simple.
        if (selectedScheme == 0) // ORIGINAL
        {
            InputEx.jump.Key = KeyCode.Space;
            InputEx.jumpAlt.Key = KeyCode.None;

            // This layout puts forward on the left mouse button and use on the right button,
            // unlike SetDefaultScheme.
            InputEx.forward.Key = KeyCode.Mouse0;
            InputEx.forwardAlt.Key = KeyCode.UpArrow;

            InputEx.backward.Key = KeyCode.DownArrow;
            InputEx.backwardAlt.Key = KeyCode.S;

            InputEx.strafeLeft.Key = KeyCode.LeftArrow;
            InputEx.strafeLeftAlt.Key = KeyCode.A;

            InputEx.strafeRight.Key = KeyCode.RightArrow;
            InputEx.strafeRightAlt.Key = KeyCode.D;
            
            // DEPRECATED (replaced with strafe)
            InputEx.turnLeft.Key = KeyCode.None;
            InputEx.turnLeftAlt.Key = KeyCode.None;
            
            InputEx.turnRight.Key = KeyCode.None;
            InputEx.turnRightAlt.Key = KeyCode.None;

            InputEx.use.Key = KeyCode.Mouse1;
            InputEx.useAlt.Key = KeyCode.None;

            InputEx.secondUse.Key = KeyCode.LeftControl;
            InputEx.secondUseAlt.Key = KeyCode.None;

            InputEx.equip.Key = KeyCode.E;
            InputEx.equipAlt.Key = KeyCode.Mouse2;

            InputEx.nextElement.Key = KeyCode.None;
            InputEx.nextElementAlt.Key = KeyCode.None;

            InputEx.previousElement.Key = KeyCode.None;
            InputEx.previousElementAlt.Key = KeyCode.None;

            InputEx.reload.Key = KeyCode.R;
            InputEx.reloadAlt.Key = KeyCode.None;

            InputEx.toggleFPS.Key = KeyCode.V;
            InputEx.toggleFPSAlt.Key = KeyCode.None;
        }
        else if (selectedScheme == 1) // Veteran
        {
            SetDefaultScheme();
        }
        else // Custom
        {
            // Restores only bindings that have a stored key. If Custom was never saved, the
            // bindings from the previous scheme stay in place.
            LoadKeys();
        }
    }

    /// <summary>
    /// The Veteran preset: WASD with the arrow keys as alternates, and mouse buttons for use,
    /// secondary use and equip. Load also calls it for guest sessions, whatever scheme is stored.
    /// </summary>
    private static void SetDefaultScheme()
    {
        InputEx.jump.Key = KeyCode.Space;
        InputEx.jumpAlt.Key = KeyCode.LeftShift;

        InputEx.forward.Key = KeyCode.W;
        InputEx.forwardAlt.Key = KeyCode.UpArrow;

        InputEx.backward.Key = KeyCode.S;
        InputEx.backwardAlt.Key = KeyCode.DownArrow;

        InputEx.strafeLeft.Key = KeyCode.A;
        InputEx.strafeLeftAlt.Key = KeyCode.LeftArrow;

        InputEx.strafeRight.Key = KeyCode.D;
        InputEx.strafeRightAlt.Key = KeyCode.RightArrow;

        // DEPRECATED (replaced with strafe.)
        InputEx.turnLeft.Key = KeyCode.None;
        InputEx.turnLeftAlt.Key = KeyCode.None;

        InputEx.turnRight.Key = KeyCode.None;
        InputEx.turnRightAlt.Key = KeyCode.None;

        InputEx.use.Key = KeyCode.Mouse0;
        InputEx.useAlt.Key = KeyCode.F;

        InputEx.secondUse.Key = KeyCode.Mouse1;
        InputEx.secondUseAlt.Key = KeyCode.LeftControl;

        InputEx.equip.Key = KeyCode.Mouse2;
        InputEx.equipAlt.Key = KeyCode.E;

        InputEx.nextElement.Key = KeyCode.None;
        InputEx.nextElementAlt.Key = KeyCode.None;

        InputEx.previousElement.Key = KeyCode.None;
        InputEx.previousElementAlt.Key = KeyCode.None;

        InputEx.reload.Key = KeyCode.R;
        InputEx.reloadAlt.Key = KeyCode.None;

        InputEx.toggleFPS.Key = KeyCode.V;
        InputEx.toggleFPSAlt.Key = KeyCode.None;
    }
    #endregion

    #region Joystick Settings
    /// <summary>
    /// Indices into joystickAxis, stored by reflection. The defaults use axis 1 for horizontal and
    /// axis 2 for vertical, for both movement and camera.
    /// </summary>
    [StoreableOption]
    private static int selectedMovHAxis = 0;
    [StoreableOption]
    private static int selectedMovVAxis = 1;
    [StoreableOption]
    private static int selectedCamHAxis = 0;
    [StoreableOption]
    private static int selectedCamVAxis = 1;

    public static string[] joystickAxis = new string[] { "Joystick Axis 1", "Joystick Axis 2", "Joystick Axis 3",
                                                      "Joystick Axis 4", "Joystick Axis 5", "Joystick Axis 6",
                                                      "Joystick Axis 7", "Joystick Axis 8"};
    /// <summary>
    /// Each getter returns the axis name string for its stored index, not the index itself.
    /// </summary>
    public static string JMovHorizontalAxis { get { return joystickAxis[selectedMovHAxis]; } }
    public static string JMovVerticalAxis { get { return joystickAxis[selectedMovVAxis]; } }
    public static string JCamHorizontalAxis { get { return joystickAxis[selectedCamHAxis]; } }
    public static string JCamVerticalAxis { get { return joystickAxis[selectedCamVAxis]; } }

    #endregion

    #region Helper Properties
    /// <summary>
    /// Stored helper flags, exposed read-only through the getters below; the defaults are on, off
    /// and on.
    /// </summary>
    [StoreableOption]
    private static bool autoBlockEnabled = true;
    [StoreableOption]
    private static bool autoRotateCamera = false;
    [StoreableOption]
    private static bool autoAim = true;

    public static bool AutoBlockEnabled { get { return Options.autoBlockEnabled; } }
    public static bool AutoRotateCamera { get { return Options.autoRotateCamera; } }
    public static bool AutoAim
    {
        get
        {
            return Options.autoAim;
        }
    }
    #endregion

    // -------------------------------------------------------------------
    // SAVE MECHANICS
    // -------------------------------------------------------------------

    #region Save Mechanics

    #region OPTIMIZATION FOR EACH MAP
    public static int[] farClip = new int[6] { 20, 40, 60, 80, 100, 200 };
    public static int[] LODDistance = new int[6] { 0, 20, 30, 50, 75, 180 };
    #endregion

    /// <summary>
    /// Show-again flags for the two fullscreen notices. They are not marked StoreableOption;
    /// SaveInternal writes them explicitly as O:FSDialog and O:AFSDialog, and LoadInternal reads
    /// them back from those keys.
    /// </summary>
    public static bool showFullscreenDialog = true;
    private static bool showAutoSwitchFullscreenDialog = true;

    // A helper the Fullscreen and AutoSwitchFullScreen properties
    // so they don't pull a lot of dialogs' requests on load
    private static bool isLoading = false;

    /// <summary>
    /// Writes every setting, then makes the screen match the current fullscreen flag and resolution
    /// choice.
    /// </summary>
    public static void Save()
    {
        SaveInternal();
        UpdateScreenResolution();
    }

    /// <summary>
    /// Walks every private static field of Options. Only fields marked StoreableOption and typed
    /// bool, float or int are written, under "O:" plus the exact field name, so mouseSensitivity
    /// goes to O:mouseSensitivity. Renaming such a field orphans its stored value, and fields of
    /// other types are skipped without notice.
    /// </summary>
    private static void SaveInternal()
    {
        System.Reflection.FieldInfo[] options = typeof(Options).GetFields(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
        foreach (var option in options)
        {
            var attrib = (StoreableOption[])option.GetCustomAttributes(typeof(StoreableOption), true);

            string name = option.Name;

            if (attrib.Length > 0)
            {
                if (option.FieldType == typeof(bool))
                {
                    // GetValue is given the FieldInfo as its target; for a static field the target
                    // is ignored. Bools are stored as 1 or 0.
                    PlayerPrefsEx.SetInt("O:" + name, ((bool)option.GetValue(option) ? 1 : 0));
                }
                else if (option.FieldType == typeof(float))
                {
                    PlayerPrefsEx.SetFloat("O:" + name, (float)option.GetValue(option));
                }
                else if (option.FieldType == typeof(int))
                {
                    PlayerPrefsEx.SetInt("O:" + name, (int)option.GetValue(option));
                }
            }
        }
        // Per-key bindings are written only for Custom; on load, SwitchScheme rebuilds the presets
        // from code.
        if (CurrentScheme == "Custom")
        {
            foreach (var field in InputEx.keys)
            {
                // Each InputEx.keys entry is read as a field holding a CKey, and its KeyCode's
                // integer value is stored under that field's name.
                CKey key = (CKey)field.GetValue(field);
                PlayerPrefsEx.SetInt("O:" + field.Name, (int)key.Key);
            }
        }
        PlayerPrefsEx.SetInt("O:AutoSwitchFullscreen", AutoSwitchFullscreen ? 1 : 0);
        PlayerPrefsEx.SetInt("O:FSDialog", showFullscreenDialog ? 1 : 0);
        PlayerPrefsEx.SetInt("O:AFSDialog", showAutoSwitchFullscreenDialog ? 1 : 0);
  
        // These keys use PlayerPrefs directly while the ones above use PlayerPrefsEx; Load reads
        // each key back through the same API it was written with.
        PlayerPrefs.SetString("O:FSResolution", CurrentFSResolution);
        PlayerPrefs.SetString("O:WSResolution", CurrentWSResolution);
        PlayerPrefs.SetInt("O:SavedResolution", hasSavedResolution ? 1 : 0);
        PlayerPrefs.SetInt("O:Shadows", ShadowsEnabled ? 1 : 0);
        PlayerPrefs.SetInt("O:Quality", QualityLevel);
        PlayerPrefs.SetInt("O:Visibility", Visibility);

        // The fullscreen state is stored only for standalone builds, and Load reads it only under
        // the same condition.
        if(Game.IsStandAlone)
            PlayerPrefs.SetInt("O:Fullscreen", Fullscreen ? 1 : 0);
    }


    /// <summary>
    /// Rereads the stored settings and applies the display mode. Guest sessions then get the
    /// Veteran bindings, while selectedScheme is left unchanged.
    /// </summary>
    public static void Load()
    {
        LoadInternal();
        UpdateScreenResolution();
        if (Game.GuestMode)
        {
            SetDefaultScheme();
        }
    }

    /// <summary>
    /// Runs with isLoading set, so the fullscreen setters skip their confirmation prompts. Unlike
    /// SaveInternal, this pass does not check StoreableOption: any private static bool, float or
    /// int field with an existing O:-prefixed key is assigned. A stored bool counts as true only
    /// when it equals 1.
    /// </summary>
    private static void LoadInternal()
    {
        isLoading = true;

        System.Reflection.FieldInfo[] options = typeof(Options).GetFields(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
        foreach (var option in options)
        {
            string name = option.Name;

            if (PlayerPrefsEx.HasKey("O:" + name))
            {
                if (option.FieldType == typeof(bool))
                {
                    option.SetValue(option, (PlayerPrefsEx.GetInt("O:" + name) == 1));
                }
                else if (option.FieldType == typeof(float))
                {
                    option.SetValue(option, PlayerPrefsEx.GetFloat("O:" + name));
                }
                else if (option.FieldType == typeof(int))
                {
                    option.SetValue(option, PlayerPrefsEx.GetInt("O:" + name));
                }
            }
        }

        // The stored custom keys load here, but SwitchScheme below overwrites them unless the
        // loaded scheme is Custom.
        LoadKeys();

        if (PlayerPrefs.HasKey("O:SavedResolution"))
        {
            hasSavedResolution = PlayerPrefs.GetInt("O:SavedResolution", 0) != 0;
        }
        if (PlayerPrefsEx.HasKey("O:AutoSwitchFullscreen"))
        {
            // Goes through the property, which may still open the not-supported notice but skips
            // the confirmation because isLoading is true.
            AutoSwitchFullscreen = PlayerPrefsEx.GetInt("O:AutoSwitchFullscreen", 0) != 0;
        }
        if (PlayerPrefsEx.HasKey("O:FSDialog"))
        {
            showFullscreenDialog = PlayerPrefsEx.GetInt("O:FSDialog", 0) != 0;
        }
        if (PlayerPrefsEx.HasKey("O:AFSDialog"))
        {
            showAutoSwitchFullscreenDialog = PlayerPrefsEx.GetInt("O:AFSDialog", 0) != 0;
        }

        if (PlayerPrefs.HasKey("O:FSResolution"))
        {
            // The resolution strings pass through the setters, which map them to indices and fall
            // back to index 0 when the cached list lacks them.
            CurrentFSResolution = PlayerPrefs.GetString("O:FSResolution");
        }

        if (PlayerPrefs.HasKey("O:WSResolution"))
        {
            CurrentWSResolution = PlayerPrefs.GetString("O:WSResolution");
        }

        if (PlayerPrefs.HasKey("O:Shadows"))
        {
            ShadowsEnabled = PlayerPrefs.GetInt("O:Shadows") != 0;
        }

        if (PlayerPrefs.HasKey("O:Quality"))
        {
            QualityLevel = PlayerPrefs.GetInt("O:Quality");
        }
        else
        {
            // With no stored level the default is 3 (Highest, engine value 5).
            QualityLevel = 3;
        }
        if (PlayerPrefs.HasKey("O:Visibility"))
        {
            // Visibility is restored after quality so the stored value wins; the QualityLevel
            // setter never changes Visibility itself.
            Visibility = PlayerPrefs.GetInt("O:Visibility");
        }

        // Applies the loaded scheme: a preset replaces the keys just loaded, and Custom loads them
        // again.
        SwitchScheme();

        // Fullscreen turns on if the game already reports fullscreen, or, in standalone builds, if
        // the stored flag is set. With isLoading still true the setter applies it without prompts
        // and resizes only if the value changed.
        Fullscreen = Game.IsInFullscreen || (Game.IsStandAlone && PlayerPrefs.GetInt("O:Fullscreen") != 0);

        // This must be cleared last; otherwise later interactive toggles would skip their
        // confirmation dialogs.
        isLoading = false;
    }

    /// <summary>
    /// Replaces each public static CKey field declared on InputEx that has a stored O:&lt;name&gt;
    /// key with a new CKey for the stored KeyCode. Fields with no stored key keep their current
    /// binding.
    /// </summary>
    private static void LoadKeys()
    {
        foreach (var field in typeof(InputEx).GetFields(System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public))
        {
            if (field.FieldType == typeof(CKey) && PlayerPrefsEx.HasKey("O:" + field.Name))
            {
                KeyCode key = (KeyCode)PlayerPrefsEx.GetInt("O:" + field.Name);
                // A new CKey object is assigned, so a reference held to the old object no longer
                // reflects this field.
                field.SetValue(field, new CKey(key));
            }
        }
    }

    /// <summary>
    /// Sets every other InputEx binding that uses key's KeyCode to None, then saves. If the given
    /// key is set to Space while jump already holds Space, jump becomes None. Save writes
    /// individual keys only under the Custom scheme, so under a preset the cleared bindings are not
    /// stored.
    /// </summary>
    public static void RemoveDuplicatedKeys(CKey key)
    {
        KeyCode keyCode = key.Key;
        foreach (var field in typeof(InputEx).GetFields(System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public))
        {
            CKey currentKey = (CKey)field.GetValue(field);
            // Null fields are skipped; each remaining binding is compared against key itself, so
            // the binding being set keeps its code.
            if (currentKey != null)
            {
                if (currentKey != key && currentKey.Key == keyCode)
                {
                    currentKey.Key = KeyCode.None;
                }
            }
        }

        Save();
    }
    #endregion
}
