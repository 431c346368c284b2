/*
 * Attempts an automatic login from a nickname and encrypted password saved in PlayerPrefs. The
 * password is decrypted with an AES object built from the nickname. If either value is missing or
 * decryption fails, no request is sent and the loader ends quietly. After a successful login the
 * credentials are saved again when remembered or in the editor, and guest and offline modes are
 * cleared. On failure the game goes to the level browser as a guest.
 */
using System.Collections;
using UnityEngine;
using System;


public class LoaderTryToLogin : CoroutineLoader
{
    /// <summary>
    /// Flag to check the result of the Login action
    /// </summary>
    private CoroutineStatus getLoginStatus;

    protected override IEnumerator Run()
    {
        status = "TryToLogin";

        // Both values start empty, so a missing key leaves its value empty and the login is
        // skipped.
        string username = string.Empty;
        if (PlayerPrefs.HasKey("nickname"))
        {
            username = PlayerPrefs.GetString("nickname");
        }
        string password = string.Empty;
        if (PlayerPrefs.HasKey("password"))
        {
            // The AES object is built from the nickname; the same call is used again when
            // re-encrypting below.
            Atmo.AES aes = Atmo.AES.RussianNew(username);
            password = string.Empty;
            // The object is tested through its own bool conversion; a false result skips
            // decryption and logs an error.
            if (aes)
            {
                try
                {
                    // The decrypted text is trimmed of surrounding whitespace. If decryption
                    // throws, the exception is logged and the password stays empty.
                    password = aes.InvCipher(PlayerPrefs.GetString("password")).Trim();
                }
                catch (Exception ex)
                {
                    Exception e = ex;
                    DebugEx.LogError("Login: Exception trying to get password: " + e);
                }
            }
            else
            {
                DebugEx.LogError("Login: AES is null");
            }
        }
        // An empty nickname or password means there is no usable saved login, so the coroutine
        // ends without sending a request.
        if (!string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password))
        {
            status = ("GetLogin");
            Request.GetLogin(username, password, false, OnLoginSuccesful, OnLoginFailure);
            while (getLoginStatus == CoroutineStatus.running)
            {
                yield return new WaitForEndOfFrame();
            }
            if (getLoginStatus == CoroutineStatus.error)
            {
                lastError = "GetLogin";
                status = "GetLogin Failed";
                DebugEx.LogError("OnLoginFailure");
                Login.loginError = "some error";
                Game.GuestMode = true;
                Game.SwitchToLevelBrowser(LevelBrowser.CurrentMode);
                // Only in the editor are the saved credentials blanked, so later runs do not
                // resend them.
                if (Game.IsEditor)
                {
                    PlayerPrefs.SetString("nickname", string.Empty);
                    PlayerPrefs.SetString("password", string.Empty);
                    Interface.ShowError("Saved nickname and password have been deleted.");
                }
                yield break;
            }
            // && binds tighter than ||, so credentials are always saved in the editor, and in
            // stand-alone builds only when rememberMe is set.
            if (Game.IsStandAlone && Login.rememberMe || Game.IsEditor)
            {
                PlayerPrefs.SetString("nickname", username);
                Atmo.AES aes = Atmo.AES.RussianNew(username);
                // If the AES object cannot be built, an empty string is stored as the password.
                PlayerPrefs.SetString("password", (!aes) ? string.Empty : aes.Cipher(password));
            }
            Game.GuestMode = false;
            Game.OfflineMode = false;
            // The follow camera is enabled only on this successful login path.
            FollowCamera.Instance.enabled = true;
        }
    }

    private void OnLoginSuccesful()
    {
        getLoginStatus = CoroutineStatus.success;
    }

    private void OnLoginFailure()
    {
        getLoginStatus = CoroutineStatus.error;
    }
}
