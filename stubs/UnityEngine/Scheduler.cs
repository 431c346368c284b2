// Stand-in for Unity's coroutine and Invoke scheduler (driven by EngineHost.Frame).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal static class Scheduler
    {
        static readonly List<Coroutine> running = new List<Coroutine>();
        static readonly List<Invocation> invokes = new List<Invocation>();
        internal static int fixedStep;

        sealed class Invocation
        {
            internal MonoBehaviour owner;
            internal string methodName;
            internal float due, rate;
            internal bool cancelled;
        }

        internal static void Clear()
        {
            foreach (Coroutine co in running) co.done = true;
            running.Clear();
            invokes.Clear();
            fixedStep = 0;
        }

        // Coroutines

        /// Runs the routine up to its first yield right away, as Unity does.
        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine, string methodName)
        {
            var co = new Coroutine { owner = owner, methodName = methodName };
            co.stack.Push(routine);
            running.Add(co);
            Step(co);
            return co;
        }

        static void Step(Coroutine co)
        {
            co.waitingFor = null;
            while (!co.done)
            {
                IEnumerator top = co.stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e, co.owner); Finish(co); return; }
                if (co.done) return;
                if (!moved)
                {
                    co.stack.Pop();
                    if (co.stack.Count == 0) { Finish(co); return; }
                    continue;
                }
                object y = top.Current;
                if (y is IEnumerator nested) { co.stack.Push(nested); continue; }
                if (y is Coroutine other)
                {
                    if (other.done) continue;
                    co.waitingFor = other;
                    other.waiters.Add(co);
                    return;
                }
                co.waitingFor = y;
                co.yieldFrame = Time.frameCount;
                co.yieldFixedStep = fixedStep;
                if (y is WaitForSeconds w) co.resumeTime = Time.time + w.seconds;
                return;
            }
        }

        static void Finish(Coroutine co)
        {
            co.done = true;
            running.Remove(co);
            // whoever yielded this coroutine goes on at once
            foreach (Coroutine waiter in co.waiters.ToArray())
                if (!waiter.done && waiter.waitingFor == co) Step(waiter);
            co.waiters.Clear();
        }

        internal static void Stop(MonoBehaviour owner, string methodName)
        {
            foreach (Coroutine co in running.ToArray())
                if (ReferenceEquals(co.owner, owner) && (methodName == null || co.methodName == methodName))
                {
                    co.done = true;
                    running.Remove(co);
                }
        }

        /// Waits that end with the frame's Update: null, WaitForSeconds, and anything with isDone (WWW, AsyncOperation).
        internal static void ResumeAfterUpdate()
        {
            foreach (Coroutine co in Snapshot())
            {
                object y = co.waitingFor;
                if (y is Coroutine || y is WaitForFixedUpdate || y is WaitForEndOfFrame || co.yieldFrame >= Time.frameCount) continue;
                if (y is WaitForSeconds && Time.time < co.resumeTime) continue;
                if (y != null && !IsDone(y)) continue;
                Step(co);
            }
        }

        internal static void ResumeAfterFixedUpdate()
        {
            foreach (Coroutine co in Snapshot())
                if (co.waitingFor is WaitForFixedUpdate && co.yieldFixedStep < fixedStep) Step(co);
        }

        internal static void ResumeEndOfFrame()
        {
            var waiting = new List<Coroutine>();
            foreach (Coroutine co in Snapshot()) if (co.waitingFor is WaitForEndOfFrame) waiting.Add(co);
            foreach (Coroutine co in waiting) if (!co.done && co.waitingFor is WaitForEndOfFrame) Step(co);
        }

        /// Coroutines that may go on now: the owner exists and its object is active (others are dropped or wait).
        static List<Coroutine> Snapshot()
        {
            var list = new List<Coroutine>();
            foreach (Coroutine co in running.ToArray())
            {
                if (co.done) continue;
                if (co.owner.destroyed) { co.done = true; running.Remove(co); continue; }
                // Unity stops every coroutine of a behaviour whose GameObject is deactivated. Here
                // such coroutines are only skipped while the object is inactive, and they continue
                // from where they were once it is active again.
                if (co.owner.gameObject == null || co.owner.gameObject.activeFlag) list.Add(co);
            }
            return list;
        }

        static readonly Dictionary<Type, PropertyInfo> isDoneCache = new Dictionary<Type, PropertyInfo>();

        static bool IsDone(object y)
        {
            Type t = y.GetType();
            if (!isDoneCache.TryGetValue(t, out PropertyInfo p))
            {
                p = t.GetProperty("isDone", BindingFlags.Instance | BindingFlags.Public);
                if (p != null && p.PropertyType != typeof(bool)) p = null;
                isDoneCache[t] = p;
            }
            return p == null || (bool)p.GetValue(y);
        }

        // Invoke / InvokeRepeating (a repeating invoke runs at most once per frame)

        internal static void AddInvoke(MonoBehaviour owner, string methodName, float time, float repeatRate)
        {
            invokes.Add(new Invocation { owner = owner, methodName = methodName, due = Time.time + time, rate = repeatRate });
        }

        internal static void CancelInvoke(MonoBehaviour owner, string methodName)
        {
            foreach (Invocation inv in invokes)
                if (ReferenceEquals(inv.owner, owner) && (methodName == null || inv.methodName == methodName)) inv.cancelled = true;
            invokes.RemoveAll(inv => inv.cancelled);
        }

        internal static bool IsInvoking(MonoBehaviour owner, string methodName)
        {
            foreach (Invocation inv in invokes)
                if (!inv.cancelled && ReferenceEquals(inv.owner, owner) && (methodName == null || inv.methodName == methodName)) return true;
            return false;
        }

        internal static void RunInvokes()
        {
            foreach (Invocation inv in invokes.ToArray())
            {
                if (inv.cancelled || inv.due > Time.time) continue;
                if (inv.owner.destroyed) { inv.cancelled = true; continue; }
                if (inv.rate >= 0f) inv.due = Math.Max(inv.due + inv.rate, Time.time); else inv.cancelled = true;
                MethodInfo m = Messages.Find(inv.owner.GetType(), inv.methodName, 0);
                if (m == null || m.GetParameters().Length != 0)
                    Debug.LogError("Trying to Invoke method: " + inv.owner.GetType().Name + "." + inv.methodName + " couldn't be called.");
                else Messages.Invoke(inv.owner, m, null);
            }
            invokes.RemoveAll(inv => inv.cancelled);
        }
    }
}
