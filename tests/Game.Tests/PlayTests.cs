// Playing a level (issue 8, jobs J13–J15): the Ingame screen, the character, the rules' end
// evaluation and what goes to the server at the end of a solo level.
using System;
using UnityEngine;
using Xunit;

public class PlayTests
{
    // The player art is not shipped yet: a minimal prefab carrying the game's own component is
    // registered the way the game registers built ones (AtmoResources.AddRuntimePrefab), and left
    // active as the engine stand-in leaves a bundle's main object, so its copies are active.
    static void RegisterPrefabs()
    {
        if (AtmoResources.Get("player") != null) return;
        GameObject player = new GameObject("player");
        player.AddComponent<NetPlayer>();
        AtmoResources.AddRuntimePrefab(player);
        player.active = true;
    }

    static void LogIn(string user, string password)
    {
        Assert.True(Harness.Call((ok, err) => Request.GetLogin(user, password, false, ok, err)), "login");
        global::Login.OnLoginSuccesful();
        Harness.Until(() => User.LocalPlayerInfo != null && User.LocalPlayerInfo.id == Net.LoginId, 20f, "the player info");
        // the login goes on to the red carpet check and back to the level browser
        EngineHost.RunUntil(() => false, 1f);
        Harness.Until(() => LevelBrowser.IsActive, 20f, "the level browser");
    }

    static MapInfo PlayLevel10(GameServerProcess server)
    {
        return PlayLevel(server, 10);
    }

    /// Logged in as tester, the level picked in the browser and played (Play Now!): the Ingame
    /// screen with the local player created and the rules in play.
    static MapInfo PlayLevel(GameServerProcess server, long id)
    {
        Harness.StartGame(server);
        // the test host's command line lacks the launcher's "standalone": Game's random check of such
        // a start (see StartTests) is put off past the test, so its error 1024 cannot cover the play
        typeof(Game).GetField("lastQuitTime", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).SetValue(null, float.MaxValue);
        RegisterPrefabs();
        LogIn("tester", "secret1");
        MapInfo map = new MapInfo();
        Assert.True(Harness.Call((ok, err) => Request.GetMap(id, map, ok, err)), "the level");
        MapSessionInfo session = GetSession(map);
        // the browser's background level loads first; a load while it is busy is refused
        Harness.Until(() => !Map.IsBusyWithoutRPC, 10f, "the background level");
        LevelBrowser.PlayLevel(map, session);
        Harness.Until(() => Ingame.IsActive, 10f, "the Ingame screen");
        // the map data loads once the ingame art (asset list, skybox, music, the map items) is loaded
        Harness.Until(() => Map.IsReady, 10f, "the level");
        Assert.True(NetPlayer.CreateMe(), "the local player");
        Assert.Equal(GameState.Playing, Rulebook.GameState);
        Assert.Equal(GameMode.Solo, Rulebook.GameMode);
        return map;
    }

    // A key held down: pressed again for every frame.
    static bool Hold(KeyCode key)
    {
        EngineHost.PressKey(key);
        return true;
    }

    static MapSessionInfo GetSession(MapInfo map)
    {
        MapSessionInfo session = new MapSessionInfo();
        bool? got = null;
        Request.GetMapSession(User.LocalPlayerInfo, map, session, a => got = true, a => got = false);
        Harness.Until(() => got.HasValue, 20f, "the map session");
        Assert.True(got.Value, "the map session");
        return session;
    }

    [Fact]
    public void SoloLevel_FinishReached_EndsWonAndSendsSessionAndScore()
    {
        using (GameServerProcess server = new GameServerProcess())
        {
            // level 11: a start flag, a 150-point coin and a finish flag on a row of floor tiles
            MapInfo map = PlayLevel(server, 11);
            NetPlayer me = NetPlayer.Me;
            Harness.Until(() => me.Lives == Rulebook.InitialLives, 5f, "the lives");

            // the character spawns half a cell above the start flag (within the spawn's 0.2 scatter)
            Harness.Until(() => me.LastSpawn != null, 10f, "the character");
            GameObject character = me.LastSpawn;
            Vector3 start = MapItem.FindInParents(((FlagStart)Map.GetComponentInItems(typeof(FlagStart))).gameObject).transform.position;
            Vector3 spawned = character.transform.position - (start + Vector3.up * Map.CellSize * 0.5f);
            Assert.True(new Vector3(spawned.x, 0f, spawned.z).magnitude <= 0.21f && Mathf.Abs(spawned.y) < 0.5f, "spawned at the start flag: " + spawned);

            // standing on the floor, the move key (D: to the right of the camera, the row's way)
            // takes the character through the coin to the finish flag
            CharacterBehaviour body = character.GetComponent<CharacterBehaviour>();
            Harness.Until(() => !LoadingScreen.IsShown && Cursor.Lock && body.IsOnFloor, 10f, "the character standing");
            Harness.Until(() => Hold(KeyCode.D) && me.Score == 150, 10f, "the coin's points");
            Assert.True(((Collectable)Map.GetComponentInItems(typeof(Collectable))).collected);
            Harness.Until(() => Hold(KeyCode.D) && me.FoundFinishFlag, 10f, "the finish flag");
            Harness.Until(() => Rulebook.GameState == GameState.Ended, 5f, "the end evaluation");
            Assert.True(Rulebook.Won);
            int finalScore = Rulebook.ComputeFinalScore(me);
            Assert.Equal(Rulebook.InitialLives * Rulebook.MultiplierLivesLeft + Mathf.RoundToInt(150 * Rulebook.MultiplierScore)
                + Mathf.CeilToInt(Rulebook.RemainingTime) * Rulebook.MultiplierTimeLeft, finalScore);
            Harness.Until(() => Ingame.showGameEnd, 5f, "the end of the game");

            // the server has the session won and the score on the level's leaderboard
            Harness.Until(() => GetSession(map).state == "WON", 10f, "the session won");
            Harness.Until(() => map.configId > 0 || Map.currentMap.configId > 0, 10f, "the level's game config");
            long cid = Math.Max(map.configId, Map.currentMap.configId);
            // the end screen fetches the leaderboard itself once the score is posted; the test reads after it
            Harness.Until(() => Leaderboard.LastFetchedConfigId == cid, 10f, "the end screen's leaderboard");
            System.Collections.Generic.List<RecordInfo> records = new System.Collections.Generic.List<RecordInfo>();
            Harness.Until(() =>
            {
                records.Clear();
                Harness.Call((ok, err) => Request.GetMapLeaderBoard(cid, new LeaderboardFilterInfo { maxResults = 10 }, records, ok, err));
                return records.Exists(r => r.userId == Net.LoginId);
            }, 10f, "the score on the leaderboard");
            Assert.Equal(finalScore, records.Find(r => r.userId == Net.LoginId).score);
        }
    }

    [Fact]
    public void SoloLevel_OutOfTime_EndsLostAndSendsSession()
    {
        using (GameServerProcess server = new GameServerProcess())
        {
            MapInfo map = PlayLevel10(server);
            Rulebook.vTimer = MapTime.WorldTime;   // the time limit is reached
            Rulebook.SoloGameEndEvaluation();

            Assert.Equal(GameState.Ended, Rulebook.GameState);
            Assert.False(Rulebook.Won);
            Assert.True(Rulebook.Lost);
            Harness.Until(() => GetSession(map).state == "LOST", 10f, "the session lost");
        }
    }

    [Fact]
    public void TimedPowerUps_RunOut()
    {
        Harness.StartGame(null, false);
        GameObject character = new GameObject("character");
        character.AddComponent<Gravitable>();
        CharacterBehaviour cb = character.AddComponent<CharacterBehaviour>();
        EngineHost.RunFrames(2);
        float baseRun = cb.RunSpeed, baseJump = cb.JumpSpeed;

        cb.EnableRunTimed(2f, 0.3f);
        cb.EnableJumpTimed(3f, 0.3f);
        cb.EnableStickyTimed(0.3f);
        Assert.Equal(baseRun + 2f, cb.RunSpeed);
        Assert.Equal(baseJump + 3f, cb.JumpSpeed);
        Assert.True(cb.RunTimeLeft > 0f && cb.StickyTimeLeft > 0f);
        Assert.True(character.GetComponent<Gravitable>().sticky);

        Harness.Until(() => cb.RunTimeLeft == 0f && cb.JumpTimeLeft == 0f && cb.StickyTimeLeft == 0f, 5f, "the power-ups to run out");
        EngineHost.RunFrames(2);
        Assert.Equal(baseRun, cb.RunSpeed);
        Assert.Equal(baseJump, cb.JumpSpeed);
        Assert.False(character.GetComponent<Gravitable>().sticky);
    }

    [Fact]
    public void EndEvaluation_FinishAtTheDeadline_StillWins_ScoreWithoutTime()
    {
        using (GameServerProcess server = new GameServerProcess())
        {
            PlayLevel10(server);
            NetPlayer me = NetPlayer.Me;
            Harness.Until(() => me.Lives == Rulebook.InitialLives, 5f, "the lives");
            Rulebook.vTimer = MapTime.WorldTime;   // the time limit is reached on this frame
            me.FoundFinishFlag = true;
            Rulebook.SoloGameEndEvaluation();
            Assert.Equal(GameState.Ended, Rulebook.GameState);
            Assert.True(Rulebook.Won);
            // no time left: the final score is the lives and the points only
            Assert.Equal(me.Lives * Rulebook.MultiplierLivesLeft, Rulebook.ComputeFinalScore(me));
        }
    }

    [Fact]
    public void Damage_ThroughHitableBase_TakesHitpointsKillsOnceAndIgnoresTheDead()
    {
        Harness.StartGame(null, false);
        GameObject target = new GameObject("target");
        Hitable hitable = target.AddComponent<Hitable>();
        hitable.startHitpoints = 10f;
        hitable.damagedParticles = "none";
        EngineHost.RunFrames(2);

        HitResultInfo hit = hitable.Hit(new HitSourceInfo { damage = 4f, data = "test", position = Vector3.forward });
        Assert.Equal(4f, hit.damage);
        Assert.False(hit.killed);
        Assert.Equal(6f, hitable.Hitpoints);

        hit = hitable.Hit(new HitSourceInfo { damage = -1f, data = "test", position = Vector3.forward });   // -1 kills outright
        Assert.Equal(6f, hit.damage);
        Assert.True(hit.killed);
        Assert.False(hitable.Alive);

        hit = hitable.Hit(new HitSourceInfo { damage = 5f, data = "test", position = Vector3.forward });
        Assert.Equal(0f, hit.damage);
        Assert.False(hit.killed);
    }

    [Fact]
    public void DevQuickPlay_MapBuiltIntoTheClient_StartsTheLevel()
    {
        // a developers' build (--dev-build) with dev mode on, without the live login and offline: the main menu
        Harness.StartGame(null, false);
        RegisterPrefabs();
        ((BuildFlags)UnityEngine.Object.FindObjectOfType(typeof(BuildFlags))).disableDevMode = false;
        Game.DevMode = true;
        Harness.Until(() => !Harness.Screen("Now Loading") && Harness.Screen("QUICK PLAY"), 20f, "the main menu");
        EngineHost.Click("QUICK PLAY");
        Harness.Until(() => Harness.Screen("HardcodedMap"), 10f, "the quick play popup");
        EngineHost.Click("HardcodedMap");
        Harness.Until(() => Ingame.IsActive, 10f, "the Ingame screen");
        EngineHost.RunUntil(() => Map.IsReady || MapSerializer.Status == "WaitingIngameRes", 10f);
        if (!Map.IsReady) Map.Restore();
        Assert.True(Map.IsReady, "the map loaded");
        Assert.True(NetPlayer.CreateMe(), "the local player");
        Assert.Equal(GameMode.Solo, Rulebook.GameMode);
        Assert.Equal(GameState.Playing, Rulebook.GameState);
    }

    [Fact]
    public void SoloLevelWon_PlayersRating_GoesToTheServerAndTheEndScreenRowsShowIt()
    {
        using (GameServerProcess server = new GameServerProcess())
        {
            MapInfo map = PlayLevel10(server);
            // what the rows send for the fourth star (GREAT) and the second box (Beginner)
            Request.AddMapRating(map.id, new RatingInfo { starRating = 80, difficultyRating = 40 });
            RatingInfo rating = null;
            Harness.Until(() =>
            {
                rating = new RatingInfo { id = map.id };
                Harness.Call((ok, err) => Request.GetMapUserRating(Net.LoginId, map.id, rating, ok, err));
                return rating.starRating == 80 && rating.difficultyRating == 40;
            }, 10f, "the rating on the server");

            // at the end of the level the end screen reads the player's rating into its rows
            NetPlayer.Me.FoundFinishFlag = true;
            Rulebook.SoloGameEndEvaluation();
            Assert.True(Rulebook.Won);
            Harness.Until(() => Ingame.showGameEnd, 5f, "the end of the game");
            GameObject ingame = Scene.Root.transform.Find("Ingame").gameObject;
            Harness.Until(() => ingame.GetComponentInChildren<StarRating>().CurrentRate == 3
                && ingame.GetComponentInChildren<DifficultyRating>().CurrentRate == 1, 10f, "the rows showing the rating");
        }
    }
}
