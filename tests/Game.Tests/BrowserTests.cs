// Level browser, level card, comments, ratings, leaderboards, reports and profiles (issue 5: J9–J12,
// J15, J30–J36) against the server stand-in, with levels put there by the game's own upload.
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
    public void ListNewestLevelsPageByPage()
    {
        StartAs("tester", "secret1");
        MapInfo a = Upload("First", "1"), b = Upload("Second", "2"), c = Upload("Third", "3");
        // the filter's window ends at the current whole second
        long uploaded = DateUtils.CurrentTimestamp;
        Harness.Until(() => DateUtils.CurrentTimestamp > uploaded, 3f, "the next second");
        BaseLevelFilter newest = Filter(typeof(NewestSoloLevelsFilter));
        LevelFilters.CurrentFilter = newest;
        newest.FilterInfo.maxResults = 2;
        Assert.Equal(new[] { c.id, b.id }, List(newest));
        newest.FilterInfo.currentPage = 1;
        // the seed's level 10 is older than the three
        Assert.Equal(new[] { a.id, 10L }, List(newest));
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
    public void OpenLevelCard()
    {
        StartAs("tester", "secret1");
        MapInfo uploaded = Upload("Card Level", "a card");
        List<string> tags = new List<string>();
        Assert.True(Harness.Call((ok, err) => Request.SetLevelTags(uploaded, "jump", tags, ok, err)));
        LevelBrowser.CurrentMode = LevelBrowserMode.Solo;
        LevelBrowser.selectedMap = new MapInfo { id = uploaded.id };
        LevelBrowser.OnLevelClick();
        Harness.Until(() => LevelBrowser.selectedMap.name == "Card Level" && LevelBrowser.selectedMap.configInfo.canPlaySolo, 10f, "map info and config");
        MapInfo card = LevelBrowser.selectedMap;
        Assert.Equal("a card", card.description);
        Assert.Equal(Net.LoginId, card.designerId);
        List<string> cardTags = new List<string>();
        Assert.True(Harness.Call((ok, err) => Request.GetLevelTags(card, cardTags, ok, err)));
        Assert.Equal(new[] { "jump" }, cardTags);
        // the card's play state: no session yet
        List<MapSessionInfo> sessions = new List<MapSessionInfo>();
        bool? got = null;
        Request.GetMapSessionsBatch(new List<MapInfo> { card }, sessions, p => got = true, p => got = false);
        Harness.Until(() => got.HasValue, 10f, "sessions");
        Assert.True(got.Value);
        Assert.DoesNotContain(sessions, s => s.levelId == card.id && s.state == "WON");
    }

    [Fact]
    public void RateLevel()
    {
        StartAs("tester", "secret1");
        MapInfo map = Upload("Rated", "stars");
        Request.AddMapRating(map.id, new RatingInfo { id = map.id, starRating = 4, difficultyRating = 2 });
        RatingInfo read = new RatingInfo { id = map.id };
        Harness.Until(() =>
        {
            if (read.starRating == 0 || read.difficultyRating == 0) Request.GetMapRating(map.id, read);
            EngineHost.RunFrames(5);
            return read.starRating > 0 && read.difficultyRating > 0;
        }, 10f, "the rating");
        Assert.Equal(4f, read.starRating);
        Assert.Equal(2f, read.difficultyRating);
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

    [Fact]
    public void PostListAndDeleteComments()
    {
        StartAs("tester", "secret1");
        MapInfo map = Upload("Talked about", "comments");
        Assert.True(Harness.Call((ok, err) => Request.PostMapComment(map, "Nice \"jumps\"\nreally", ok, err)));
        Assert.True(Harness.Call((ok, err) => Request.PostMapComment(map, "second", ok, err)));
        List<MessageInfo> comments = new List<MessageInfo>();
        MessageFilterInfo filter = new MessageFilterInfo { maxResults = 10 };
        Assert.True(Harness.Call((ok, err) => Request.GetMapComments(map, comments, filter, ok, err)));
        // the server escapes quotes and line breaks; the request turns &quot; into an apostrophe
        Assert.Equal(new[] { "second", "Nice 'jumps'\nreally" }, comments.ConvertAll(m => m.message));
        Assert.All(comments, m => Assert.Equal(Net.LoginId, m.userId));
        Assert.True(Harness.Call((ok, err) => Request.DeleteMapComment(map, comments[0], ok, err)));
        Assert.True(Harness.Call((ok, err) => Request.GetMapComments(map, comments, filter, ok, err)));
        Assert.Equal(new[] { "Nice 'jumps'\nreally" }, comments.ConvertAll(m => m.message));
    }

    [Fact]
    public void PostReadAndResetLeaderboard()
    {
        StartAs("tester", "secret1");
        MapInfo map = Upload("Scored", "race");
        RecordInfo score = new RecordInfo { userId = Net.LoginId, score = 1500 };
        Assert.True(Harness.Call((ok, err) => Request.PostToMapLeaderBoard(score, map, ok, err)));
        Assert.True(map.configId > 0);
        List<RecordInfo> records = new List<RecordInfo>();
        Assert.True(Harness.Call((ok, err) => Request.GetMapLeaderBoard(map.configId, new LeaderboardFilterInfo { maxResults = 10 }, records, ok, err)));
        Assert.Equal(1500, Assert.Single(records).score);
        Assert.Equal(Net.LoginId, records[0].userId);
        Assert.True(Harness.Call((ok, err) => Request.DeleteMapLeaderBoard(map, ok, err)));
        records.Clear();
        Assert.True(Harness.Call((ok, err) => Request.GetMapLeaderBoard(map.configId, new LeaderboardFilterInfo { maxResults = 10 }, records, ok, err)));
        Assert.Empty(records);
    }

    [Fact]
    public void ReportLevelTwice()
    {
        StartAs("tester", "secret1");
        object[] failure = null;
        bool? first = null;
        Request.ReportMap(new MapInfo { id = 10 }, User.LocalPlayerInfo, () => first = true, p => { first = false; failure = p; });
        Harness.Until(() => first.HasValue, 10f, "first report");
        Assert.True(first.Value);
        bool? second = null;
        Request.ReportMap(new MapInfo { id = 10 }, User.LocalPlayerInfo, () => second = true, p => { second = false; failure = p; });
        Harness.Until(() => second.HasValue, 10f, "second report");
        Assert.False(second.Value);
        // LevelBrowser.OnReportMapFailed reads 53 as "already reported"
        Assert.Equal(53, (int)failure[0]);
    }

    [Fact]
    public void DeleteLevel()
    {
        StartAs("tester", "secret1");
        MapInfo gone = Upload("Gone", "soon"), kept = Upload("Kept", "stays");
        Assert.True(Harness.Call((ok, err) => Request.DeleteMap(gone, ok, err)));
        Assert.Equal(new[] { kept.id }, List(Filter(typeof(MySoloLevelsFilter))));
    }

    [Fact]
    public void OpenProfileAndBefriend()
    {
        StartAs("tester", "secret1");
        Upload("Tester's", "one level");
        // the start creates and updates the player's profile after the login; the avatar goes on it
        Harness.Until(() => Game.profileUpdated, 10f, "own profile");
        Texture2D picture = new Texture2D(2, 2);
        Assert.True(Harness.Call((ok, err) => Request.UploadAvatarImage(Net.LoginId, picture, ok, err)), "avatar upload");
        long tester = Net.LoginId;
        Harness.Until(() => User.LocalProfile.avatarAssetId > 0 && Coroutiner.RunningCount == 0, 10f, "avatar on the profile");

        Assert.True(Harness.Call((ok, err) => Request.GetLogin("portal_user", "portal1", false, ok, err)), "login");
        PlayerProfile.Show(tester);
        PlayerInfo shown = User.GetInfo(tester);
        Harness.Until(() => shown.name == "tester" && shown.totalLevelsOwned == 1, 10f, "profile stats");
        AvatarInfo avatar = User.GetAvatar(tester);
        Harness.Until(() => avatar.image != null, 10f, "avatar");
        Assert.Equal(2, avatar.image.width);

        Assert.True(Harness.Call((ok, err) => Request.AddPlayerFriend(Net.LoginId, tester, ok, err)), "add friend");
        User.RefreshLocalFriends();
        Harness.Until(() => User.GetFriends(Net.LoginId).Contains(tester), 10f, "friend listed");
        Assert.True(Harness.Call((ok, err) => Request.RemovePlayerFriend(Net.LoginId, tester, ok, err)), "remove friend");
        User.RefreshLocalFriends();
        EngineHost.RunFrames(30);
        Assert.DoesNotContain(tester, User.GetFriends(Net.LoginId));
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
