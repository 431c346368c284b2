// Stand-in for the Unity player's startup scene: builds in code the objects that the scene held
// (the root "Game" with its screen children, and the scene singletons that the scripts find or read),
// with the inspector values that a run needs.
using System;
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
}

public static class Scene
{
    public static GameObject Root;

    public static GameObject Build(SceneSettings s)
    {
        EngineHost.Platform = s.Platform;
        if (s.DataPath != null) EngineHost.DataPath = s.DataPath;
        Photon.PhotonPeer.RelayAddress = s.RelayAddress ?? DefaultRelay(s.ServiceURL);

        // Every object is built inactive and turned on once the scene is whole, so that each Awake
        // finds the others, as when Unity loads a scene.
        built.Clear();
        BuildFlags flags = Add(null, "BuildFlags", typeof(BuildFlags)).GetComponent<BuildFlags>();
        flags.liveLogin = s.LiveLogin;
        Add(null, "DebugEx", typeof(DebugEx));
        Request request = Add(null, "Request", typeof(Request), typeof(Response), typeof(Coroutiner)).GetComponent<Request>();
        request.defaultSite = Request.DefaultSite.custom;
        request.customServiceURL = s.ServiceURL;
        request.customAssestsURL = s.AssetsURL;

        foreach (Type t in new Type[] {
            typeof(AtmoResources), typeof(Interface), typeof(LoadingScreen), typeof(Transition), typeof(User),
            typeof(LevelFilters), typeof(NetworkEx), typeof(PhotonEx), typeof(Packages), typeof(Servers),
            typeof(Miniprofile), typeof(Microprofile), typeof(PlayerProfile), typeof(Leaderboard), typeof(QuickBar),
            typeof(GameHUD), typeof(Ammunition), typeof(Sun), typeof(Music), typeof(AudioEx), typeof(InputEx),
            typeof(Materials), typeof(Shaders), typeof(Particles), typeof(FPSProfiler) })
            Add(null, t.Name, t);
        GameObject camera = Add(null, "Main Camera", typeof(Camera), typeof(AudioListener), typeof(FollowCamera));
        camera.tag = "MainCamera";

        // The editor's grid and its cursor objects, which GridMouse holds in its inspector.
        GridMouse grid = Add(null, "GridMouse", typeof(GridMouse)).GetComponent<GridMouse>();
        grid.grid = Add(grid.gameObject, "Grid").transform;
        grid.selector = Add(grid.gameObject, "Selector").transform;
        grid.selection = Add(grid.gameObject, "Selection", typeof(BoxCollider)).transform;
        grid.selectionCollider = grid.selection.collider;
        grid.selectionBundle = Add(grid.gameObject, "SelectionBundle").transform;
        grid.axisGuizmo = Add(grid.gameObject, "AxisGizmo", typeof(Camera), typeof(AxisGizmo)).GetComponent<AxisGizmo>();

        // The networked singletons carry their NetworkView, which observes them (RPCs only, no state stream).
        Net net = null;
        foreach (Type t in new Type[] { typeof(Net), typeof(MapNet), typeof(NetHit), typeof(NetEvent), typeof(Chat), typeof(Rulebook) })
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
        Add(null, "Map", typeof(Map), typeof(MapConverter), typeof(MapSerializer), typeof(MapTime));

        // The root and its screens come last, so the singletons are awake when the screens wake.
        Root = Add(null, "Game", typeof(Game), typeof(IPCFile));
        Root.GetComponent<Game>().ipcFile = Root.GetComponent<IPCFile>();
        foreach (Type screen in new Type[] { typeof(About), typeof(LevelBrowser), typeof(Design), typeof(RedCarpet), typeof(Ingame), typeof(WebCC) })
            Add(Root, screen.Name, screen);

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
            if (!go.GetComponent(t)) Deserialized(go.AddComponent(t));
        return go;
    }

    // A scene object comes from Unity's serializer, which never leaves an inspector array, list or
    // string null: they load empty.
    static void Deserialized(Component c)
    {
        foreach (FieldInfo f in c.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
        {
            if (f.GetValue(c) != null || f.IsInitOnly || !(f.IsPublic || f.IsDefined(typeof(SerializeField), true)) || f.IsDefined(typeof(NonSerializedAttribute), true)) continue;
            if (f.FieldType == typeof(string)) f.SetValue(c, string.Empty);
            else if (f.FieldType.IsArray) f.SetValue(c, Array.CreateInstance(f.FieldType.GetElementType(), 0));
            else if (f.FieldType.IsGenericType && f.FieldType.GetGenericTypeDefinition() == typeof(System.Collections.Generic.List<>)) f.SetValue(c, System.Activator.CreateInstance(f.FieldType));
        }
    }

    static string DefaultRelay(string serviceURL)
    {
        Uri uri = new Uri(serviceURL);
        return uri.Host + ":" + (uri.Port + 1);
    }
}
