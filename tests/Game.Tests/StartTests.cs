// Jobs of the start (issue 10): the host's startup scene with the placeholder art, from the launcher's
// start to the level browser as a guest, and the error 1024 without the launcher's argument.
using System;
using System.Diagnostics;
using System.IO;
using UnityEngine;
using Xunit;

public class StartTests
{
    [Fact]
    public void LauncherStartReachesTheLevelBrowserAsGuest()
    {
        using (GameServerProcess server = new GameServerProcess())
        {
            string data = Path.Combine(Path.GetTempPath(), "game-tests-" + Guid.NewGuid().ToString("N"));
            ProcessStartInfo psi = new ProcessStartInfo("dotnet", "\"" + Path.Combine(AppContext.BaseDirectory, "Player.dll") + "\" --service " + server.ServiceURL
                + " --assets " + server.AssetsURL + " --relay 127.0.0.1:" + server.RelayPort + " --data \"" + data + "\" --frames 200 --print standalone")
            { RedirectStandardOutput = true, UseShellExecute = false };
            using (Process player = Process.Start(psi))
            {
                string output = player.StandardOutput.ReadToEnd();
                player.WaitForExit();
                Assert.Contains("You are playing as a guest.", output);
                Assert.Contains("Solo Play Browser", output);
                Assert.DoesNotContain("Error code: 1024", output);
            }
        }
    }

    [Fact]
    public void WithoutTheLauncherArgumentTheErrorCode1024Shows()
    {
        // The test host's command line has no "standalone": Game's random check shows the error after 5 s or more.
        using (GameServerProcess server = new GameServerProcess())
        {
            Harness.StartGame(server);
            Harness.Until(() => Harness.Screen("Error code: 1024"), 60f, "the error 1024");
        }
    }
}
