/*
 * Coroutine outcome: running (the default 0), success or error.
 */
using UnityEngine;


public enum CoroutineStatus
{
	running,
	success,
	error,
}
