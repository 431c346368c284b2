/*
 * Keeps a static registry of instruments, filled either from serialized Instrument arrays via
 * Register or by scanning an Instruments folder beside the game data for .ogg files. LoadFromFiles
 * starts one coroutine per file name not yet loaded. Each coroutine loads the clip, records it by
 * file name, and registers a new Instrument whose loops and fades flags come from the clip length.
 * Get searches the registry by name.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

[System.Serializable]
public class Instrument
{
    public static float speed = 5f;
    public static float fadeLength = 0.1f;

    public string name = string.Empty;
    public AudioClip clip;
    public float volume = 1f;
    public int pitchStepsBase;
    public bool loops;
    public bool fades;

    static public List<Instrument> registeredInstruments = new List<Instrument>();
    static private Dictionary<string, AudioClip> loadedSounds = new Dictionary<string, AudioClip>();

    /// <summary>
    /// For loaded files this means clips from 0.01 to 0.4 seconds long.
    /// </summary>
    public bool IsDrum { get { return loops == false && fades == false; } }
    public string Label { get { return name; } }
    static public List<Instrument> Instruments { get { return registeredInstruments; } }

    static public Instrument Get(string name)
    {
        foreach (var instrument in registeredInstruments)
            if (instrument && instrument.name == name)
                return instrument;
        DebugEx.LogWarning("Instrument not found: " + name);
        return null;
    }

    static public void Register(Instrument[] instruments)
    {
        foreach (var instrument in instruments)
        {
            // List.Contains compares references here, so registering the same array twice adds
            // nothing.
            if (registeredInstruments.Contains(instrument))
                continue;
            registeredInstruments.Add(instrument);
        }
    }

    static public void LoadFromFiles(MonoBehaviour mb)
    {
        var path = Application.dataPath + "/../Instruments";
        DebugEx.LogWarning("LoadInstruments from: " + path);

        // find all .ogg in path
        var files = Directory.GetFiles(path, "*.ogg");
        for (int i = 0; i < files.Length; i++)
        {
            var name = Path.GetFileNameWithoutExtension(files[i]);
            // A name whose coroutine is still running is not in loadedSounds yet, which is why
            // LoadSound checks again.
            if (loadedSounds.ContainsKey(name))
                continue;
            var p = files[i];
            mb.StartCoroutine(LoadSound(p, name));
        }
    }

    static private IEnumerator LoadSound(string path, string name)
    {
        var url = "file://" + path;
        var www = new WWW(url);
        yield return www;
        if (www.error != null && www.error != string.Empty)
        {
            DebugEx.LogWarning("Error: " + www.error);
            yield break;
        }

        var clip = www.audioClip;
        if (clip == null)
        {
            DebugEx.LogWarning("Could not get an audioClip from: " + path);
            yield break;
        }
        // Catches two files with the same name whose loads overlapped.
        if (loadedSounds.ContainsKey(name))
        {
            DebugEx.LogWarning("Duplicated name: " + name + " with " + path);
            yield break;
        }
        clip.name = name;
        loadedSounds.Add(name, clip);
        var it = new Instrument();
        it.name = clip.name;
        it.clip = clip;
        it.volume = 1;
        it.loops = IsLooping(clip);
        // Looping clips always fade. For example, a 0.5 second clip gives loops false and fades
        // true.
        it.fades = it.loops || IsLong(clip);
        registeredInstruments.Add(it);
        DebugEx.Log("Sound loaded: " + name + " length: " + clip.length);
    }

    static public bool IsLooping(AudioClip clip)
    {
        // A null clip gives false.
        return clip && clip.length < 0.01f;
    }

    static public bool IsLong(AudioClip clip)
    {
        return clip && clip.length > 0.4f;
    }

    /// <summary>
    /// Lets an instance be used directly as a condition, as Get does.
    /// </summary>
    static public implicit operator bool(Instrument i)
    {
        return i != null;
    }
}
