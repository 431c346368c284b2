/*
 * Wraps a network view identifier that works under two backends: when NetworkEx.Type is Unity it
 * defers to the wrapped NetworkViewID, otherwise identity is the pair of custom ID and owner actor
 * number. Equality, hashing, ownership and the unassigned value all read NetworkEx.Type at call
 * time, so the same two values can compare differently after the backend changes. Descriptions
 * live in one static dictionary keyed by these IDs: they are registered once per ID, shown by
 * ToString, pruned against NetworkViewEx.Find and sent through Net.
 */
using UnityEngine;
using System.Collections.Generic;
using ExitGames.Client.Photon;

public struct NetworkViewIDEx
{
	private NetworkViewID _nvid;
	private int _customID;
	private int _ownerID;
	
	public NetworkViewIDEx(NetworkViewID id)
	{
		_nvid = id;
		_customID = 0;
		_ownerID = -1;
	}
	
	public NetworkViewIDEx(int customID, int ownerID){
		_nvid = NetworkViewID.unassigned;
		_customID = customID;
		_ownerID = ownerID;
	}
	
	private static NetworkViewIDEx _unassigned = new NetworkViewIDEx(NetworkViewID.unassigned);
	/// <summary>
	/// The non-Unity unassigned value is the pair (-1, -1), which the unassigned property returns
	/// whenever the backend is not Unity.
	/// </summary>
	private static NetworkViewIDEx _unassignedCustom = new NetworkViewIDEx(-1,-1);
	
	public NetworkViewID nvid{
		get{return _nvid;}
		set{_nvid = value;}
	}
		
	public int customID{
		get{return _customID;}
		set{_customID = value;}
	}
	
	public int ownerID{
		get{return _ownerID;}
		set{_ownerID = value;}
	}
	
	
	/// <summary>
	/// Off Unity, a negative local actor number means not in a room, so nothing is mine. An owner
	/// of -1 with a real custom ID counts as server-owned, so (custom 5, owner -1) is mine only on
	/// the server, while the unassigned pair (-1, -1) never passes that branch.
	/// </summary>
	public bool isMine{
		get{
			if(NetworkEx.Type==NetType.Unity)return _nvid.isMine;
			if(NetworkEx.player.actorNr<0)return false;
			return _ownerID == NetworkEx.player.actorNr || (_ownerID==-1 && _customID!=-1 && NetworkEx.isServer);
		}
	}
	
	public NetworkPlayerEx owner{
		get{
			if(NetworkEx.Type!=NetType.Unity){
				DebugEx.LogError("owner not implemented without using Unity Networking");
				return new NetworkPlayerEx(-1);
			}
			return new NetworkPlayerEx(_nvid.owner);
		}

	}
	
	public static NetworkViewIDEx unassigned{
		get{
			if(NetworkEx.Type!=NetType.Unity){
				return _unassignedCustom;
			}
			return _unassigned;
		}
	}
	
	
	/// <summary>
	/// Off Unity only the custom and owner pair is compared and the wrapped NetworkViewID is
	/// ignored; any non-NetworkViewIDEx argument logs an error and is unequal.
	/// </summary>
	public override bool Equals (object other)
	{
		if(other is NetworkViewIDEx){
				var nvidEx = (NetworkViewIDEx)other;
				if(NetworkEx.Type!=NetType.Unity){
					return nvidEx._customID == _customID && nvidEx._ownerID == _ownerID;
				}else{
					return _nvid.Equals(nvidEx._nvid);
				}
		}
		DebugEx.LogError("Comparing NetworkViewIDEx with other object");
		return false;
	}

	public override int GetHashCode ()
	{
		if(NetworkEx.Type!=NetType.Unity){
			// A plain sum, so (1, 2) and (2, 1) share a hash and are told apart only by Equals.
			return _customID.GetHashCode() + _ownerID.GetHashCode();
		}else{
			return _nvid.GetHashCode();
		}
	}
	
	public override string ToString ()
	{
		if(NetworkEx.Type!=NetType.Unity){
			// Formats as (owner, custom):"description", and the description lookup itself hashes
			// this ID.
			string val = "("+_ownerID+", "+_customID+")";
			val += ":\""+Description+"\"";
			return val;
		}else{
			return _nvid.ToString();
		}
	}
	

	
	[ContextMenu("Log")]
	public void Log(){
		DebugEx.Log("NVIDEx: "+ToString());
	}
	
	public static bool operator != (NetworkViewIDEx lhs, NetworkViewIDEx rhs)
	{
		if(NetworkEx.Type!=NetType.Unity){
			return lhs._customID != rhs._customID || lhs._ownerID != rhs._ownerID;
		}else{
			return lhs._nvid != rhs._nvid;
		}
	}
	
	public static bool operator == (NetworkViewIDEx lhs, NetworkViewIDEx rhs)
	{
		if(NetworkEx.Type!=NetType.Unity){
			return lhs._customID == rhs._customID && lhs._ownerID == rhs._ownerID;
		}else{
			return lhs._nvid == rhs._nvid;
		}
	}
	

	
	/// <summary>
	/// Keys hash and compare through the overrides above, so entries are found by the backend rule
	/// in force at lookup time.
	/// </summary>
	private static Dictionary<NetworkViewIDEx, string> viewIDToDescription = new Dictionary<NetworkViewIDEx, string>();
	
	public static void ClearDescriptions(){
		viewIDToDescription.Clear();
	}
	
	public string Description{
		get{
			if(viewIDToDescription.ContainsKey(this))return viewIDToDescription[this];
			return string.Empty;
		}
		set{
			SetDescription(value);
		}
	}
	
	/// <summary>
	/// The first description registered for an ID wins; a different later value only logs a warning
	/// and is dropped.
	/// </summary>
	public void SetDescription(string value){
		if(viewIDToDescription.ContainsKey(this)){
			if(viewIDToDescription[this] != value){
				DebugEx.LogWarning("NetworkViewIDEx description already registered with: "+viewIDToDescription[this]+" cannot register description: "+value);
			}
			return;
		}
		viewIDToDescription.Add(this, value);
	}
	
	public void SetDescription(NetInstance ni){
		SetDescription("NI:"+AtmoResources.GetResourceName(ni.gameObject)+"."+ni.name);
	}
	
	public void SetDescription(NetworkViewEx nv){
		SetDescription("NV:"+AtmoResources.GetResourceName(nv.gameObject)+"."+nv.name+":"+(nv.observed?nv.observed.name+"{"+nv.observed.GetType().ToString()+"}":"null"));
	}
	
	public static void ClearUnusedDescriptions(){
		// Keys are gathered first because removing from a Dictionary while enumerating it throws.
		List<NetworkViewIDEx> toRemove = new List<NetworkViewIDEx>();
		foreach(var pair in viewIDToDescription){
			NetworkViewEx nv = NetworkViewEx.Find(pair.Key);
			if(!nv){
				toRemove.Add(pair.Key);
			}
		}
		foreach(var rem in toRemove){
			viewIDToDescription.Remove(rem);
		}
	}
	
	public static void SendDescriptions(){
		foreach(var pair in viewIDToDescription){
			NetworkViewIDEx viewID = pair.Key;
			string description = viewID.Description;
			// IDs with an empty description are not sent.
			if(!string.IsNullOrEmpty(description)){
				Net.SendViewIDDescription(viewID);
			}
		}
	}
	
	public static void LogDescriptions(){
		DebugEx.Log("ViewID Descriptions: "+viewIDToDescription.Count+"\n");
		foreach(var pair in viewIDToDescription){
			DebugEx.Log(pair.Key.ToString());
		}
	}

}
