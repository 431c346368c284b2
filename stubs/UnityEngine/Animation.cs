// Stand-in for UnityEngine's legacy animation types (Animation, AnimationState, AnimationClip,
// AnimationEvent, ...): nothing is posed or sampled. An Animation keeps its states; a played state runs
// on game time (Time.time * speed), and a Once/Default state stops by itself when its clip's length
// has passed, as Unity's does. Events on clips are kept but not fired.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum WrapMode { Default = 0, Once = 1, Clamp = 1, Loop = 2, PingPong = 4, ClampForever = 8 }
    public enum PlayMode { StopSameLayer = 0, StopAll = 4 }
    public enum QueueMode { CompleteOthers = 0, PlayNow = 2 }
    public enum AnimationBlendMode { Blend = 0, Additive = 1 }
    public enum AnimationPlayMode { Stop = 0, Queue = 1, Mix = 2 }

    public class AnimationEvent
    {
        public string functionName = string.Empty;
        public string stringParameter = string.Empty;
        public float floatParameter;
        public int intParameter;
        public Object objectReferenceParameter;
        public float time;
        public SendMessageOptions messageOptions = SendMessageOptions.RequireReceiver;
        public AnimationState animationState;
    }

    public class AnimationClip : Object
    {
        List<AnimationEvent> eventList = new List<AnimationEvent>();
        public WrapMode wrapMode;
        public Bounds localBounds;
        public AnimationClip() { name = string.Empty; }
        /// <summary>
        /// Always 0, unlike Unity, where this is the clip's length in seconds. As a result, a
        /// played Once or Default state with speed 0 or more reads as stopped at its next check,
        /// because RawTime is already at least 0.
        /// </summary>
        public float length { get { return 0f; } }
        public AnimationEvent[] events { get { return eventList.ToArray(); } set { eventList = new List<AnimationEvent>(value ?? new AnimationEvent[0]); } }
        public void AddEvent(AnimationEvent evt) { if (evt != null) eventList.Add(evt); }
    }

    // Unity's base of AnimationState: tests as a bool like Object does.
    public class TrackedReference
    {
        public static implicit operator bool(TrackedReference o) { return o != null; }
    }

    public class AnimationState : TrackedReference
    {
        internal Animation owner;
        bool _enabled;
        float baseTime, startedAt;
        public string name;
        public AnimationClip clip;
        public int layer;
        public float weight;
        public float speed = 1f;
        public WrapMode wrapMode;
        public AnimationBlendMode blendMode;

        static float Now { get { return Time.time; } }

        WrapMode Mode
        {
            get
            {
                if (wrapMode != WrapMode.Default) return wrapMode;
                if (owner != null && owner.wrapMode != WrapMode.Default) return owner.wrapMode;
                return clip != null && clip.wrapMode != WrapMode.Default ? clip.wrapMode : WrapMode.Once;
            }
        }
        float RawTime { get { return _enabled ? baseTime + (Now - startedAt) * speed : baseTime; } }
        void Check()
        {
            if (_enabled && Mode == WrapMode.Once && (speed >= 0 ? RawTime >= length : RawTime <= 0))
            {
                _enabled = false;
                baseTime = 0;
            }
        }

        public bool enabled
        {
            get { Check(); return _enabled; }
            set { if (value == _enabled) return; baseTime = RawTime; startedAt = Now; _enabled = value; }
        }
        public float time
        {
            get { Check(); float t = RawTime; return Mode == WrapMode.ClampForever ? Math.Min(t, length) : t; }
            set { baseTime = value; startedAt = Now; }
        }
        public float length { get { return clip != null ? clip.length : 0f; } }
    }

    public class Animation : Behaviour, IEnumerable
    {
        List<AnimationState> stateList = new List<AnimationState>();
        // A copy made by Instantiate starts with the original's states; it takes its own copies of them.
        List<AnimationState> states
        {
            get
            {
                if (stateList.Count > 0 && stateList[0].owner != this)
                    stateList = stateList.ConvertAll(o => new AnimationState { owner = this, name = o.name, clip = o.clip, layer = o.layer, weight = o.weight, speed = o.speed, wrapMode = o.wrapMode, blendMode = o.blendMode });
                return stateList;
            }
        }
        public AnimationClip clip;
        public WrapMode wrapMode;
        public bool animatePhysics;
        public bool animateOnlyIfVisible = true;
        public Bounds localBounds;

        public AnimationState this[string name]
        {
            get { foreach (AnimationState s in states) if (s.name == name) return s; return null; }
        }
        public IEnumerator GetEnumerator() { return new List<AnimationState>(states).GetEnumerator(); }
        public AnimationClip GetClip(string name) { AnimationState s = this[name]; return s != null ? s.clip : null; }

        public void AddClip(AnimationClip clip, string newName) { AddClip(clip, newName, 0, int.MaxValue, false); }
        public void AddClip(AnimationClip clip, string newName, int firstFrame, int lastFrame) { AddClip(clip, newName, firstFrame, lastFrame, false); }
        /// <summary>
        /// firstFrame, lastFrame and addLoopFrame are ignored, so the whole clip is added under
        /// newName. Unity would instead cut out that frame range.
        /// </summary>
        public void AddClip(AnimationClip clip, string newName, int firstFrame, int lastFrame, bool addLoopFrame)
        {
            if (clip == null) return;
            RemoveClip(newName);
            AnimationState s = new AnimationState();
            s.owner = this; s.name = newName; s.clip = clip;
            states.Add(s);
        }
        public void RemoveClip(string clipName) { states.RemoveAll(s => s.name == clipName); }
        public void RemoveClip(AnimationClip clip) { states.RemoveAll(s => s.clip == clip); }

        public bool isPlaying { get { foreach (AnimationState s in states) if (s.enabled) return true; return false; } }
        public bool IsPlaying(string name) { AnimationState s = this[name]; return s != null && s.enabled; }

        AnimationState Start(string name, PlayMode mode)
        {
            AnimationState st = this[name];
            if (st == null) return null;
            foreach (AnimationState s in states)
                if (s != st && (mode == PlayMode.StopAll || s.layer == st.layer)) s.enabled = false;
            st.enabled = false;
            st.time = 0;
            st.weight = 1f;
            st.enabled = true;
            return st;
        }

        public bool Play() { return clip != null && Play(clip.name); }
        public bool Play(PlayMode mode) { return clip != null && Play(clip.name, mode); }
        public bool Play(string animation) { return Play(animation, PlayMode.StopSameLayer); }
        public bool Play(string animation, PlayMode mode) { return Start(animation, mode) != null; }
        public bool Play(AnimationPlayMode mode) { return Play(); }
        public bool Play(string animation, AnimationPlayMode mode) { return Play(animation); }
        public void CrossFade(string animation) { Play(animation); }
        /// <summary>
        /// fadeLength is ignored, so the state starts at once at full weight. Unity fades it in
        /// over that time and fades the others out.
        /// </summary>
        public void CrossFade(string animation, float fadeLength) { Play(animation); }
        public void CrossFade(string animation, float fadeLength, PlayMode mode) { Play(animation, mode); }
        public void Blend(string animation) { Blend(animation, 1f); }
        public void Blend(string animation, float targetWeight) { Blend(animation, targetWeight, 0.3f); }
        /// <summary>
        /// fadeLength is ignored, so the weight jumps straight to targetWeight. Unity moves it
        /// there over fadeLength seconds.
        /// </summary>
        public void Blend(string animation, float targetWeight, float fadeLength)
        {
            AnimationState s = this[animation];
            if (s == null) return;
            s.weight = targetWeight;
            if (!s.enabled) { s.time = 0; s.enabled = true; }
        }
        public AnimationState PlayQueued(string animation) { return PlayQueued(animation, QueueMode.CompleteOthers, PlayMode.StopSameLayer); }
        public AnimationState PlayQueued(string animation, QueueMode queue) { return PlayQueued(animation, queue, PlayMode.StopSameLayer); }
        /// <summary>
        /// queue is ignored, so the state starts now, as with Play. Unity with CompleteOthers waits
        /// until the other animations have stopped.
        /// </summary>
        public AnimationState PlayQueued(string animation, QueueMode queue, PlayMode mode) { return Start(animation, mode); }
        public AnimationState CrossFadeQueued(string animation) { return PlayQueued(animation); }
        public AnimationState CrossFadeQueued(string animation, float fadeLength) { return PlayQueued(animation); }
        public AnimationState CrossFadeQueued(string animation, float fadeLength, QueueMode queue) { return PlayQueued(animation, queue); }
        public AnimationState CrossFadeQueued(string animation, float fadeLength, QueueMode queue, PlayMode mode) { return PlayQueued(animation, queue, mode); }
        public void Stop() { foreach (AnimationState s in states) { s.enabled = false; s.time = 0; } }
        public void Stop(string name) { AnimationState s = this[name]; if (s != null) { s.enabled = false; s.time = 0; } }
        /// <summary>
        /// Empty, so nothing is posed. Unity applies every enabled state at its current time.
        /// </summary>
        public void Sample() { }
    }
}
