/*
 * Static pass-through to Unity's Caching settings and WWW cached download, exposing spaceFree as
 * spaceAvailable and spaceOccupied as spaceUsed; DeleteFromCache leaves the cache alone, logs an
 * error and returns false.
 */
using UnityEngine;

public class CachingEx
{
    public CachingEx ()
    {}

    public static bool enabled
    {
        get { return Caching.enabled; }
        set { Caching.enabled = value; }
    }

    public static int expirationDelay
    {
        get { return Caching.expirationDelay; }
        set { Caching.expirationDelay = value; }
    }

    public static long spaceAvailable
    {
        get { return Caching.spaceFree; }
    }

    public static long spaceUsed
    {
        get { return Caching.spaceOccupied; }
    }

    public static bool Authorize (string name, string domain, long size, string signature)
    {
        return Caching.Authorize (name, domain, size, signature);
    }

    public static void CleanCache ()
    {
        Caching.CleanCache ();
    }

    public static bool IsVersionCached (string url, int version)
    {
        return Caching.IsVersionCached (url, version);
    }

    public static bool DeleteFromCache (string url)
    {
        DebugEx.LogError ("DeleteFromCache is obsolete: " + url);
        return false;
    }

    public static WWW LoadFromCacheOrDownload (string url, int version)
    {
        return WWW.LoadFromCacheOrDownload (url, version);
    }
}
