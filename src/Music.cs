/*
 * Picks one music track each frame from the game's screen state and cross-fades every tracked
 * track toward it. LateUpdate chooses the current track through SetCurrentMusic or
 * SetCurrentAtmoMusic. Both of these find or create an AudioData entry in the shared static list.
 * While event music is set, it fades in instead of the current track. Each entry's volume then
 * moves by one frame's share of a fade time, and stale silent entries are disposed. Ingame callers
 * must submit music through SetIngameMusic every frame, because LateUpdate clears it after use.
 */
using System.Collections.Generic;
using UnityEngine;

public class Music : MonoBehaviour
{
	/// <summary>
	/// Set in Awake; the clip overload of GetAudio adds AudioSource components to this object, so
	/// it needs Awake to have run first.
	/// </summary>
	static Music instance;

    /// <summary>
    /// Seconds for a full fade from 0 to 1 or back; event music fades faster.
    /// </summary>
    static float FADE_TIME_MUSIC = 2.0f;
    static float FADE_TIME_EVENT = 0.4f;

    /// <summary>
    /// Holds either an AudioClip or an AtmoMusicData for one frame; a priority of -1 lets the
    /// default priority 0 win.
    /// </summary>
    static object ingameMusic = null;
    static float ingameMusicPriority = -1;
    static AudioData eventMusic = null;
    static AudioData currentMusic = null;
    /// <summary>
    /// Wraps either an AudioSource or an AtmoMusicData, with its own fade level localVolume in the
    /// range 0 to 1.
    /// </summary>
    class AudioData
    {
        public AudioSource source = null;
        public AtmoMusicData atmoMusicData = null;
        public float localVolume = 0;
        /// <summary>
        /// Stays 0 until the entry first fades in, and such an entry is never removed by the
        /// timeout.
        /// </summary>
        public float lastActiveTime = 0;
        public AudioData(AudioSource source)
        {
            this.source = source;
        }
        public AudioData(AtmoMusicData atmoMusicData)
        {
            this.atmoMusicData = atmoMusicData;
        }
        public string Name
        {
            get
            {
                if (atmoMusicData != null) return atmoMusicData.Name;
                if (source) return source.clip.name;
                return string.Empty;
            }
        }
        public bool IsPlaying
        {
            get
            {
                if (atmoMusicData != null) return atmoMusicData.IsPlaying;
                if (source != null) return AudioEx.IsPlaying(source);
                return false;
            }
        }
        /// <summary>
        /// Raises or lowers localVolume by addVolume, clamped to 0..1, and returns true for
        /// removal. That needs the volume at 0, canRemove set and more than ten seconds since the
        /// last fade-in. For example, a 0.016 s smoothed frame over FADE_TIME_MUSIC gives 0.008 per
        /// frame, so a full fade takes 125 frames.
        /// </summary>
        public bool Update(bool increment, bool canRemove, float addVolume, GameObject go)
        {
            bool remove = false;

            if (increment)
            {
                localVolume = Mathf.Min(localVolume + addVolume, 1.0f);
                lastActiveTime = Time.realtimeSinceStartup;
            }
            else
            {
                localVolume = Mathf.Max(localVolume - addVolume, 0.0f);
                if (localVolume == 0 && canRemove && lastActiveTime != 0 && Time.realtimeSinceStartup > lastActiveTime + 10.0f)
                {
                    remove = true;
                }
            }

            if (source)
            {
                AudioEx.UpdateAudio(source, localVolume);
            }
            return remove;
        }
        /// <summary>
        /// The atmo volume is the product of the fade level, the global atmo volume and the pause
        /// volume; outside design mode it is also unpaused.
        /// </summary>
        public void UpdateAtmoMusic(GameObject go)
        {
            if (atmoMusicData)
            {
                atmoMusicData.Volume =  localVolume * AudioEx.AtmoMusicVolume * AudioEx.PauseVolume;

                if (!Design.IsActive)
                {
                    atmoMusicData.Paused = false;
                }
                atmoMusicData.UpdateMusic(go);
            }
        }
        public void Dispose()
        {
            // dispose of atmoMusicData
            if (atmoMusicData) atmoMusicData.Dispose();

            // dispose of audioclip
            if (source) DestroyImmediate(source);
        }
    }
    /// <summary>
    /// Every tracked track, both fading in and fading out.
    /// </summary>
    static List<AudioData> datas = new List<AudioData>();

    static string REPEATING_UPDATE = "RepeatingUpdate";

    static float lastDancingPeriod = 0;

    /// <summary>
    /// Only a strictly higher priority replaces the stored music, so among equal priorities the
    /// first call in a frame wins.
    /// </summary>
    public static void SetIngameMusic(object music, float priority = 0)
    {
        if (priority > ingameMusicPriority)
        {
            ingameMusic = music;
            ingameMusicPriority = priority;
        }
    }

    void Awake()
    {
        // A second instance only logs an error and still takes over the static reference.
        if (instance != null)
        {
            DebugEx.LogError("There can be only one Music instance");
        }
        instance = this;
    }

	public static void Restore() {
        SetEventMusic(null);
	}

    /// <summary>
    /// Branch order sets precedence: a loading screen or popup silences music before any other
    /// screen state is checked.
    /// </summary>
    void LateUpdate()
    {
        if (LoadingScreen.IsShown || PhotonTest.IsPopupActive)
        {
            SetCurrentMusic(null);
        }
        else if (LevelBrowser.IsActive && DebugEx.DebugMenuMusics)
        {
            if(Options.playMainMenuMusic)
            {
                LevelBrowserSounds levelBrowserSounds = Sounds.LevelBrowser;
                if (levelBrowserSounds)
                {
                    SetCurrentMusic(levelBrowserSounds.levelBrowserSymphony);
                }
            }
            else
            {
                SetCurrentMusic(null);
            }
        }
        else if (RedCarpet.IsActive && DebugEx.DebugMenuMusics)
        {
            LevelBrowserSounds levelBrowserSounds = Sounds.LevelBrowser;
            if (levelBrowserSounds)
            {
                SetCurrentMusic(levelBrowserSounds.levelBrowserSymphony);
            }
        }
        else if (Design.IsActive)
        {
            // Cleared first so that with no selected music the current track fades out.
            SetCurrentMusic(null);
            if (BaseProp.selectedMusic != null)
            {
                AudioClip _music = BaseProp.selectedMusic as AudioClip;
                if (_music)
                {
                    SetCurrentMusic(_music);
                }
                AtmoMusicData _atmoMusicData = BaseProp.selectedMusic as AtmoMusicData;
                if (_atmoMusicData)
                {
                    SetCurrentAtmoMusic(_atmoMusicData);
                }
            }
        }
        else if (Ingame.IsActive && Map.IsReady)
        {
            if (Rulebook.GameState == GameState.Playing ||
                (Rulebook.GameState == GameState.NotReady && Rulebook.GameMode == GameMode.Test))
            {
                SetCurrentMusic(null);

                AudioClip music = ingameMusic as AudioClip;
                // Within one second of SetDancingPeriod the dance clip replaces ingame music,
                // though an atmo ingame track set below still overrides it.
                if (Time.realtimeSinceStartup < lastDancingPeriod + 1)
                {
                    music = Sounds.Ingame.sfx.dance;
                }
                if (music != null || ingameMusic != null)
                {
                    if (music)
                    {
                        SetCurrentMusic(music);
                    }
                    AtmoMusicData _atmoMusicData = ingameMusic as AtmoMusicData;
                    if (_atmoMusicData)
                    {
                        SetCurrentAtmoMusic(_atmoMusicData);
                    }
                }
            }
            else
            {
                SetCurrentMusic(null);
            }
        }

        // Only isolatedMusic fades in, and every other entry fades out at the rate chosen by
        // deltaTime.
        List<AudioData> itemsToRemove = new List<AudioData>();
        AudioData isolatedMusic = (eventMusic != null ? eventMusic : currentMusic);
        float deltaTime = (eventMusic != null ? FADE_TIME_EVENT : FADE_TIME_MUSIC);
        int atmoCount = 0;
        foreach (AudioData data in datas)
        {
            float addVolume = TimeEx.UpdateDeltaTimeSmooth / deltaTime;
            // The current track may fade to zero under event music but is never removed while it
            // stays current.
            if (data.Update(data == isolatedMusic, data != currentMusic, addVolume, gameObject))
            {
                itemsToRemove.Add(data);
            }
            if (data.atmoMusicData)
            {
                atmoCount++;
            }
        }

        // Removal happens in a second loop because the list cannot change while foreach walks it;
        // the isolated entry is kept.
        foreach (AudioData item in itemsToRemove)
        {
            if (isolatedMusic == item)
            {
                continue;
            }

            item.Dispose();
            datas.Remove(item);
        }


        // clear data
        if (eventMusic != null && !eventMusic.IsPlaying)
        {
            DebugEx.Log("event music ended: " + eventMusic.Name);
            eventMusic = null;
        }
        // Reset each frame, so ingame music must be submitted again before the next LateUpdate.
        ingameMusic = null;
        ingameMusicPriority = -1;

        // The repeating update runs only while at least one atmo entry exists.
        if(atmoCount > 0)
        {
            if (!IsInvoking(REPEATING_UPDATE))
            {
                InvokeRepeating(REPEATING_UPDATE, 0, 0.00002f);
            }
        }
        else
        {
            if (IsInvoking(REPEATING_UPDATE))
            {
                CancelInvoke(REPEATING_UPDATE);
            }
        }
    }

    /// <summary>
    /// Pushes each entry's fade level into its atmo data.
    /// </summary>
    void RepeatingUpdate()
    {
        foreach (AudioData data in datas)
        {
            data.UpdateAtmoMusic(gameObject);
        }
    }

    static void SetCurrentMusic(AudioClip clip)
    {
        // In dev mode, the debug flag turns off normal music by leaving no current track.
        if (Game.DevMode && DebugEx.Instance && DebugEx.Instance.debugDisableMusic)
        {
            currentMusic = null;
            return;
        }

        currentMusic = (clip == null ? null : GetAudio(clip, true, false));
    }

    public static void SetEventMusic(AudioClip clip)
    {
        // Event music does not loop, and a clip that is already playing restarts from a zero fade.
        eventMusic = (clip == null ? null : GetAudio(clip, false, true));
        DebugEx.Log("Event Music set: "+(eventMusic == null ? "null" : eventMusic.source.name));
    }

    /// <summary>
    /// Reuses the entry whose source is playing the clip, and otherwise adds a new AudioSource
    /// whose entry starts at localVolume 0 and fades in.
    /// </summary>
    static AudioData GetAudio(AudioClip clip, bool setAsLooping, bool restartPlayingIfExists)
    {
        foreach (AudioData data in datas)
        {
            AudioSource source = data.source;
            if (AudioEx.IsPlaying(source, clip))
            {
                if (restartPlayingIfExists)
                {
                    AudioEx.SetLoop(source, setAsLooping);
                    AudioEx.Play(source, clip, 0);
                    data.localVolume = 0;
                }
                return data;
            }
        }

        AudioSource newAudioSource = instance.gameObject.AddComponent<AudioSource>();
        AudioData newData = new AudioData(newAudioSource);

        datas.Add(newData);
        AudioEx.SetLoop(newAudioSource, setAsLooping);
        AudioEx.Play(newAudioSource, clip, 0);
        return newData;
    }

    static void SetCurrentAtmoMusic(AtmoMusicData atmoMusicData)
    {
        currentMusic = (atmoMusicData == null ? null : GetAudio(atmoMusicData, false));
    }

    /// <summary>
    /// Entries match by reference. A new entry is restarted, muted and unpaused, so it fades in
    /// from silence.
    /// </summary>
    static AudioData GetAudio(AtmoMusicData atmoMusicData, bool restartPlayingIfExists)
    {
        foreach (AudioData data in datas)
        {
            if (data.atmoMusicData == atmoMusicData)
            {
                if (restartPlayingIfExists)
                {
                    data.atmoMusicData.Restart();
                    data.localVolume = 0;
                }
                return data;
            }
        }

        AudioData newAudioData = new AudioData(atmoMusicData);

        datas.Add(newAudioData);
        atmoMusicData.Restart();
        atmoMusicData.Volume = 0;
        atmoMusicData.Paused = false;
        return newAudioData;
    }

    /// <summary>
    /// Must be called at least once a second to keep the dance clip playing.
    /// </summary>
    public static void SetDancingPeriod()
    {
        lastDancingPeriod = Time.realtimeSinceStartup;
    }
}
