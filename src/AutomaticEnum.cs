/*
 * Three-way setting: automatic, which is the default 0, enabled or disabled.
 */
using UnityEngine;


public enum AutomaticEnum
{
	automatic,
	enabled,
	disabled,
}
