/*
 * Keeps avatar pictures and level screenshots as PNG files in an images folder under
 * Application.dataPath, and indexes them in two static dictionaries keyed by user id and level id.
 * Initialize creates the folder and calls FetchCachedImages, which deletes files older than seven
 * days and rebuilds both dictionaries from the file names, so it has to run before the Get methods
 * or every lookup misses. GetAvatar and GetLevelScreenshot compare the cached asset id with the
 * current one. On a match they load the file from disk; otherwise they delete the old file and
 * fall back to Request. The Save methods write a PNG and register it. Any caught I/O failure
 * clears cachingEnabled, and nothing in this class sets it back.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class ImageCache
{
    public static bool CachingAllowed
    {
        get
        {
            // Caching needs a standalone build and the cachingEnabled flag. Inside the editor it
            // also needs DebugEx.DebugCacheImages, so an editor run with that flag off never
            // touches the disk.
            return ((!Game.IsEditor || DebugEx.DebugCacheImages)) && (Game.IsStandAlone && cachingEnabled);
        }
    }

    private const int EXPIRATION_DAYS = 7;
    /// <summary>
    /// File names store the timestamp divided by this factor, and the expiry check multiplies it
    /// back. For example, a stamp of 1234567890 is saved as 12345 and read back as 1234500000,
    /// losing the low digits.
    /// </summary>
    private const int DATE_FACTOR = 100000;

    /// <summary>
    /// The implicit bool conversion makes `if (asset)` a null check. It is used after prefix
    /// matching and after TryGetValue.
    /// </summary>
    protected class ImageAsset
    {
        /// <summary>
        /// Compared with the avatar's assetId or the map's screenshotId to decide whether the file
        /// on disk is still the current image.
        /// </summary>
        public long assetId;
        public string filename;
        public static implicit operator bool(ImageAsset asset)
        {
            return asset != null;
        }
    }

    protected class AvatarImage : ImageAsset
    {
        public long userId;
    }

    protected class LevelImage : ImageAsset
    {
        public long levelId;
    }

    /// <summary>
    /// Holds one entry per id. Every Add is guarded by ContainsKey, so the first entry registered
    /// for an id stays.
    /// </summary>
    private static Dictionary<long, AvatarImage> cachedAvatarThumbs = new Dictionary<long, AvatarImage>();
    private static Dictionary<long, LevelImage> cachedLevelThumbs = new Dictionary<long, LevelImage>();
    private static bool cachingEnabled = true;

    private static string IMAGE_PATH { get { return Application.dataPath + "/images/"; } }

    public static void Initialize()
    {
        if (!Game.IsStandAlone)
        {
            return;
        }

        if (!Directory.Exists(IMAGE_PATH))
        {
            Directory.CreateDirectory(IMAGE_PATH);
        }

        FetchCachedImages();
    }

    public static void FetchCachedImages()
    {
        if (!CachingAllowed)
        {
            return;
        }

        try
        {
            string[] files = Directory.GetFiles(IMAGE_PATH);
            for (int i = 0; i < files.Length; ++i)
            {
                // A name such as "Avatar_42_7_12345.png" splits into five pieces: prefix, id,
                // asset id, stamp and extension. Names that split into any other count are skipped
                // and left on disk.
                string[] pieces = Path.GetFileName(files[i]).Split(new char[] { '_', '.' });
                if (pieces.Length == 5)
                {
                    long cachedDate = 0;
                    // If the stamp does not parse, cachedDate stays 0, and the check below deletes
                    // the file whenever the cut-off stamp is zero or more.
                    long.TryParse(pieces[3], out cachedDate);
                    // The cut-off is the stamp for seven days before now. A file whose restored
                    // stamp is at or before it is removed.
                    if (cachedDate * DATE_FACTOR <= DateUtils.Date2TimeStamp(DateTime.Now.AddDays(-EXPIRATION_DAYS)))
                    {
                        File.Delete(files[i]);
                    }
                    else
                    {
                        ImageAsset imageAsset = null;
                        // pieces[0] holds the file name prefix, matched with Contains rather than
                        // equality.
                        if (pieces[0].Contains("Avatar"))
                        {
                            imageAsset = new AvatarImage();
                        }
                        else if (pieces[0].Contains("Level"))
                        {
                            imageAsset = new LevelImage();
                        }

                        if (imageAsset)
                        {
                            imageAsset.filename = files[i];

                            // If an id does not parse, it stays 0. The check below then skips the
                            // file without deleting it.
                            long id = 0;
                            long.TryParse(pieces[1], out id);
                            long.TryParse(pieces[2], out imageAsset.assetId);

                            if (id > 0 && imageAsset.assetId > 0)
                            {
                                if (imageAsset is AvatarImage)
                                {
                                    (imageAsset as AvatarImage).userId = id;
                                    // If two files share an id, only the first one returned by
                                    // GetFiles is indexed. The others remain on disk.
                                    if (!cachedAvatarThumbs.ContainsKey(id))
                                    {
                                        cachedAvatarThumbs.Add(id, imageAsset as AvatarImage);
                                    }
                                }
                                else if (imageAsset is LevelImage)
                                {
                                    (imageAsset as LevelImage).levelId = id;
                                    if (!cachedLevelThumbs.ContainsKey(id))
                                    {
                                        cachedLevelThumbs.Add(id, imageAsset as LevelImage);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
        catch (Exception e)
        {
            // An exception stops the scan of the remaining files and turns caching off.
            DebugEx.LogError(e.Message);
            cachingEnabled = false;
        }
    }

    public static void LoadAvatar(AvatarInfo avatar)
    {
        if (!CachingAllowed)
        {
            return;
        }

        // A missing key leaves cachedAvatar null, and the bool conversion then sends control to
        // the not-found branch.
        AvatarImage cachedAvatar;
        cachedAvatarThumbs.TryGetValue(avatar.userId, out cachedAvatar);
        string error = string.Empty;
        if (cachedAvatar)
        {
            try
            {
                FileStream fs = new FileStream(cachedAvatar.filename, FileMode.Open);
                Byte[] data = new Byte[fs.Length];
                // A single Read is used. If it returns fewer bytes than the file length, that
                // counts as a failure rather than being retried.
                int bytesRead = fs.Read(data, 0 /* offset */, (int)fs.Length);
                fs.Dispose();
                if (bytesRead == data.Length)
                {
                    // Unity's LoadImage replaces both the size and the contents of this 1x1
                    // placeholder with the decoded image.
                    avatar.image = new Texture2D(1, 1);
                    avatar.image.LoadImage(data);
                    Texture2DEx.Watch(avatar.image, true);
                }
                else
                {
                    error = "Couldn't read image file";
                }
            }
            catch (Exception e)
            {
                error = e.Message;
            }
        }
        else
        {
            error = "Couldn't load image: Id " + avatar.userId + " not found.";
        }

        // An unchanged error string means the texture loaded. Any failure, including a missing id,
        // requests the image from the server and disables caching.
        if (error != string.Empty)
        {
            DebugEx.LogWarning(error);
            Request.GetAvatarImage(avatar.userId, avatar);
            cachingEnabled = false;
        }
    }

    public static void LoadLevelScreenshot(MapInfo map)
    {
        if (!CachingAllowed)
        {
            return;
        }

        LevelImage cachedLevel;
        cachedLevelThumbs.TryGetValue(map.id, out cachedLevel);
        string error = string.Empty;
        if (cachedLevel)
        {
            try
            {
                FileStream fs = new FileStream(cachedLevel.filename, FileMode.Open);
                Byte[] data = new Byte[fs.Length];
                int bytesRead = fs.Read(data, 0 /* offset */, (int)fs.Length);
                fs.Dispose();
                if (bytesRead == data.Length)
                {
                    map.ImageOverview = new Texture2D(1, 1);
                    map.ImageOverview.LoadImage(data);
                    Texture2DEx.Watch(map.ImageOverview, true);

                    // The small thumbnail is derived from the loaded overview, so one cached file
                    // fills both ImageOverview and ImageSmall.
                    Texture2D thumbTex = Texture2DEx.CreateLevelThumb(map.ImageOverview, map);
                    Texture2DEx.Watch(thumbTex, true);
                    map.ImageSmall = thumbTex;
                }
                else
                {
                    error = "Couldn't read image file";
                }
            }
            catch (Exception e)
            {
                error = e.Message;
            }
        }
        else
        {
            error = "Couldn't load image: Id " + map.id + " not found.";
        }

        if (error != string.Empty)
        {
            // Unlike the avatar path, a failure here is logged as an error.
            DebugEx.LogError(error);
            Request.GetMapScreenshot(map);
            cachingEnabled = false;
        }
    }

    public static void SaveAvatar(AvatarInfo avatar)
    {
        if (!CachingAllowed)
        {
            return;
        }

        // The stamp is reduced by DATE_FACTOR so that FetchCachedImages can read it back from the
        // name's fourth piece.
        long timeStamp = DateUtils.Date2TimeStamp(DateTime.Now) / DATE_FACTOR;
        AvatarImage imageAsset = new AvatarImage();
        imageAsset.userId = avatar.userId;
        imageAsset.assetId = avatar.assetId;
        imageAsset.filename = IMAGE_PATH + "Avatar_" + avatar.userId + "_" + avatar.assetId + "_" + timeStamp + ".png";
        // The entry is added only when none exists yet for this user, and it is added before the
        // file is written.
        if (!cachedAvatarThumbs.ContainsKey(avatar.userId))
        {
            cachedAvatarThumbs.Add(avatar.userId, imageAsset);
        }

        // Encoding happens outside the try block, so an exception from EncodeToPNG reaches the
        // caller instead of disabling caching.
        byte[] data = avatar.image.EncodeToPNG();
        try
        {
            // FileMode.Create overwrites an existing file with the same name.
            FileStream fs = new FileStream(imageAsset.filename, FileMode.Create);
            fs.Write(data, 0, data.Length);
            fs.Flush();
            fs.Dispose();
        }
        catch (Exception e)
        {
            DebugEx.LogError(e.Message);
            cachingEnabled = false;
        }
    }

    public static void SaveLevelScreenshot(MapInfo map)
    {
        if (!CachingAllowed)
        {
            return;
        }

        long timeStamp = DateUtils.Date2TimeStamp(DateTime.Now) / DATE_FACTOR;
        LevelImage imageAsset = new LevelImage();
        imageAsset.levelId = map.id;
        imageAsset.assetId = map.screenshotId;
        imageAsset.filename = IMAGE_PATH + "Level_" + map.id + "_" + map.screenshotId + "_" + timeStamp + ".png";
        if (!cachedLevelThumbs.ContainsKey(map.id))
        {
            cachedLevelThumbs.Add(map.id, imageAsset);
        }

        byte[] data = map.ImageOverview.EncodeToPNG();
        try
        {
            FileStream fs = new FileStream(imageAsset.filename, FileMode.Create);
            fs.Write(data, 0, data.Length);
            fs.Flush();
            fs.Dispose();
        }
        catch(Exception e)
        {
            DebugEx.LogError(e.Message);
            cachingEnabled = false;
        }
    }

    /// <summary>
    /// Returns at once. The coroutine runs on Game.Instance and fills the avatar in later frames.
    /// </summary>
    public static void GetAvatar(long uid, AvatarInfo avatar)
    {
        Game.Instance.StartCoroutine(get_avatar_routine(uid, avatar));
    }

    private static IEnumerator get_avatar_routine(long uid, AvatarInfo avatar)
    {
        // When the asset id is unknown, the routine polls the user's profile once per frame for up
        // to 15 seconds of real time. It stops when avatarAssetId becomes zero or more. After a
        // timeout the copied id may still be negative.
        if (avatar.assetId <= 0)
        {
            float timeOut = Time.realtimeSinceStartup + 15;
            while (User.GetProfile(uid).avatarAssetId < 0 && Time.realtimeSinceStartup < timeOut)
            {
                yield return new WaitForEndOfFrame();
            }

            avatar.userId = uid;
            avatar.assetId = User.GetProfile(uid).avatarAssetId;
        }

        bool shouldRequestImage = false;
        if (CachingAllowed)
        {
            if (cachedAvatarThumbs.ContainsKey(uid))
            {
                // A differing asset id means the picture has changed. The old file is deleted and
                // a fresh image is requested. If the deletion fails, caching is turned off but the
                // request is still made.
                if (cachedAvatarThumbs[uid].assetId == avatar.assetId)
                {
                    LoadAvatar(avatar);
                }
                else
                {
                    try
                    {
                        File.Delete(cachedAvatarThumbs[uid].filename);
                        shouldRequestImage = true;
                    }
                    catch (Exception e)
                    {
                        DebugEx.LogError(e.Message);
                        cachingEnabled = false;
                        shouldRequestImage = true;
                    }
                }
            }
            else
            {
                shouldRequestImage = true;
            }
        }
        else
        {
            shouldRequestImage = true;
        }

        if (shouldRequestImage)
        {
            Request.GetAvatarImage(uid, avatar);
        }
    }

    /// <summary>
    /// This follows the same decision as get_avatar_routine, but it runs synchronously and does not
    /// wait for an id.
    /// </summary>
    public static void GetLevelScreenshot(MapInfo map)
    {
        bool shouldRequestImage = false;
        if (CachingAllowed)
        {
            if (cachedLevelThumbs.ContainsKey(map.id))
            {
                if (cachedLevelThumbs[map.id].assetId == map.screenshotId)
                {
                    LoadLevelScreenshot(map);
                }
                else
                {
                    try
                    {
                        File.Delete(cachedLevelThumbs[map.id].filename);
                        shouldRequestImage = true;
                    }
                    catch (Exception e)
                    {
                        DebugEx.LogError(e.Message);
                        cachingEnabled = false;
                        shouldRequestImage = true;
                    }
                }
            }
            else
            {
                shouldRequestImage = true;
            }
        }
        else
        {
            shouldRequestImage = true;
        }

        if (shouldRequestImage)
        {
            Request.GetMapScreenshot(map);
        }
    }
}
