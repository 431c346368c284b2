/*
 * Browser start step that waits on a token loader worth its single progress point.
 */
using UnityEngine;
using System.Collections;

public class LoaderStartBrowser : CoroutineLoader
{
    protected override IEnumerator Run()
    {
		totalProgressPoints = 1;
        yield return StartCoroutine(WaitForLoader(new LoaderToken(), 1));
	}
}
