// Level browser, level card, comments, ratings, leaderboards, reports and profiles against the server
// stand-in, with levels put there by the game's own upload; the card's jobs through its own clicks.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Xunit;

public class BrowserTests : IDisposable
{
    readonly GameServerProcess server = new GameServerProcess();

    public void Dispose()
    {
        // Requests still running when the scene goes would keep their names taken in Coroutiner's
        // static table for later tests: let them finish first.
        EngineHost.RunUntil(() => false, 0.5f);
        EngineHost.RunUntil(() => Coroutiner.RunningCount == 0, 5f);
        server.Dispose();
    }

    /// Starts the scene and logs in as the login dialog does: the guest start settles in the level
    /// browser, then Request.GetLogin and Login.OnLoginSuccesful, whose logged-in start (context,
    /// player, profile, session, red carpet) settles before the test's own requests, so that the
    /// game's newest exclusive request does not replace the test's.
    void StartAs(string user, string password)
    {
        Harness.StartGame(server);
        Harness.Until(() => Request.gameContextRequested && !Login.InitializeEnvironmentRoutineRunning
            && LevelBrowser.IsActive && LevelBrowser.updateNumberOfThumbnailsInvoked, 10f, "the guest start");
        Assert.True(Harness.Call((ok, err) => Request.GetLogin(user, password, false, ok, err)), "login");
        Login.OnLoginSuccesful();
        Harness.Until(() => Game.profileUpdated && !Login.InitializeEnvironmentRoutineRunning, 10f, "the logged-in start");
        Assert.Equal(Net.LoginId, User.LocalPlayerInfo.id);
    }

    /// Publishes the scene's (empty) map as a new solo level as Map.Upload does: UploadMapRequest,
    /// then the level config (Map.Upload itself waits while the start's background level loads).
    MapInfo Upload(string name, string description)
    {
        MapInfo map = new MapInfo(name);
        map.description = description;
        map.designerId = Net.LoginId;
        map.ImageOverview = new Texture2D(4, 4);
        map.configInfo.canPlaySolo = true;
        map.configInfo.xpReward = 0;
        System.IO.Stream data = MapSerializer.Serialize(new System.IO.MemoryStream(), Map.GameObject, true, true);
        Assert.True(Harness.Call((ok, err) => Request.UploadMap(map, data, ok, err)), "upload");
        Assert.True(Harness.Call((ok, err) => Request.UpdateMapConfig(map, ok, err)), "level config");
        return map;
    }

    [Fact]
    public void SearchLevelsByText()
    {
        StartAs("tester", "secret1");
        MapInfo mine = Upload("Lava Castle", "hot jumps");
        Upload("Ice Cave", "cold");
        LevelBrowser.CurrentMode = LevelBrowserMode.Solo;
        LevelFilters.SetSearchFilter("Castle");
        SearchInTheBrowser();
        Assert.False(Harness.Screen("Ice Cave"));
        Assert.Equal(new[] { mine.id }, ListedIds());
    }

    /// The live level browser lists with the filter set, as its Search button does after setting it
    /// (a click could land on the modal welcome or error 1024 popups), and shows what it found.
    static void SearchInTheBrowser()
    {
        LevelBrowser.StartListing();
        Harness.Until(() => Harness.Screen("Lava Castle"), 10f, "the browser's listing");
    }

    /// The levels the browser holds, without the empty cells that fill its grid.
    static List<long> ListedIds()
    {
        List<MapInfo> maps = (List<MapInfo>)typeof(LevelBrowser).GetField("maps", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        return maps.FindAll(m => m.id > 0).ConvertAll(m => m.id);
    }

    /// Lists with the browser's current filter as LevelBrowser.StartListing does.
    List<long> List(BaseLevelFilter filter)
    {
        if (LevelFilters.CurrentFilter != filter) LevelFilters.CurrentFilter = filter;
        List<MapInfo> found = new List<MapInfo>();
        Assert.True(Harness.Call((ok, err) => LevelFilters.List(found, ok, err)), "listing");
        return found.ConvertAll(m => m.id);
    }

    static BaseLevelFilter Filter(Type type)
    {
        LevelBrowser.CurrentMode = LevelBrowserMode.Solo;
        BaseLevelFilter filter = LevelFilters.GetLevelFilterByType(type);
        filter.FilterInfo.currentPage = 0;
        return filter;
    }

    [Fact]
    public void SearchLevelsByTag()
    {
        StartAs("tester", "secret1");
        MapInfo tagged = Upload("Lava Castle", "hot jumps");
        Upload("Ice Cave", "cold");
        List<string> tags = new List<string>();
        Assert.True(Harness.Call((ok, err) => Request.SetLevelTags(tagged, "lava, castle", tags, ok, err)));
        LevelBrowser.CurrentMode = LevelBrowserMode.Solo;
        LevelFilters.SetTagFilter("tag:lava");
        SearchInTheBrowser();
        Assert.False(Harness.Screen("Ice Cave"));
        Assert.Equal(new[] { tagged.id }, ListedIds());
    }

    [Fact]
    public void ListLevelsByDesigner()
    {
        StartAs("tester", "secret1");
        MapInfo mine = Upload("Mine", "by tester");
        LevelBrowser.CurrentMode = LevelBrowserMode.Solo;
        LevelFilters.SetDesignFilter("designer:Tutorial");
        Assert.Equal(new[] { 10L }, List(LevelFilters.CurrentFilter));
        LevelFilters.SetDesignFilter("designer:tester");
        Assert.Equal(new[] { mine.id }, List(LevelFilters.CurrentFilter));
    }

    [Fact]
    public void ListMyLevels()
    {
        StartAs("tester", "secret1");
        MapInfo mine = Upload("Mine", "by tester");
        Assert.Equal(new[] { mine.id }, List(Filter(typeof(MySoloLevelsFilter))));
    }

    [Fact]
    public void ListTutorialLevels()
    {
        StartAs("tester", "secret1");
        Upload("Mine", "by tester");
        Assert.True(Harness.Call((ok, err) => Request.GetGameContext(ok, err)), "context");
        Assert.Equal(new[] { 10L }, List(Filter(typeof(TutorialsFilter))));
    }

    [Fact]
    public void UnverifiedPlayerCannotRate()
    {
        StartAs("tester", "secret1");
        MapInfo map = Upload("Rated", "stars");
        Assert.True(Harness.Call((ok, err) => Request.GetLogin("portal_user", "portal1", false, ok, err)), "login");
        User.ForceRequestLocalPlayer();
        Harness.Until(() => !User.isUpdatingLocalPlayerInfo && User.LocalPlayerInfo.name == "portal_user", 10f, "local player");
        Request.AddMapRating(map.id, new RatingInfo { id = map.id, starRating = 5, difficultyRating = 5 });
        EngineHost.RunFrames(30);
        RatingInfo read = new RatingInfo { id = map.id, starRating = -1 };
        Request.GetMapRating(map.id, read);
        Harness.Until(() => read.starRating >= 0, 10f, "the rating");
        Assert.Equal(0f, read.starRating);
    }

    // The card's jobs as a user does them: the Player program (with the launcher's argument, see
    // StartTests) logged in through the welcome dialog, the browser's search field and Search button,
    // a click on the first card (the grid's top-left cell on the 900x600 screen), then the card's tabs
    // down its left side and its buttons.
    const string CommentsTab = "clickat:150,240", LeaderboardsTab = "clickat:150,289", ConfigurationTab = "clickat:150,338";

    List<StartTests.Shown> RunPlayer(string search, string designer, params string[] steps)
    {
        List<string> script = new List<string> { "wait:LOG IN", "wait:!Now Loading", "click:LOG IN", "wait:Remember Me",
            "type:Username=tester", "type:Password=secret1", "click:LOGIN", "wait:LOGOUT", "wait:!Now Loading",
            "type:" + search, "click:Search", "wait:" + designer };
        script.AddRange(steps);
        // a key held down is pressed on consecutive frames
        string[] numbered = new string[script.Count];
        for (int i = 0, frame = 1; i < script.Count; frame += script[i].StartsWith("key:") ? 1 : 3, i++) numbered[i] = frame + ":" + script[i];
        return StartTests.Run(server.ServiceURL, server.AssetsURL, "--relay 127.0.0.1:" + server.RelayPort, StartTests.NewData(), 700, numbered);
    }

    /// Opens the first card found, then the steps.
    static string[] Card(params string[] steps)
    {
        List<string> script = new List<string> { "clickat:75,60", "wait: Plays" };
        script.AddRange(steps);
        return script.ToArray();
    }

    static void Shows(List<StartTests.Shown> shown, params string[] texts)
    {
        Assert.True(StartTests.First(shown, 0, texts) >= 0, "shown: " + string.Join(", ", texts));
    }

    [Fact]
    public void CardOpensOnAClickAndItsPlayPlaysTheLevel()
    {
        List<StartTests.Shown> shown = RunPlayer("Coin Run", "portal_user", Card("click:Play Now!", "wait:FIND THE FINISH FLAG"));
        Shows(shown, "Take the coin and reach the finish.", "Play Now!");
        Shows(shown, "FIND THE FINISH FLAG");
    }

    [Fact]
    public void CardShowsTheEndScreensRatingsOnItsScale()
    {
        // the seed's "Well Rated": star entries 80 and 100, difficulty 60 and 20 from two end screens
        Shows(RunPlayer("Well Rated", "portal_user", Card("wait:5 stars")), "5 stars", DifficultyRating.DIFFICULTY_LABELS[1], "One floor tile.");
    }

    [Fact]
    public void CardCommentsComeBackNewestFirst()
    {
        // an empty comment leaves SEND off; the text area comes after the comments' page counter
        List<StartTests.Shown> shown = RunPlayer("Coin Run", "portal_user", Card(CommentsTab, "wait:Be the first to comment!",
            "click:POST A COMMENT", "wait:0/500", "click:SEND", "type:1/1=first one", "click:SEND", "wait:DELETE",
            "click:POST A COMMENT", "wait:0/500", "type:1/1=second one", "click:SEND", "wait:second one"));
        StartTests.Shown last = shown[shown.Count - 1];
        Assert.True(Array.IndexOf(last.Texts, "second one") < Array.IndexOf(last.Texts, "first one"), "newest first");
        Assert.Equal(2, Array.FindAll(last.Texts, t => t == "DELETE").Length);
    }

    [Fact]
    public void OwnersCardShowsTheLeaderboardResetsItAndDeletesTheLevel()
    {
        StartAs("tester", "secret1");
        MapInfo map = Upload("Raced", "a race");
        Assert.True(Harness.Call((ok, err) => Request.PostToMapLeaderBoard(new RecordInfo { userId = Net.LoginId, score = 1500 }, map, ok, err)));
        List<StartTests.Shown> shown = RunPlayer("Raced", "tester", Card(LeaderboardsTab, "wait:1500", ConfigurationTab, "wait:DELETE",
            "click:RESET", "wait:Would you like to reset", "click:RESET", "wait:have been reseted", "click:OK", "wait:!have been reseted",
            LeaderboardsTab, "wait:!1500", ConfigurationTab, "wait:DELETE",
            "click:DELETE", "wait:will be deleted", "click:OK", "wait:Level deleted. Thank you!"));
        Shows(shown, "Level deleted. Thank you!");
        Assert.DoesNotContain(map.id, List(Filter(typeof(MySoloLevelsFilter))));
    }

    // The leaderboard's next and last page buttons, pressed before its first page has arrived (no
    // page count yet), stay on the first page.
    [Fact]
    public void LeaderboardPagesBeforeTheFirstPageArrivesStayOnIt()
    {
        StartAs("tester", "secret1");
        MapInfo map = Upload("Raced", "a race");
        Assert.True(Harness.Call((ok, err) => Request.PostToMapLeaderBoard(new RecordInfo { userId = Net.LoginId, score = 1500 }, map, ok, err)));
        Leaderboard.Get(map.configId);
        Leaderboard.ChangePage(PageCommand.Next);
        Leaderboard.ChangePage(PageCommand.Last);
        Assert.Equal(0, Leaderboard.CurrentPage);
    }

    // A level's config is saved by its designer only: another player's save is refused.
    [Fact]
    public void AnothersLevelConfigIsRefused()
    {
        StartAs("tester", "secret1");
        MapInfo coinRun = new MapInfo("Coin Run");
        coinRun.id = 11;
        Assert.False(Harness.Call((ok, err) => Request.UpdateMapConfig(coinRun, ok, err)));
    }

    [Fact]
    public void AnothersCardTagsAndReportsOnlyOnce()
    {
        List<StartTests.Shown> shown = RunPlayer("Coin Run", "portal_user", Card(ConfigurationTab, "wait:ADD TAGS",
            "type:Tags=jump, run", "click:ADD TAGS", "wait:jump",
            "click:REPORT", "wait:You are about to report", "click:REPORT", "wait:Level reported. Thank you!", "click:OK",
            "wait:!Thank you", "click:REPORT", "wait:You are about to report", "click:REPORT", "wait:already been reported", "click:OK"));
        int config = StartTests.First(shown, 0, "ADD TAGS", "REPORT");
        Assert.True(config > 0, "the Configuration tab");
        Assert.Equal(-1, StartTests.First(shown, config, "ADD TAGS", "DELETE"));
        Shows(shown, "coins", "jump", "run");
        Shows(shown, "Level reported. Thank you!");
        Shows(shown, "This level has already been reported!");
    }

    [Fact]
    public void CardsDesignerLinkOpensTheProfileToBefriend()
    {
        StartAs("tester", "secret1");
        // the designer's name below the card's avatar
        // the designer is not logged in: the profile reads Offline
        Shows(RunPlayer("Coin Run", "portal_user", Card("clickat:293,427", "wait:ADD FRIEND", "click:ADD FRIEND", "wait:!ADD FRIEND")), "Offline");
        User.RefreshLocalFriends();
        Harness.Until(() => User.GetFriends(Net.LoginId).Contains(3), 10f, "portal_user befriended");
    }

    [Fact]
    public void BrowserPagesThroughMoreLevelsThanAPageHolds()
    {
        // the seed's 21 levels by portal_user; a page holds 4 rows of 5 cards; the bottom bar's next-page arrow
        List<StartTests.Shown> shown = RunPlayer("designer:portal_user", "Practice 20", "clickat:513,496", "wait:2/2");
        Shows(shown, "Coin Run", "Practice 20", "1/2");
        Shows(shown, "Well Rated", "2/2");
    }

    [Fact]
    public void OwnersOldLevelConvertsFromMyOldLevels()
    {
        // tester's one level, the seed's "Old Times" of map version 1, is in no search but in the filter
        // drop-down's (its arrow at the search field's right end) "My Old Levels"; its card's CONVERT (45x45), OK.
        // Then, in the same run, the converted level from "My Levels": its card's Play Now!, D held to the finish.
        List<string> steps = new List<string> { "clickat:252,13", "wait:My Old Levels",
            "click:My Old Levels", "wait:Old Times", "clickat:75,60", "wait: Plays", "clickat:381,422", "wait:Old levels needs",
            "click:OK", "wait:successfully converted", "click:OK", "wait:No results found", "clickat:252,13", "wait:My Levels",
            "click:My Levels", "wait:Old Times", "clickat:75,60", "wait: Plays", "click:Play Now!", "wait:LIVES", "wait:!Now Loading" };
        for (int i = 0; i < 300; i++) steps.Add("key:D");
        steps.Add("wait:LEVEL COMPLETE");
        List<StartTests.Shown> shown = RunPlayer("designer:tester", "No results found", steps.ToArray());
        Shows(shown, "The level has been successfully converted. Thanks for your patience.");
        Shows(shown, "LEVEL COMPLETE!", "Old Times by tester", "3 x 1000");
        StartAs("tester", "secret1");
        MapInfo converted = new MapInfo();
        Assert.True(Harness.Call((ok, err) => Request.GetMap(41, converted, ok, err)));
        Assert.Equal(Map.currentVersion, converted.version);
    }

    bool CanEdit(MapInfo map)
    {
        bool? result = null;
        Map.TestEditMode(map, (m, r) => result = r);
        Harness.Until(() => result.HasValue, 10f, "the edit test");
        return result.Value;
    }

    [Fact]
    public void EditPermissionFollowsTheLevelsEditMode()
    {
        StartAs("tester", "secret1");
        Assert.True(Harness.Call((ok, err) => Request.GetLogin("portal_user", "portal1", false, ok, err)), "login");
        long portal = Net.LoginId;
        Assert.True(CanEdit(new MapInfo { id = 1, designerId = portal, editMode = MapEditMode.JustMe }), "owner");
        Assert.True(Harness.Call((ok, err) => Request.AddPlayerFriend(portal, 1, ok, err)), "befriend tester");
        Assert.True(Harness.Call((ok, err) => Request.GetLogin("tester", "secret1", false, ok, err)), "login");
        Assert.False(CanEdit(new MapInfo { id = 1, designerId = portal, editMode = MapEditMode.JustMe }), "just the owner");
        Assert.True(CanEdit(new MapInfo { id = 1, designerId = portal, editMode = MapEditMode.Everyone }), "everyone");
        Assert.True(CanEdit(new MapInfo { id = 1, designerId = portal, editMode = MapEditMode.FriendsOnly }), "a friend of the designer");
        Assert.False(CanEdit(new MapInfo { id = 1, designerId = 4, editMode = MapEditMode.FriendsOnly }), "not a friend of the designer");
    }
}

/// The rules under the browser that need no server: the Lucene queries and the play-state cache.
public class BrowserRuleTests
{

    [Theory]
    [InlineData(typeof(MySoloLevelsFilter), "ownerId:7")]
    [InlineData(typeof(LOTDsFilter), "xis.lotd:1")]
    [InlineData(typeof(XPFilter), "((is.lotd:true) OR xp.level:true)")]
    [InlineData(typeof(StringSearchFilter), "(name:lava OR description:lava OR author:lava)")]
    [InlineData(typeof(DesignerFilter), "(author:bob)")]
    [InlineData(typeof(TopRatedLevelsFilter), "(rating:4 OR rating:5) AND -playedBy:7")]
    public void FilterBuildsItsLuceneQuery(Type type, string expected)
    {
        Net.LoginId = 7;
        BaseLevelFilter filter = (BaseLevelFilter)(type == typeof(StringSearchFilter)
            ? new StringSearchFilter(LevelBrowserMode.Solo) : System.Activator.CreateInstance(type));
        filter.FilterInfo.searchString = type == typeof(DesignerFilter) ? "designer:bob" : "lava";
        filter.Apply();
        // a second Apply starts from a cleared query
        filter.Apply();
        Assert.Equal(expected, filter.QueryBuilder.Query);
    }

    [Fact]
    public void QueryJoinsSubqueriesRangesAndValueLists()
    {
        LuceneQueryBuilder query = new LuceneQueryBuilder();
        LuceneQueryBuilder sub = new LuceneQueryBuilder();
        sub.AddEquals("a", 1);
        query.AddSubQuery(sub);
        query.AddRangeEquals("ct", 10, 20);
        query.AddMultipleInclusiveEquals("tag", new List<object> { "x", "y" });
        query.AddFuzzyEquals("name", "bob");
        Assert.Equal("(a:1) AND ct:[10 TO 20] AND tag:(+x +y ) AND name:bob~", query.Query);
        query.Clear();
        Assert.Equal(string.Empty, query.Query);
        Assert.Equal("AND", query.JoinType);
    }

    [Fact]
    public void MapCacheKeepsTheBestPlayState()
    {
        MapCache.Clear();
        MapCache.UpdateMapState(new MapSessionInfo(0, 5, 1, "LOST"));
        MapCache.UpdateMapState(new MapSessionInfo(41, 5, 1, "ABANDONED"));
        Assert.Equal("LOST", MapCache.GetMapState(5));
        Assert.Equal(41, MapCache.GetMapSessionId(5));
        MapCache.UpdateMapState(new MapSessionInfo(42, 5, 1, "WON"));
        MapCache.UpdateMapState(new MapSessionInfo(43, 5, 1, "LOST"));
        // a later LOST is kept beside WON, but the state shown stays WON
        Assert.Equal("WON", MapCache.GetMapState(5));
        Assert.Equal(41, MapCache.GetMapSessionId(5));
        Assert.Equal("NULL", MapCache.GetMapState(6));
        Assert.False(MapCache.IsCached(6));
    }
}
