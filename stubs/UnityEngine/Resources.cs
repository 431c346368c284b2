// Stand-in for UnityEngine.Resources: there are no built-in resources; FindObjectsOfTypeAll lists scene objects.
using System;

namespace UnityEngine
{
    public static class Resources
    {
        public static Object Load(string path) { return null; }
        public static Object Load(string path, Type systemTypeInstance) { return null; }

        /// Every GameObject or component of the type, inactive ones included.
        public static Object[] FindObjectsOfTypeAll(Type type) { return EngineHost.FindObjects(type, true); }
    }
}
