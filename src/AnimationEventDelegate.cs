/*
 * Callback type that receives a Unity AnimationEvent.
 */
using UnityEngine;


public delegate void AnimationEventDelegate (AnimationEvent ae);
