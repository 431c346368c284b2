// Level browser, level card, comments, ratings, leaderboards, reports and profiles (issue 5: J9–J12,
// J15, J30–J36) against the server stand-in, with levels put there by the game's own upload.
using System;
using System.Collections.Generic;
using UnityEngine;
using Xunit;

public class BrowserTests : IDisposable
{
    readonly GameServerProcess server = new GameServerProcess();

    public void Dispose() { server.Dispose(); }

    /// Starts the scene and logs in as Login does: Request.GetLogin, then the local player's info.
    void StartAs(string user, string password)
    {
        Harness.StartGame(server);
        Harness.Until(() => Request.Instance != null, 10f, "Request");
        Assert.True(Harness.Call((ok, err) => Request.GetLogin(user, password, false, ok, err)), "login");
        Game.GuestMode = false;
        Game.OfflineMode = false;
        User.ForceRequestLocalPlayer();
        Harness.Until(() => !User.isUpdatingLocalPlayerInfo && User.LocalPlayerInfo.id == Net.LoginId, 10f, "local player");
    }

    /// Publishes the scene's (empty) map as a new solo level through Map.Upload.
    MapInfo Upload(string name, string description)
    {
        MapInfo map = new MapInfo(name);
        map.description = description;
        map.designerId = Net.LoginId;
        map.ImageOverview = new Texture2D(4, 4);
        map.configInfo.canPlaySolo = true;
        map.configInfo.xpReward = 0;
        Map.Upload(map);
        Harness.Until(() => !Map.IsUploading, 20f, "upload");
        Assert.True(map.id > 0, "uploaded: " + Map.LastError);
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
        List<MapInfo> found = new List<MapInfo>();
        Assert.True(Harness.Call((ok, err) => LevelFilters.List(found, ok, err)));
        Assert.Equal(new[] { mine.id }, found.ConvertAll(m => m.id));
    }
}
