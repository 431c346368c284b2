/*
 * Loader whose coroutine ends at once without doing any work.
 */
using System.Collections.Generic;
using System.Collections;
using UnityEngine;

public class LoaderInitializeEnvironmentRoutine : CoroutineLoader
{
	protected override IEnumerator Run()
	{
		yield break;
	}
}
