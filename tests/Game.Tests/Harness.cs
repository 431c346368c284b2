// Test helpers: the server stand-in in its own process on free loopback ports, and the game's
// startup scene built in this process by the host's Scene.Build, driven by the engine's frame loop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public sealed class GameServerProcess : IDisposable
{
    public readonly int Port, RelayPort;
    readonly Process process;

    public GameServerProcess()
    {
        // a free port may be taken by another process before the server binds it: the server stops, and starts again on others
        string dll = Path.Combine(AppContext.BaseDirectory, "GameServer.dll");
        for (int attempt = 0; ; attempt++)
        {
            Port = FreePort();
            RelayPort = FreePort();
            process = Process.Start(new ProcessStartInfo("dotnet", "\"" + dll + "\" " + Port + " \"\" " + RelayPort)
            { RedirectStandardOutput = true, UseShellExecute = false });
            string line;
            while ((line = process.StandardOutput.ReadLine()) != null && !line.Contains("listening")) { }
            if (line != null) return;
            process.WaitForExit();
            if (attempt == 4) throw new InvalidOperationException("GameServer did not start");
        }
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
        GameStatics.Restore();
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

/// The game keeps its state in statics, and every test runs in this one process: the statics of the
/// game's assembly are saved as they are before any test, and put back before each scene is built,
/// as if the game started anew.
static class GameStatics
{
    const BindingFlags Statics = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
    static readonly List<KeyValuePair<FieldInfo, object>> saved = new List<KeyValuePair<FieldInfo, object>>();

    [ModuleInitializer]
    internal static void Save()
    {
        foreach (Type t in typeof(Game).Assembly.GetTypes())
        {
            if (t.ContainsGenericParameters) continue;
            try { RuntimeHelpers.RunClassConstructor(t.TypeHandle); } catch (TypeInitializationException) { continue; }
            foreach (FieldInfo f in t.GetFields(Statics))
                if (!f.IsLiteral) saved.Add(new KeyValuePair<FieldInfo, object>(f, Copy(f.GetValue(null))));
        }
    }

    public static void Restore()
    {
        foreach (KeyValuePair<FieldInfo, object> pair in saved)
        {
            FieldInfo f = pair.Key;
            if (!f.IsInitOnly) { f.SetValue(null, Copy(pair.Value)); continue; }
            // a readonly collection is refilled in place
            object now = f.GetValue(null);
            if (now is IDictionary d && pair.Value is IDictionary sd) { d.Clear(); foreach (DictionaryEntry e in sd) d[e.Key] = e.Value; }
            else if (now is IList l && !(now is Array) && pair.Value is IList sl) { l.Clear(); foreach (object o in sl) l.Add(o); }
        }
    }

    static object Copy(object value)
    {
        if (value is Array a) return a.Clone();
        if (!(value is IList || value is IDictionary || value is ICollection)) return value;
        try { return System.Activator.CreateInstance(value.GetType(), value); }
        catch (MissingMethodException) { return value; }
    }
}
