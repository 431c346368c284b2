// Test helpers: the server stand-in in its own process on free loopback ports, and the game's
// startup scene built in this process by the host's Scene.Build, driven by the engine's frame loop.
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public sealed class GameServerProcess : IDisposable
{
    public readonly int Port, RelayPort;
    readonly Process process;

    public GameServerProcess()
    {
        Port = FreePort();
        RelayPort = FreePort();
        string dll = Path.Combine(AppContext.BaseDirectory, "GameServer.dll");
        process = Process.Start(new ProcessStartInfo("dotnet", "\"" + dll + "\" " + Port + " \"\" " + RelayPort)
        { RedirectStandardOutput = true, UseShellExecute = false });
        string line;
        while ((line = process.StandardOutput.ReadLine()) != null && !line.Contains("listening")) { }
        if (line == null) throw new InvalidOperationException("GameServer did not start");
    }

    public string ServiceURL { get { return "http://127.0.0.1:" + Port + "/api/json/v1"; } }
    public string AssetsURL { get { return "http://127.0.0.1:" + Port + "/asset/stream"; } }

    public static int FreePort()
    {
        TcpListener l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    public void Dispose()
    {
        try { process.Kill(true); process.WaitForExit(5000); } catch (InvalidOperationException) { }
    }
}

public static class Harness
{
    /// A fresh engine with the startup scene, pointed at the given server (or at a closed port).
    public static GameObject StartGame(GameServerProcess server, bool liveLogin = true)
    {
        EngineHost.Reset();
        string data = Path.Combine(Path.GetTempPath(), "game-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(data);
        SceneSettings settings = new SceneSettings { DataPath = data, LiveLogin = liveLogin };
        int port = server != null ? server.Port : GameServerProcess.FreePort();
        settings.ServiceURL = "http://127.0.0.1:" + port + "/api/json/v1";
        settings.AssetsURL = "http://127.0.0.1:" + port + "/asset/stream";
        if (server != null) settings.RelayAddress = "127.0.0.1:" + server.RelayPort;
        return Scene.Build(settings);
    }

    /// Runs frames until the condition holds; fails the test after the timeout.
    public static void Until(Func<bool> cond, float seconds = 20f, string what = "condition")
    {
        Assert.True(EngineHost.RunUntil(cond, seconds), "timed out waiting for " + what + "; screen: " + string.Join(" | ", EngineHost.ScreenText));
    }

    /// Waits for a request started through the Request facade: success or error callback.
    public static bool Call(Action<Request.RequestCallback, Request.RequestCallback> start, float seconds = 20f)
    {
        bool? ok = null;
        start(() => ok = true, () => ok = false);
        Until(() => ok.HasValue, seconds, "the request");
        return ok.Value;
    }

    public static bool Screen(string text)
    {
        return EngineHost.ScreenText.Exists(t => t != null && t.Contains(text));
    }
}
