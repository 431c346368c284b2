// Stand-in for UnityEngine.Application and RuntimePlatform: platform and paths set by the host; calls out are logged.
using System;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXEditor = 0,
        OSXPlayer = 1,
        WindowsPlayer = 2,
        OSXWebPlayer = 3,
        OSXDashboardPlayer = 4,
        WindowsWebPlayer = 5,
        WiiPlayer = 6,
        WindowsEditor = 7,
        IPhonePlayer = 8,
        PS3 = 9,
        XBOX360 = 10,
        Android = 11,
        LinuxPlayer = 13,
    }

    public static class Application
    {
        public static RuntimePlatform platform { get { return EngineHost.Platform; } }
        public static bool isEditor
        {
            get { return EngineHost.Platform == RuntimePlatform.WindowsEditor || EngineHost.Platform == RuntimePlatform.OSXEditor; }
        }
        public static string dataPath { get { return EngineHost.DataPath; } }
        public static string srcValue { get { return EngineHost.SrcValue; } }
        public static string absoluteURL { get { return EngineHost.AbsoluteURL; } }
        public static string unityVersion { get { return "3.5.7f6"; } }
        public static bool runInBackground { get; set; }
        public static int targetFrameRate { get; set; } = -1;

        /// <summary>
        /// Only sets EngineHost.QuitRequested and returns. In a Unity player, the call itself ends
        /// the program.
        /// </summary>
        public static void Quit() { EngineHost.QuitRequested = true; }

        /// There is no web page: the call is only written to the console.
        public static void ExternalCall(string functionName, params object[] args)
        {
            Debug.Log("Application.ExternalCall: " + functionName + "(" + string.Join(", ", Array.ConvertAll(args ?? new object[0], a => a == null ? "null" : a.ToString())) + ")");
        }

        public static void OpenURL(string url) { Debug.Log("Application.OpenURL: " + url); }
    }
}
