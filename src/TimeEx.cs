/*
 * Measures frame intervals in real, unscaled time and caches each value once per frame, so
 * repeated reads within a frame return the same delta. The smoothed delta follows a drop
 * immediately, but a rise only counts after a second larger frame in a row, and then it eases
 * toward the new value. The fixed delta is the gap between successive fixedTime values. The
 * component's own Update and FixedUpdate read these properties so the caches advance even when
 * nothing else reads them.
 */
using UnityEngine;

public class TimeEx : MonoBehaviour
{
	static float updateDeltaTime = 0;
	static float lastUpdateTime = 0;
	static int frameCount = 0;
	
	static float lastUpdateTimeSmooth = 0;
	static float updateDeltaTimeSmooth = 0;
	static int frameCountSmooth = 0;
	static bool biggerSkipped = false;
	
	static float lastFixedUpdateTime = 0;
	static float fixedUpdateDeltaTime = 0;
	
	public static float UpdateDeltaTime
	{
		get
		{
			if (frameCount != Time.frameCount)
			{
				updateDeltaTime = Time.realtimeSinceStartup - lastUpdateTime;
				lastUpdateTime = Time.realtimeSinceStartup;
				frameCount = Time.frameCount;
			}
			
			return updateDeltaTime;
		}
	}

	public static float UpdateDeltaTimeSmooth
	{
		get
		{
			if (frameCountSmooth != Time.frameCount)
			{
				float oldTime = updateDeltaTimeSmooth;
				float newTime = Time.realtimeSinceStartup - lastUpdateTimeSmooth;
				
				// With an old value of 0.016 and a new one of 0.05, the first such frame is
				// skipped. A second one gives 0.016 + 0.2 * 0.034 = 0.0228.
				if (oldTime == 0 || newTime < oldTime)
				{
					updateDeltaTimeSmooth = newTime;
					biggerSkipped = false;
				}
				else if (biggerSkipped)
				{
					updateDeltaTimeSmooth = Mathf.Lerp(oldTime, newTime, 0.2f);
				}
				else
				{
					biggerSkipped = true;
				}

				lastUpdateTimeSmooth = Time.realtimeSinceStartup;
				frameCountSmooth = Time.frameCount;
			}
			
			return updateDeltaTimeSmooth;	
		}	
	}

	public static float FixedUpdateDeltaTime
	{
		get
		{
			// This is keyed on fixedTime, so every read within one fixed step returns the cached
			// value.
			if (Time.fixedTime == lastFixedUpdateTime)
			{
				return fixedUpdateDeltaTime;	
			}
				
			fixedUpdateDeltaTime = Time.fixedTime - lastFixedUpdateTime;
			lastFixedUpdateTime = Time.fixedTime;
						
			return fixedUpdateDeltaTime;
		}
	}

	public static float TimeScale
	{
		get { return Time.timeScale; }
		set { Time.timeScale = value; }
	}
	
	void Awake()
	{
		// Seeds the start time so that the first UpdateDeltaTime is not measured from zero.
		lastUpdateTime = Time.realtimeSinceStartup;
	}
	
	void Update()
	{
		if (UpdateDeltaTime == 0)
		{
		}
		
		if (UpdateDeltaTimeSmooth == 0)
		{
		}
	}

	void FixedUpdate()
	{
		if (FixedUpdateDeltaTime == 0)
		{
		}
	}
}
