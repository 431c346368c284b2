/*
 * Refreshes the web token and polls until it is ready, then applies it to network variables.
 */
using System.Collections;
using UnityEngine;

public class LoaderToken : CoroutineLoader
{
	public LoaderToken() { }

	protected override IEnumerator Run()
	{
		status = "Waiting for Token";

		Web.RefreshToken();

		while (!Web.TokenReady)
			yield return new WaitForEndOfFrame();

		WebToken token = Web.Token;

		// A null token ends the step with an error, skipping the network setup.
		if (token == null)
		{
			status = "Token Error";
			lastError = "Token";
			yield break;
		}

		Print("WebToken: " + token.ToString());

		status = "SetNetVariables";

		token.SetNetVariables();
	}
}
