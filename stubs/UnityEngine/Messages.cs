// Stand-in for Unity's message dispatch: finds Awake/Update/... and SendMessage targets by reflection.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal static class Messages
    {
        const BindingFlags Declared = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        static readonly Dictionary<(Type, string), MethodInfo[]> cache = new Dictionary<(Type, string), MethodInfo[]>();

        /// Methods of that name declared in the script class or its bases (not in MonoBehaviour), most derived first.
        internal static MethodInfo[] Methods(Type type, string name)
        {
            lock (cache)
            {
                if (cache.TryGetValue((type, name), out MethodInfo[] found)) return found;
                var list = new List<MethodInfo>();
                for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(object); t = t.BaseType)
                    foreach (MethodInfo m in t.GetMethods(Declared))
                        if (m.Name == name && !m.IsGenericMethodDefinition && m.GetParameters().Length <= 1) list.Add(m);
                return cache[(type, name)] = list.ToArray();
            }
        }

        /// The method to call with argCount (0 or 1) arguments; falls back to the other arity like Unity.
        internal static MethodInfo Find(Type type, string name, int argCount, object value = null)
        {
            MethodInfo fallback = null;
            foreach (MethodInfo m in Methods(type, name))
            {
                ParameterInfo[] ps = m.GetParameters();
                bool fits = ps.Length == 0 || value == null || ps[0].ParameterType.IsInstanceOfType(value);
                if (ps.Length == argCount && fits) return m;
                if (fallback == null && fits) fallback = m;
            }
            return fallback;
        }

        internal static bool Has(MonoBehaviour mb, string name) { return Methods(mb.GetType(), name).Length > 0; }

        /// Calls a message without arguments if the behaviour has it; an exception is logged, not thrown.
        internal static void Call(MonoBehaviour mb, string name)
        {
            MethodInfo m = Find(mb.GetType(), name, 0);
            if (m != null) Invoke(mb, m, null);
        }

        internal static void Invoke(MonoBehaviour mb, MethodInfo m, object value)
        {
            try
            {
                object result = m.Invoke(mb, m.GetParameters().Length == 1 ? new[] { value } : null);
                if (result is IEnumerator routine) mb.StartCoroutine(routine);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e, mb); }
            catch (Exception e) { Debug.LogException(e, mb); }
        }

        /// SendMessage: every MonoBehaviour of the object that has the method (enabled or not). True if any had it.
        internal static bool Send(GameObject go, string name, object value)
        {
            bool received = false;
            foreach (Component c in go.components.ToArray())
            {
                if (!(c is MonoBehaviour mb) || c.destroyed) continue;
                MethodInfo m = Find(mb.GetType(), name, value != null ? 1 : 0, value);
                if (m == null) continue;
                received = true;
                Invoke(mb, m, value);
            }
            return received;
        }
    }
}
