/*
 * Limits how many Activator components count as on at once. Each Activator adds itself to a static
 * registry in Awake. StaticUpdate periodically ranks them by squared distance to the nearest
 * player character, or to the follow camera when there are none, scaled by each one's priority
 * factor. Only the closest enabled ones, up to MAX_ACTIVES, get On set. InsideRange tests any
 * position against the most recent ranking.
 */
using System.Collections.Generic;
using UnityEngine;
using System;

public class Activator : MonoBehaviour
{
	static int sleepingFramesCount = 0;
	
	bool on;
	static List<Activator> activators = new List<Activator>();
	static List<Activator> list = new List<Activator>();
	static Dictionary<Activator, float> priorities = new Dictionary<Activator, float>();
	public static int MAX_ACTIVES = 20;
	
	public static void StaticUpdate()
	{
		// A refresh needs both 0.2 s of real time since the last one and at least 10 skipped
		// calls; clients never refresh, so their On values stay as they are.
		if(
			NetworkEx.isClient || 
			Time.realtimeSinceStartup - lastRefreshTime < refreshFrequency ||
			sleepingFramesCount < 10
			)
		{
			sleepingFramesCount++;
			return;
		}
		sleepingFramesCount = 0;
		lastRefreshTime = Time.realtimeSinceStartup;
		
		list.Clear();
		priorities.Clear();
		
		// Destroyed components compare equal to null, so they are collected here and removed after
		// the loop; removing them inside the foreach would break the enumerator.
		List<Activator> nullActivators = new List<Activator>();
		foreach(Activator activator in activators)
		{
			if(activator == null)
			{
				nullActivators.Add(activator);
				continue;
			}
			Vector3 activatorPosition = activator.transform.position;
			
			// A smaller value means closer, so a priorityFactor above 1 moves an activator down
			// the ranking.
			float activatorPriority = GetPriority(activatorPosition) * activator.priorityFactor;
			priorities.Add(activator, activatorPriority);
			list.Add(activator);
		}
		foreach(Activator activator in nullActivators)
		{
			activators.Remove(activator);
		}
		
		// list maintains activator list, ordered by priority
		list.Sort(Compare);
		int count = 0;
		foreach(Activator activator in list)
		{
			// Disabled activators are switched off and use no slot; with MAX_ACTIVES 20, the 20
			// nearest enabled ones are on even when disabled ones rank between them.
			activator.on = activator.enabled && count < MAX_ACTIVES;
			if(activator.enabled)
			{
				count++;
			}
		}
	}
	
	public static float GetPriority(Vector3 position)
	{
		// Starts at infinity so the first player sets the minimum, and despite the name the result
		// is the smallest squared distance; with no player characters it stays infinite and the
		// camera distance is used.
		float maxPriority = float.PositiveInfinity;
		foreach(Transform child in Net.PlayerCharacters.transform)
		{
			Vector3 delta = (child.position - position);
			maxPriority = Mathf.Min(delta.sqrMagnitude, maxPriority);
		}
		if(maxPriority == float.PositiveInfinity)
		{
			maxPriority = Mathf.Min((FollowCamera.Instance.transform.position - position).sqrMagnitude, maxPriority);
		}
		return maxPriority;
	}
	
	public static bool InsideRange(Vector3 position)
	{
		// With fewer than MAX_ACTIVES ranked, every position fits; otherwise a position fits if it
		// is closer than one of the first MAX_ACTIVES entries of the last ranking.
		if(list == null || list.Count < MAX_ACTIVES)
		{
			return true;
		}
		float customPriority = GetPriority(position);
		int count = 0;
		foreach(Activator activator in list)
		{
			if(priorities[activator] > customPriority)
			{
				return true;
			}
			count++;
			if(count >= MAX_ACTIVES)
			{
				return false;
			}
		}
		return true;
	}
	
	public static int Compare(Activator x, Activator y)
	{
		float xPriority = priorities[x];
		float yPriority = priorities[y];
		// Ascending order, so the closest activator sorts first.
		return xPriority > yPriority ? 1 : (xPriority < yPriority ? -1 : 0);
	}
	
	
	public bool On
	{
		get
		{
			return on;
		}
	}
	
	void Awake()
	{
		activators.Add(this);
	}
	
	void OnDestroyEx()
	{
		activators.Remove(this);
	}
	
	/// <summary>
	/// Children are set before the node itself, and the excluded object keeps its own flag while
	/// its descendants are still set.
	/// </summary>
	static void SetActiveRecursivelyExcluding(GameObject go, bool value, GameObject excluded)
	{
		foreach(Transform child in go.transform)
		{
			SetActiveRecursivelyExcluding(child.gameObject, value, excluded);
		}
		if(go != excluded)
		{
			go.active = value;
		}
	}
	
	GameObject observedGO = null;
	
	float priorityFactor = 1; // default
	
	static float lastRefreshTime = 0;
	static float refreshFrequency = 0.2f;
	
	/// <summary>
	/// An existing component is returned unchanged, without applying startOn or priorityFactor.
	/// </summary>
	public static Activator Add(GameObject where, bool startOn = true, float priorityFactor = 1)
	{
		Activator activator = where.GetComponent<Activator>();
		if(activator)
		{
			return activator;
		}
		
		activator = (Activator)where.AddComponent(typeof(Activator));
		activator.on = startOn;
		activator.priorityFactor = priorityFactor;
		
		return activator;
	}
}
