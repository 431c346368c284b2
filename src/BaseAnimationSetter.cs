/*
 * Data-only component carrying a base animation tag and a priority.
 */
using System;
using UnityEngine;

[AddComponentMenu("Char/BaseAnimationSetter")]
public class BaseAnimationSetter : MonoBehaviour
{
	public BaseAnimationTag bTag;
	public int priority;
}
