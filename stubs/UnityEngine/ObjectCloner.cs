// Stand-in for Unity's Instantiate copy: the GameObject tree, its components and their fields
// (scripts: the fields Unity serializes; engine components: all fields), with references into the tree remapped.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    /// <summary>
    /// CloneTree first builds every GameObject and component of the tree through CreateCopy,
    /// recording each original-to-copy pair in map. Only after that does it copy fields, so a
    /// reference to anything inside the tree can be pointed at its copy, while references to
    /// objects outside the tree are kept as they are. The field list for each type is cached under
    /// a lock.
    /// </summary>
    internal static class ObjectCloner
    {
        const BindingFlags Declared = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();

        internal static Object CloneTree(GameObject original, Component wanted, Vector3? position, Quaternion? rotation)
        {
            var map = new Dictionary<Object, Object>();
            var pairs = new List<KeyValuePair<Component, Component>>();
            GameObject root = CreateCopy(original, null, map, pairs);
            root.name = original.name + "(Clone)";
            // a copy is a root object; by default where the original is in the world
            root.transform.position = position ?? original.transform.position;
            root.transform.rotation = rotation ?? original.transform.rotation;
            foreach (var pair in pairs) CopyFields(pair.Key, pair.Value, map);
            // Awake/OnEnable once the whole copy is built, as Unity does inside Instantiate.
            foreach (var pair in pairs)
                if (pair.Value is MonoBehaviour mb && mb.gameObject.activeFlag && !mb.awake) EngineHost.Awaken(mb);
            return wanted != null ? map[wanted] : root;
        }

        static GameObject CreateCopy(GameObject original, Transform parent, Dictionary<Object, Object> map, List<KeyValuePair<Component, Component>> pairs)
        {
            var copy = new GameObject(original.name);
            copy.activeFlag = original.activeFlag;
            copy.tag = original.tag;
            copy.layer = original.layer;
            map[original] = copy;
            Transform ot = original.transform, ct = copy.transform;
            map[ot] = ct;
            if (parent != null) ct.parent = parent;
            ct.localPosition = ot.localPosition;
            ct.localRotation = ot.localRotation;
            ct.localScale = ot.localScale;
            foreach (Component c in original.components)
            {
                if (c is Transform || c.destroyed) continue;
                Component cc = copy.Attach(c.GetType());
                if (c is Behaviour b) ((Behaviour)cc).enabledFlag = b.enabledFlag;
                map[c] = cc;
                pairs.Add(new KeyValuePair<Component, Component>(c, cc));
            }
            foreach (Transform child in ot.ChildList()) CreateCopy(child.gameObject, ct, map, pairs);
            return copy;
        }

        static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            foreach (FieldInfo f in Fields(from.GetType()))
                f.SetValue(to, CopyValue(f.GetValue(from), map, IsEngineType(from.GetType()), 0));
        }

        static bool IsEngineType(Type t) { return t.Namespace == "UnityEngine"; }

        /// Fields to copy: declared below Component/Behaviour/MonoBehaviour; for scripts only those Unity serializes.
        static FieldInfo[] Fields(Type type)
        {
            lock (fieldCache)
            {
                if (fieldCache.TryGetValue(type, out FieldInfo[] cached)) return cached;
                var list = new List<FieldInfo>();
                for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component)
                     && t != typeof(Object) && t != typeof(object); t = t.BaseType)
                    foreach (FieldInfo f in t.GetFields(Declared))
                    {
                        if (f.IsLiteral || f.IsInitOnly && !IsEngineType(t)) continue;
                        if (IsEngineType(t) || IsSerialized(f)) list.Add(f);
                    }
                return fieldCache[type] = list.ToArray();
            }
        }

        internal static bool IsSerialized(FieldInfo f)
        {
            if (f.IsNotSerialized || !(f.IsPublic || f.IsDefined(typeof(SerializeField), true))) return false;
            return IsSerializableType(f.FieldType);
        }

        static bool IsSerializableType(Type t)
        {
            if (t.IsArray) return t.GetArrayRank() == 1 && !t.GetElementType().IsArray && IsSerializableType(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return IsSerializableType(t.GetGenericArguments()[0]);
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || IsEngineType(t) || typeof(Object).IsAssignableFrom(t)) return true;
            return IsUserSerializable(t);
        }

        internal static bool IsUserSerializable(Type t)
        {
            if (!t.IsSerializable || t.IsAbstract || t.IsInterface || t.IsGenericType || typeof(Delegate).IsAssignableFrom(t)) return false;
            string ns = t.Namespace ?? string.Empty;
            return !(ns == "System" || ns.StartsWith("System.") || ns.StartsWith("Microsoft."));
        }

        static object CopyValue(object value, Dictionary<Object, Object> map, bool engine, int depth)
        {
            if (value == null) return null;
            if (value is Object o) return map.TryGetValue(o, out Object mapped) ? mapped : o;
            Type t = value.GetType();
            if (t.IsPrimitive || t.IsEnum || value is string) return value;
            if (value is Array array && t.GetArrayRank() == 1)
            {
                Array copy = Array.CreateInstance(t.GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++) copy.SetValue(CopyValue(array.GetValue(i), map, engine, depth + 1), i);
                return copy;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var copy = (IList)System.Activator.CreateInstance(t);
                foreach (object item in (IList)value) copy.Add(CopyValue(item, map, engine, depth + 1));
                return copy;
            }
            // a script's own [Serializable] class is copied by value, like Unity's serializer (which stops at depth 7)
            if (!engine && IsUserSerializable(t) && !IsEngineType(t))
            {
                if (depth >= 7) return null;
                object copy = t.GetConstructor(Declared & ~BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null) != null
                    ? System.Activator.CreateInstance(t, true) : RuntimeHelpers.GetUninitializedObject(t);
                for (Type bt = t; bt != null && bt != typeof(object); bt = bt.BaseType)
                    foreach (FieldInfo f in bt.GetFields(Declared))
                        if (!f.IsLiteral && !f.IsInitOnly && IsSerialized(f))
                            f.SetValue(copy, CopyValue(f.GetValue(value), map, false, depth + 1));
                return copy;
            }
            return value;
        }
    }
}
