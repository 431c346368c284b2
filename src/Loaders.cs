/*
 * Keeps a static, ordered list of loaders and polls them each frame. The first loader still
 * reporting work becomes CurrentLoader and stops the scan, so later loaders wait their turn.
 * Coroutine loaders found done before it are removed as one-shot work, while plain loaders stay
 * and are re-polled every frame.
 */
using UnityEngine;
using System.Collections.Generic;

public class Loaders : MonoBehaviour
{	
	static List<Loader> loaders = new List<Loader>();
	
	static List<Loader> toRemove = new List<Loader>();
	
	public static void Add(Loader loader)
	{
		DebugEx.Log("+++ Adding Loader: " + loader.GetType().ToString());
		loaders.Add(loader);
	}
		
	public static void AddFirst(Loader loader)
	{
		DebugEx.Log("+++ Adding Loader First: " + loader.GetType().ToString());
		// Inserting at index 0 makes this loader the first one polled.
		loaders.Insert(0, loader);
	}
	
	private static Loader currentLoader = null;
	public static Loader CurrentLoader
	{
		get { return currentLoader; }
	}
	
	void Awake()
	{
		AddFirst(new LoaderStart());
		
		Add(new LoaderCommonResources());
		
		Add(new LoaderWaitingForSessions());
		Add(new LoaderConnectingToHost());
		Add(new LoaderWebCC());
		Add(new LoaderLevelBrowser());
		Add(new LoaderCreatingSession());
		Add(new LoaderJoiningSession());
		
        Add(new LoaderCharacterStore());
		
		Add(new LoaderLoadLevel());
		Add(new LoaderRedCarpet());
		Add(new LoaderDesign());
	}
	
	void Update()
	{	
		toRemove.Clear();
		
		Loader value = currentLoader;
		
		currentLoader = null;
		
		foreach(Loader loader in loaders)
		{
			if(loader.Update())
			{
				// Example: if LoaderStart is done and LoaderCommonResources is still busy,
				// LoaderStart is queued for removal and LoaderCommonResources becomes current.
				currentLoader = loader;
				break;
			}
			
			if(loader is CoroutineLoader)
			{
				toRemove.Add(loader);
			}
		}
		
		if(value != currentLoader)
			DebugEx.LogWarning("CurrentLoader is now: " + (currentLoader != null ? currentLoader.Status : "null"));
		
		
		// Removal happens after the loop because changing a list during foreach throws.
		foreach(Loader loader in toRemove)
		{
			DebugEx.Log("--- Removing Loader: " + loader.GetType().ToString());
			
			if(!loaders.Remove(loader))
			{
				DebugEx.LogError("loader was not removed!");
			}
		}
	}
}
