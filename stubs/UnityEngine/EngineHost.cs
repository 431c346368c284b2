// Stand-in for the Unity player loop: the host program drives frames; objects, messages and destroys live here.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace UnityEngine
{
    public static partial class EngineHost
    {
        static readonly List<GameObject> gameObjects = new List<GameObject>();
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly List<Object> pendingDestroys = new List<Object>();
        static readonly List<KeyValuePair<Object, float>> delayedDestroys = new List<KeyValuePair<Object, float>>();
        static readonly HashSet<Object> destroying = new HashSet<Object>();
        static string dataPath = Path.Combine(AppContext.BaseDirectory, "Data");

        /// Folder of the PlayerPrefs file; also Application.dataPath.
        public static string DataPath
        {
            get { return dataPath; }
            // In Unity Application.dataPath is read-only and PlayerPrefs are not stored in it;
            // here the host sets this one folder for both.
            set { PlayerPrefs.Unload(); dataPath = value; }
        }

        /// Set by Application.Quit.
        public static bool QuitRequested { get; set; }

        public static float FixedDeltaTime { get { return Time.fixedDeltaTime; } set { Time.fixedDeltaTime = value; } }

        /// What Application.platform / srcValue / absoluteURL report (the player's build and page).
        public static RuntimePlatform Platform { get; set; } = RuntimePlatform.WindowsPlayer;
        public static string SrcValue { get; set; } = string.Empty;
        public static string AbsoluteURL { get; set; } = string.Empty;

        /// One frame in Unity's order.
        public static void Frame()
        {
            Time.BeginFrame();
            GUIFrame.BeginFrame();
            MoveDueDestroys();
            RunStarts();
            while (Time.fixedTime + Time.fixedDeltaTime <= Time.time)
            {
                Time.BeginFixedStep();
                RunStarts();
                CallAll("FixedUpdate");
                Physics.Step();
                Scheduler.fixedStep++;
                Scheduler.ResumeAfterFixedUpdate();
                Time.EndFixedStep();
            }
            RunStarts();
            CallAll("Update");
            Scheduler.RunInvokes();
            Scheduler.ResumeAfterUpdate();
            FlushDestroys();
            CallAll("LateUpdate");
            FlushDestroys();
            // Rendering draws nothing, but each enabled camera's scripts get OnPreRender and OnPostRender.
            foreach (Camera cam in Camera.allCameras)
                foreach (string message in new[] { "OnPreRender", "OnPostRender" })
                    foreach (MonoBehaviour mb in behaviours.FindAll(b => b.gameObject == cam.gameObject && b.started && IsLive(b) && Messages.Has(b, message)))
                        if (IsLive(mb)) Messages.Call(mb, message);
            FlushDestroys();
            var withGUI = behaviours.FindAll(mb => mb.started && IsLive(mb) && Messages.Has(mb, "OnGUI"));
            GUIFrame.RunOnGUI(withGUI, mb => { if (IsLive(mb)) Messages.Call(mb, "OnGUI"); });
            Scheduler.ResumeEndOfFrame();
            FlushDestroys();
            // PlayerPrefs.SaveIfChanged runs at the end of every frame here; Unity itself writes
            // preferences to disk only on PlayerPrefs.Save or when the application quits.
            PlayerPrefs.SaveIfChanged();
        }

        public static void RunFrames(int n)
        {
            for (int i = 0; i < n; i++) Frame();
        }

        /// Frames until cond() is true (checked before each frame) or timeoutSeconds of real time have passed.
        public static bool RunUntil(Func<bool> cond, float timeoutSeconds)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!cond())
            {
                if (watch.Elapsed.TotalSeconds >= timeoutSeconds) return false;
                Frame();
                Thread.Sleep(1);
            }
            return true;
        }

        /// Destroys every object and clears the engine's statics (for tests).
        public static void Reset()
        {
            foreach (GameObject go in gameObjects.ToArray()) if (go.transform.parent == null) DestroyNow(go);
            foreach (GameObject go in gameObjects.ToArray()) DestroyNow(go);
            gameObjects.Clear();
            behaviours.Clear();
            pendingDestroys.Clear();
            delayedDestroys.Clear();
            destroying.Clear();
            Scheduler.Clear();
            Time.Reset();
            PlayerPrefs.Unload();
            QuitRequested = false;
            GUIFrame.Reset();
            Physics.Reset();
        }

        // Messages of the loop

        static bool IsLive(MonoBehaviour mb)
        {
            return !mb.destroyed && mb.awake && mb.enabledFlag && mb.gameObject != null && mb.gameObject.activeFlag;
        }

        static void RunStarts()
        {
            foreach (MonoBehaviour mb in behaviours.ToArray())
                if (!mb.started && IsLive(mb))
                {
                    mb.started = true;
                    Messages.Call(mb, "Start");
                }
        }

        static void CallAll(string message)
        {
            foreach (MonoBehaviour mb in behaviours.ToArray())
                if (mb.started && IsLive(mb)) Messages.Call(mb, message);
        }

        internal static void Awaken(MonoBehaviour mb)
        {
            mb.awake = true;
            Messages.Call(mb, "Awake");
            if (mb.enabledFlag && !mb.destroyed && mb.gameObject.activeFlag) Messages.Call(mb, "OnEnable");
        }

        internal static void Activated(GameObject go)
        {
            foreach (Component c in go.components.ToArray())
            {
                if (!(c is MonoBehaviour mb) || mb.destroyed || !go.activeFlag) continue;
                if (!mb.awake) Awaken(mb);
                else if (mb.enabledFlag) Messages.Call(mb, "OnEnable");
            }
        }

        /// Unity 3: an inactive object gets OnDisable and its coroutines stop.
        internal static void Deactivated(GameObject go)
        {
            foreach (Component c in go.components.ToArray())
            {
                if (!(c is MonoBehaviour mb) || mb.destroyed) continue;
                if (mb.awake && mb.enabledFlag) Messages.Call(mb, "OnDisable");
                Scheduler.Stop(mb, null);
            }
        }

        // Registry

        internal static void Register(GameObject go) { gameObjects.Add(go); }
        internal static void Register(MonoBehaviour mb) { behaviours.Add(mb); }

        internal static List<GameObject> GameObjects()
        {
            return gameObjects.FindAll(go => !go.destroyed);
        }

        internal static Object[] FindObjects(Type type, bool includeInactive)
        {
            var found = new List<Object>();
            foreach (GameObject go in GameObjects())
            {
                if (!includeInactive && !go.activeFlag) continue;
                if (type.IsInstanceOfType(go)) found.Add(go);
                foreach (Component c in go.components)
                    if (type.IsInstanceOfType(c) && !c.destroyed) found.Add(c);
            }
            return found.ToArray();
        }

        static readonly Dictionary<string, Type> typesByName = new Dictionary<string, Type>();

        /// A component class by its name (AddComponent(string)), searched in the loaded assemblies.
        internal static Type FindType(string className)
        {
            lock (typesByName)
            {
                if (typesByName.TryGetValue(className, out Type found)) return found;
                foreach (System.Reflection.Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                {
                    Type[] types;
                    try { types = a.GetTypes(); } catch (System.Reflection.ReflectionTypeLoadException e) { types = e.Types; }
                    foreach (Type t in types)
                        if (t != null && typeof(Component).IsAssignableFrom(t) && (t.Name == className || t.FullName == className))
                            return typesByName[className] = t;
                }
                throw new ArgumentException("AddComponent: class '" + className + "' not found");
            }
        }

        // Destroy

        internal static void ScheduleDestroy(Object obj, float delay)
        {
            if (delay <= 0f) pendingDestroys.Add(obj);
            else delayedDestroys.Add(new KeyValuePair<Object, float>(obj, Time.time + delay));
        }

        static void MoveDueDestroys()
        {
            foreach (var entry in delayedDestroys.ToArray())
                if (entry.Value <= Time.time)
                {
                    delayedDestroys.Remove(entry);
                    pendingDestroys.Add(entry.Key);
                }
        }

        static void FlushDestroys()
        {
            MoveDueDestroys();
            while (pendingDestroys.Count > 0)
            {
                Object[] batch = pendingDestroys.ToArray();
                pendingDestroys.Clear();
                foreach (Object obj in batch) DestroyNow(obj);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj.destroyed || !destroying.Add(obj)) return;
            try
            {
                if (obj is GameObject go) DestroyGameObject(go);
                else if (obj is Transform t)
                    Debug.LogError("Can't destroy Transform component of '" + t.name + "'. If you want to destroy the game object, please call 'Destroy' on the game object instead. Destroying the transform component is not allowed.");
                else if (obj is Component c) DestroyComponent(c, true);
                else obj.destroyed = true;
            }
            finally { destroying.Remove(obj); }
        }

        static void DestroyGameObject(GameObject go)
        {
            foreach (Component c in go.components.ToArray())
                if (c is MonoBehaviour mb && !mb.destroyed && mb.awake && mb.enabledFlag && go.activeFlag) Messages.Call(mb, "OnDisable");
            foreach (Component c in go.components.ToArray()) if (!(c is Transform)) DestroyComponent(c, false);
            foreach (Transform child in go.transform.ChildList()) DestroyNow(child.gameObject);
            go.transform.DetachForDestroy();
            go.transform.destroyed = true;
            go.destroyed = true;
            gameObjects.Remove(go);
        }

        static void DestroyComponent(Component c, bool disable)
        {
            if (c.destroyed) return;
            if (c is MonoBehaviour mb)
            {
                if (disable && mb.awake && mb.enabledFlag && mb.gameObject.activeFlag) Messages.Call(mb, "OnDisable");
                if (mb.awake) Messages.Call(mb, "OnDestroy");
                Scheduler.Stop(mb, null);
                Scheduler.CancelInvoke(mb, null);
                behaviours.Remove(mb);
            }
            c.destroyed = true;
            c.gameObject.components.Remove(c);
        }
    }
}
