/*
 * While the game waits for sessions, keeps this step unfinished with a single total progress
 * point.
 */
using UnityEngine;

public class LoaderWaitingForSessions : Loader
{
	public LoaderWaitingForSessions() {}

	public override string GetTitle() { return "Requesting Session..."; }

	protected override void UpdateInternal()
	{
		base.UpdateInternal();

		loadingTag = LoadingTag.WaitingForSessions;

		if (Game.IsWaitingForSessions)
		{
			done = false;
			totalProgressPoints = 1;
		}
	}
}
