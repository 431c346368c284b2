/*
 * Base progress tracker that is polled once per frame through Update, which reports whether work
 * remains. Each UpdateInternal pass starts from done true and zero points. Subclasses then add
 * weighted flags and partial progress, and any unmet flag clears done. Progress is the clamped
 * ratio of earned to total points, while Status, Tag and LastError expose text for loading screens
 * and parent loaders.
 */
using UnityEngine;
using System.Collections.Generic;

public class Loader
{
	private bool updateOnce = false;
	
	protected bool done = false;
	protected float currentProgressPoints = 0;
	protected float totalProgressPoints = 0;
	
	protected LoadingTag loadingTag = LoadingTag.Start;
	
	private List<string> pendingFlags = new List<string>();
	
	private string _status = string.Empty;
	protected string status
	{
		get { return _status; }
		set
		{
			if(_status != value)
				Print(value);
			
			_status = value;
		}
	}
	
	protected string lastError = string.Empty;
	
	protected bool AddFlag(bool flag, float flagProgressPoints, string debugDescription)
	{
		// An unmet flag still adds its points to the total, so two 1-point flags with one met give
		// Progress 0.5.
		if(flag)
			currentProgressPoints += flagProgressPoints;
		totalProgressPoints += flagProgressPoints;
		
		if(Game.DevMode && !flag)
		{
            pendingFlags.Add(debugDescription);
		}		
		
        // A single false flag keeps the loader busy for this pass.
        done &= flag;
		return flag;
	}
	
	protected void AddProgress(float customProgress01, float customProgressPoints)
	{
		// During the first UpdateInternal call updateOnce is still false, so partial progress
		// counts as zero on that pass.
		if(!updateOnce)
			customProgress01 = 0;
			
		currentProgressPoints += customProgress01 * customProgressPoints;
		totalProgressPoints += customProgressPoints;
	}
	
	public bool Done
    {
        get { return done; }
    }
	
    public float Progress
    {
        get 
		{
			// Avoids dividing by zero before any points are registered.
			if(totalProgressPoints == 0)
				return 0;
			return Mathf.Clamp01(currentProgressPoints/totalProgressPoints);
		}
    }
	
	public virtual string GetTitle()
	{
		return "Loading";
	}
	
	public LoadingTag Tag
	{
		get { return loadingTag; }
	}
	
	public string Status
	{
		get
		{
			string s = this.GetType().ToString() + ": " + status;
			if(pendingFlags.Count > 0)
			{
				s += " PF:";
				foreach(string ps in pendingFlags)
					s += " " + ps;
			}
			return s;
		}
	}
	
	public string LastError
	{
		get { return lastError; }
	}
	public bool Failed
	{
		get { return !string.IsNullOrEmpty(lastError); }
	}
	
	public bool Update()
	{
		UpdateInternal();
		updateOnce = true;
		// True means the loader still has work, which is how Loaders and WaitForLoader keep
		// polling it.
		return !done;
	}
	
	protected virtual void UpdateInternal()
	{
		done = true;		
		
		currentProgressPoints = 0;
		totalProgressPoints = 0;
		
		pendingFlags.Clear();
	}
	
	protected void Print(string text)
	{
		DebugEx.Log("*** " + this.GetType().ToString() + ": " + text);
	}
}
