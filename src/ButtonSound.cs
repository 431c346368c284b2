/*
 * Button sound choice, where yes rather than none is the default 0.
 */
using UnityEngine;


public enum ButtonSound
{
	yes,
	no,
	none,
}
