/*
 * Drives sign-in and the first load. Start picks a path by client type: the browser asks its page
 * for a token, standalone pings the server and then tries saved credentials, and other clients try
 * saved credentials directly; every path ends in a game-context request or a switch to the level
 * browser. StartLoginRoutine then runs InitializeEnvironmentRoutine, which waits for map requests
 * and, for logged-in users, runs LoginSuccesfulRoutine to fetch player data one request at a time,
 * each awaited through a private busy flag that its callbacks clear. InitialState selects which
 * resources are requested and how loading progress and captions are reported.
 */
using Atmo;
using System.Collections;
using System.Security.Cryptography;
using UnityEngine;

public class Login
{
    /// <summary>
    /// Starts as DefaultLoginDoneCallback and is replaced by CreateDialog on every call, so the
    /// most recently opened dialog decides the callback.
    /// </summary>
    public static Login.LoginDoneCallback loginDoneCallback = new Login.LoginDoneCallback(Login.DefaultLoginDoneCallback);
    public static int NAME_MIN_LENGTH = 6;
    public static int NAME_MAX_LENGTH = 16;
    /// <summary>
    /// Character cap for the username field in LoginDialog; it is larger than NAME_MAX_LENGTH, so
    /// the dialog accepts up to 25 characters.
    /// </summary>
    public static int NAME_MAX_LENGTH_LOGINDIALOG = 25;
    public static int PASSWORD_MIN_LENGTH = 6;
    /// <summary>
    /// Also the character cap for the password field in LoginDialog.
    /// </summary>
    public static int PASSWORD_MAX_LENGTH = 30;
    /// <summary>
    /// Backing field for InitialState. The loading methods below switch on it, and states without a
    /// case there (such as levelBrowser or newUser) fall through to each method's default.
    /// </summary>
    public static InitialLoadingState initialState = InitialLoadingState.none;
    public static bool IsInitialLoading = true;
    /// <summary>
    /// Set by the dialog checkbox and sent with the dialog's login request; on standalone builds
    /// OnLoginSuccesful saves the credentials only when this is true.
    /// </summary>
    public static bool rememberMe = false;
    public static long loginId = -1L;
    /// <summary>
    /// These hold the credentials typed into the dialog or read from PlayerPrefs. TryToLogin sends
    /// a login only when both are non-empty.
    /// </summary>
    public static string username = string.Empty;
    public static string password = string.Empty;
    public static Popup loginDialog;
    /// <summary>
    /// When non-empty, the dialog shows the invalid-credentials message instead of the greeting;
    /// the dialog's close callback clears it.
    /// </summary>
    public static string loginError;
    /// <summary>
    /// Guard that lets only one InitializeEnvironmentRoutine run; it is set at the routine's start
    /// and cleared at its end.
    /// </summary>
    private static bool initializeEnvironmentRoutineRunning = false;
    /// <summary>
    /// LoginSuccesfulRoutine sets these before each request and polls them every frame. Success and
    /// failure callbacks both clear them, so a failed request still lets the routine continue.
    /// </summary>
    private static bool fetchingPlayerInfo = false;
    private static bool fetchingPlayerProfile = false;
    private static bool gettingRedCarpet = false;

    public delegate void LoginDoneCallback();

    /// <summary>
    /// The setter logs each transition as old =&gt; new, which assignments made straight to the
    /// field do not.
    /// </summary>
    public static InitialLoadingState InitialState
    {
        get
        {
            return Login.initialState;
        }
        set
        {
            DebugEx.Log("Login.InitialState set: " + Login.initialState + " => " + (object)value);
            Login.initialState = value;
        }
    }

    /// <summary>
    /// Returns at once when DebugEx.CheckNewLoading returns true for its name; most methods below
    /// use the same early exit. Guest mode is set first, so every path starts as a guest until a
    /// login succeeds.
    /// </summary>
    public static void Start()
    {
        if (DebugEx.CheckNewLoading("Login.Start"))
            return;
        DebugEx.Log("Login.Start()");
        Game.GuestMode = true;
        if (Game.IsBrowserClient)
        {
            DebugEx.Log("Its browser client.");
            // The page is given the object and method names Game and AssertToken to answer with
            // the token.
            Application.ExternalCall("getToken", (object)"Game", (object)"AssertToken", (object)"UnityObject");
        }
        else if (Game.IsStandAlone)
        {
            DebugEx.Log("Its standalone.");
            // First run is detected by the PlayerPrefs key being absent; the key is only read
            // here.
            Game.isStandAloneFirstRun = !PlayerPrefs.HasKey("isStandAloneFirstRun");
            // Standalone checks the server first, and a failed ping skips login entirely.
            Login.TestPing();
        }
        else
        {
            DebugEx.Log("Its not standalone.");
            Login.TryToLogin();
        }
    }

    /// <summary>
    /// Returns the client to guest state. It clears the local user, miniprofile, login id,
    /// in-memory and stored credentials, item, map and quick bar caches, and the Game flags that
    /// record requested or updated data.
    /// </summary>
    public static void LogOut()
    {
        User.ResetLocal();
        Miniprofile.Reset();
        Net.LoginId = -1L;
        Login.username = string.Empty;
        Login.password = string.Empty;
        // The keys are overwritten with empty strings, not deleted, so HasKey stays true.
        // TryToLogin then reads an empty username and skips the login request.
        PlayerPrefs.SetString("nickname", Login.username);
        PlayerPrefs.SetString("password", Login.password);
        RENSADEXItems.Reset();
        MapCache.Clear();
        QuickBar.Clear();
        Game.GuestMode = true;
        Game.itemsRequested = false;
        Game.itemSetsRequested = false;
        Game.offersRequested = false;
        Game.playerItemsRequested = false;
        Game.profileUpdated = false;
        Game.charSetsUpdated = false;
        Game.profileUpdated = false;
        Game.shorcutItemsLoaded = false;
    }

    public static void TestPing()
    {
        if (DebugEx.CheckNewLoading("Login.TestPing"))
            return;
        // Only the success callback goes on to a login attempt; the failure callback leaves
        // OfflineMode as it is and opens the level browser.
        Request.GetPing(new Request.RequestPingCallback(Login.OnPingSuccess), new Request.RequestCallback(Login.OnPingFail));
    }

    private static void OnPingSuccess(long ping)
    {
        DebugEx.LogWarning("Ping succeded");
        // A reachable server clears offline mode before saved credentials are tried.
        Game.OfflineMode = false;
        Login.TryToLogin();
    }

    private static void OnPingFail()
    {
        DebugEx.LogWarning("Ping failed");
        Login.InitialState = InitialLoadingState.levelBrowser;
        Game.SwitchToLevelBrowser(LevelBrowser.CurrentMode);
    }

    /// <summary>
    /// Tries a login with credentials saved in PlayerPrefs. Without both a username and a decoded
    /// password, it requests the game context with no login.
    /// </summary>
    private static void TryToLogin()
    {
        if (DebugEx.CheckNewLoading("Login.TryToLogin"))
            return;
        if (PlayerPrefs.HasKey("nickname"))
            Login.username = PlayerPrefs.GetString("nickname");
        if (PlayerPrefs.HasKey("password"))
        {
            // The cipher is created from the username, the same way OnLoginSuccesful creates it
            // when storing, so the username must be loaded before this step.
            AES russianNew = AES.RussianNew(Login.username);
            // Cleared first, so a decode that throws or a cipher that converts to false leaves the
            // password empty and the login request below is skipped.
            Login.password = string.Empty;
            if ((bool)russianNew)
            {
                try
                {
                    Login.password = russianNew.InvCipher(PlayerPrefs.GetString("password")).Trim();
                }
                catch (System.Exception ex)
                {
                    DebugEx.LogError("Login: Exception trying to get password: " + (object)ex);
                }
            }
            else
                DebugEx.LogError("Login: AES is null");
        }
        // Sends false for remember-me. On success, OnLoginSuccesful saves the credentials again
        // only on standalone builds with rememberMe set, or in the editor.
        if (Login.username != string.Empty && Login.password != string.Empty)
            Request.GetLogin(Login.username, Login.password, false, new Request.RequestCallback(Login.OnLoginSuccesful), new Request.RequestCallback(Login.OnLoginFailure));
        else
        {
            Request.GetGameContext(new Request.RequestCallback(Game.OnGameContextSucceed), new Request.RequestCallback(Game.OnGameContextFailed));
        }
    }

    /// <summary>
    /// Requests the resource sets the current initial state needs; states without a case, such as
    /// none, levelBrowser and newUser, request nothing.
    /// </summary>
    public static void UpdateLoading()
    {
        if (DebugEx.CheckNewLoading("Login.UpdateLoading"))
            return;
        switch (Login.initialState)
        {
            case InitialLoadingState.editLevel:
                AtmoResources.Request(Exportable.DESIGN);
                AtmoResources.Request(Exportable.COMMON);
                break;
            case InitialLoadingState.playLevel:
                // playLevel and customization start from an empty flag set and OR in Ingame's
                // required CC resources, so a single request covers the combined set.
                ResourceUsageFlags usageFlags1 = new ResourceUsageFlags(false);
                usageFlags1.Or(Ingame.RequiredCCResourceUsageFlags);
                AtmoResources.Request(usageFlags1);
                break;
            case InitialLoadingState.design:
                AtmoResources.Request(Exportable.DESIGN);
                break;
            case InitialLoadingState.mainMenu:
                AtmoResources.Request(Exportable.MAIN_MENU);
                AtmoResources.Request(Exportable.COMMON);
                break;
            case InitialLoadingState.customization:
                ResourceUsageFlags usageFlags2 = new ResourceUsageFlags(false);
                usageFlags2.Or(Ingame.RequiredCCResourceUsageFlags);
                AtmoResources.Request(usageFlags2);
                AtmoResources.Request(Exportable.MAIN_MENU);
                break;
        }
    }

    /// <summary>
    /// Reports whether loading for the current state is finished. none always reports false, and a
    /// state without a case, such as levelBrowser, reports true at once.
    /// </summary>
    public static bool InitialLoadingFlagsDone()
    {
        if (DebugEx.CheckNewLoading("Login.InitialLoadingFlagsDone"))
            return false;
        var flag = true;
        switch (Login.initialState)
        {
            case InitialLoadingState.none:
                flag = false;
                break;
            case InitialLoadingState.editLevel:
                flag = flag && AtmoResources.AreResourcesLoaded(Exportable.DESIGN);
                break;
            case InitialLoadingState.playLevel:
                // playLevel needs all six checks to pass: no session is being created from login,
                // map progress is at least 1.0, ingame is loaded, the CC resources are loaded,
                // ingame is active, and the map is ready with no restore pending.
                flag = flag && !Net.IsCreatingSessionFromLogin;
                flag = flag && (double)Map.LoadingProgressWithResourcesLoading >= 1.0;
                flag = flag && LoadingScreen.ingameLoaded;
                flag = flag && Ingame.AreRequiredCCResourcesLoaded;
                flag = flag && Ingame.IsActive;
                flag = flag && Map.IsReadyWithoutRestorePending;
                break;
            case InitialLoadingState.design:
                flag = flag && AtmoResources.AreResourcesLoaded(Exportable.DESIGN);
                break;
            case InitialLoadingState.mainMenu:
                flag = flag && AtmoResources.AreResourcesLoaded(Exportable.COMMON);
                flag = flag && AtmoResources.AreResourcesLoaded(Exportable.MAIN_MENU);
                flag = flag && !LoadingScreen.loadingDefaultMaps;
                break;
            case InitialLoadingState.customization:
                // customization is done when Ingame is not showing a CC game (it is inactive, or
                // in another game mode with no CC menu requested), the map is not both ready and
                // ingame-loaded, and the CC resources are loaded.
                flag = flag && (!Ingame.IsActive || Rulebook.GameMode != GameMode.CC && !Ingame.RequestCCMenu) && (!Map.IsReadyWithoutRestorePending || !LoadingScreen.ingameLoaded);
                flag = flag && Ingame.AreRequiredCCResourcesLoaded;
                break;
        }
        return flag;
    }

    /// <summary>
    /// Blends a per-state checklist fraction c (0..1) with a continuous loading figure p as c*0.3 +
    /// 0.1 + p*0.6, giving at most 1.0 when both are at most 1.
    /// </summary>
    public static float InitialLoadingProgress()
    {
        if (DebugEx.CheckNewLoading("Login.InitialLoadingProgress"))
            return 0.0f;
        float num1 = 0.0f;
        ResourceUsageFlags resourceUsageFlags = new ResourceUsageFlags(false);
        switch (Login.initialState)
        {
            case InitialLoadingState.none:
                // none returns 0 before the blend, so the 0.1 floor does not apply to it.
                return 0.0f;
            case InitialLoadingState.editLevel:
                float num2 = num1 + Map.LoadingProgressWithResourcesLoading;
                float num3 = num2 + (AtmoResources.AreResourcesLoaded(Exportable.DESIGN) ? 1f : 0.0f);
                // editLevel averages map progress with the design flag; for example, map progress
                // 0.5 with design loaded gives (0.5+1)/2 = 0.75.
                num1 = num3 / 2f;
                break;
            case InitialLoadingState.playLevel:
                float num4 = num1 + (Map.IsReadyWithoutRestorePending ? 1f : 0.0f);
                float num5 = num4 + (Net.IsCreatingSessionFromLogin ? 0.0f : 1f);
                resourceUsageFlags.Or(Ingame.RequiredCCResourceUsageFlags);
                float num6 = num5 + (AtmoResources.AreResourcesLoaded(resourceUsageFlags) ? 1f : 0.0f);
                float num7 = num6 + (LoadingScreen.ingameLoaded ? 1f : 0.0f);
                float num8 = num7 + (AtmoResources.AreResourcesLoaded(Exportable.INGAME) ? 1f : 0.0f);
                // Five checks divided by 5; for example, three passing gives 0.6, which blends to
                // 0.6*0.3+0.1 = 0.28 before map progress is added.
                num1 = num8 / 5f;
                break;
            case InitialLoadingState.design:
                num1 += AtmoResources.AreResourcesLoaded(Exportable.DESIGN) ? 1f : 0.0f;
                break;
            case InitialLoadingState.mainMenu:
                float num9 = num1 + (AtmoResources.AreResourcesLoaded(Exportable.COMMON) ? 1f : 0.0f);
                float num10 = num9 + (AtmoResources.AreResourcesLoaded(Exportable.MAIN_MENU) ? 1f : 0.0f);
                float num11 = num10 + (LoadingScreen.loadingDefaultMaps ? 0.0f : 1f);
                // mainMenu divides three checks by 4, so its checklist peaks at 0.75 and the total
                // reaches 0.225+0.1+0.6 = 0.925 when loading progress is 1.
                num1 = num11 / 4f;
                break;
            case InitialLoadingState.customization:
                resourceUsageFlags.Or(Ingame.RequiredCCResourceUsageFlags);
                num1 += AtmoResources.AreResourcesLoaded(resourceUsageFlags) ? 1f : 0.0f;
                break;
        }
        // Example: design state with design loaded and AtmoResources.LoadingProgress at 0.5 gives
        // 1*0.3+0.1+0.5*0.6 = 0.7.
        float num12 = num1 * 0.3f + 0.1f;
        // playLevel follows map progress, which already includes resource loading; every other
        // state follows overall resource progress.
        if (Login.initialState == InitialLoadingState.playLevel)
            num12 += Map.LoadingProgressWithResourcesLoading * 0.6f;
        else
            num12 += AtmoResources.LoadingProgress * 0.6f;
        return num12;
    }

    /// <summary>
    /// Picks the loading-screen caption for the current state. Later checks overwrite earlier ones,
    /// so the last matching condition wins, and states without a case read Setting Up.
    /// </summary>
    public static string GetLoadingText()
    {
        if (DebugEx.CheckNewLoading("Login.GetLoadingText"))
            return "???";
        string str = "Setting Up";
        switch (Login.initialState)
        {
            case InitialLoadingState.editLevel:
                str = "Just a Second";
                if (!AtmoResources.AreResourcesLoaded(Exportable.DESIGN))
                    str = "Loading Design";
                // Once a map is assigned, its name replaces the design message, unless the name is
                // Unnamed.
                if (Map.currentMap != null)
                {
                    str = Map.CurrentMapName != "Unnamed" ? Map.CurrentMapName : "Loading level";
                    break;
                }
                break;
            case InitialLoadingState.playLevel:
                str = "Loading Ingame";
                if (Map.currentMap != null)
                    str = "Loading level";
                // This runs even with no map assigned, so the current map name wins whenever it is
                // not Unnamed.
                str = Map.CurrentMapName != "Unnamed" ? Map.CurrentMapName : str;
                break;
            case InitialLoadingState.design:
                str = "Just a second";
                if (!AtmoResources.AreResourcesLoaded(Exportable.DESIGN))
                {
                    str = "Loading Design";
                    break;
                }
                break;
            case InitialLoadingState.mainMenu:
                str = "Finishing Up";
                if (!AtmoResources.AreResourcesLoaded(Exportable.MAIN_MENU))
                    str = "Main Menu";
                // Checked after MAIN_MENU, so missing common resources take the caption; with both
                // missing it reads Common Resources.
                if (!AtmoResources.AreResourcesLoaded(Exportable.COMMON))
                {
                    str = "Common Resources";
                    break;
                }
                break;
            case InitialLoadingState.customization:
                // The red carpet gets a welcome line, while plain customization reads Character
                // Creator.
                str = RedCarpet.IsActive ? "Welcome to Atmosphir!" : "Character Creator";
                break;
        }
        return str;
    }

    /// <summary>
    /// Builds an eight-field token in the layout GetTokenFromServer parses, with only the service
    /// URL filled. Traced through it: field 0 is "0", so the security token is kept; id 0 becomes
    /// -1; the empty name in field 3 passes because that field is not length-checked; zero level,
    /// session and mode set nothing; then the game context is requested.
    /// </summary>
    private static void AskForHardcodedToken()
    {
        string separator = "{&}";
        Login.GetTokenFromServer("0" + separator + Request.ServiceURL + separator + "0" + separator + string.Empty + separator + "0" + separator + "0" + separator + "0" + separator + "0");
    }

    public static void CreateDialog(bool canBeClosed)
    {
        // Same as the overload below, with DefaultLoginDoneCallback as the completion callback.
        Login.CreateDialog(canBeClosed, new Login.LoginDoneCallback(Login.DefaultLoginDoneCallback));
    }

    /// <summary>
    /// Opens a modal, background-fading, always-on-top login popup and stores the callback. A
    /// closable dialog also closes on lost focus or a key press outside it, and shows a close
    /// label.
    /// </summary>
    public static void CreateDialog(bool canBeClosed, Login.LoginDoneCallback callback)
    {
        DialogBehaviour behaviour = DialogBehaviour.IsModal | DialogBehaviour.FadesBackground | DialogBehaviour.alwaysOnTop;
        if (canBeClosed)
            behaviour |= DialogBehaviour.ClosesOnLostFocus | DialogBehaviour.CloseOnKeyOutOfFocus | DialogBehaviour.HasCloseLabel;
        // The corner is centred using integer division before the float cast; for example, a
        // 1024x768 screen puts it at (322, 269) for the 380x230 box.
        Login.loginDialog = Popup.Create((MonoBehaviour)Game.Instance, new Popup.Draw(Login.LoginDialog), new Rect((float)((Screen.width - 380) / 2), (float)((Screen.height - 230) / 2), 380f, 230f), behaviour, new Popup.CloseCallback(Login.LoginDialogCloseCallback));
        Login.loginDoneCallback = callback;
    }

    /// <summary>
    /// Draw callback for the popup. It rebuilds the whole form on each call and writes the fields
    /// straight into username, password and rememberMe. It returns Close once Net.LoggedIn is true
    /// or the recovery link is used.
    /// </summary>
    private static DialogAction LoginDialog(Popup popup)
    {
        // Draws nothing until skins are loaded, because every style below comes from them.
        if (!Skins.AreLoaded)
            return DialogAction.None;
        DialogAction dialogAction = DialogAction.None;
        GUILayoutEx.DrawTitle(popup.area, "Login");
        GUILayoutEx.BeginDialog(popup.area);
        GUIStyle foregroundStyle1 = GUILayoutEx.LabelStyle(14, FontStyle.Normal, TextAnchor.MiddleRight, false, Skins.AtmoSkin.LabelMediumDynamic);
        GUIStyle foregroundStyle2 = GUILayoutEx.LabelStyle(14, FontStyle.Normal, TextAnchor.UpperLeft, false, Skins.AtmoSkin.LabelMediumDynamic);
        GUIStyle foregroundStyle3 = GUILayoutEx.LabelStyle(12, FontStyle.Normal, TextAnchor.UpperLeft, false, Skins.AtmoSkin.LabelMediumDynamic);
        GUILayout.BeginVertical(new GUILayoutOption[0]);
        GUILayout.Space(5f);
        if (string.IsNullOrEmpty(Login.loginError))
            GUILayoutEx.Label("Welcome back to Atmosphir!", foregroundStyle2, new Color(1f, 1f, 1f, 0.5f), new GUILayoutOption[0]);
        else
            GUILayoutEx.Label("Oops, invalid username or password. Please try again.", foregroundStyle2, new Color(1f, 0.49f, 0.0f), new GUILayoutOption[0]);
        GUILayout.Space(10f);
        GUILayout.BeginHorizontal(new GUILayoutOption[0]);
        GUILayoutEx.Label("Username", foregroundStyle1, new Color(0.69f, 0.69f, 0.69f), new GUILayoutOption[0]);
        GUILayout.FlexibleSpace();
        // Naming the two fields lets the Tab handling below move focus between them.
        GUI.SetNextControlName("usernameField");
        Login.username = GUILayout.TextField(Login.username, Login.NAME_MAX_LENGTH_LOGINDIALOG, Skins.CCSkin.TextFieldRedCarpet, GUILayout.Width(200f));
        // Trailing whitespace is stripped on every draw, so a trailing space never stays in the
        // field.
        Login.username = Login.username.TrimEnd(new char[0]);
        GUILayout.Space(10f);
        GUILayout.EndHorizontal();
        GUILayout.Space(5f);
        GUILayout.BeginHorizontal(new GUILayoutOption[0]);
        GUILayoutEx.Label("Password", foregroundStyle1, new Color(0.69f, 0.69f, 0.69f), new GUILayoutOption[0]);
        GUILayout.FlexibleSpace();
        GUI.SetNextControlName("passwordField");
        Login.password = GUILayoutEx.PasswordField(Login.password, '*', Login.PASSWORD_MAX_LENGTH, Skins.CCSkin.TextFieldRedCarpet, GUILayout.Width(200f));
        Login.password = Login.password.TrimEnd(new char[0]);
        GUILayout.Space(10f);
        GUILayout.EndHorizontal();
        GUILayout.FlexibleSpace();
        GUILayout.BeginHorizontal(new GUILayoutOption[1]{ GUILayout.Height(35f) });
        Login.rememberMe = GUILayout.Toggle(Login.rememberMe, string.Empty, Skins.AtmoSkin.CheckBox, new GUILayoutOption[0]);
        GUILayout.Space(5f);
        GUILayoutEx.Label("Remember Me", foregroundStyle3, new Color(1f, 1f, 1f, 0.5f), new GUILayoutOption[0]);
        GUILayout.Space(10f);
        if (GUILayoutEx.WebLink("Forgot your info?", 100, new Color(0.11f, 0.51f, 0.72f), foregroundStyle3, new GUILayoutOption[0]))
        {
            Interface.ShowLeaveDialog("Leaving Game", "You are about to leave the game and load the password recovery page.", "http://www.game.example/login/forgotLoginForm");
            return DialogAction.Close;
        }
        GUILayout.FlexibleSpace();
        GUILayout.BeginVertical(new GUILayoutOption[0]);
        GUILayout.Space(-8f);
        // Enter or Return also submits the form. The check accepts Used events as well as KeyDown,
        // so a key already consumed by a text field still counts.
        if (GUILayout.Button("LOGIN", new GUILayoutOption[0]) || (Event.current.type == EventType.Used || Event.current.type == EventType.KeyDown) && (Event.current.keyCode == KeyCode.KeypadEnter || Event.current.keyCode == KeyCode.Return))
            Request.GetLogin(Login.username, Login.password, Login.rememberMe, new Request.RequestCallback(Login.OnLoginSuccesful), new Request.RequestCallback(Login.OnLoginFailure));
        GUILayout.EndVertical();
        GUILayout.Space(10f);
        GUILayout.EndHorizontal();
        GUILayout.EndVertical();
        GUILayoutEx.EndDialog(false);
        // Tab toggles focus: from the username field it goes to password, and from anywhere else
        // it goes back to username.
        if ((Event.current.type == EventType.Used || Event.current.type == EventType.KeyDown) && Event.current.keyCode == KeyCode.Tab)
        {
            if (GUI.GetNameOfFocusedControl() == "usernameField")
                GUI.FocusControl("passwordField");
            else
                GUI.FocusControl("usernameField");
        }
        // The popup closes on the first draw after the login is registered, not from the request
        // callback.
        if (Net.LoggedIn)
            dialogAction = DialogAction.Close;

        return dialogAction;
    }

    /// <summary>
    /// Browser users still in guest mode go to the red carpet; everyone else gets state
    /// levelBrowser and the level browser.
    /// </summary>
    private static void DefaultLoginDoneCallback()
    {
        if (DebugEx.CheckNewLoading("DefaultLoginDoneCallback"))
            return;
        if (Game.IsBrowserClient && Game.GuestMode)
        {
            Login.GoToRedCarpet();
        }
        else
        {
            Login.InitialState = InitialLoadingState.levelBrowser;
            Game.SwitchToLevelBrowser(LevelBrowser.CurrentMode);
        }
    }

    /// <summary>
    /// Clearing the error makes the next dialog show the welcome text again.
    /// </summary>
    private static void LoginDialogCloseCallback()
    {
        Login.loginError = string.Empty;
    }

    /// <summary>
    /// Saves the credentials (standalone only when rememberMe is set, the editor always), leaves
    /// guest and offline mode, enables the follow camera, and then continues the load.
    /// </summary>
    public static void OnLoginSuccesful()
    {
        if (Game.IsStandAlone) {
            if (Login.rememberMe) {
                PlayerPrefs.SetString("nickname", Login.username);
                AES russianNew = AES.RussianNew(Login.username);
                // Stored with a cipher created from the username saved just above, which
                // TryToLogin relies on when reading it back. A cipher that converts to false
                // stores an empty password instead.
                PlayerPrefs.SetString("password", !russianNew ? string.Empty : russianNew.Cipher(Login.password));
            }
        }
        else if (Game.IsEditor) {
            PlayerPrefs.SetString("nickname", Login.username);
            AES russianNew = AES.RussianNew(Login.username);
            PlayerPrefs.SetString("password", !russianNew ? string.Empty : russianNew.Cipher(Login.password));
        }
        Game.GuestMode = false;
        Game.OfflineMode = false;
        ((Behaviour)FollowCamera.Instance).enabled = true;
        if (DebugEx.DebugNewLoading)
            Loaders.AddFirst((Loader)new LoaderLogIn());
        else
            Request.GetGameContext(new Request.RequestCallback(Game.OnGameContextSucceed), new Request.RequestCallback(Game.OnGameContextFailed));
    }

    /// <summary>
    /// Outside the new-loading mode, it sets loginError so the dialog shows the failure text,
    /// returns to guest mode and opens the level browser. In the editor it also blanks the saved
    /// credentials, so TryToLogin skips the login on the next start.
    /// </summary>
    public static void OnLoginFailure()
    {
        if (!DebugEx.DebugNewLoading)
        {
            DebugEx.LogError("OnLoginFailure");
            Login.loginError = "some error";
            Game.GuestMode = true;
            Game.SwitchToLevelBrowser(LevelBrowser.CurrentMode);
        }
        if (!Game.IsEditor)
            return;
        PlayerPrefs.SetString("nickname", string.Empty);
        PlayerPrefs.SetString("password", string.Empty);
        Interface.ShowError("Deleting saved nickname and password...");
    }

    /// <summary>
    /// Parses a token of eight {&amp;}-separated fields (layout below) into request and login
    /// settings. It then requests the game context, or shows a Login error when the field count,
    /// required fields or login id are invalid.
    /// </summary>
    public static void GetTokenFromServer(string token)
    {
        if (DebugEx.CheckNewLoading("Login.GetTokenFromServer"))
            return;
        DebugEx.Log("GetTokenFromServer is being Called");
        bool shouldReturnError = false;
        // Splitting with None keeps empty fields, so every value stays at its fixed position.
        string[] strArray = token.Split(new string[] { "{&}" }, System.StringSplitOptions.None);
        DebugEx.Log("Token count: " + strArray.Length);
        
        // Parameters:
        // 0: Request.SecurityToken (if null string, then "0")
        // 1: Request.ServiceURL
        // 2: Net.LoginId
        // 3: Net.LoginName
        // 4: Net.LoginSession.sessionId
        // 5: Net.LoginSession.levelId
        // 6: Net.LoginCreateMode
        // 7: Request.BetaKey

        if (strArray.Length == 8 && strArray[0].Length > 0 && (strArray[1].Length > 0 && strArray[2].Length > 0) && (strArray[4].Length > 0 && strArray[5].Length > 0 && strArray[6].Length > 0))
        {
            // Fields 3 and 7 are the only ones allowed to be empty; a "0" in field 0 keeps the
            // existing security token.
            if (strArray[0] != "0")
                Request.SecurityToken = strArray[0];
            Request.ServiceURL = strArray[1];
            Request.BetaKey = strArray[7];
            long result1 = 0L;
            if (long.TryParse(strArray[2], out result1))
            {
                // Zero means no logged-in user and is stored as -1. A non-numeric id fails the
                // token, but the URL, beta key and name in this branch are still applied.
                if (result1 == 0L)
                    Net.LoginId = -1L;
                else
                    Net.LoginId = result1;
            }
            else
                shouldReturnError = true;
            Net.LoginName = strArray[3];
            long result2;
            // A parse failure here leaves 0, which the checks below treat as absent.
            long.TryParse(strArray[5], out result2);
            long result3;
            long.TryParse(strArray[4], out result3);
            int result4;
            int.TryParse(strArray[6], out result4);
            // Priority order: a positive level id wins and sets the create mode, which defaults to
            // 1 when outside 1..5; otherwise a positive session id; otherwise a positive create
            // mode alone. Example: fields 4, 5 and 6 set to 7, 12 and 9 give level 12 and create
            // mode 1, and the session is not set.
            if (result2 > 0L)
            {
                Net.LoginSession.levelId = result2;
                if (result4 > 0 && result4 <= 5)
                    Net.LoginCreateMode = result4;
                else
                    Net.LoginCreateMode = 1;
            }
            else if (result3 > 0L)
                Net.LoginSession.sessionId = result3;
            else if (result4 > 0)
                Net.LoginCreateMode = result4;
        }
        else
            shouldReturnError = true;
        if (!shouldReturnError)
            Request.GetGameContext(new Request.RequestCallback(Game.OnGameContextSucceed), new Request.RequestCallback(Game.OnGameContextFailed));
        else
            Interface.ShowErrorLite("Login");
    }

    /// <summary>
    /// Starts InitializeEnvironmentRoutine on Game.Instance unless one is already running; the
    /// routine checks the same flag again itself.
    /// </summary>
    public static void StartLoginRoutine()
    {
        if (DebugEx.CheckNewLoading("Login.StartLoginRoutine"))
            return;
        if (Login.initializeEnvironmentRoutineRunning)
            DebugEx.LogError("StartLoginRoutine already running");
        else
            Game.Instance.StartCoroutine(Login.InitializeEnvironmentRoutine());
    }

    public static bool InitializeEnvironmentRoutineRunning
    {
        get
        {
            return Login.initializeEnvironmentRoutineRunning;
        }
    }

    /// <summary>
    /// Waits for any pending game-context request, then requests the red carpet map and waits until
    /// the red carpet, CC and level-browser map requests are all finished. It then routes the user:
    /// logged-in users load their data and go to the red carpet if their profile has not completed
    /// it, guests initialize from web parameters, and anyone else goes to the red carpet.
    /// </summary>
    public static IEnumerator InitializeEnvironmentRoutine()
    {
        if (DebugEx.CheckNewLoading("Login.InitializeEnvironmentRoutine"))
        {
            yield break;
        }
        else if (Login.initializeEnvironmentRoutineRunning)
        {
            DebugEx.LogError("InitializeEnvironmentRoutine already running");
            yield break;
        }
        // Set only after both early exits, so a refused start leaves the running routine's flag
        // untouched.
        Login.initializeEnvironmentRoutineRunning = true;
        while (Request.requestingGameContext)
            yield return (object)new WaitForEndOfFrame();
        DebugEx.Log("InitializeEnvironmentRoutine");
        if (Net.LoggedIn)
        {
            DebugEx.Log("Already logged in (1)");
            Game.GuestMode = false;
            Game.OfflineMode = false;
        }
        Net.UpdateMasterServerConfig();
        // The wait below ends only when this flag and the CC and level-browser flags are all
        // false.
        Game.requestingRedCarpetMap = true;
        DebugEx.LogVerbose("* Reguesting RC Map...");
        Request.GetMap(MainMenu.redCarpetMap.id, MainMenu.redCarpetMap, new Request.RequestCallback(Game.OnGetRedcarpetMapSucceed), new Request.RequestCallback(Game.OnGetRedcarpetMapFailed));
        while (Game.requestingRedCarpetMap || Game.requestingCCMap || Game.requestingLevelBrowserMap)
            yield return (object)new WaitForEndOfFrame();
        if (Net.LoggedIn)
        {
            DebugEx.Log("User is logged in.");
            // Yielding the nested coroutine waits for all player data, so the redCarpetDone check
            // below reads the freshly fetched profile.
            yield return (object)Game.Instance.StartCoroutine(Login.LoginSuccesfulRoutine());
            Miniprofile.Fetch(Net.LoginId);
            // In dev mode, a debug switch forces the red carpet by clearing the profile's flag.
            if (Game.DevMode && DebugEx.Instance.debugForceRedCarpet)
            {
                DebugEx.LogWarning("Forcing Red Carpet!");
                User.LocalProfile.redCarpetDone = false;
            }
            if (!User.LocalProfile.redCarpetDone)
                Login.GoToRedCarpet();
            else
                Game.InitializeWithWebParams();
        }
        else if (Game.GuestMode)
        {
            DebugEx.Log("User is not logged in. But is trying to play as a guest.");
            Game.InitializeWithWebParams();
        }
        else
            Login.GoToRedCarpet();
        // Reached on all three routing paths, which allows a later StartLoginRoutine to run again.
        Login.initializeEnvironmentRoutineRunning = false;
    }

    /// <summary>
    /// Cancels any map load, sets state newUser, leaves guest mode, erases the current map, loads
    /// the CC map and switches to the red carpet.
    /// </summary>
    public static void GoToRedCarpet()
    {
        Map.CancelLoading();
        Login.InitialState = InitialLoadingState.newUser;
        Game.GuestMode = false;
        DebugEx.Log("User is not logged in. Switching to CharacterCustomization using quickCC.");
        Map.EraseAll();
        Map.Load(MainMenu.ccMap, true);
        Game.SwitchToRedCarpet();
    }

    /// <summary>
    /// Makes four server calls strictly in sequence, each started and then awaited by polling its
    /// busy flag: player info, profile, a profile update carrying a new session token, and red
    /// carpet status. A failure only clears the flag, so later steps run with whatever the objects
    /// already hold.
    /// </summary>
    public static IEnumerator LoginSuccesfulRoutine()
    {
        if (DebugEx.CheckNewLoading("Login.LoginSuccesfulRoutine"))
            yield break;
        else
        {
            LevelBrowser.LoadCustomFilters();
            Options.Load();
            PlayerInfo playerInfo = new PlayerInfo();
            Request.GetPlayerInfo(Net.LoginId, playerInfo, new Request.RequestParamCallback(Login.OnPlayerInfoSucceed), new Request.RequestCallback(Login.OnPlayerInfoFailed));
            Login.fetchingPlayerInfo = true;
            while (Login.fetchingPlayerInfo)
                yield return (object)new WaitForEndOfFrame();
            // Assigned after the wait whether the request succeeded or failed.
            User.localPlayer = playerInfo;
            Net.LoginName = User.localPlayer.name;
            DebugEx.LogWarning("Local player updated in login routine");
            // The profile object is built from the fetched player info, so it must come after the
            // first wait.
            ProfileInfo profileInfo = new ProfileInfo(playerInfo);
            Request.GetProfile(profileInfo, new Request.RequestCallback(Login.OnPlayerProfileSucceed), new Request.RequestCallback(Login.OnPlayerProfileFailed));
            Login.fetchingPlayerProfile = true;
            while (Login.fetchingPlayerProfile)
                yield return (object)new WaitForEndOfFrame();
            DebugEx.LogWarning("Local player Profile retrieved...");
            // The new random token is stored both on Request and in the profile before the update
            // sends it.
            Request.SessionToken = Login.CreateSessionToken().ToString();
            profileInfo.sessionToken = Request.SessionToken;
            Request.UpdatePlayerProfile(profileInfo, new Request.RequestCallback(Login.OnPlayerProfileSucceed), new Request.RequestCallback(Login.OnPlayerProfileFailed));
            Login.fetchingPlayerProfile = true;
            while (Login.fetchingPlayerProfile)
                yield return (object)new WaitForEndOfFrame();
            DebugEx.LogWarning("Local Session updated");
            Request.GetRedCarpet(profileInfo, new Request.RequestCallback(Login.OnGetRedCarpetSucceed), new Request.RequestCallback(Login.OnGetRedCarpetFailed));
            Login.gettingRedCarpet = true;
            while (Login.gettingRedCarpet)
                yield return (object)new WaitForEndOfFrame();
            DebugEx.LogWarning("Red Carpet Status retrieved");
            // The local profile is replaced only at the end, after the red carpet request has also
            // been given the same object.
            User.localProfile = profileInfo;
            Game.profileUpdated = true;
            Request.KeepAlive();
        }
    }

    /// <summary>
    /// Draws four bytes from the system RNG, reads them as an unsigned 32-bit value and reduces it
    /// modulo int.MaxValue, giving an int from 0 to 2147483646. Example: 0xFFFFFFFF is 4294967295,
    /// and 4294967295 % 2147483647 = 1.
    /// </summary>
    private static int CreateSessionToken()
    {
        byte[] bytes = new byte[4];
        using (RandomNumberGenerator generator = RandomNumberGenerator.Create())
            generator.GetBytes(bytes);
        return (int)(System.BitConverter.ToUInt32(bytes, 0) % (uint)int.MaxValue);
    }

    /// <summary>
    /// The result is handed to User.OnDoneFetching before the flag is cleared, so the routine
    /// resumes only after that handling.
    /// </summary>
    private static void OnPlayerInfoSucceed(params object[] args)
    {
        User.OnDoneFetching(args);
        Login.fetchingPlayerInfo = false;
    }

    private static void OnPlayerInfoFailed()
    {
        Login.fetchingPlayerInfo = false;
    }

    /// <summary>
    /// Shared by GetProfile and UpdatePlayerProfile, which both wait on fetchingPlayerProfile.
    /// </summary>
    private static void OnPlayerProfileSucceed()
    {
        DebugEx.LogWarning("OnPlayerProfileSucceed");
        Login.fetchingPlayerProfile = false;
    }

    private static void OnPlayerProfileFailed()
    {
        DebugEx.LogWarning("OnPlayerProfileFailed");
        Login.fetchingPlayerProfile = false;
    }

    /// <summary>
    /// Success and failure both just release the routine's wait on the red carpet status.
    /// </summary>
    private static void OnGetRedCarpetSucceed()
    {
        Login.gettingRedCarpet = false;
    }

    private static void OnGetRedCarpetFailed()
    {
        Login.gettingRedCarpet = false;
    }

    public static void ValidateLogin()
    {
    }

    /// <summary>
    /// Acts only while networked as client or server. It disconnects, and in the browser it shows a
    /// centred 230x180 message saying another login took over, whose OK button opens the leave
    /// dialog.
    /// </summary>
    public static void InvalidateSession()
    {
        if (!NetworkEx.isClientOrServer)
            return;
        Net.Disconnect();
        if (!Game.IsBrowserClient)
            return;
        Interface.CreateCustomMessageDialog((MonoBehaviour)Interface.Instance, new Rect((float)(Screen.width / 2 - 115), (float)(Screen.height / 2 - 90), 230f, 180f), "Oops!", "You have been disconnected because you logged from another location.", "OK", new Interface.MessageCallback(Login.OnInvalidSessionClick), false);
    }

    private static void OnInvalidSessionClick()
    {
        if (Game.IsBrowserClient)
            Interface.ShowLeaveDialog("Leaving Game", "You are about to leave the game and load the home page.", "http://www.game.example");
    }

    /// <summary>
    /// Waits five seconds of real time, which is unaffected by time scale, then asks the page for a
    /// token to be sent to Login.GetTokenFromServer.
    /// </summary>
    private static IEnumerator get_token()
    {
        float getTokenTime = Time.realtimeSinceStartup;
        while ((double)Time.realtimeSinceStartup < (double)getTokenTime + 5.0)
            yield return (object)new WaitForEndOfFrame();
        Application.ExternalCall("getToken", (object)"Login", (object)"GetTokenFromServer", (object)"UnityObject");
    }
}
