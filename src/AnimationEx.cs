/*
 * Static helpers for a legacy Animation component: pick a random clip by name substring, find the
 * playing state that started most recently, and test whether a time mark is crossed this frame.
 */
using System.Collections.Generic;
using UnityEngine;

public class AnimationEx : MonoBehaviour
{
    /// <summary>
    /// Collects the states whose name contains text (or, with negate set, does not) and returns one
    /// at random, since the integer Random.Range excludes its upper bound; returns an empty string
    /// when none match.
    /// </summary>
    public static string FindAnimation (Animation animation, string text, bool negate)
    {
        var names = new List<string>();
        
        foreach (AnimationState state in animation)
        {
            var matches = state.name.Contains(text);
            if (!negate && matches || negate && !matches)
            {
                names.Add(state.name);
            }
        }
        
        if (names.Count == 0)
        {
            return string.Empty;
        }
        
        return names[Random.Range(0, names.Count)];
    }

    public static AnimationState GetPlayingAnim (Animation animation, int layer)
    {
        return GetPlayingAnim(animation, animation, layer);
    }

    /// <summary>
    /// Among playing states on the layer (-1 means any layer), keeps the one with the smallest
    /// time; the first match is taken unconditionally. Returns null when none play.
    /// </summary>
    public static AnimationState GetPlayingAnim (System.Collections.IEnumerable states, Animation animation, int layer)
    {
        var lastPlayingTime = 0f;
        AnimationState meanAnim = null;
        foreach (AnimationState state in states)
        {
            if (layer == -1 || state.layer == layer)
            {
                if (animation.IsPlaying(state.name))
                {
                    if (state.time < lastPlayingTime || meanAnim == null)
                    {
                        meanAnim = state;
                        lastPlayingTime = state.time;
                    }
                }
            }
        }
        
        return meanAnim;
    }

    public static bool IsPlaying (Animation animation, string text)
    {
        // Only layer 0 is checked, so a match playing on another layer yields false.
        var anim = GetPlayingAnim(animation, 0);
        if (!anim)
        {
            return false;
        }
        return anim.name.Contains(text);
    }

    public static bool IsTime (Animation anim, string name, float time)
    {
        if (!anim.IsPlaying(name))
        {
            return false;
        }

        var a = anim[name].time;
        var length = anim[name].length;
        // Wrapping both ends lets looping clips fire at the seam: length 2, time 1.98, deltaTime
        // 0.05 give a 1.98 and b 0.03, so the a > b branch accepts a mark of 0.01.
        a = Mathf.Repeat(a, length);
        var b = a + Time.deltaTime;
        b = Mathf.Repeat(b, length);
        
        if (a <= b)
        {
            return time > a && time <= b;
        }
        
        return time > a || time <= b;
    }

    public static bool AnimateOnlyIfVisible (Animation a)
    {
        return a.animateOnlyIfVisible;
    }
}
