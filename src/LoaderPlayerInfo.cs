/*
 * Loads the logged-in player's data through a fixed chain of requests, each awaited frame by frame
 * through a status field that its callbacks set. The chain runs player info, then profile, then a
 * profile update carrying a new session token, then red carpet data. Each step uses the one
 * before: the profile is built from the player info, and the update sends that profile. At the end
 * it publishes the player and profile on User, flags the profile as updated and sends a
 * keep-alive.
 */
using System.Collections;
using System;
using System.Security.Cryptography;
using UnityEngine;

public class LoaderPlayerInfo : CoroutineLoader
{
	private CoroutineStatus getRedCarpetStatus;

	private CoroutineStatus getPlayerInfoStatus;

	private CoroutineStatus getPlayerProfileStatus;

	private CoroutineStatus updatePlayerProfileStatus;

	protected override IEnumerator Run()
	{
		LevelBrowser.LoadCustomFilters();
		Options.Load();
		status = "GetPlayerInfo";
		PlayerInfo playerInfo = new PlayerInfo();
		// Setting the status to running before each request keeps its poll loop waiting until that
		// request's callback fires.
		getPlayerInfoStatus = CoroutineStatus.running;
		Request.GetPlayerInfo(Net.LoginId, playerInfo, OnPlayerInfoSucceed, OnPlayerInfoFailed);

        while (getPlayerInfoStatus == CoroutineStatus.running)
        {
            yield return new WaitForEndOfFrame();
        }
		User.localPlayer = playerInfo;
		// The login name is taken from the fetched player record.
		Net.LoginName = User.localPlayer.name;
		status = "GetProfile";
		ProfileInfo profile = new ProfileInfo(playerInfo);
		getPlayerProfileStatus = CoroutineStatus.running;
		Request.GetProfile(profile, OnPlayerProfileSucceed, OnPlayerProfileFailed);
		while (getPlayerProfileStatus == CoroutineStatus.running)
		{
			yield return new WaitForEndOfFrame();
		}
		status = "UpdatePlayerProfile";
		// The token is stored on Request and also copied into the profile, so the update request
		// carries it.
		Request.SessionToken = CreateSessionToken();
		profile.sessionToken = Request.SessionToken;
		updatePlayerProfileStatus = CoroutineStatus.running;
		Request.UpdatePlayerProfile(profile, OnUpdatePlayerProfileSucceed, OnUpdatePlayerProfileFailed);
		while (updatePlayerProfileStatus == CoroutineStatus.running)
		{
			yield return new WaitForEndOfFrame();
		}
		status = "GetRedCarpet";
		Request.GetRedCarpet(profile, OnGetRedCarpetSucceed, OnGetRedCarpetFailed);
		while (getRedCarpetStatus == CoroutineStatus.running)
		{
			yield return new WaitForEndOfFrame();
		}
		User.localProfile = profile;
		Game.profileUpdated = true;
		status = "KeepAlive";
		Request.KeepAlive();
	}

	private static string CreateSessionToken()
	{
		byte[] bytes = new byte[4];
		using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
		{
			rng.GetBytes(bytes);
		}
		// Masking with int.MaxValue clears the sign bit, so the token is a decimal string from 0
		// to 2147483647. For example, four bytes of 0xFF give -1, which masks to "2147483647".
		return (BitConverter.ToInt32(bytes, 0) & int.MaxValue).ToString();
	}

	private void OnPlayerInfoSucceed(params object[] args)
	{
		// The callback arguments go to User.OnDoneFetching before the request is marked done.
		User.OnDoneFetching(args);
		getPlayerInfoStatus = CoroutineStatus.success;
	}

	private void OnPlayerInfoFailed()
	{
		getPlayerInfoStatus = CoroutineStatus.error;
	}

	private void OnPlayerProfileSucceed()
	{
		getPlayerProfileStatus = CoroutineStatus.success;
	}

	private void OnPlayerProfileFailed()
	{
		getPlayerProfileStatus = CoroutineStatus.error;
	}

	private void OnUpdatePlayerProfileSucceed()
	{
		updatePlayerProfileStatus = CoroutineStatus.success;
	}

	private void OnUpdatePlayerProfileFailed()
	{
		updatePlayerProfileStatus = CoroutineStatus.error;
	}

	private void OnGetRedCarpetSucceed()
	{
		getRedCarpetStatus = CoroutineStatus.success;
	}

	private void OnGetRedCarpetFailed()
	{
		getRedCarpetStatus = CoroutineStatus.error;
	}
}
