/*
 * Keeps this step unfinished while a join from login runs or is being cancelled, with a single
 * total progress point.
 */
using UnityEngine;

public class LoaderConnectingToHost : Loader
{
	public LoaderConnectingToHost(){ }

	public override string GetTitle() { return "Connecting to Host"; }

	protected override void UpdateInternal()
	{
		base.UpdateInternal();

		loadingTag = LoadingTag.ConnectingToHost;

		if (Net.IsJoiningSessionFromLogin || LevelBrowser.CancelingJoinSession)
		{
			done = false;
			totalProgressPoints = 1;
		}
	}
}
