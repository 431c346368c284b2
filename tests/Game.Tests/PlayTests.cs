// Playing a level: the Ingame screen, the character, the rules' end
// evaluation and what goes to the server at the end of a solo level.
using System;
using System.Collections.Generic;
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

    // Finding, playing and ending a level as the user plays, in the Player with the launcher's
    // argument: tester logs in, finds level 11 (a start flag, a 150-point coin and a finish flag on a
    // row of floor tiles), never played, opens its card, Play Now!, and holds D (to the right of the
    // camera, the row's way) through the coin to the finish flag. Then the end screen's PICK ANOTHER
    // LEVEL: BACK returns to the end screen; a card of its row plays that level.
    [Fact]
    public void SoloLevel_FinishReached_EndsWonAndSendsSessionAndScore()
    {
        using (GameServerProcess server = new GameServerProcess())
        {
            List<string> script = new List<string> { "1:wait:LOG IN", "2:wait:!Now Loading", "3:click:LOG IN", "4:wait:Remember Me",
                "5:type:Username=tester", "6:type:Password=secret1", "7:click:LOGIN", "8:wait:LOGOUT", "9:wait:!Now Loading",
                "10:type:Coin Run", "11:click:Search", "12:wait:portal_user", "13:clickat:75,60", "14:wait: Plays", "15:click:Play Now!",
                "16:wait:LIVES", "17:wait:!Now Loading", "320:wait:LEVEL COMPLETE", "321:click:PICK ANOTHER LEVEL", "322:wait:BACK",
                "323:click:BACK", "324:wait:!BACK", "325:click:PICK ANOTHER LEVEL", "326:wait:BACK", "327:clickat:75,100",
                "328:wait:Now Loading", "329:wait:!Now Loading" };
            for (int f = 20; f < 320; f++) script.Add(f + ":key:D");
            List<StartTests.Shown> shown = StartTests.Run(server.ServiceURL, server.AssetsURL, "--relay 127.0.0.1:" + server.RelayPort,
                StartTests.NewData(), 400, script.ToArray());
            // the end screen: 3 lives, the coin's points and the time left make the final score
            int end = StartTests.First(shown, 0, "LEVEL COMPLETE!", "3 x 1000", "150 x 1", "Final score");
            Assert.True(end > 0, "the end screen");
            string[] texts = shown.Find(s => s.Frame == end).Texts;
            int finalScore = int.Parse(texts[Array.IndexOf(texts, "Final score") + 1]);
            Assert.True(finalScore > 3150, "the time left counted");
            int picker = StartTests.First(shown, end, "PICK ANOTHER LEVEL", "BACK", "Coin Run", "portal_user");
            Assert.True(picker > 0, "the picker's row");
            int back = StartTests.First(shown, picker, "LEVEL COMPLETE!", "PLAY AGAIN");
            Assert.True(back > 0, "BACK: the end screen");
            StartTests.Shown again = shown.Find(s => s.Frame > back && Array.IndexOf(s.Texts, "FIND THE FINISH FLAG") >= 0
                && Array.IndexOf(s.Texts, "PICK ANOTHER LEVEL") < 0 && Array.IndexOf(s.Texts, "LEVEL COMPLETE!") < 0);
            Assert.True(again != null, "the picked level plays");

            // the server has the session won and the score on the level's leaderboard
            Harness.StartGame(server);
            LogIn("tester", "secret1");
            MapInfo map = new MapInfo();
            Assert.True(Harness.Call((ok, err) => Request.GetMap(11, map, ok, err)), "the level");
            Assert.Equal("WON", GetSession(map).state);
            List<RecordInfo> records = new List<RecordInfo>();
            Assert.True(Harness.Call((ok, err) => Request.GetMapLeaderBoard(map.configId, new LeaderboardFilterInfo { maxResults = 10 }, records, ok, err)));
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

    // An effect's particle lives its configured energy (1 s of game time), not half of it.
    [Fact]
    public void ComplexParticle_LivesItsEnergy()
    {
        Harness.StartGame(null, false);
        ComplexParticles effect = new GameObject("effect").AddComponent<ComplexParticles>();
        effect.prefabs.Add(new GameObject("spark"));
        effect.oneShot = true;
        effect.minEmission = effect.maxEmission = 1f;
        effect.minEnergy = effect.maxEnergy = 1f;
        Harness.Until(() => effect.ParticlesList.Count == 1, 5f, "the particle");
        float born = Time.time;
        Harness.Until(() => effect.ParticlesList.Count == 0, 5f, "the particle to die");
        Assert.True(Time.time - born >= 0.95f, "lived " + (Time.time - born) + " s");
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
