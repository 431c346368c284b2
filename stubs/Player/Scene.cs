// Stand-in for the Unity player's startup scene: builds in code the objects that the scene held
// (the root "Game" with its screen children, and the scene singletons that the scripts find or read),
// with the inspector values that a run needs.
using System;
using System.IO;
using System.Reflection;
using UnityEngine;
using Photon = ExitGames.Client.Photon;

public class SceneSettings
{
    public string ServiceURL = "http://127.0.0.1:8080/api/json/v1";
    public string AssetsURL = "http://127.0.0.1:8080/asset/stream";
    public string RelayAddress;            // host:port of the room relay; default: the service host, port + 1
    public RuntimePlatform Platform = RuntimePlatform.WindowsPlayer;
    public string DataPath;                // PlayerPrefs and data folder
    public bool LiveLogin = true;
    public bool DevBuild;                  // a developers' build: dev mode allowed (BuildFlags.disableDevMode off)
}

public static class Scene
{
    public static GameObject Root;

    public static GameObject Build(SceneSettings s)
    {
        EngineHost.Platform = s.Platform;
        if (s.DataPath != null) EngineHost.DataPath = s.DataPath;
        InstallAssetBundles();
        Photon.PhotonPeer.RelayAddress = s.RelayAddress ?? DefaultRelay(s.ServiceURL);

        // Every object is built inactive and turned on once the scene is whole, so that each Awake
        // finds the others, as when Unity loads a scene.
        built.Clear();
        BuildFlags flags = Add(null, "BuildFlags", typeof(BuildFlags)).GetComponent<BuildFlags>();
        flags.liveLogin = s.LiveLogin;
        flags.disableDevMode = !s.DevBuild;
        Add(null, "DebugEx", typeof(DebugEx));
        Request request = Add(null, "Request", typeof(Request), typeof(Response), typeof(Coroutiner)).GetComponent<Request>();
        request.defaultSite = Request.DefaultSite.custom;
        request.customServiceURL = s.ServiceURL;
        request.customAssestsURL = s.AssetsURL;

        foreach (Type t in new Type[] {
            typeof(AtmoResources), typeof(Interface), typeof(LoadingScreen), typeof(Transition), typeof(User),
            typeof(LevelFilters), typeof(NetworkEx), typeof(PhotonEx), typeof(Packages), typeof(Servers),
            typeof(Miniprofile), typeof(Microprofile), typeof(PlayerProfile), typeof(Leaderboard), typeof(QuickBar),
            typeof(Ammunition), typeof(Music), typeof(AudioEx), typeof(InputEx),
            typeof(Materials), typeof(Shaders), typeof(Particles), typeof(FPSProfiler) })
            Add(null, t.Name, t);
        Add(null, "Sun", typeof(Sun), typeof(Light));
        GameObject camera = Add(null, "Main Camera", typeof(Camera), typeof(Skybox), typeof(AudioListener), typeof(FollowCamera));
        camera.tag = "MainCamera";

        // The editor's grid and its cursor objects, which GridMouse holds in its inspector.
        GridMouse grid = Add(null, "GridMouse", typeof(GridMouse)).GetComponent<GridMouse>();
        grid.grid = Add(grid.gameObject, "Grid", typeof(BoxCollider)).transform;   // the plane the cursor is cast on
        ((BoxCollider)grid.grid.collider).size = new Vector3(200f, 0f, 200f);     // GridMouse's 100 cells of Map.CellSize
        grid.selector = Add(grid.gameObject, "Selector").transform;
        grid.selection = Add(grid.gameObject, "Selection", typeof(BoxCollider)).transform;
        grid.selectionCollider = grid.selection.collider;
        grid.selectionBundle = Add(grid.gameObject, "SelectionBundle").transform;
        grid.axisGuizmo = Add(grid.gameObject, "AxisGizmo", typeof(Camera), typeof(AxisGizmo)).GetComponent<AxisGizmo>();

        // The networked singletons carry their NetworkView, which observes them (RPCs only, no state stream).
        Net net = null;
        foreach (Type t in new Type[] { typeof(Net), typeof(NetHit), typeof(NetEvent), typeof(Chat) })
        {
            GameObject go = Add(null, t.Name, t, typeof(NetworkView));
            go.GetComponent<NetworkView>().observed = go.GetComponent(t);
            go.GetComponent<NetworkView>().stateSynchronization = NetworkStateSynchronization.Off; // RPC-only views: NetworkViewEx gathers RPCs only then
            net = net ?? go.GetComponent<Net>();
        }
        net.players = Add(net.gameObject, "Players");
        net.playerCharacters = Add(net.gameObject, "PlayerCharacters");
        net.enemyCharacters = Add(net.gameObject, "EnemyCharacters");
        net.others = Add(net.gameObject, "Others");
        net.teams = Add(net.gameObject, "Teams");
        // the chat's text field, drawn under the chat while the player writes (T)
        Add(built.Find(go => go.name == "Chat"), "ChatField", typeof(ChatField)).GetComponent<ChatField>().textFieldHeight = 60;
        // the developers' Photon test dialogs (main menu in dev mode); their custom address field shows the relay
        Add(null, "PhotonTest", typeof(PhotonTest));
        typeof(PhotonTest).GetField("ipPort", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, Photon.PhotonPeer.RelayAddress);
        // The map object also holds the map's clock, its rulebook and MapNet (Map.MapTime, MapSerializer
        // writes map.GetComponent<Rulebook>(), MapNet reads its own GetComponent<Rulebook>()); the
        // rulebook and MapNet each with the NetworkView that observes it (the rulebook's streams its state).
        GameObject map = Add(null, "Map", typeof(Map), typeof(MapConverter), typeof(MapSerializer), typeof(MapTime), typeof(Rulebook), typeof(MapNet));
        foreach (Type t in new Type[] { typeof(Rulebook), typeof(MapNet) })
        {
            NetworkView view = map.AddComponent<NetworkView>();
            view.observed = map.GetComponent(t);
            view.stateSynchronization = t == typeof(Rulebook) ? NetworkStateSynchronization.ReliableDeltaCompressed : NetworkStateSynchronization.Off;
        }
        // The level the map falls back to when a level's data cannot be fetched (e.g. offline).
        TextAsset hardcoded = new TextAsset(File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(typeof(Scene).Assembly.Location), "Data", "HardcodedMap.atmo")));
        hardcoded.name = "HardcodedMap";   // a text asset is named after its file
        map.GetComponent<Map>().hardcodedMap = hardcoded;
        // The same level is the one map built into the client for the developers' QUICK PLAY.
        built.Find(go => go.name == "AtmoResources").GetComponent<AtmoResources>().hardcodedMaps = new TextAsset[] { hardcoded };

        // The root and its screens come last, so the singletons are awake when the screens wake.
        Root = Add(null, "Game", typeof(Game), typeof(IPCFile));
        Root.GetComponent<Game>().ipcFile = Root.GetComponent<IPCFile>();
        foreach (Type screen in new Type[] { typeof(About), typeof(LevelBrowser), typeof(Design), typeof(RedCarpet), typeof(Ingame), typeof(WebCC) })
            Add(Root, screen.Name, screen);
        // the red carpet's intro animation of each preset avatar of its lineup (blank: the character has no clips)
        Root.transform.Find("RedCarpet").GetComponent<RedCarpet>().animations = new string[] { "idle_soft", "idle_weird", "idle_hard", "idle_soft", "idle_weird", "idle_hard" };
        // WebCC's inspector values: its bundled map (the red carpet's stage, level 10's data) and the spot on it where the
        // character stands, at the map's start flag
        WebCC webCC = Root.transform.Find("WebCC").GetComponent<WebCC>();
        webCC.map = new TextAsset(File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(typeof(Scene).Assembly.Location), "Data", "WebCCMap.atmo")));
        webCC.map.name = "WebCCMap";
        webCC.spawnPosition = Add(webCC.gameObject, "SpawnPosition").transform;
        webCC.spawnPosition.localPosition = new Vector3(4, 0.1f, 0);
        // the editor's grid works only in the editor: it is on only while the editor's screen is
        grid.transform.parent = Root.transform.Find("Design");
        // the play screen's HUD is on only while the play screen is
        Add(Root.transform.Find("Ingame").gameObject, "GameHUD", typeof(GameHUD));
        // the end screen's rating rows (stars and difficulty), with blank images for each difficulty
        Add(Root.transform.Find("Ingame").gameObject, "StarRating", typeof(StarRating));
        DifficultyRating difficulty = Add(Root.transform.Find("Ingame").gameObject, "DifficultyRating", typeof(DifficultyRating)).GetComponent<DifficultyRating>();
        difficulty.difficultyImagesOn = new Texture2D[DifficultyRating.DIFFICULTY_LABELS.Length];
        for (int i = 0; i < difficulty.difficultyImagesOn.Length; i++) difficulty.difficultyImagesOn[i] = new Texture2D(4, 4);

        // Game's Awake reads the platform (Game.IsStandAlone, CanUseSystemIO) that other Awakes use,
        // e.g. MapSerializer's drafts folder, so the root wakes first (its screens still come last).
        Root.active = true;
        foreach (GameObject go in built) go.active = true;
        return Root;
    }

    static readonly System.Collections.Generic.List<GameObject> built = new System.Collections.Generic.List<GameObject>();

    static GameObject Add(GameObject parent, string name, params Type[] components)
    {
        GameObject go = new GameObject(name);
        go.active = false;
        built.Add(go);
        if (parent) go.transform.parent = parent.transform;
        foreach (Type t in components)
            if (!go.GetComponent(t)) EngineHost.BlankArt(EngineHost.Deserialized(go.AddComponent(t)));
        return go;
    }

    // The placeholder asset bundles (AssetBundles/ beside this program) go where the installed game
    // keeps its bundles and the standalone player reads them: Application.dataPath/AssetBundles.
    static void InstallAssetBundles()
    {
        string from = Path.Combine(Path.GetDirectoryName(typeof(Scene).Assembly.Location), "AssetBundles");
        string to = Path.Combine(EngineHost.DataPath, "AssetBundles");
        if (!Directory.Exists(from)) return;
        Directory.CreateDirectory(to);
        foreach (string file in Directory.GetFiles(from, "*.unity3d"))
        {
            File.Copy(file, Path.Combine(to, Path.GetFileName(file)), true);
        }
    }

    static string DefaultRelay(string serviceURL)
    {
        Uri uri = new Uri(serviceURL);
        return uri.Host + ":" + (uri.Port + 1);
    }
}
