/*
 * Static facade over a single User component that caches avatars, player info, profiles and friend
 * lists by user id. A lookup returns a cached object at once; on first use, or when a refresh is
 * asked for, it creates an empty object and starts a Request to fill it. Data for the logged-in id
 * lives in separate static fields. Update evicts avatars left unused for AVATAR_EXPIRATION_TIME,
 * checking every CHECK_TIME seconds. Awake must run before any static call, since the dictionaries
 * belong to the instance.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class User : MonoBehaviour
{
	public const float AVATAR_EXPIRATION_TIME = 90;
	public const float CHECK_TIME = 10;

	// Dictionaries of Users By id
    private Dictionary<long, AvatarInfo> userAvatars = new Dictionary<long, AvatarInfo>();
    private Dictionary<long, PlayerInfo> userInfo = new Dictionary<long, PlayerInfo>();
    private Dictionary<long, ProfileInfo> userProfiles = new Dictionary<long, ProfileInfo>();
    private Dictionary<long, List<long>> userFriends = new Dictionary<long, List<long>>();

	public Texture2D downloadingAvatar;
	public static Texture2D DownloadingAvatar
	{
		get {	return instance.downloadingAvatar; }
	}
	
	

    //////// Get "other users"
	public static AvatarInfo GetAvatar(long id)
    {
		// The local avatar is held in its own field and gets no lastTimeUsed stamp.
		if (id == Net.LoginId)
		{
			if (localAvatar == null)
			{
				localAvatar = new AvatarInfo();
				ImageCache.GetAvatar(id, localAvatar);
			}
			return localAvatar;
		}
		
        if(!instance.userAvatars.ContainsKey(id))
		{	
			instance.userAvatars[id] = new AvatarInfo();
			ImageCache.GetAvatar(id,instance.userAvatars[id]);
		}
		// Each lookup stamps the time, which Update compares against AVATAR_EXPIRATION_TIME.
		instance.userAvatars[id].lastTimeUsed = Time.realtimeSinceStartup;
		
		return instance.userAvatars[id];
    }

	public static void RemoveAvatar(long id)
	{
		if (id == Net.LoginId)
		{
			localAvatar = null;
		}
		else if (instance.userAvatars.ContainsKey(id))
		{
			instance.userAvatars[id].Reset();
			instance.userAvatars.Remove(id);
		}
	}

	public static void RemoveAllAvatars()
	{
		avatarsToRemove.Clear();
		// Keys are copied first because RemoveAvatar removes entries from the dictionary being
		// enumerated.
		foreach(KeyValuePair<long, AvatarInfo> keyValue in instance.userAvatars)
			avatarsToRemove.Add(keyValue.Key); 
		foreach(long id in avatarsToRemove)
			RemoveAvatar(id); 
	}
	
    public static PlayerInfo GetInfo(long id)
    {
        return GetInfo(id, false);
    }
    public static PlayerInfo GetInfo(long id, bool refresh)
    {
		// Offline mode returns a fresh empty PlayerInfo on each call and caches nothing.
		if (Game.OfflineMode)
			return new PlayerInfo();
		
		if(id == Net.LoginId)
		{
			if (localPlayer == null)
			{
				localPlayer = new PlayerInfo();
				refresh = true;
			}
			if(refresh)
			{
				// Set here and cleared by either callback, so it marks a local player request in
				// flight.
				isUpdatingLocalPlayerInfo = true;
				Request.GetPlayerInfo(id, localPlayer, OnDoneFetching, OnErrorFetching);
			}
			return localPlayer;
		}
		
        if (!instance.userInfo.ContainsKey(id))
        {
            instance.userInfo[id] = new PlayerInfo();
            refresh = true;
        }
        if (refresh)
            Request.GetPlayerInfo(id, instance.userInfo[id], OnDoneFetching, OnErrorFetching);
        return instance.userInfo[id];
    }
	public static void ForceRequestLocalPlayer()
	{
		GetInfo(Net.LoginId, true);
	}
	public static void OnDoneFetching(params object[] pars)
	{
		isUpdatingLocalPlayerInfo = false;
	}
	public static void OnErrorFetching()
	{
		isUpdatingLocalPlayerInfo = false;
	}

    public static ProfileInfo LocalProfile
    {
        get { return GetProfile(Net.LoginId); }
    }

	public static PlayerInfo LocalPlayerInfo
	{
		get { return GetInfo(Net.LoginId); }
	}

    public static ProfileInfo GetProfile(long id)
    {
        return GetProfile(id, false);
    }
    public static ProfileInfo GetProfile(long id, bool refresh)
    {
		if (id == Net.LoginId)
        {
            if (localProfile == null)
            {
                localProfile = new ProfileInfo(id);
                refresh = true;
            }
			if (refresh)
				Request.GetProfile(localProfile);
            return localProfile;
        }
		
        if(!instance.userProfiles.ContainsKey(id))
		{
			instance.userProfiles[id] = new ProfileInfo(id);
			refresh = true;
		}
		if (refresh)
    	    Request.GetProfile(instance.userProfiles[id]);
		
		return instance.userProfiles[id];
    }

    public static void FlagLocalPlayerAsCheater(string reason)
    {
        // With the profile already cached the reason is posted at once; otherwise a fetch starts
        // and a coroutine waits for it.
        if (localProfile != null)
        {
            localProfile.cheatString = reason;
            Request.UpdatePlayerProfile(localProfile, null, null);
        }
        else
        {
            GetProfile(Net.LoginId);
            instance.StartCoroutine(flag_cheater(reason));
        }
    }

    static IEnumerator flag_cheater(string reason)
    {
        // Polls each frame until the profile carries a positive id, then writes the reason.
        while (localProfile.id <= 0)
        {
            yield return new WaitForEndOfFrame();
        }
        localProfile.cheatString = reason;
        Request.UpdatePlayerProfile(localProfile, null, null);
    }

    public static int GetLocalFriendsCount(Request.RequestCallback success_cb, Request.RequestCallback error_cb)
    {
		if(localFriends == null)
		{
			localFriends = new List<long>();
			Request.GetPlayerFriends(Net.LoginId, localFriends, friendsFilter, success_cb, error_cb);
		}
		
		// Returns totalResults from friendsFilter, which every friends request shares.
		return friendsFilter.totalResults;
    }
    public static List<long> GetFriends(long uid, Request.RequestCallback success_cb, Request.RequestCallback error_cb)
    {
        // With a cached list the success callback runs immediately; otherwise the callbacks are
        // handed to the request.
        if (uid == Net.LoginId)
        {
            if (localFriends == null)
            {
                localFriends = new List<long>();
                Request.GetPlayerFriends(Net.LoginId, localFriends, friendsFilter, success_cb, error_cb);
            }
            else if (success_cb != null)
                success_cb();
            return localFriends;
        }
        if (!instance.userFriends.ContainsKey(uid))
        {
            instance.userFriends[uid] = new List<long>();
            Request.GetPlayerFriends(uid, instance.userFriends[uid], friendsFilter, success_cb, error_cb);
        }
        else if (success_cb != null)
            success_cb();
        return instance.userFriends[uid];
    }
    public static List<long> GetFriends(long uid)
    {
        return GetFriends(uid, null, null);
    }
	public static void RefreshLocalFriends()
	{
		// Nulling first makes GetFriends create a new list and refetch; earlier references keep
		// the old list.
		localFriends = null;
		GetFriends(Net.LoginId);
	}
	public static void RefreshLocalProfile()
	{
		localProfile = null;
		GetProfile(Net.LoginId);
	}
	public static void RefreshLocalPlayer()
	{
		GetInfo(Net.LoginId, true);
	}
    // refresh the user stats
    public static void RefreshStats(long uid, bool refreshLevelStats = false)
    {
        // fetchedUser is a single static, so OnMapsRetrieved writes the level total into the user
        // from the most recent call.
        fetchedUser = GetInfo(uid);

        Request.GetPlayerBadgeStats(fetchedUser, null, null);
        Request.GetPlayerQuickStats(fetchedUser, null, null);
        Request.GetPlayerAccounts(fetchedUser, null, null);

        mapFilter.FilterInfo.maxResults = 0;
		mapFilter.uid = uid;
        mapFilter.FilterInfo.searchScreenshots = false;
        mapFilter.Apply();

        if (refreshLevelStats)
            Request.GetMapList(null, mapFilter, OnMapsRetrieved, null);
    }
    #region refresh map callback
    private static AllLevelsByUserFilter mapFilter = new AllLevelsByUserFilter();
    private static FriendsFilterInfo friendsFilter = new FriendsFilterInfo();

    public static void OnMapsRetrieved()
    {
        fetchedUser.totalLevelsOwned = mapFilter.FilterInfo.total;
    }
    #endregion
    public static bool IsPowerUser(string name)
    {
		if(name == "poweruser_one" || name == "poweruser_two" || name == "poweruser_three")
			return true && Game.DevMode;
        
		return false;
    }
	
	public static bool ImDev{
		get {
			if(!Net.LoggedIn)
				return false;
			// On first access this creates a profile and starts its request, so isDev reads
			// whatever the new object holds until the reply arrives.
			ProfileInfo profile = GetProfile(Net.LoginId);
			if(profile == null)
				return false;
			return profile.isDev;
		}
	}

    void Awake()
    {
        if (instance != null)
            DebugEx.LogError("There can be only one User instance!", this);
        instance = this;
        // Every friends request uses this filter, asking for the first page of up to 1000 results.
        friendsFilter.currentPage = 0;
        friendsFilter.maxResults = 1000;
    }

    private static User instance = null;
    public static bool isUpdatingLocalPlayerInfo = false;
    public static PlayerInfo localPlayer = null;
	private static AvatarInfo localAvatar = null;
	public static ProfileInfo localProfile = null;
    private static List<long> localFriends = null;
    private static PlayerInfo fetchedUser = null;
	
	private static float lastTimeChecked = 0;
	private static List<long> avatarsToRemove = new List<long>();

    static float lastUpdatedOwnedStoreItemsTime = 0;
    static StoreItem[] ownedStoreItemsCache = null;
    public static StoreItem[] GetOwnedStoreItems
    {
        get
        {
            // The owned list is rebuilt by filtering all store items when the cache is null or its
            // timestamp is more than 3 seconds old.
            if (Time.realtimeSinceStartup - lastUpdatedOwnedStoreItemsTime > 3.0f)
                ownedStoreItemsCache = null;
            if (ownedStoreItemsCache == null)
            {
                List<StoreItem> l = new List<StoreItem>();
                foreach (StoreItem s in AtmoResources.GetStoreItems())
                    if (s.Owned)
                        l.Add(s);
                ownedStoreItemsCache = l.ToArray();
            }
            return ownedStoreItemsCache;
        }
    }

	public static void ResetLocal()
	{
		localPlayer = null;
		localProfile = null;
		localAvatar = null;
		// The friends list is emptied in place rather than nulled, so GetFriends for the local id
		// returns it empty without refetching.
		if (localFriends != null)
			localFriends.Clear();
	}

	public static float XPNeddedForLevel(float level)
	{
        if(level < 1)
        {
            return 0;
        }
		// Example: level 1 needs 100*(1-2+2) = 100 and level 3 needs 100*(9-6+2) = 500; levels
		// below 1 need 0.
		return 100*(level*level-2*level+2);
	}
	
	void Update ()
	{
		// Offload the dictionary of avatars every X seconds
		if (Time.realtimeSinceStartup - lastTimeChecked >= CHECK_TIME)
		{
			// Expired ids are collected first and removed after the loop, because RemoveAvatar
			// changes the dictionary.
			lastTimeChecked = Time.realtimeSinceStartup;

			// Get the old avatars
			foreach(KeyValuePair<long, AvatarInfo> keyValue in userAvatars)
				if (Time.realtimeSinceStartup - keyValue.Value.lastTimeUsed >= AVATAR_EXPIRATION_TIME)
					avatarsToRemove.Add(keyValue.Key); 
			
			if (avatarsToRemove.Count > 0)
			{
				// Remove the old avatars
				foreach(long id in avatarsToRemove)
					RemoveAvatar(id); 
				
				// The shared list is cleared so the next check starts empty.
				avatarsToRemove.Clear();
			}
		}
	}

    public static void UpdateLevelSessionsCache(MapInfo map)
    {

    }
}
