// Jobs of the start (issue 10): the host's startup scene with the placeholder art, from the launcher's
// start to the level browser, offline, the login dialog, the main-menu bar, options and the dev panel.
using System;
using System.Diagnostics;
using System.IO;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

public class StartTests
{
    readonly ITestOutputHelper log;
    public StartTests(ITestOutputHelper log) { this.log = log; }

    [Fact]
    public void Explore()
    {
        using (GameServerProcess server = new GameServerProcess())
        {
            Harness.StartGame(server);
            Harness.Until(() => Harness.Screen("Main Menu"), 20f, "level browser");
            EngineHost.RunUntil(() => false, 4f);
            log.WriteLine("bp " + Rulebook.AreBPInstancesLoaded + " busy " + Map.IsBusy + " loading " + Map.IsLoading + " netready " + Net.IsReady + " sync " + Map.IsSynchronized + " conv " + LevelBrowser.IsConverting + " lb " + AtmoResources.AreResourcesLoaded(Exportable.LEVEL_BROWSER));
            EngineHost.Click("Main Menu");
            Harness.Until(() => Harness.Screen("OPTIONS"), 10f, "main menu");
            log.WriteLine(string.Join(" | ", EngineHost.ScreenText));
            EngineHost.Click("OPTIONS");
            EngineHost.RunFrames(10);
            log.WriteLine(string.Join(" | ", EngineHost.ScreenText));
            EngineHost.Click("CANCEL");
            EngineHost.RunFrames(10);
            EngineHost.Click("LOGIN");
            EngineHost.RunFrames(10);
            log.WriteLine(string.Join(" | ", EngineHost.ScreenText));
        }
    }
}
