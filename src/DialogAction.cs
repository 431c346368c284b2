/*
 * Action a dialog can request, with None as the default 0.
 */
using UnityEngine;


public enum DialogAction
{
	None,
	Resize,
	Close
}
