/*
 * Measures the frame rate each frame from real elapsed time and keeps a static running minimum,
 * maximum, sum and sample count that every caller shares. The first component's Awake switches
 * sampling on. StartProfiling resets the statistics. StopProfiling posts the minimum, maximum and
 * average, tagged with multiplayer session or solo map context, through Request.PostEvent, then
 * halts sampling.
 */
using System.Collections;
using UnityEngine;

public class FPSProfiler: MonoBehaviour
{
    private static int minimum = int.MaxValue;
    public static int Minimum { get { return minimum; } }
    public static int Maximum { get { return maximum; } }
    /// <summary>
    /// The division is integer division on longs before the float conversion, so a total of 175
    /// over 3 samples gives 58, not 58.33.
    /// </summary>
    public static float Average { get { return (samples != 0) ? (total / samples) : 0; } }
    public static int Current { get { return currentFrameRate; } }

    private static bool  profiling;
    private static long  samples;
    private static int   maximum;
    private static long  total;

    private static FPSProfiler  instance;
    private static float        lastUpdateTime;
    private static int          currentFrameRate;

    private void Awake()
    {
        if(instance)
        {
            DebugEx.LogError("There's already an instance of FPSProfiler");
            return;
        }
        instance = this;
        profiling = true;
    }

    private void Update()
    {
        if(profiling)
        {
            var currentTime = Time.realtimeSinceStartup;
            var elapsedTime = currentTime - lastUpdateTime;

            // A zero interval would divide by zero, so that frame is skipped without taking a
            // sample.
            if(!Mathf.Approximately(elapsedTime, 0))
            {
                // An interval of 0.016 seconds gives 62.5, which floors to 62.
                currentFrameRate = Mathf.FloorToInt(1.0f / elapsedTime);
                lastUpdateTime   = currentTime;
                minimum          = Mathf.Min(minimum, currentFrameRate);
                maximum          = Mathf.Max(maximum, currentFrameRate);

                total += currentFrameRate;
                ++samples;
            }
        }
    }

    public static void StartProfiling()
    {
        samples  = 0;
        // Minimum reads int.MaxValue until the first sample replaces it.
        minimum  = int.MaxValue;
        maximum  = 0;
        total    = 0;
        profiling = true;
    }

    public static void StopProfiling()
    {
		var props = new Hashtable();
		props.Add("min", Minimum.ToString());
		props.Add("max", Maximum.ToString());
		
		var attrs = new Hashtable();
		attrs.Add("uid", Net.LoginId);
		attrs.Add("type", "fps");
		if(Net.CurrentSession != null)
		{
            attrs.Add("v1", "MP");
            attrs.Add("v2", (Net.CurrentSession != null)? Net.CurrentSession.sessionId.ToString() : "-1");
	    }
	    else
	    {
	    	attrs.Add("v1", "Solo");
            attrs.Add("v2", (Map.currentMap != null)? Map.currentMap.id.ToString() : "-1");
	    }		
		
		// The average is truncated again to an int here.
		attrs.Add("v3", (int)Average);
		attrs.Add("props", props);
		    		
		Request.PostEvent(attrs); 	
		
		profiling = false;
    }



}
