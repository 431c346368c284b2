/*
 * Runs a loader's work as a Unity coroutine on the shared Game instance instead of step-by-step
 * polling. The first Update starts RunInternal once. RunInternal marks the loader busy, runs the
 * overridable Run, then fills progress and marks it done. Run bodies use WaitForLoader to drive
 * child loaders frame by frame, folding their progress, status, tag and errors into this loader.
 */
using UnityEngine;
using System.Collections;

public class CoroutineLoader : Loader
{
	private bool coroutineStarted = false;
	
	public static bool EMULATE_SLOW_LOADERS
	{
		get { return Input.GetKey(KeyCode.LeftControl); }
	}
	
	protected Coroutine StartCoroutine(IEnumerator routine)
	{
		return Game.Instance.StartCoroutine(routine);
	}
	
	protected override void UpdateInternal()
	{
		// RunInternal sets done to false before its first yield, so Update reports busy unless Run
		// finishes without ever yielding.
		if(!coroutineStarted)
		{
			coroutineStarted = true;
			StartCoroutine(RunInternal());
		}
	}
	
	IEnumerator RunInternal()
	{
		done = false;
		currentProgressPoints = 0;
		totalProgressPoints = 1;
		
		yield return StartCoroutine(Run());
		
		currentProgressPoints = totalProgressPoints;
        done = true;
	}
	
    protected virtual IEnumerator Run()
    {
		yield return new WaitForEndOfFrame();
    }
	
	protected IEnumerator WaitForLoader(Loader loader, float assignedPoints)
	{
		status = "Wait Starts: " + loader.ToString();
		
		LoadingTag oldTag = loadingTag;
		// The child's tag stands in while it runs and the previous tag is put back afterwards.
		loadingTag = loader.Tag;
		
		float startCurrentProgressPoints = currentProgressPoints;		
		
		while(loader.Update())
		{
			// Example: starting at 2 points with 5 assigned and a child at 40% gives 2 + 0.4 * 5 =
			// 4.
			currentProgressPoints = startCurrentProgressPoints + loader.Progress * assignedPoints;
			status = "w: " + loader.Status;
			
			// With left Control held in dev mode, each poll waits five seconds instead of one
			// frame.
			if(EMULATE_SLOW_LOADERS && Game.DevMode)
				yield return new WaitForSeconds(5);
			else
				yield return new WaitForEndOfFrame();
		}
		
		status = "Wait Ends: " + loader.ToString();
		currentProgressPoints = startCurrentProgressPoints + assignedPoints;
		lastError += loader.LastError;
		
		loadingTag = oldTag;
	}
}
