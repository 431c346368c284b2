/*
 * Static accessors that lazily instantiate each skin prefab by resource name under the Interface
 * object, then return that skin type's static Instance. The created object is cached in table, so
 * later calls skip instantiation. The returned Instance is whatever the skin's own Awake assigned,
 * and it may be null while the resource is not yet available.
 */
using UnityEngine;
using System.Collections;

public class Skins : MonoBehaviour
{
	/// <summary>
	/// Limits the not-loaded warning to one per five seconds of real time outside the editor; in
	/// the editor every failed call logs.
	/// </summary>
	private static float lastWarningTime = 0;
	private static Hashtable table = new Hashtable();

	// Utility
	private static void InstantiateSkinIfNeeded( string resourceName )
	{
		// The Hashtable indexer returns null for an absent key, so the first call for a name also
		// enters here.
		if(table[resourceName] == null)
		{
			GameObject obj = AtmoResources.Get(resourceName);
			
			if(obj)
			{
				GameObject skinObject = (GameObject) GameObject.Instantiate(obj);
				skinObject.name = resourceName;
				skinObject.transform.parent = Interface.Instance.transform;
				table[resourceName] = skinObject;
			}
			else if(Time.realtimeSinceStartup > lastWarningTime + 5 || Game.IsEditor)
			{
				lastWarningTime = Time.realtimeSinceStartup;
				DebugEx.LogWarning("Skin not loaded yet: " + resourceName);
			}
		}
	}

	// Get Methods
	public static AtmoSkin AtmoSkin
	{
		get
		{
			InstantiateSkinIfNeeded("AtmoSkin");
			return AtmoSkin.Instance;
		}
	}
	public static BigButtonsSkins BigButtonsSkins
	{
		get
		{
			InstantiateSkinIfNeeded("BigButtonsSkins");
			return global::BigButtonsSkins.Instance;
		}
	}
	public static CCSkin CCSkin
	{
		get
		{
			InstantiateSkinIfNeeded("CCSkin");
			return CCSkin.Instance;
		}
	}
	public static DesignSkin DesignSkin
	{
		get
		{
			InstantiateSkinIfNeeded("DesignSkin");
			return DesignSkin.Instance;
		}
	}
	public static EndGameSkin EndGameSkin
	{
		get
		{
			InstantiateSkinIfNeeded("EndGameSkin");
			return EndGameSkin.Instance;
		}
	}
	public static InGameSkin InGameSkin
	{
		get
		{
			InstantiateSkinIfNeeded("InGameSkin");
			return global::InGameSkin.Instance;
		}
	}
	public static LevelBrowserSkin LevelBrowserSkin
	{
		get
		{
			InstantiateSkinIfNeeded("LevelBrowserSkin");
			return global::LevelBrowserSkin.Instance;
		}
	}
	public static LoadingSkin LoadingSkin
	{
		get
		{
			InstantiateSkinIfNeeded("LoadingSkin");
			return global::LoadingSkin.Instance;
		}
	}
	public static PlayHUDSkin PlayHUDSkin
	{
		get
		{
			InstantiateSkinIfNeeded("PlayHUDSkin");
			return global::PlayHUDSkin.Instance;
		}
	}
	public static ProfileSkin ProfileSkin
	{
		get
		{
			InstantiateSkinIfNeeded("ProfileSkin");
			return global::ProfileSkin.Instance;
		}
	}
	public static bool AreLoaded
	{
		// Requires both the Interface object, which instantiated skins are parented under, and
		// loaded GUI resources.
		get { return Interface.Instance != null && AtmoResources.AreResourcesLoaded(Exportable.GUI); }
	}

}
