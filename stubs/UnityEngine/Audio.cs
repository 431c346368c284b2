// Stand-in for UnityEngine's audio types (AudioSource, AudioClip, AudioListener): plain holders that
// keep their settings and play nothing; a playing source counts as playing until its clip's length has
// passed (or forever when looping).
using System;

namespace UnityEngine
{
    public class AudioClip : Object
    {
        public AudioClip() { name = string.Empty; }
        public float length { get { return 0f; } }    // no sound data exists
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f;
        public float pitch = 1f;
        public bool loop;
        public int priority = 128;
        public float minDistance = 1f;
        public float maxDistance = 500f;
        float startedAt = -1f;     // real time when the clip (re)started, -1 when stopped
        float pausedAt = -1f;      // clip time when paused

        static float Now { get { return Time.realtimeSinceStartup; } }

        public bool isPlaying
        {
            get
            {
                if (startedAt < 0 || pausedAt >= 0 || clip == null) return false;
                return loop || (Now - startedAt) * Math.Abs(pitch) < clip.length;
            }
        }
        public float time
        {
            get
            {
                if (pausedAt >= 0) return pausedAt;
                if (startedAt < 0 || clip == null) return 0f;
                float t = (Now - startedAt) * Math.Abs(pitch);
                return clip.length > 0 ? (loop ? t % clip.length : Math.Min(t, clip.length)) : 0f;
            }
            set { if (pausedAt >= 0) pausedAt = value; else if (startedAt >= 0) startedAt = Now - value / Math.Max(Math.Abs(pitch), 0.0001f); }
        }

        public void Play() { startedAt = Now; pausedAt = -1f; }
        public void Stop() { startedAt = -1f; pausedAt = -1f; }
        public void Pause() { if (startedAt >= 0 && pausedAt < 0) pausedAt = time; }
        public void PlayOneShot(AudioClip clip) { }
        public void PlayOneShot(AudioClip clip, float volumeScale) { }
    }

    public class AudioListener : Behaviour
    {
        public static float volume = 1f;
        public static bool pause;
    }
}
