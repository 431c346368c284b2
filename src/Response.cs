/*
 * Turns decoded JSON replies from the game service into the client's data objects. Each reply is a
 * Hashtable: GetBody pulls out the body and decrypts it when the header asks for it. CheckError
 * then turns that body into a result code, and the Set/Get methods copy its fields into objects or
 * lists the caller passes in, or into static game state. Every number in these tables is unboxed
 * as double before it is narrowed. AccountsRequest shows the whole path: its coroutine posts a
 * request, retries on transport errors, runs GetBody, CheckError and its own parser, then raises
 * its success or error event.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class Response : MonoBehaviour
{
    /// <summary>
    /// Holds the component most recently set by Awake. A second Response logs an error but still
    /// replaces the first one here.
    /// </summary>
    static Response instance = null;

    // The CheckError code of a reply without error.
    public const int RESULT_OK = 0;

    //================================
    // INSTANCE
    //================================

    void Awake()
    {
        // This check only logs. It does not stop the newer component from becoming the instance.
        if (instance != null)
        {
            DebugEx.LogError("There can be only one Response instance!", this);
        }
        instance = this;
    }

    //================================
    // PUBLIC
    //================================
    public static Hashtable GetBody(Hashtable response)
    {
        Hashtable recvBody = null;
        // Returns null unless the reply, its header and its body all exist. CheckError maps that
        // null to -1, so callers can pass the result straight on.
        if (response != null && response["header"] != null &&  response["body"] != null)
        {
            Hashtable recvHeader = (Hashtable)response["header"];
            EncryptionType recvEncType = EncryptionType.NoEncryption;
            if (recvHeader["enc"] != null)
            {
                // The value is unboxed as double, narrowed to int and then cast to the enum, so
                // 2.0 becomes enum value 2.
                recvEncType = (EncryptionType)(int)(double)recvHeader["enc"];
            }

            // Any encryption value at or above Base64 means the body is a string for
            // Request.DecryptBody. Lower values mean the body is already a Hashtable.
            bool use64Encr = recvEncType >= EncryptionType.Base64;
            if (use64Encr)
            {
                recvBody = Request.DecryptBody((string)response["body"]);
            }
            else
            {
                recvBody = (Hashtable)response["body"];
            }
        }

        return recvBody;
    }

    /// <summary>
    /// Returns 0 for an ordinary reply and the parsed errcode for a body whose _t is mferror.
    /// Returns -1 for a null body and -2 when any cast or parse throws. For example, props.errcode
    /// "12" gives 12, and a non-numeric errcode gives -2.
    /// </summary>
    public static int CheckError(Hashtable recvBody)
    {
        try
        {
            if (recvBody != null)
            {
                string messageType = (string)recvBody["_t"];
                if (messageType == "mferror")
                {
                    Hashtable errorInfo = (Hashtable)recvBody["props"];
                    return int.Parse((string)errorInfo["errcode"]);
                }
                else
                {
                    // Same value as RESULT_OK, which is the value callers compare against.
                    return 0;
                }
            }
            else
            {
                return -1;
            }
        }
        catch (Exception exc)
        {
            DebugEx.LogWarning("Check Error: " + exc.Message);
            return -2;
        }
    }

    /// <summary>
    /// Produces "NAME (n)". For a value not defined in the enum, ToString gives the number itself,
    /// so -1 yields "-1 (-1)".
    /// </summary>
    public static string GetErrorText(int errorCode)
    {
        RENSADEXErrorCode code = (RENSADEXErrorCode)errorCode;
        return code.ToString() + " (" + errorCode + ")";
    }

    /// <summary>
    /// Expects a paged search result under fres. Replaces the list contents with the tuid of each
    /// entry whose atype is FRIEND and skips every other entry.
    /// </summary>
    public static void SetPlayerFriends(Hashtable recvBody, List<long> friends, FriendsFilterInfo filter)
    {
        Hashtable body = (Hashtable)recvBody["fres"];
        ArrayList results = (ArrayList)body["results"];

        // The page count is total divided by maxResults, rounded up, and never below 1. A total of
        // 25 with maxResults 10 gives 2.5, so 3 pages; a total of 0 gives 1 page.
        filter.numberOfPages = Mathf.CeilToInt(Mathf.Max((float)(double)body["total"] / filter.maxResults, 1));
        filter.totalResults = (int)(double)body["total"];

        friends.Clear();
        foreach (Hashtable friend in results)
        {
            if (friend["atype"] != null && (string)friend["atype"] == "FRIEND")
            {
                long friendId = (long)(double)friend["tuid"];
                friends.Add(friendId);
            }
        }
    }

    /// <summary>
    /// Uses the same paging as the friends list, then rebuilds the list. Each result becomes a new
    /// MessageInfo whose text has its HTML escapes undone.
    /// </summary>
    public static void SetPlayerMailbox(Hashtable recvBody, List<MessageInfo> mails, MessageFilterInfo filter)
    {
        Hashtable body = (Hashtable)recvBody["fres"];
        ArrayList results = (ArrayList)body["results"];

        filter.numberOfPages = Mathf.CeilToInt(Mathf.Max((float)(double)body["total"] / filter.maxResults, 1));
        filter.totalResults = (int)(double)body["total"];

        mails.Clear();
        foreach (Hashtable mail in results)
        {
            MessageInfo nmail = new MessageInfo();
            nmail.id = (int)(double)mail["id"];
            nmail.userId = (int)(double)mail["uid"];
            nmail.message = StringUtils.UnScapeHTMLChars((string)mail["body"]);
            mails.Add(nmail);
        }
    }

    public static void SetPlayerAtmoScore(Hashtable recvBody, PlayerInfo player)
    {
        player.atmoScore = (int)(double)recvBody["atmoScore"];
    }

    public static void SetPlayerBadgeStats(Hashtable recvBody, PlayerInfo player)
    {
        player.won = (int)(double)recvBody["won"];
        player.lost = (int)(double)recvBody["lost"];
        player.abandoned = (int)(double)recvBody["abandoned"];
    }

    /// <summary>
    /// Reads a single level under "level". Id, name, description, ownerId and downloads are cast
    /// directly and must be present. The other fields default to 0 or false when their keys are
    /// missing.
    /// </summary>
    public static void SetMap(Hashtable recvBody, MapInfo map)
    {
        Hashtable levelInfo = (Hashtable)recvBody["level"];
        map.id = (int)(double)levelInfo["id"];
        map.name = (string)levelInfo["name"];
        map.description = (string)levelInfo["description"];
        map.designerId = (int)(double)levelInfo["ownerId"];
        map.playCount = (int)(double)levelInfo["downloads"];
        map.dataId = levelInfo["dataId"] != null ? (long)(double)levelInfo["dataId"] : 0;
        map.screenshotId = levelInfo["screenshotId"] != null ? (long)(double)levelInfo["screenshotId"] : 0;
        map.version = levelInfo["version"] != null ? (int)(double)levelInfo["version"] : 0;
        map.isDraft = levelInfo["draft"] != null ? (bool)levelInfo["draft"] : false;
        map.nextLevelId = levelInfo["nextLevelId"] != null ? (long)(double)levelInfo["nextLevelId"] : 0;
        // Editable is used only to decide whether editMode is read from props.
        bool isEditable = levelInfo["editable"] != null ? (bool)levelInfo["editable"] : false;

        // Only sets isOld. A map whose version differs keeps whatever isOld it already had.
        if (map.version == (int)MapVersion.OLD_ONE)
        {
            map.isOld = true;
        }

        Hashtable levelProps = (Hashtable)levelInfo["props"];
        if (levelProps != null)
        {
            if (levelProps["gcid"] != null)
            {
                // gcid arrives as a string, and a non-numeric value makes long.Parse throw.
                map.configId = long.Parse((string)levelProps["gcid"]);
            }
            if (isEditable)
            {
                if (levelProps["editMode"] != null)
                {
                    string str_editMode = (string)levelProps["editMode"];
                    // Matched against the enum names. Any other string falls back to JustMe, while
                    // a missing key (below) gives Everyone.
                    map.editMode = (str_editMode == MapEditMode.Everyone.ToString() ? MapEditMode.Everyone : str_editMode == MapEditMode.FriendsOnly.ToString() ? MapEditMode.FriendsOnly : MapEditMode.JustMe);
                }
                else
                {
                    map.editMode = MapEditMode.Everyone;
                }
            }
        }

        // Requests the screenshot only when it is not disabled and no image is loaded yet, so
        // calling SetMap again on the same map does not fetch it again.
        if (!map.screenshotDisabled && map.ImageOverview == null)
        {
            ImageCache.GetLevelScreenshot(map);
        }
    }

    /// <summary>
    /// Rebuilds the caller's map list from a paged search result and updates the filter's paging.
    /// When maps is null, only the paging is updated.
    /// </summary>
    public static void SetMapList(Hashtable recvBody, List<MapInfo> maps, BaseLevelFilter filter)
    {
        Hashtable body = (Hashtable)recvBody["fres"];
        ArrayList results = (ArrayList)body["results"];

        // This filter is always reported as a single page whose total equals maxResults, whatever
        // total the server sent.
        if (filter is MostPopRecentLevelsFilter)
        {
            filter.FilterInfo.numberOfPages = 1;
            filter.FilterInfo.total = filter.FilterInfo.maxResults;
        }
        else
        {
            filter.FilterInfo.numberOfPages = Mathf.CeilToInt(Mathf.Max((float)(double)body["total"] / filter.FilterInfo.maxResults, 1));
            filter.FilterInfo.total = (long)(double)body["total"];
        }

        if (maps != null)
        {
            for (int i = 0; i < maps.Count; ++i)
            {
                // Each old MapInfo is reset before the list drops it.
                maps[i].Reset();
            }
            maps.Clear();

            foreach (Hashtable map in results)
            {
                MapInfo mapInfo = new MapInfo();
                mapInfo.id = (long)(double)map["id"];
                mapInfo.name = (string)map["name"];
                mapInfo.description = (string)map["description"];
                mapInfo.designerId = (int)(double)map["ownerId"];
                mapInfo.playCount = (int)(double)map["downloads"];
                mapInfo.version = (int)(double)map["version"];
                // Unlike in SetMap, draft and editable must be present here. A missing key makes
                // the unboxing cast throw and stops the rest of the list from being built.
                mapInfo.isDraft = (bool)map["draft"];
                bool isEditable = (bool)map["editable"];

                if (mapInfo.version == (int)MapVersion.OLD_ONE)
                {
                    mapInfo.isOld = true;
                }
                if (map["dataId"] != null)
                {
                    mapInfo.dataId = (long)(double)map["dataId"];
                }
                if (map["screenshotId"] != null)
                {
                    mapInfo.screenshotId = (long)(double)map["screenshotId"];
                }

                Hashtable mapProps = (Hashtable)map["props"];
                if (mapProps != null)
                {
                    if (mapProps["gcid"] != null)
                    {
                        mapInfo.configId = long.Parse((string)mapProps["gcid"]);
                    }
                    if (isEditable)
                    {
                        if (mapProps["editMode"] != null)
                        {
                            string str_editMode = (string)mapProps["editMode"];
                            mapInfo.editMode = (str_editMode == MapEditMode.Everyone.ToString() ? MapEditMode.Everyone : str_editMode == MapEditMode.FriendsOnly.ToString() ? MapEditMode.FriendsOnly : MapEditMode.JustMe);
                        }
                        else
                        {
                            mapInfo.editMode = MapEditMode.Everyone;
                        }
                    }
                }

                // Screenshots are requested per map only when the filter asks for them.
                if (filter.FilterInfo.searchScreenshots)
                {
                    ImageCache.GetLevelScreenshot(mapInfo);
                }
                maps.Add(mapInfo);
            }
        }
    }

    /// <summary>
    /// A missing gameConfig, or one without an id, leaves configId unchanged.
    /// </summary>
    public static void SetMapGameConfig(Hashtable recvBody, MapInfo mapInfo)
    {
        Hashtable gameConfigInfo = (Hashtable)recvBody["gameConfig"];
        if (gameConfigInfo != null && gameConfigInfo["id"] != null)
        {
            mapInfo.configId = (long)(double)gameConfigInfo["id"];
        }
    }

    public static void SetRating(Hashtable recvBody, RatingInfo ratingInfo, RatingThingType thingType)
    {
        Hashtable ratingBody = (Hashtable)recvBody["rating"];

        // The rating value is divided by count, so 18 and 4 give 4.5. Double division does not
        // throw, so a count of 0 gives infinity or NaN.
        float rating = (float)((double)ratingBody["rating"] / (double)ratingBody["count"]);
        // Other thing types compute the value but store nothing.
        switch (thingType)
        {
            case RatingThingType.LevelStar:
                ratingInfo.starRating = rating;
                break;
            case RatingThingType.LevelDifficulty:
                ratingInfo.difficultyRating = rating;
                break;
        }
    }

    /// <summary>
    /// Builds a new array and assigns it through ref, so the caller's array is replaced rather than
    /// filled in. Only numberOfPages is updated on the filter.
    /// </summary>
    public static void SetSessionsList(Hashtable recvBody, ref SessionInfo[] sessions, SessionsFilterInfo filter)
    {
        Hashtable body = (Hashtable)recvBody["fres"];
        ArrayList results = (ArrayList)body["results"];

        filter.numberOfPages = Mathf.CeilToInt(Mathf.Max((float)(double)body["total"] / filter.maxResults, 1));

        List<SessionInfo> listSessions = new List<SessionInfo>();
        foreach (Hashtable session in results)
        {
            SessionInfo sessionInfo = new SessionInfo();
            sessionInfo.sessionId = (long)(double)session["id"];
            sessionInfo.created = (long)(double)session["created"];
            sessionInfo.lastUpdated = (long)(double)session["lastUpdated"];
            sessionInfo.ownerId = (long)(double)session["ownerId"];
            sessionInfo.levelId = (long)(double)session["levelId"];
            sessionInfo.ipAddressLocal = NetUtils.ConvertIpNumber2IpAddress((uint)(double)session["ipAddress_external"]);
            sessionInfo.ipAddressExternal = NetUtils.ConvertIpNumber2IpAddress((uint)(double)session["ipAddress_external"]);
            sessionInfo.ipAddressNat = NetUtils.ConvertIpNumber2IpAddress((uint)(double)session["ipAddress_nat"]);
            sessionInfo.port = (int)(double)session["port"];
            sessionInfo.natPort = (int)(double)session["natPort"];
            sessionInfo.name = (string)session["name"];
            sessionInfo.state = (string)session["status"];
            sessionInfo.maxUsers = (int)(double)session["maxUsers"];

            Hashtable props = (Hashtable)session["props"];
            string modeStr = (string)props["mode"];
            // The mode string is mapped to a game mode by Lobby.GetGameMode.
            sessionInfo.mode = Lobby.GetGameMode(modeStr);
            sessionInfo.connectedPlayers = (string)props["connectedPlayers"];
            // The local address that is finally stored is this props string, assigned after the
            // numeric conversion above.
            sessionInfo.ipAddressLocal = (string)props["ip"];
            // bool.Parse accepts only "true" or "false" in any letter case, and throws on any
            // other string or a missing key.
            sessionInfo.useNat = bool.Parse((string)props["nat"]);

            listSessions.Add(sessionInfo);
        }

        sessions = listSessions.ToArray();
    }

    public static void SetNewSession(Hashtable recvBody, SessionInfo session)
    {
        session.sessionId = (long)(double)recvBody["sessionId"];
    }

    /// <summary>
    /// Fills the session and the map's solo, coop and competitive stats. Nothing changes when
    /// levelSession is absent. When props exist, all nine stat keys must hold integer strings, or
    /// int.Parse throws.
    /// </summary>
    public static void SetMapSession(Hashtable recvBody, MapSessionInfo session, MapInfo map)
    {
        Hashtable mapSessionInfo = (Hashtable)recvBody["levelSession"];
        if (mapSessionInfo != null)
        {
            session.id = (long)(double)mapSessionInfo["id"];
            session.levelId = (long)(double)mapSessionInfo["levelId"];
            session.state = (string)mapSessionInfo["state"];
            session.lastUpdated = (long)(double)mapSessionInfo["lastUpdate"];
            session.userId = (long)(double)mapSessionInfo["userId"];

            Hashtable mapSessionProps = (Hashtable)mapSessionInfo["props"];
            if (mapSessionProps != null)
            {
                map.stats.soloWon = int.Parse((string)mapSessionProps["solo_won"]);
                map.stats.soloLost = int.Parse((string)mapSessionProps["solo_lost"]);
                map.stats.soloAbandon = int.Parse((string)mapSessionProps["solo_abandoned"]);

                map.stats.coopWon = int.Parse((string)mapSessionProps["coop_won"]);
                map.stats.coopLost = int.Parse((string)mapSessionProps["coop_lost"]);
                map.stats.coopAbandon = int.Parse((string)mapSessionProps["coop_abandoned"]);

                map.stats.compWon = int.Parse((string)mapSessionProps["comp_won"]);
                map.stats.compLost = int.Parse((string)mapSessionProps["comp_lost"]);
                map.stats.compAbandon = int.Parse((string)mapSessionProps["comp_abandoned"]);
            }
        }
    }

    /// <summary>
    /// Replaces the list with one MapSessionInfo per result. Unlike the other search parsers, it
    /// reads no paging data.
    /// </summary>
    public static void SetMapSessionResults(Hashtable recvBody, List<MapSessionInfo> sessions)
    {
        Hashtable body = (Hashtable)recvBody["fres"];
        ArrayList results = (ArrayList)body["results"];

        sessions.Clear();
        foreach (Hashtable mapSessionInfo in results)
        {
            MapSessionInfo session = new MapSessionInfo();
            session.id = (long)(double)mapSessionInfo["id"];
            session.levelId = (long)(double)mapSessionInfo["levelId"];
            session.state = (string)mapSessionInfo["state"];
            session.lastUpdated = (long)(double)mapSessionInfo["lastUpdate"];
            session.userId = (long)(double)mapSessionInfo["userId"];

            sessions.Add(session);
        }
    }

    /// <summary>
    /// State must be present in props. Nothing is written when presenceEntry is missing.
    /// </summary>
    public static void SetPresence(Hashtable recvBody, PresenceInfo presence)
    {
        Hashtable presenceInfo = (Hashtable)recvBody["presenceEntry"];
        if (presenceInfo != null)
        {
            Hashtable presenceProps = (Hashtable)presenceInfo["props"];
            presence.state = (string)presenceProps["state"];

            // Reset to 0 first, so a missing or empty levelid does not leave an earlier value
            // behind.
            presence.levelId = 0;
            if (presenceProps.ContainsKey("levelid") && ((string)presenceProps["levelid"]) != string.Empty)
            {
                presence.levelId = long.Parse((string)presenceProps["levelid"]);
            }

            presence.gameURL = 0;
            if (presenceProps.ContainsKey("gameURL") && ((string)presenceProps["gameURL"]) != string.Empty)
            {
                presence.gameURL = long.Parse((string)presenceProps["gameURL"]);
            }
        }
        else
        {
            DebugEx.Log("Presence is null!!");
        }
    }

    /// <summary>
    /// Handles one offer reply. It counts BuyValue replies, stores a price or registers the offer
    /// for sale depending on _t, and sets OffersReceived once the count reaches the expected total.
    /// </summary>
    public static void SetValue(OfferInfo offer, ItemValueType itemType, Hashtable recvBody)
    {
        Hashtable value = (Hashtable) recvBody["value"];
        string valueType = (string)value["_t"];

        if (itemType == ItemValueType.BuyValue)
        {
            RENSADEXItems.receivedOffers++;
        }

        if (valueType == "moneyValue")
        {
            // the max amount of 1 offer is 2Billions. It will NEVER (I really hope) go over that.
            Hashtable money = (Hashtable)value["money"];
            // Only the ATMO currency sets cost; amounts in other currencies leave it unchanged.
            long currencyId = (long) (double) money["cid"];
            if (currencyId == (long) CurrencyId.ATMO)
            {
                // The amount is narrowed to int, which holds values up to 2147483647.
                offer.cost = (int) (double) money["amt"];
            }
        }
        else if (valueType == "itemValue")
        {
            offer.thingForSaleId = (int) (double) value["iid"];
            // ItemsById must already contain the item id, or the indexer throws.
            RENSADEXItems.UpdateItemForSale(RENSADEXItems.ItemsById[offer.thingForSaleId]);

            // Offers are keyed by the item object. A second offer for the same item logs a
            // warning, and the first offer is kept.
            if (!RENSADEXItems.AtmosOffersForSale.ContainsKey(RENSADEXItems.ItemsById[offer.thingForSaleId]))
            {
                RENSADEXItems.AtmosOffersForSale.Add(RENSADEXItems.ItemsById[offer.thingForSaleId], offer);
            }
            else
            {
                DebugEx.LogWarning("Offer duplicated!! " + RENSADEXItems.ItemsById[offer.thingForSaleId]);
            }
        }
        else if (valueType == "itemSetValue")
        {
            offer.thingForSaleId = (int) (double) value["isid"];
            RENSADEXItems.UpdateItemSetForSale(RENSADEXItems.ItemSetsById[offer.thingForSaleId]);
            RENSADEXItems.AtmosOffersForSale.Add(RENSADEXItems.ItemSetsById[offer.thingForSaleId], offer);
        }

        // The check is for equality, so the flag is set when the count exactly reaches
        // totalOffers.
        if (RENSADEXItems.receivedOffers == RENSADEXItems.totalOffers)
        {
            RENSADEXItems.OffersReceived = true;
        }
    }

    public static void SetLoadingTip(Hashtable recvBody, TipInfo tip)
    {
        tip.category = (string) recvBody["categoryName"];
        tip.text = (string) recvBody["tip"];
    }

    /// <summary>
    /// The profile sits under the "profile" key and is copied by the shared helper.
    /// </summary>
    public static void SetPlayerProfile(Hashtable recvBody, ProfileInfo profileInfo)
    {
        Hashtable profile = (Hashtable) recvBody["profile"];
        GetProfileFromHashtable(profile, profileInfo);
    }

    /// <summary>
    /// Every result is written into the same profileInfo, so with several matches the last one
    /// wins. Returns the server total, which is 0 when nothing matched and profileInfo is left as
    /// it was.
    /// </summary>
    public static int GetPlayersProfileResponse(Hashtable recvBody, ProfileInfo profileInfo)
    {
        Hashtable body = (Hashtable) recvBody["fres"];
        ArrayList results = (ArrayList) body["results"];
        if ((int) (double) body["total"] > 0)
        {
            foreach (Hashtable profile in results)
            {
                GetProfileFromHashtable(profile, profileInfo);
            }
        }

        return (int) (double) body["total"];
    }

    /// <summary>
    /// Copies id, created time and optional props into the profile. It then checks whether the
    /// local session token still matches the server's copy.
    /// </summary>
    private static void GetProfileFromHashtable(Hashtable table, ProfileInfo profileInfo)
    {
        Hashtable properties = (Hashtable) table["props"];
        profileInfo.id = (long) (double) table["id"];
        
        // The server value is in milliseconds and is divided by 1000 before conversion, so 61000
        // becomes 61 seconds. Integer division drops the remainder.
        profileInfo.created = DateUtils.TimeStamp2Date((long) (double) table["created"] / 1000);

        if (properties != null)
        {
            if (properties["avaid"] != null)
            {
                // TryParse writes 0 into avatarAssetId when the string is not a number.
                long.TryParse((string) properties["avaid"], out profileInfo.avatarAssetId);
            }
            else
            {
                profileInfo.avatarAssetId = 0;
            }

            profileInfo.signature = properties["signature"] != null ? (string) properties["signature"] : string.Empty;
            profileInfo.sessionToken = properties["sessionToken"] != null ? (string) properties["sessionToken"] : string.Empty;
            // Boolean.Parse throws on a string other than true or false.
            profileInfo.isDev = (properties != null && properties["isDev"] != null) ? Boolean.Parse((string) properties["isDev"]) : false;

            if (properties["isLOTDMaster"] != null)
            {
                // A bad string sets false, and a missing key leaves the existing value.
                bool.TryParse((string) properties["isLOTDMaster"], out profileInfo.isLOTDMaster);
            }

            if (properties["isXPMaster"] != null)
            {
                bool.TryParse((string)properties["isXPMaster"], out profileInfo.isXPMaster);
            }

            if (properties["sapo"] != null)
            {
                profileInfo.cheatString = (string)properties["sapo"];
            }

            if (properties["activableItemShorcuts"] != null)
            {
                profileInfo.activableItems = (string)properties["activableItemShorcuts"];
            }

            // In standalone builds, a missing saInstalled key, or one that parses as false, makes
            // the client set it to true and send a profile update. With a missing key, the
            // decision rests on the value profileInfo already held.
            if (Game.IsStandAlone)
            {
                if (properties["saInstalled"] == null || bool.TryParse((string)properties["saInstalled"], out profileInfo.saInstalled))
                {
                    if (!profileInfo.saInstalled)
                    {
                        profileInfo.saInstalled = true;
                        Request.UpdatePlayerProfile(profileInfo, null, null);
                    }
                }
            }
        }

        // Applies only to the local profile while a session exists. If the server's token differs
        // from the client's own, the session is invalidated.
        if (Request.IsSessionCreated && profileInfo == User.LocalProfile && profileInfo.sessionToken != Request.SessionToken)
        {
            DebugEx.LogVerbose("// Session Invalidated! Profile Id: " + profileInfo.id + ", Local Id: " + User.LocalProfile.id);
            Login.InvalidateSession();
        }
    }

    public static void GetRedCarpetResponse(Hashtable recvBody, ProfileInfo profileInfo)
    {
        if(recvBody["finished"] != null)
        {
            // Goes through ToString so that both a boxed bool and a string work: true prints
            // "True", and bool.Parse ignores letter case.
            profileInfo.redCarpetDone = bool.Parse(recvBody["finished"].ToString());
        }
        else
        {
            DebugEx.LogWarning("GetRedcarpetResponse didn't bring 'finished'");
            profileInfo.redCarpetDone = false;
        }
    }
    
    public static void SetPlayerIp(Hashtable recvBody)
    {
        Net.publicIp = (string)recvBody["ipAddress"];
    }

    /// <summary>
    /// Replaces StringUtils.ProfanityList as a whole with the patterns from this reply.
    /// </summary>
    public static void FillProfanityList(Hashtable recvBody)
    {
        List<string> profanityReplaceRules = new List<string>();

        Hashtable body = (Hashtable)recvBody["fres"];
        ArrayList results = (ArrayList)body["results"];
        foreach (Hashtable replaceRule in results)
        {
            // Every ] becomes ]+, so a pattern "[a]" is stored as "[a]+".
            profanityReplaceRules.Add(replaceRule["pattern"].ToString().Replace("]", "]+"));
        }

        StringUtils.ProfanityList = profanityReplaceRules.ToArray();
    }

    /// <summary>
    /// Missing keys default to 0 or an empty string, so any result shape produces an entry.
    /// </summary>
    public static void SetLOTDScreenshots(Hashtable recvBody, List<LOTDInfo> lotds)
    {
        Hashtable body = (Hashtable)recvBody["fres"];
        ArrayList results = (ArrayList)body["results"];

        lotds.Clear();
        foreach (Hashtable lotdInfo in results)
        {
            LOTDInfo lotd = new LOTDInfo();
            lotd.levelId = lotdInfo["levelId"] != null ? (long)(double)lotdInfo["levelId"] : 0;
            lotd.url = lotdInfo["src"] != null ? (string)lotdInfo["src"] : string.Empty;
            lotd.date = lotdInfo["date"] != null ? (string)lotdInfo["date"] : string.Empty;

            lotds.Add(lotd);
        }
    }

    public static void RegisterUser(Hashtable recvBody, string username)
    {        
        // The token is stored on Request for later calls; a missing token is only logged.
        if (recvBody["token"] != null)
        {
            Request.SecurityToken = (string)recvBody["token"];
        }
        else
        {
            DebugEx.Log("registerUserReq didn't bring token!");
        }

        if (recvBody["userId"] != null)
        {
            long userId = -1;
            // A failed TryParse overwrites the -1 with 0, and that 0 is still saved as the login
            // id below.
            if (!long.TryParse(recvBody["userId"].ToString(), out userId))
            {
                DebugEx.Log("userId couldn't be cast to long!");
            }

            // now that we have the user id, we can save it as our login id
            Net.LoginId = userId;
            Net.LoginName = username;
        }
        else
        {
            DebugEx.Log("registerUserReq didn't bring user id!");
        }
    }

    /// <summary>
    /// Clears fillInErrors and sets the single bit that belongs to a known registration error, so
    /// RedCarpet can flag that field. Any other code shows a generic error and leaves no bit set.
    /// </summary>
    public static void RegisterUserError(RENSADEXErrorCode errorValue)
    {
        RedCarpet.fillInErrors = 0;
        switch(errorValue)
        {
            case RENSADEXErrorCode.EMAIL_INVALID:
                RedCarpet.fillInErrors |= 16;
                break;

            case RENSADEXErrorCode.EMAIL_ALREADY_USED:
                RedCarpet.fillInErrors |= 32;
                break;

            case RENSADEXErrorCode.USER_INVALID:
                RedCarpet.fillInErrors |= 1;
                break;

            case RENSADEXErrorCode.USER_PROFANITY:
                RedCarpet.fillInErrors |= 4;
                break;

            case RENSADEXErrorCode.USER_ALREADY_USED:
                RedCarpet.fillInErrors |= 8;
                break;
            case RENSADEXErrorCode.PASSWORD_INVALID:
                RedCarpet.fillInErrors |= 64;
                break;

            case RENSADEXErrorCode.USER_INVALID_CHARS:
                RedCarpet.fillInErrors |= 2;
                break;

            default:
                Interface.ShowErrorLite("Register New User", true);
                break;
        }

    }

    /// <summary>
    /// Works like RegisterUserError. USER_PROFANITY, USER_ALREADY_USED and USER_INVALID_CHARS use
    /// the same bits in both methods.
    /// </summary>
    public static void ChangeUsernameError(RENSADEXErrorCode errorValue)
    {
        RedCarpet.fillInErrors = 0;
        switch(errorValue)
        {
            case RENSADEXErrorCode.USER_NOT_FOUND:
                RedCarpet.fillInErrors |= 512;
                break;

            case RENSADEXErrorCode.USER_PROFANITY:
                RedCarpet.fillInErrors |= 4;
                break;

            case RENSADEXErrorCode.USER_NOT_EXTERNAL:
                RedCarpet.fillInErrors |= 1024;
                break;

            case RENSADEXErrorCode.USER_EXTERNAL_FALSE:
                RedCarpet.fillInErrors |= 2048;
                break;

            case RENSADEXErrorCode.USER_HAS_REDCARPET:
                RedCarpet.fillInErrors |= 4096;
                break;

            case RENSADEXErrorCode.USER_ALREADY_USED:
                RedCarpet.fillInErrors |= 8;
                break;

            case RENSADEXErrorCode.USER_INVALID_CHARS:
                RedCarpet.fillInErrors |= 2;
                break;

            default:
                Interface.ShowErrorLite("Change User Name", true);
                break;
        }

    }
}

/// <summary>
/// A request routine that fetches a player's currency accounts and fills the player's ATMO and
/// STRATO account objects.
/// </summary>
public class AccountsRequest : RequestRoutine
{
    PlayerInfo player;

    /// <summary>
    /// The callbacks are stored as event handlers, and Run invokes them once it is done.
    /// </summary>
    public AccountsRequest(PlayerInfo player, Request.RequestCallback success_cb, Request.RequestCallback error_cb) : 
        base(typeof(AccountsRequest).ToString(), true, true, Request.SecurityToken)
    {
        this.player = player;
        OnSuccess += success_cb;
        OnError += error_cb;
    }

    event Request.RequestCallback OnSuccess;
    event Request.RequestCallback OnError;

    public override IEnumerator Run()
    {
        sendBody.Add("_t", "findAccountsReq");
        sendBody.Add("oid", player.id);
        sendBody.Add("state", "ACTIVE");
            
        AddBody();            
        // The request is sent only when the body produced parameters and a service URL is set.
        // Otherwise no reply is parsed, and the callback choice below depends on lastError as it
        // already stands.
        if (sendParams.Count > 0 && Request.ServiceURL != string.Empty)
        {
            jsonParams = JSON.JsonEncode(sendParams);
            paramsForm = new WWWForm();
            paramsForm.AddField("json", jsonParams);
            
            DebugEx.Log("GET PLAYER ACCOUNTS REQUEST: " + jsonParams);
            
            int retries = 0;
            // Allows up to three attempts. Only transport errors retry; any received reply,
            // success or server error, ends the loop.
            while (retries < 3)
            {
                Measurable measure = new Measurable("findAccountsReq");
                wwwRequest = Request.NewWWW(Request.ServiceURL, paramsForm);                    
                while(!wwwRequest.isDone && !mustStop)
                {
                    yield return new WaitForEndOfFrame();
                }
                // A stop request ends the routine without raising either event.
                if(mustStop)
                {
                    Finished();
                    wwwRequest.Dispose();
                    yield break;
                }
                
                if (wwwRequest.error == null|| wwwRequest.error == string.Empty)
                {
                    measure.Stop();
                    DebugEx.Log("GET PLAYER PLAYER ACCOUNTS RESPONSE: " + wwwRequest.text);
                    Hashtable recvResponse = (Hashtable)JSON.JsonDecode(wwwRequest.text);
                    Hashtable recvBody = Response.GetBody(recvResponse);
                    int retVal = Response.CheckError(recvBody);
                    // 0 is RESULT_OK. A parser exception is caught and turned into lastError, so
                    // it reaches OnError instead of ending the coroutine.
                    if (retVal == 0)
                    {
                        try
                        {
                            SetPlayerAccounts(recvBody);
                            lastError = string.Empty;
                        }
                        catch (Exception exc)
                        {
                            lastError = "Player Accounts Request Failed!!  Error: " + exc.Message;
                            DebugEx.LogWarning(lastError);
                        }
                    }
                    else
                    {
                        lastError = "Player Accounts Request Failed!!  Error: " + Response.GetErrorText(retVal);
                        DebugEx.LogWarning(lastError);
                    }
                    wwwRequest.Dispose();
                    break;
                }
                else
                {
                    lastError = "Error requesting the player accounts. Retry #" + retries + ", Error: " + wwwRequest.error;
                    DebugEx.Log(lastError);

                    // Waits about two seconds of real time before retrying. realtimeSinceStartup
                    // is not affected by the time scale.
                    float startTime = Time.realtimeSinceStartup;
                    
                    float endTime = startTime + 2f;
                    while (Time.realtimeSinceStartup < endTime)
                    {
                        yield return new WaitForEndOfFrame();
                    }
                    wwwRequest.Dispose();
                }
                retries++;
            }
        }

        // After three failed attempts, lastError holds the last transport error, so OnError runs.
        if (lastError == string.Empty)
        {
            if (OnSuccess != null)
            {
                OnSuccess();
            }
        }
        else
        {
            DebugEx.LogError(lastError);
            if (OnError != null)
            {
                OnError();
            }
        }

        Finished();
    }

    /// <summary>
    /// Matches each account by currency id to the player's ATMO or STRATO account. Other currencies
    /// and accounts without a balance are ignored, and a later account in the same currency
    /// overwrites an earlier one.
    /// </summary>
    void SetPlayerAccounts(Hashtable recvBody)
    {
        Hashtable body = (Hashtable)recvBody["fres"];
        ArrayList results = (ArrayList)body["results"];


        foreach (Hashtable account in results)
        {
            Hashtable balance = (Hashtable)account["balance"];
            if (balance != null)
            {
                long currencyId = (long)(double)balance["cid"];
                AccountInfo realAccount = null;

                if (currencyId == (long)CurrencyId.ATMO)
                {
                    realAccount = player.atmoAccount;
                }
                else if (currencyId == (long)CurrencyId.STRATO)
                {
                    realAccount = player.stratoAccount;
                }

                if (realAccount != null)
                {
                    realAccount.id = (long)(double)account["id"];
                    realAccount.currencyId = currencyId;
                    realAccount.name = (string)account["name"];
                    realAccount.amount = (long)(double)balance["amt"];
                }
            }
        }
    }

}
