/*
 * Records, in static memory shared by every caller and instance, the best outcome reached on each
 * level and a session id for it. UpdateMapState fills the collections, the query methods read
 * them, and Clear empties all four.
 */
using System;
using System.Collections.Generic;

public class MapCache
{
    public MapCache()
    {

    }

    private static List<long> localWonLevels = new List<long>();
    private static List<long> localLostLevels = new List<long>();
    private static List<long> localAbandonedLevels = new List<long>();
    private static Dictionary<long, long> localPlayedSessions = new Dictionary<long, long>();

    public static void UpdateMapState(MapSessionInfo mapSession)
    {
        switch (mapSession.state)
        {
            case "WON":
                if (!localWonLevels.Contains(mapSession.levelId))
                    localWonLevels.Add(mapSession.levelId);
                if (localLostLevels.Contains(mapSession.levelId))
                    localLostLevels.Remove(mapSession.levelId);
                if (localAbandonedLevels.Contains(mapSession.levelId))
                    localAbandonedLevels.Remove(mapSession.levelId);
                break;
            // LOST leaves the won list untouched, so a level already won is still reported as WON.
            case "LOST":
                if (!localLostLevels.Contains(mapSession.levelId))
                    localLostLevels.Add(mapSession.levelId);
                if (localAbandonedLevels.Contains(mapSession.levelId))
                    localAbandonedLevels.Remove(mapSession.levelId);
                break;
            // An abandon removes the level from no other list; an unrecognised state string
            // changes no list, but its session id is still recorded below.
            case "ABANDONED":
                if (!localAbandonedLevels.Contains(mapSession.levelId))
                    localAbandonedLevels.Add(mapSession.levelId);
                break;
        }
        // The first session id seen for a level is kept and is replaced only when it is 0 and the
        // new id is not; for example, ids 0, then 42, then 99 for one level leave 42.
        if (!localPlayedSessions.ContainsKey(mapSession.levelId))
        {
            localPlayedSessions.Add(mapSession.levelId, mapSession.id);
        }
        else if (localPlayedSessions[mapSession.levelId] == 0 && mapSession.id != 0)
        {
            localPlayedSessions[mapSession.levelId] = mapSession.id;
        }
    }

    public static bool IsWonMap(long id)
    {
        return localWonLevels.Contains(id);
    }

    public static bool IsLostMap(long id)
    {
        return localLostLevels.Contains(id);
    }

    public static bool IsAbandonedMap(long id)
    {
        return localAbandonedLevels.Contains(id);
    }
    public static bool IsCached(long id)
    {
        return localPlayedSessions.ContainsKey(id);
    }

    public static long GetMapSessionId(long mapId)
    {
        if (localPlayedSessions.ContainsKey(mapId))
            return localPlayedSessions[mapId];
        // A level cached with session id 0 also returns 0, so IsCached tells it apart from an
        // unknown level.
        return 0;
    }

    public static string GetMapState(long mapId)
    {
        // Checks run in rank order because a level can sit in several lists; a level in none gives
        // the string "NULL".
        return IsWonMap(mapId) ? "WON" : IsLostMap(mapId) ? "LOST" : IsAbandonedMap(mapId) ? "ABANDONED" : "NULL";
    }

    public static void Clear()
    {
        localWonLevels.Clear();
        localLostLevels.Clear();
        localAbandonedLevels.Clear();
        localPlayedSessions.Clear();
    }
}
