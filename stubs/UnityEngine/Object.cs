// Stand-in for UnityEngine.Object: name, instance id, "null" after Destroy, Destroy/Instantiate/Find.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Imitates UnityEngine.Object: Destroy and DestroyImmediate hand the object to EngineHost, and
    /// Instantiate passes GameObjects and components on to ObjectCloner.
    /// </summary>
    public class Object
    {
        static int lastInstanceID;
        int instanceID = System.Threading.Interlocked.Increment(ref lastInstanceID);
        string objectName = string.Empty;
        internal bool destroyed;

        public string name { get { return GetName(); } set { SetName(value); } }
        internal virtual string GetName() { return objectName; }
        internal virtual void SetName(string value) { objectName = value; }

        public int GetInstanceID() { return instanceID; }

        public override string ToString() { return name + " (" + GetType().FullName + ")"; }
        public override int GetHashCode() { return instanceID; }
        public override bool Equals(object other)
        {
            if (other != null && !(other is Object)) return false;
            return this == (Object)other;
        }

        static bool IsNull(Object o) { return (object)o == null || o.destroyed; }
        public static implicit operator bool(Object o) { return !IsNull(o); }
        public static bool operator ==(Object x, Object y)
        {
            bool xNull = IsNull(x), yNull = IsNull(y);
            if (xNull || yNull) return xNull && yNull;
            return ReferenceEquals(x, y);
        }
        public static bool operator !=(Object x, Object y) { return !(x == y); }

        public static void Destroy(Object obj) { Destroy(obj, 0f); }
        public static void Destroy(Object obj, float t) { if (!IsNull(obj)) EngineHost.ScheduleDestroy(obj, t); }
        public static void DestroyImmediate(Object obj) { if (!IsNull(obj)) EngineHost.DestroyNow(obj); }
        /// <summary>
        /// The body is empty in this stub, unlike Unity, where the object is kept alive when a new
        /// scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static Object Instantiate(Object original) { return Clone(original, null, null); }
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) { return Clone(original, position, rotation); }

        static Object Clone(Object original, Vector3? position, Quaternion? rotation)
        {
            if (IsNull(original)) throw new ArgumentException("The thing you want to instantiate is null.");
            if (original is GameObject go) return ObjectCloner.CloneTree(go, null, position, rotation);
            if (original is Component c) return ObjectCloner.CloneTree(c.gameObject, c, position, rotation);
            Object copy = (Object)original.MemberwiseClone();
            copy.instanceID = System.Threading.Interlocked.Increment(ref lastInstanceID);
            copy.name = original.name + "(Clone)";
            return copy;
        }

        public static Object FindObjectOfType(Type type)
        {
            Object[] found = FindObjectsOfType(type);
            return found.Length > 0 ? found[0] : null;
        }

        /// Active scene objects of the type (GameObjects or components), as Unity: no inactive objects, no assets.
        public static Object[] FindObjectsOfType(Type type) { return EngineHost.FindObjects(type, false); }
    }
}
