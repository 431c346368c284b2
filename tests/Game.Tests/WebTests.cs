// The web jobs: the Request facade's calls to the server stand-in, read back through Response,
// driven by the engine's frame loop in the startup scene.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Xunit;

/// <summary>
/// xUnit runs the facts of one class one after another, and every test here starts its own
/// GameServerProcess, which its using declaration disposes when the method returns; what carries
/// over from test to test is the game's static state, which Start clears before each new scene.
/// </summary>
public class WebTests
{
    /// A fresh scene whose own start-up (ping, guest game context, start maps) has settled, so that
    /// the newest exclusive request it sends does not replace the test's. The game's statics that a
    /// killed start-up of an earlier test leaves behind are cleared first.
    static void Start(GameServerProcess server, Action beforeFirstFrame = null)
    {
        ((IDictionary)Static(typeof(Coroutiner), "exclusiveRoutines").GetValue(null)).Clear();
        ((IList)Static(typeof(Coroutiner), "runningRoutines").GetValue(null)).Clear();
        ((IList)Static(typeof(Coroutiner), "waitingRoutines").GetValue(null)).Clear();
        Static(typeof(Coroutiner), "currentlyRunning").SetValue(null, 0);
        Static(typeof(Login), "initializeEnvironmentRoutineRunning").SetValue(null, false);
        // Both flags start false, and the wait at the end of Start needs gameContextRequested
        // true, so a value left true by an earlier test cannot end that wait before this scene has
        // asked for its own context.
        Request.gameContextRequested = Request.requestingGameContext = false;
        // Tests that log in read Net.LoginId afterwards; resetting it here keeps an earlier test's
        // id from showing through when a login fails.
        Net.LoginId = -1;
        User.ResetLocal();
        Game.profileUpdated = false;
        Login.rememberMe = false;
        // Start leaves username and password empty, so a password the test later reads back from
        // Login can only have been set in this scene.
        Login.username = Login.password = string.Empty;
        Harness.StartGame(server);
        // Runs between StartGame and the wait below; the saved-password test uses it to write the
        // PlayerPrefs values the new start-up is to find.
        if (beforeFirstFrame != null) beforeFirstFrame();
        // Ends only once the context request has been made and the environment routine is no
        // longer running, both at the same time.
        Harness.Until(() => Request.gameContextRequested && !Login.InitializeEnvironmentRoutineRunning, 20f, "the start-up");
    }

    /// <summary>
    /// Finds only non-public static fields; a missing or renamed one gives null, and the reflection
    /// calls in Start then fail with a NullReferenceException rather than an assertion.
    /// </summary>
    static FieldInfo Static(Type type, string name)
    {
        return type.GetField(name, BindingFlags.NonPublic | BindingFlags.Static);
    }

    /// Logs in through the facade, leaving the token in Request and the id in Net.
    static void LogIn(string user = "tester", string password = "secret1")
    {
        // Fails the calling test right here if the login does not succeed; "tester" with "secret1"
        // is the account most tests log in with.
        Assert.True(Harness.Call((ok, err) => Request.GetLogin(user, password, false, ok, err)));
    }

    static PlayerInfo Player(long id)
    {
        // Only id is set; the Request calls fill the other fields of this same object, which is
        // how the badge test reads won, lost and abandoned back from it.
        PlayerInfo player = new PlayerInfo();
        player.id = id;
        return player;
    }

    [Fact]
    public void Connect_PingGivesServerTime_AndContextGivesUrls()
    {
        using GameServerProcess server = new GameServerProcess();
        Start(server);
        long stamp = 0;
        bool? ok = null;
        // ok stays null until one of the two callbacks runs, so the wait below ends on either
        // outcome and the assert after it tells them apart.
        Request.GetPing(t => { stamp = t; ok = true; }, () => ok = false);
        Harness.Until(() => ok.HasValue, 10f, "the ping");
        Assert.True(ok.Value);
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // stamp is compared with Unix milliseconds: with now at 1,000,000 it must lie between
        // 940,000 and 1,001,000, a window of one minute behind the local clock and one second
        // ahead.
        Assert.InRange(stamp, now - 60000, now + 1000);

        // Cleared first so the StartsWith checks prove this GetGameContext call set both URLs, not
        // the context read the start-up already made.
        Request.AssetsURL = Request.ImageAssetsURL = string.Empty;
        Assert.True(Harness.Call((s, e) => Request.GetGameContext(s, e)));
        Assert.StartsWith("http://127.0.0.1:" + server.Port + "/", Request.AssetsURL);
        Assert.StartsWith("http://127.0.0.1:" + server.Port + "/", Request.ImageAssetsURL);
        Assert.Equal(10L, MainMenu.redCarpetMap.id);
        Assert.Equal(4L, LevelBrowser.tutorialUserId);
    }

    /// The program's own login: the context, then the player, the profile (created, since the seed
    /// has none), the session token written to it, and the red-carpet state.
    [Fact]
    public void Login_FetchesContextPlayerAndProfile_CreatingTheProfile()
    {
        using GameServerProcess server = new GameServerProcess();
        Start(server);
        Login.username = "tester";
        Login.password = "secret1";
        // Start's wait left this true, so it is cleared again; the assert below then shows the
        // login routine itself asked for the context.
        Request.gameContextRequested = false;
        Request.GetLogin(Login.username, Login.password, false, Login.OnLoginSuccesful, Login.OnLoginFailure);
        // Start reset Game.profileUpdated to false, so this wait ends only when this login routine
        // has finished with the profile.
        Harness.Until(() => Game.profileUpdated, 20f, "the login routine");
        Assert.True(Net.LoggedIn);
        Assert.True(Request.gameContextRequested);
        Assert.False(Game.GuestMode);
        Assert.Equal("tester", User.localPlayer.name);
        Assert.True(User.localPlayer.verified);
        Assert.True(User.localProfile.id > 0);
        Assert.True(User.localProfile.redCarpetDone);

        // The server keeps the created profile and the session token the client wrote.
        ProfileInfo again = new ProfileInfo(Net.LoginId);
        // A fresh ProfileInfo read from the server, not User.localProfile, so the two asserts
        // compare the client's copy with what the server stored.
        Assert.True(Harness.Call((s, e) => Request.GetProfile(again, s, e)));
        Assert.Equal(User.localProfile.id, again.id);
        Assert.Equal(Request.SessionToken, again.sessionToken);
    }

    [Fact]
    public void WrongPassword_FailsTheLogin_AsTheLoginDialogReportsIt()
    {
        using GameServerProcess server = new GameServerProcess();
        Start(server);
        // Emptied so the assert at the end sees only what this failure wrote.
        Login.loginError = string.Empty;
        bool failed = false;
        // The failure callback is wrapped so the test can wait on its own flag while the dialog's
        // OnLoginFailure still runs.
        Request.GetLogin("tester", "wrong", false, Login.OnLoginSuccesful, () => { failed = true; Login.OnLoginFailure(); });
        Harness.Until(() => failed, 10f, "the login failure");
        Assert.False(Net.LoggedIn);
        Assert.True(Game.GuestMode);
        // A set loginError is what turns the login dialog's welcome into "Oops, invalid username or password".
        Assert.False(string.IsNullOrEmpty(Login.loginError));
    }

    [Fact]
    public void KeepAlive_RereadsTheProfile_AndPresenceRoundTrips()
    {
        using GameServerProcess server = new GameServerProcess();
        Start(server);
        LogIn();
        // The live game reads the logged-in player's profile itself (Game.Update asks User.ImDev),
        // creating it on the first read; a second read meanwhile would start a second creation,
        // which stops the first one's without a callback. The test's own reads follow that one.
        Harness.Until(() => User.localProfile != null && User.localProfile.id > 0, 10f, "the game's own profile read");
        ProfileInfo elsewhere = new ProfileInfo(Net.LoginId);
        Assert.True(Harness.Call((s, e) => Request.GetProfile(elsewhere, s, e)));
        // Changed on a separate copy and sent with UpdatePlayerProfile, so the server holds this
        // token while the client's own profile does not.
        elsewhere.sessionToken = "4242";
        Assert.True(Harness.Call((s, e) => Request.UpdatePlayerProfile(elsewhere, s, e)));
        // Replaced by a blank profile with the same id, so the wait below can end only once
        // KeepAlive's read has brought the server's "4242" back; the id check after it shows the
        // same profile was read.
        User.localProfile = new ProfileInfo(Net.LoginId);
        Request.SessionToken = "4242";
        Game.profileUpdated = true;
        Request.KeepAlive();
        Harness.Until(() => User.localProfile.sessionToken == "4242", 10f, "the keep-alive's profile read");
        Assert.Equal(elsewhere.id, User.localProfile.id);

        Request.UpdatePresence();
        PresenceInfo presence = new PresenceInfo();
        presence.uid = Net.LoginId;
        // Each poll makes a full GetPresence call, so the wait ends on the first read that
        // succeeds with a non-empty state and the update need not have reached the server before
        // the first read.
        Harness.Until(() => Harness.Call((s, e) => Request.GetPresence(presence, s, e)) && presence.state != string.Empty, 10f, "the presence");
        Assert.Equal(Game.CurrentStatus, presence.state);
        Assert.Equal(-1L, presence.levelId);
    }

    [Fact]
    public void Friends_AddListRemove()
    {
        using GameServerProcess server = new GameServerProcess();
        Start(server);
        LogIn();
        FriendsFilterInfo filter = new FriendsFilterInfo();
        // The same filter goes to both list calls; the server fills totalResults, checked as 1
        // after the add.
        filter.maxResults = 20;
        List<long> friends = new List<long>();
        Assert.True(Harness.Call((s, e) => Request.AddPlayerFriend(Net.LoginId, 3, s, e)));
        Assert.True(Harness.Call((s, e) => Request.GetPlayerFriends(Net.LoginId, friends, filter, s, e)));
        Assert.Equal(new List<long> { 3 }, friends);
        Assert.Equal(1, filter.totalResults);
        Assert.True(Harness.Call((s, e) => Request.RemovePlayerFriend(Net.LoginId, 3, s, e)));
        // The same list, still holding 3, is passed again; Assert.Empty then proves
        // GetPlayerFriends replaces the list's content rather than adding to it.
        Assert.True(Harness.Call((s, e) => Request.GetPlayerFriends(Net.LoginId, friends, filter, s, e)));
        Assert.Empty(friends);
    }

    [Fact]
    public void Badges_QuickStats_Accounts()
    {
        using GameServerProcess server = new GameServerProcess();
        Start(server);
        LogIn();
        PlayerInfo player = Player(Net.LoginId);
        // Sentinels: a field the call leaves alone stays -1, so the sum of 0 below needs all three
        // overwritten; one left at -1 with the others at 0 sums to -1.
        player.won = player.lost = player.abandoned = -1;
        Assert.True(Harness.Call((s, e) => Request.GetPlayerBadgeStats(player, s, e)));
        Assert.Equal(0, player.won + player.lost + player.abandoned);
        Assert.True(Harness.Call((s, e) => Request.GetPlayerQuickStats(player, s, e)));
        // Rejects a default date, whose year is 1, so created must have been read from the server.
        Assert.True(player.created.Year > 2000);
        Assert.Equal(1L, player.totalLevelsOwned);   // the seed's old level 41
        Assert.True(Harness.Call((s, e) => Request.GetPlayerAccounts(player, s, e)));
        Assert.Equal(1000L, player.atmoAccount.amount);
        Assert.Equal(20L, player.stratoAccount.amount);
        Assert.Equal((long)CurrencyId.STRATO, player.stratoAccount.currencyId);
    }

    [Fact]
    public void RedCarpet_StateAndSettingItDone()
    {
        using GameServerProcess server = new GameServerProcess();
        Start(server);
        // A seeded account other than "tester", one whose red-carpet state starts as not done.
        LogIn("portal_user", "portal1");
        ProfileInfo profile = new ProfileInfo(Net.LoginId);
        // Set true first so the False below proves GetRedCarpet overwrote the field.
        profile.redCarpetDone = true;
        Assert.True(Harness.Call((s, e) => Request.GetRedCarpet(profile, s, e)));
        Assert.False(profile.redCarpetDone);
        Assert.True(Harness.Call((s, e) => Request.SetRedCarpetDone(profile, s, e)));
        Assert.True(Harness.Call((s, e) => Request.GetRedCarpet(profile, s, e)));
        Assert.True(profile.redCarpetDone);
    }

    [Fact]
    public void LoadingTips_AndProfanities()
    {
        using GameServerProcess server = new GameServerProcess();
        Start(server);
        TipInfo first = new TipInfo(string.Empty, string.Empty), second = new TipInfo(string.Empty, string.Empty);
        Assert.True(Harness.Call((s, e) => Request.GetLoadingTip(first, s, e)));
        Assert.True(Harness.Call((s, e) => Request.GetLoadingTip(second, s, e)));
        Assert.False(string.IsNullOrEmpty(first.category));
        Assert.False(string.IsNullOrEmpty(first.text));
        // Two successive tips must differ, so the server must not hand out the same tip twice in a
        // row.
        Assert.NotEqual(first.text, second.text);

        // Cleared so that a list loaded by the start-up cannot satisfy the wait below.
        StringUtils.ProfanityList = null;
        Request.GetProfanityList();
        Harness.Until(() => StringUtils.ProfanityList.Length > 0, 10f, "the profanity list");
        // Here the four-letter match "heck" becomes four asterisks while "what the " is kept as it
        // was.
        Assert.Equal("what the ****", StringUtils.ProfanityReplace("what the heck"));
    }

    [Theory]
    [InlineData("tester", "new@example.com", 8)]             // USER_ALREADY_USED
    [InlineData("darnit99", "new@example.com", 4)]           // USER_PROFANITY
    [InlineData("newplayer", "tester@example.com", 32)]      // EMAIL_ALREADY_USED
    public void RegistrationErrors_SetTheFormsErrorBits(string name, string email, int bits)
    {
        using GameServerProcess server = new GameServerProcess();
        Start(server);
        // Reset so the equality below checks exactly the bits this one failed registration set: 8,
        // 4 or 32, each a single bit.
        RedCarpet.fillInErrors = 0;
        // Each case must fail, and the failure must leave the player logged out.
        Assert.False(Harness.Call((s, e) => Request.RegisterNewUser(name, "password1", email, s, e)));
        Assert.Equal(bits, RedCarpet.fillInErrors);
        Assert.False(Net.LoggedIn);
    }

    [Fact]
    public void RenameErrors_SetTheFormsErrorBits_AndCheckErrorReadsTheEnvelope()
    {
        using GameServerProcess server = new GameServerProcess();
        Start(server);
        LogIn();
        RedCarpet.fillInErrors = 0;
        // "another_name" is unused, yet the rename fails for tester, setting the USER_NOT_EXTERNAL
        // bit, 1024.
        Assert.False(Harness.Call((s, e) => Request.ChangeUsername(Player(Net.LoginId), "another_name", s, e)));
        Assert.Equal(1024, RedCarpet.fillInErrors);                // USER_NOT_EXTERNAL

        // An error envelope: a body typed mferror with errcode "101", a string, in props, which
        // CheckError turns into the number 101.
        Assert.Equal(101, Response.CheckError(Response.GetBody((Hashtable)JSON.JsonDecode(
            "{\"header\":{\"enc\":0},\"body\":{\"_t\":\"mferror\",\"props\":{\"errcode\":\"101\"}}}"))));
        Assert.Equal("AUTH_FAILED (101)", Response.GetErrorText(101));
        // A header with no body gives -1, and a body typed mferror without props gives -2, so the
        // two malformed cases stay apart from real error codes.
        Assert.Equal(-1, Response.CheckError(Response.GetBody((Hashtable)JSON.JsonDecode("{\"header\":{}}"))));
        Assert.Equal(-2, Response.CheckError(Response.GetBody((Hashtable)JSON.JsonDecode("{\"header\":{},\"body\":{\"_t\":\"mferror\"}}"))));
    }

    /// The token the login gave goes in every later request's header; without it the server
    /// refuses what acts for a user.
    [Fact]
    public void LoginToken_IsSentWithLaterRequests()
    {
        using GameServerProcess server = new GameServerProcess();
        Start(server);
        // Before any login no token goes with the request, so adding friend 3 for user 1 is
        // refused.
        Assert.False(Harness.Call((s, e) => Request.AddPlayerFriend(1, 3, s, e)));
        LogIn();
        // The token names the user: "u=1," shows tester is user 1, the id the friend calls here
        // use.
        Assert.StartsWith("u=1,", Request.SecurityToken);
        Assert.True(Harness.Call((s, e) => Request.AddPlayerFriend(1, 3, s, e)));
        // Clearing the stored token alone makes the next call fail; friend 3 stays added, which
        // ends with this test's server process.
        Request.SecurityToken = string.Empty;
        Assert.False(Harness.Call((s, e) => Request.RemovePlayerFriend(1, 3, s, e)));
    }

    /// Remember Me on a standalone build keeps the password ciphered in PlayerPrefs, and the next
    /// start deciphers it and logs in by itself.
    [Fact]
    public void SavedPassword_RoundTripsThroughPlayerPrefs()
    {
        using GameServerProcess server = new GameServerProcess();
        Start(server);
        Login.rememberMe = true;
        Login.username = "tester";
        Login.password = "secret1";
        // Remember Me is on and true is passed to GetLogin, unlike the false in LogIn.
        Request.GetLogin(Login.username, Login.password, true, Login.OnLoginSuccesful, Login.OnLoginFailure);
        Harness.Until(() => Net.LoggedIn, 10f, "the login");
        string nickname = PlayerPrefs.GetString("nickname"), saved = PlayerPrefs.GetString("password");
        Assert.Equal("tester", nickname);
        Assert.False(string.IsNullOrEmpty(saved));
        // The saved value must be non-empty yet must not contain the plain password.
        Assert.DoesNotContain("secret1", saved);

        // The second Start reuses the same server, empties Login.password and turns rememberMe
        // off, then writes the two saved values back before its wait, so Login.password equal to
        // "secret1" afterwards can only come from deciphering them.
        Start(server, () => { PlayerPrefs.SetString("nickname", nickname); PlayerPrefs.SetString("password", saved); });
        Harness.Until(() => Net.LoggedIn, 10f, "the login from the saved password");
        Assert.Equal("tester", Net.LoginName);
        Assert.Equal("secret1", Login.password);
    }
}
