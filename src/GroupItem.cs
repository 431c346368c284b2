using UnityEngine;
using System.Collections.Generic;

[AddComponentMenu("Atmo/GroupItem")]
public class GroupItem : MonoBehaviour 
{
	// some props need to ask a random item for a given environment to be placed in them.
	// for that, we need it to know about items currently in the map. 
	// The GroupItem may be showed/hidden according to this
	public bool Visible
	{
		get{ return visibleOnRelease || Game.DevMode || (visibleAsTesterItem && BuildFlags.AllowTesterItems); }
	}

	public string[] items;

	List<string> runtimeItems;

	public bool visibleOnRelease = false;
	
	public bool visibleAsTesterItem = false;
	
	string[] allItemsCache = null;
	
	public string[] AllItems
	{
		get{
			// In the editor the list is rebuilt on every read; otherwise it is cached until
			// runtime items change.
			if(allItemsCache == null || Game.IsEditor)
			{
				List<string> result = new List<string>();
				if(items != null)
					result.AddRange(items);
				if(runtimeItems != null)
					result.AddRange(runtimeItems);
				allItemsCache = result.ToArray();
			}
			return allItemsCache;
		}
	}

	public void ClearRuntimeItems()
	{
		if(runtimeItems != null)
		{
			runtimeItems.Clear();
			allItemsCache = null;
		}
	}

	public void AddRuntimeItem(string resourceName)
	{
		if(runtimeItems == null)
			runtimeItems = new List<string>();
		// Duplicate resource names are ignored, and the cache is dropped only when the list
		// changes.
		if(!runtimeItems.Contains(resourceName))
		{
			runtimeItems.Add(resourceName);
			allItemsCache = null;
		}
	}
}
