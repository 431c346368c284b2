// Stand-in for UnityEngine.Debug: messages go to the console with their level; drawing and Break do nothing.
using System;

namespace UnityEngine
{
    public static class Debug
    {
        static readonly object consoleLock = new object();

        /// <summary>
        /// The context argument is never used here; in Unity it picks the object that the editor
        /// selects when the logged message is clicked.
        /// </summary>
        static void Write(string level, object message, Object context)
        {
            string text = message == null ? "Null" : message.ToString();
            lock (consoleLock) Console.WriteLine("[" + level + "] " + text);
        }

        public static void Log(object message) { Write("Log", message, null); }
        public static void Log(object message, Object context) { Write("Log", message, context); }
        public static void LogWarning(object message) { Write("Warning", message, null); }
        public static void LogWarning(object message, Object context) { Write("Warning", message, context); }
        public static void LogError(object message) { Write("Error", message, null); }
        public static void LogError(object message, Object context) { Write("Error", message, context); }

        /// As Unity prints it: "Type: message" and the stack trace.
        public static void LogException(Exception exception) { LogException(exception, null); }
        public static void LogException(Exception exception, Object context)
        {
            string stack = string.Join(Environment.NewLine, Array.FindAll((exception.StackTrace ?? "").Split(Environment.NewLine),
                line => !line.Contains(" System.Reflection.") && !line.Contains(" System.RuntimeMethodHandle.")));
            Write("Exception", exception.GetType().Name + ": " + exception.Message + Environment.NewLine + stack
                + (exception.InnerException != null ? Environment.NewLine + "Inner: " + exception.InnerException : ""), context);
        }

        public static void Break() { }
        public static void DrawLine(Vector3 start, Vector3 end) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration) { }
        public static void DrawRay(Vector3 start, Vector3 dir) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration) { }
    }
}
