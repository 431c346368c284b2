/*
 * Schedules CoroutineEx jobs on one shared MonoBehaviour. Exclusive jobs are keyed by name, so
 * only one per name is tracked as running; a later job with a busy name stops the current one if
 * it is stoppable, then waits in the queue. Non-exclusive jobs always queue, and LateUpdate starts
 * them while fewer than MAX_NON_EXCLUSIVE_ROUTINES are counted as running. Starting relies on the
 * static instance set in Awake.
 */
using UnityEngine;
using System.Collections.Generic;

public class Coroutiner : MonoBehaviour
{    
    static Coroutiner instance;
    static Dictionary<string, CoroutineEx> exclusiveRoutines = new Dictionary<string, CoroutineEx>();
    static List<CoroutineEx> runningRoutines = new List<CoroutineEx>();
    static List<CoroutineEx> waitingRoutines = new List<CoroutineEx>();
    /// <summary>
    /// Counts only non-exclusive routines started from the queue and drops when they finish, so
    /// exclusive routines never appear in RunningCount.
    /// </summary>
    static int currentlyRunning = 0;

    public static int RunningCount
    {
        get { return currentlyRunning; }
    }

    const int MAX_NON_EXCLUSIVE_ROUTINES = 15;

    void Awake()
    {
        if (instance != null)
        {
            DebugEx.LogError("There can be only one Coroutiner instance!", this);
        }

        instance = this;
    }

    public static void Start(CoroutineEx coroutine)
    {
        if (coroutine.IsExclusive)
        {
            if (exclusiveRoutines.ContainsKey(coroutine.Name))
            {
                if (exclusiveRoutines[coroutine.Name].IsStoppeable)
                {
                    DebugEx.LogWarning(coroutine.Name + " is stopping!");
                    exclusiveRoutines[coroutine.Name].Stop();


                    // An earlier queued job with the same name is dropped, so the newest request
                    // replaces it in the queue.
                    CoroutineEx exclusiveInWaiting = FindInWaitingList(coroutine);
                    if(exclusiveInWaiting != null) {
                        waitingRoutines.Remove(exclusiveInWaiting);
                    }

                }

                

                // The new job waits even when the current one is not stoppable, and starts from
                // LateUpdate once the running one has finished and its name is freed.
                waitingRoutines.Add(coroutine);
            }
            else
            {
                exclusiveRoutines.Add(coroutine.Name, coroutine);
                instance.StartCoroutine(coroutine.Run());
            }
        }
        else
        {
            waitingRoutines.Add(coroutine);
        }
    }

    public static void StopExclusive(string name)
    {
        if (exclusiveRoutines.ContainsKey(name))
        {
            exclusiveRoutines[name].Stop();
        }
    }

    void LateUpdate()
    {
        if (exclusiveRoutines.Count > 0)
        {
            // Finished entries are collected first and removed afterwards, because removing from a
            // Dictionary while enumerating it throws. Clearing them before the queue pass lets a
            // waiting job with the same name start in the same LateUpdate.
            List<CoroutineEx> needToClearEx = new List<CoroutineEx>();
            foreach (KeyValuePair<string, CoroutineEx> exc in exclusiveRoutines)
            {
                if (exc.Value.HasFinished)
                {
                    needToClearEx.Add(exc.Value);
                }
            }

            foreach (CoroutineEx c in needToClearEx)
            {
                exclusiveRoutines.Remove(c.Name);
            }
        }

        if (waitingRoutines.Count > 0)
        {
            for (int i = 0; i < waitingRoutines.Count; i++)
            {
                CoroutineEx c = waitingRoutines[i];

                if (c.IsExclusive)
                {
                    if (!exclusiveRoutines.ContainsKey(c.Name))
                    {
                        exclusiveRoutines.Add(c.Name, c);
                        instance.StartCoroutine(c.Run());

                        waitingRoutines.Remove(c);
                    }
                }
                else
                {
                    // For example, with 15 counted as running, a sixteenth job stays queued until
                    // a later LateUpdate sees one report HasFinished.
                    if (currentlyRunning < MAX_NON_EXCLUSIVE_ROUTINES)
                    {
                        instance.StartCoroutine(c.Run());
                        waitingRoutines.Remove(c);
                        runningRoutines.Add(c);
                        currentlyRunning++;
                    }
                }
            }
        }

        if (runningRoutines.Count > 0)
        {
            for (int i = 0; i < runningRoutines.Count; i++)
            {
                CoroutineEx c = runningRoutines[i];

                if (c.HasFinished)
                {
                    currentlyRunning--;
                    runningRoutines.Remove(c);
                }
            }
        }
    }

    static CoroutineEx FindInWaitingList(CoroutineEx coroutine) {
        foreach (CoroutineEx c in waitingRoutines)
        {
            if (c.Name == coroutine.Name)
            {
                return c;
            }
        }

        return null;
    }

}
