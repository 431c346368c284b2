/*
 * Routes sound playback through static helpers that pick a clip, compute its volume and play it.
 * SoundData entries, held in the serialized datas list and cached by name in map, set each clip's
 * base volume and whether it is music or GUI sound. In standalone builds, .ogg files from the
 * Sounds folder are loaded at start and substituted by name for passed clips. PlayRequest queues
 * one positional request per clip name, which LateUpdate plays while also fading the pause volume.
 * The static methods depend on the instance set in Awake.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

[Serializable]
public class SoundData
{
    public string name = string.Empty;
    public float volume = 1.0f;
    /// <summary>
    /// Added to the component's rollfactor in GetSoundRollfactor.
    /// </summary>
    public float rollfactor = 0.0f;
    /// <summary>
    /// Music uses MusicVolume instead of SoundFXVolume; music and GUI sounds are not muted when
    /// CanPlayFX is false.
    /// </summary>
    public bool isMusic = false;
    /// <summary>
    /// GUI sounds skip the pause fade.
    /// </summary>
    public bool isGUI = false;
}

public class SoundToPlay
{
    public AudioSource source = new AudioSource();
    public AudioClip clip = new AudioClip();
    
    public SoundToPlay (AudioSource _source, AudioClip _clip)
    {
        this.source = _source;
        this.clip = _clip;
    }
    
    public SoundToPlay ()
    {
        this.source = new AudioSource();
        this.clip = new AudioClip();
    }
}

public class AudioEx : MonoBehaviour
{
    public bool loadSoundData;
    public bool useSoundsFromResources = false;
    /// <summary>
    /// Cache from clip name to its entry in datas, filled by GetSoundData.
    /// </summary>
    private Dictionary<string, SoundData> map = new Dictionary<string, SoundData>();
    private static AudioEx instance;
    public float musicVolume = 0.5f;
    public float atmoMusicVolume = 0.5f;
    public float fxVolume = 1.0f;
    public float rollfactor = 0.5f;
    public List<SoundData> datas = new List<SoundData>();
    /// <summary>
    /// Result of CanPlayFX at the last LateUpdate, itself part of CanPlayFX.
    /// </summary>
    static bool lastCanPlay = false;

    void Awake ()
    {
        instance = this;
    }
    
    void Start ()
    {
        // The coroutine runs even without the folder; LoadSounds then only handles the sound data
        // step.
        if (Game.IsStandAlone)
        {
            try
            {
                var path = Application.dataPath + "/Sounds";
                if (Directory.Exists(path))
                {
                    useSoundsFromResources = true;
                }
                else
                {
                    DebugEx.Log("Sounds directory does not exist: " + path);
                }

                StartCoroutine(LoadSounds ());
            }
            catch (Exception e)
            {
                DebugEx.LogError("Exception trying to load sounds: " + e);
            }
        }
    }
    
    IEnumerator LoadSounds ()
    {
        var localPathBase = Application.dataPath + "/Sounds/";
        
        if (useSoundsFromResources)
        {
            var start = Time.realtimeSinceStartup;
            DebugEx.LogWarning("useSoundsFromResources... " + localPathBase, this);
            var files = Directory.GetFiles(localPathBase, "*.ogg", SearchOption.AllDirectories);
            
            for (int i = 0; i < files.Length; ++i)
            {
                DebugEx.Log("LoadSound: " + files[i], this);
                var name = Path.GetFileNameWithoutExtension(files[i]);
                // Waiting on each file loads them one after another.
                yield return StartCoroutine(LoadSound(files[i], name));
            }
            
            DebugEx.LogWarning("Load Sounds from resources done. It took: " + (Time.realtimeSinceStartup - start), this);
        }
        
        if (loadSoundData)
        {
            LoadAllSoundData();
        }
    }
    
    static List<SoundToPlay> soundsRequests = new List<SoundToPlay>();
    static  Vector3 lastPosition = Vector3.zero;
    /// <summary>
    /// Externally loaded clips keyed by file name without extension.
    /// </summary>
    static Dictionary<string, AudioClip> loadedSounds = new Dictionary<string, AudioClip> ();
    
    /// <summary>
    /// Keeps a single request per clip name: a new request replaces a queued one with the same name
    /// when that one's source is gone or farther from the camera, and is dropped otherwise.
    /// </summary>
    public static void PlayRequest (AudioSource src, AudioClip aclip)
    {
        if (src == null)
        {
            DebugEx.LogError("PlayRequest: Source is null");
            return;
        }
        if (aclip == null)
        {
            DebugEx.LogError("PlayRequest: Clip is null");
            return;
        }
        
        var camPos = FollowCamera.Instance.camera.transform.position;
        
        var request = new SoundToPlay(src, aclip);
        SoundToPlay lowerPriority = null;
        bool isSameSoundClip = false;
        
        if (soundsRequests != null)
        {
            foreach (var r in soundsRequests)
            {
                if (r.clip.name == request.clip.name) //same sound
                {
                    if (!r.source || Vector3.Distance(r.source.transform.position, camPos) > Vector3.Distance(request.source.transform.position, camPos))
                    {
                        lowerPriority = r; //replace sound request
                        soundsRequests.Add(request);
                    }
                    
                    isSameSoundClip = true;
                    break;
                }
            }

            if (lowerPriority != null)
            {
                soundsRequests.Remove(lowerPriority);
            }
            
            if (!isSameSoundClip)
            {
                soundsRequests.Add(request);     
            }    
        }
    }
    
    /// <summary>
    /// Plays the queue once per frame from LateUpdate, skipping requests whose source was
    /// destroyed, then empties it.
    /// </summary>
    public static void PlayRequestedSounds ()
    { 
        if (soundsRequests != null && soundsRequests.Count > 0)
        {
            foreach (var sound in soundsRequests)
            {
                if (sound.source == null)
                {
                    continue;
                }
                PlayOneShot(sound.source, sound.clip);
                // Only the last played position is kept, for the scene gizmo.
                lastPosition = sound.source.transform.position;
            } 
            soundsRequests.Clear();
        }
    }
    
    public static AudioEx Instance { get { return instance; } }
    
    void OnDrawGizmos ()
    {
        Gizmos.DrawIcon(lastPosition, "soundGizmo");
    }

    void LateUpdate ()
    {
        AudioEx.PlayRequestedSounds();

        lastCanPlay = true;
        // Setting the flag to true first makes CanPlayFX reflect the other conditions alone, so
        // the stored value is not stuck at false; between LateUpdates, effects need the conditions
        // to hold now and at the last LateUpdate.
        lastCanPlay = CanPlayFX;

        var paused = Ingame.IsActive && Ingame.GameIsPaused && !Cursor.Lock;
        // Moves one unit per second toward 0 while paused and toward 1 otherwise; from 1, half a
        // second of pause gives 0.5.
        pauseVolume = Mathf.Clamp01(pauseVolume + 1.0f * TimeEx.UpdateDeltaTimeSmooth * (paused ? -1 : 1));
    }
    
    /// <summary>
    /// Ensures a SoundData entry for each file, named by the last path segment:
    /// "Assets/Sounds\Ui\click.ogg" becomes "\Ui\click", then "click".
    /// </summary>
    static void LoadAllSoundData ()
    {
        var files = Directory.GetFiles("Assets/Sounds", "*.OGG", SearchOption.AllDirectories);
        foreach (var f in files)
        {
            var name = f;
            name = name.Replace("Assets/Sounds", string.Empty);
            name = name.Replace(".ogg", string.Empty);
            var s = name.Split('\\');
            name = s[s.Length - 1];
            
            GetSoundData(name);
        }
    }
    
    IEnumerator LoadSound(string path, string name)
    {
        var url = "file://"+path;
        var www = new WWW(url);
        yield return www;
        
        if (www.error != null && www.error != string.Empty)
        {
            DebugEx.LogError("Error: " + www.error);
            yield break;
        }
        
        var clip = www.audioClip;
        
        if (clip == null)
        {
            DebugEx.LogWarning("Could not get an audioClip from: " + path);
        }
        else
        {
            // On duplicate names the first loaded clip is kept.
            if (loadedSounds.ContainsKey(name))
            {
                DebugEx.LogWarning("Duplicated name: " + name + " with " + path);
            }
            else
            {
                loadedSounds.Add(name, clip);
            }
        }
    }

    /// <summary>
    /// When external sounds are in use, returns the loaded clip with the same name, falling back to
    /// the given clip.
    /// </summary>
    public static AudioClip GetUsedAudioClip(AudioClip audioClip)
    {
        if (audioClip == null || instance == null || !instance.useSoundsFromResources)
        {
            return audioClip;
        }
        
        var name = audioClip.name;
        if (loadedSounds.ContainsKey(name))
        {
            var c = loadedSounds[name];
            return c;
        }
        
        return audioClip;
    }
    
    static bool CanPlayFX
    {
        get
        {
            return
            (
                DebugEx.Instance == null || DebugEx.Instance.debugAllowSounds
            )
            &&
            LoadingScreen.IsShown == false
            &&
            (
                Ingame.IsActive || Design.IsActive || RedCarpet.IsActive
            )
            &&
            lastCanPlay
            ;
        } 
    }
    
    public static void PlayOneShot(AudioSource audioSource, AudioClip audioClip)
    {
        PlayOneShot(audioSource, audioClip, true);
    }
    
    /// <summary>
    /// Plays on a temporary object at the source's position, optionally parented so it follows the
    /// source; only the clip and its computed volume are set on the new source. The object is
    /// destroyed 0.1 s after the clip ends.
    /// </summary>
    public static void PlayOneShot(AudioSource audioSource, AudioClip audioClip, bool keepParent)
    {
        audioClip = GetUsedAudioClip(audioClip);
        
        if (audioClip && audioSource)
        {
            var go = new GameObject("PlayOneShot: " + audioClip.name);
            go.transform.position = audioSource.transform.position;
            if (keepParent)
            {
                go.transform.parent = audioSource.transform;
            }
            
            var newAudioSource = go.AddComponent<AudioSource>();
            newAudioSource.clip = audioClip;
            UpdateAudio(newAudioSource, 1.0f);
            newAudioSource.Play();
            
            instance.StartCoroutine(RealDelayedDestroy(go, audioClip.length + 0.1f));
        }
    }
    
    /// <summary>
    /// Counts real time, so the object is removed even while time scale is zero.
    /// </summary>
    static IEnumerator RealDelayedDestroy(GameObject go, float delay)
    {
        var endTime = Time.realtimeSinceStartup + delay;
        while (Time.realtimeSinceStartup < endTime)
        {
            yield return new WaitForEndOfFrame();
        }
        
        GameObject.Destroy(go);
    }
    
    public static void PlayOneShot(AudioSource audioSource, AudioClip[] audioClips, bool keepParent)
    {
        if (audioClips == null)
        {
            return;    
        }

        // Picks one clip uniformly from the array.
        PlayOneShot(audioSource, audioClips[UnityEngine.Random.Range(0, audioClips.Length)], keepParent);
    }
    
    public static void Play(AudioSource audioSource, AudioClip audioClip, float localVolume)
    {
        audioClip = GetUsedAudioClip(audioClip);
        // The clip is assigned before the check, so a null clip clears the source's clip.
        audioSource.clip = audioClip;
        
        if (audioClip && audioSource)
        {
            UpdateAudio(audioSource, localVolume);
            audioSource.Play();
        }
    }
    
    public static void Play(AudioSource audioSource, AudioClip audioClip)
    {
        Play(audioSource, audioClip, 1.0f);
    }
    
    public static void StopIfPlaying(AudioSource audioSource, AudioClip audioClip)
    {
        // Comparing the substituted clip matches sources started through Play, which stores the
        // substituted clip.
        audioClip = GetUsedAudioClip(audioClip);
        
        // Stops only when the matching clip is loaded.
        if (audioSource.clip == audioClip)
        {
            audioSource.Stop();
        }
    }
    
    public static bool IsPlaying(AudioSource audioSource)
    {
        return audioSource.isPlaying;
    }
    
    public static bool IsPlaying(AudioSource audioSource, AudioClip audioClip)
    {
        audioClip = GetUsedAudioClip(audioClip);
        return (audioSource.clip == audioClip && audioSource.isPlaying);
    }
    
    public static bool IsPlaying(AudioSource audioSource, AudioClip[] audioClips)
    {
        if (audioSource == null || audioClips == null)
        {
            return false;
        }
        
        foreach (var clip in audioClips)
        {
            if (AudioEx.IsPlaying(audioSource, clip))
            {
                return true;
            }
        }
        
        return false;
    }
    
    /// <summary>
    /// Looks up the map cache, then scans datas; unknown names get a new default entry, volume 1,
    /// appended to datas, so every name queried gains an entry. Returns null before Awake.
    /// </summary>
    public static SoundData GetSoundData (string name)
    {
        if (instance == null)
        {
            DebugEx.LogError("Trying to GetSoundData before AudioEx.Awake()");
            return null;
        }

        if (instance.map.ContainsKey(name))
        {
            return instance.map[name];
        }
        
        foreach (var item in instance.datas)
        {
            if (item.name == name)
            {
                instance.map[name] = item;
                return item;
            }
        }
        
        var sd = new SoundData();
        sd.name = name;
        
        instance.datas.Add(sd);
        instance.map[name] = sd;

        return sd;
    }

    /// <summary>
    /// Marks the clip's entry as music so its volume follows MusicVolume; warns only on the first
    /// change.
    /// </summary>
    public static void SetAsMusic (AudioClip clip)
    {
        if (clip == null)
        {
            return;
        }
        
        var sd = GetSoundData(clip.name);
        
        if (sd.isMusic == false)
        {
            sd.isMusic = true;
            DebugEx.LogWarning("Setting clip as music: " + clip.name);
        }
    }
    
    public static float MusicVolume
    {
        get
        {
            // Zero without focus; otherwise the option times the inspector multiplier, such as 0.8
            // × 0.5 = 0.4.
            return (Game.hasFocus?1:0) * Options.MusicVolume * instance.musicVolume;
        }
    }
    
    public static float AtmoMusicVolume
    {
        get
        {
            return (Game.hasFocus?1:0) * Options.MusicVolume * instance.atmoMusicVolume;
        }
    }
    
    public static float SoundFXVolume
    {
        get
        {
            return (Game.hasFocus?1:0) * Options.SoundFXVolume * instance.fxVolume;
        }
    }
    
    static float pauseVolume = 1.0f;
    public static float PauseVolume { get { return pauseVolume; } }
    
    public static float GetSoundVolume(string name)
    {
        var sd = GetSoundData(name);
        // Example: volume 1, an effect, SoundFXVolume 0.6 and pauseVolume 0.5 give 0.3; a GUI
        // sound stays at 0.6.
        var v = sd.volume * (sd.isMusic ?  MusicVolume : SoundFXVolume);
        
        if (sd.isGUI == false)
        {
            v *= pauseVolume;
        }
        
        return v;
    }
    
    public static float GetSoundRollfactor (string name)
    {
        var sd = GetSoundData(name);
        return sd.rollfactor + instance.rollfactor;
    }
    
    public static void UpdateAudio(AudioSource audioSource, float localVolume)
    {
        // With sounds disabled through the debug instance, the source is muted.
        if (DebugEx.Instance != null && !DebugEx.Instance.debugAllowSounds)
        {
            audioSource.volume = 0.0f;
            return;
        }
        
        // Settings are found by clip name, so the clip must be assigned first, as Play and
        // PlayOneShot do; a source without a clip keeps its volume.
        var c = audioSource.clip;
        
        if (c == null)
        {
            return;
        }
        
        var sd = GetSoundData(c.name);
        
        // Ordinary effects are silenced while CanPlayFX is false.
        if (!CanPlayFX && !sd.isMusic && !sd.isGUI)
        {
            audioSource.volume = 0.0f;
        }
        else
        {
            audioSource.volume = GetSoundVolume(c.name) * localVolume;
        }
    }
    
    /// <summary>
    /// Inverts UpdateAudio to recover the localVolume used: volume 0.3 with global 0.6 gives 0.5; a
    /// near-zero global volume returns 0 instead of dividing.
    /// </summary>
    public static float GetLocalVolume(AudioSource audioSource)
    {
        if (DebugEx.Instance != null && !DebugEx.Instance.debugAllowSounds)
        {
            return 0;
        }
    
        var c = audioSource.clip;
        if (c == null)
        {
            return 0;
        }
        
        var globalVolume = GetSoundVolume(c.name);
        
        if (Mathf.Approximately(globalVolume, 0.0f))
        {
            return 0;
        }
        
        return audioSource.volume / globalVolume;
    }
    
    public static void Stop(AudioSource audioSource)
    {
        audioSource.Stop();
    }
    
    public static void SetLoop(AudioSource audioSource, bool value)
    {
        audioSource.loop = value;
    }
}
