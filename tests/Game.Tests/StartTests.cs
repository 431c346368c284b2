// Jobs of the start: the host's startup scene with the placeholder art, from the launcher's
// start to the level browser as a guest, and the error 1024 without the launcher's argument; offline
// start and the developer panel; the login dialog (wrong password, remember-me), options kept for the
// next start, and the main-menu bar's screens (the character store among them). The game reads the
// launcher's argument from its own command line, so these run the Player program as a subprocess with
// `standalone`.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

public class StartTests
{
    [Fact]
    public void LauncherStartReachesTheLevelBrowserAsGuest()
    {
        using (GameServerProcess server = new GameServerProcess())
        {
            List<Shown> shown = Run(server.ServiceURL, server.AssetsURL, "--relay 127.0.0.1:" + server.RelayPort, NewData(), 200,
                "1:wait:You are playing as a guest.");
            Assert.True(First(shown, 0, "You are playing as a guest.", "Solo Play Browser") >= 0);
            Assert.Equal(-1, First(shown, 0, "Error code: 1024"));
        }
    }

    [Fact]
    public void WithoutTheLauncherArgumentTheErrorCode1024Shows()
    {
        // The test host's command line has no "standalone": Game's random check shows the error after 5 s or more.
        using (GameServerProcess server = new GameServerProcess())
        {
            Harness.StartGame(server);
            Harness.Until(() => Harness.Screen("Error code: 1024"), 60f, "the error 1024");
        }
    }

    [Fact]
    public void ServerDown_GoesOfflineToTheLevelBrowser_AndTheKeySequenceOpensTheDeveloperPanel()
    {
        // A developers' build (dev mode allowed); no server on the port. The ping fails, the level
        // browser's default level cannot be fetched and the scene's hardcoded level is loaded.
        string closed = "http://127.0.0.1:" + GameServerProcess.FreePort();
        List<string> script = new List<string> { "1:wait:CONNECT" };
        int frame = 10;
        foreach (char c in "QWEPOIZXCMNB") script.Add((frame += 2) + ":key:" + c);
        script.Add("40:click:Dev OFF");        // shown in the top-left corner once the sequence is typed
        script.Add("41:wait:Dev ON");
        script.Add("42:click:errors");         // "More..." counts the errors logged (the failed pings)
        script.Add("43:wait:OfflineMode");
        List<Shown> shown = Run(closed + "/api/json/v1", closed + "/asset/stream", "--dev-build", NewData(), 560, script.ToArray());

        int offline = First(shown, 0, "Running in offline mode.", "CONNECT", "Solo Play Browser");
        Assert.True(offline > 0, "the offline level browser");
        Assert.True(First(shown, 0, "Dev OFF") > offline, "the dev button only after the key sequence");
        Assert.True(First(shown, offline, "Dev ON", "Turn OFF", "OfflineMode") > 0, "the developer panel");
    }

    [Fact]
    public void LoginDialog_WrongPasswordThenRememberMe_KeepsLoginAndOptionsForTheNextStart_AndTheMainMenuOpensItsScreens()
    {
        using (GameServerProcess server = new GameServerProcess())
        {
            string data = NewData();
            string relay = "--relay 127.0.0.1:" + server.RelayPort;
            // First start (a guest): the welcome dialog's LOG IN; a wrong password, then the right one
            // with Remember Me (the dialog's check box, at its place on the 900x600 screen); then
            // OPTIONS: quality Highest -> Low, SAVE; then the CHARACTER STORE (the CC map, where the
            // player's character is built from the placeholder character art, and the store's dialog):
            // HAIR (the male hairs, the third tile's title under the mouse), BODY's female body (its first
            // tile), HAIR (the female hairs), the male body (the second tile), HAIR (the male hairs again);
            // the blue hair (the HAIR tab's second tile), CANCEL; the store again, the blue hair, BUY
            // (it and the boots worn), then SAVE.
            // ("wait" holds the script until the screen shows a text; Main Menu is clicked once the bar has slid
            // off the screen, where no click reaches it.)
            List<Shown> first = Run(server.ServiceURL, server.AssetsURL, relay, data, 1200,
                "1:wait:LOG IN", "1:click:LOG IN", "2:wait:Remember Me",
                "3:type:Username=tester", "4:type:Password=wrong", "5:click:LOGIN", "6:wait:Oops, invalid",
                "7:type:Password=secret1", "8:clickat:283,312", "9:click:LOGIN", "10:wait:LOGOUT", "11:wait:!Now Loading",
                "30:wait:!CHARACTER STORE", "30:click:Main Menu", "31:wait:OPTIONS", "32:click:OPTIONS", "33:wait:Quality settings",
                "34:click:Highest", "35:wait:Medium", "36:click:Low", "37:wait:!Medium", "38:click:SAVE",
                "39:wait:!Quality settings", "40:wait:!CHARACTER STORE", "40:click:Main Menu", "41:wait:CHARACTER STORE", "42:click:CHARACTER STORE", "43:wait:EQUIPPED",
                "44:click:HAIR", "45:move:240,150", "46:wait:Short brown hair.", "47:click:BODY", "48:clickat:60,150", "49:click:HAIR", "50:move:240,150",
                "51:wait:Yellow hair", "52:click:BODY", "53:clickat:150,150", "54:click:HAIR", "55:move:240,150", "56:wait:Short brown hair.",
                "57:clickat:150,150", "58:wait:CART: 2 (370", "59:click:CANCEL", "60:wait:!EQUIPPED", "60:wait:!Now Loading", "61:wait:!CHARACTER STORE", "61:click:Main Menu",
                "62:wait:CHARACTER STORE", "63:click:CHARACTER STORE", "64:wait:EQUIPPED", "65:click:HAIR", "66:clickat:150,150", "67:wait:CART: 2 (370",
                "68:click:BUY", "69:wait:!CART", "70:click:SAVE", "71:wait:!EQUIPPED");
            int error = First(first, 0, "Oops, invalid username or password.", "Username", "tester");
            Assert.True(error > 0, "the login dialog's error");
            int loggedIn = First(first, error, "tester", "LOGOUT", "ATMOS", "1000");
            Assert.True(loggedIn > 0, "logged in as tester");
            int quality = First(first, loggedIn, "Quality settings", "Low");
            Assert.True(quality > 0, "quality Low");
            int store = First(first, quality, "BODY", "HAIR", "CLOTHES", "WEAPONS", "EQUIPPED", "SAVE", "CANCEL", "CART: 2 (350 ATMOS");
            Assert.True(store > 0, "the character store");
            int female = First(first, store, "HAIR", "Yellow hair");
            Assert.True(female > 0 && First(first, female, "HAIR", "Short brown hair.") > female, "the hair tab follows the body");
            int changed = First(first, store, "CART: 2 (370 ATMOS");
            Assert.True(changed > 0, "the blue hair");
            Shown cancelled = first.Find(f => f.Frame > changed && Has(f, "Solo Play Browser") && !Has(f, "EQUIPPED"));
            Assert.True(cancelled != null, "CANCEL closes the store");
            int again = First(first, cancelled.Frame, "EQUIPPED", "CART: 2 (350 ATMOS");
            Assert.True(again > 0 && First(first, cancelled.Frame, "CART: 2 (370") > again, "the outfit as it was");
            int bought = First(first, again, "YOU HAVE: 630 ATMOS", "SAVE");
            Assert.True(bought > 0, "BUY");
            Assert.True(first.Exists(f => f.Frame > bought && Has(f, "Solo Play Browser") && !Has(f, "EQUIPPED")), "SAVE closes the store");
            string prefs = File.ReadAllText(Path.Combine(data, "PlayerPrefs.json"));
            Assert.Contains("\"nickname\":[\"string\",\"tester\"]", prefs);
            Match password = Regex.Match(prefs, "\"password\":\\[\"string\",\"([^\"]+)\"\\]");
            Assert.True(password.Success, "a saved password");
            Assert.NotEqual("secret1", password.Groups[1].Value);

            // Next start: logged in from PlayerPrefs, the option loaded, the saved blue hair worn in the
            // store (its HAIR tab: the blue hair equipped before the brown one's price); then the main-menu bar's
            // PLAY SOLO and TUTORIAL (each switches back to the level browser and its levels),
            // PLAY COOP (its choices stay on the bar; CREATE opens the cooperative play browser)
            // and DESIGN (the editor).
            List<Shown> next = Run(server.ServiceURL, server.AssetsURL, relay, data, 800,
                "1:wait:OPTIONS", "2:click:OPTIONS", "3:wait:Quality settings", "10:click:CANCEL", "11:wait:!Quality settings",
                "20:wait:!CHARACTER STORE", "20:click:Main Menu", "21:wait:CHARACTER STORE", "22:click:CHARACTER STORE", "23:wait:EQUIPPED", "24:click:HAIR", "25:wait:100",
                "26:click:CANCEL", "27:wait:!EQUIPPED", "27:wait:!Now Loading",
                "30:wait:!CHARACTER STORE", "30:click:Main Menu", "31:wait:CHARACTER STORE", "32:click:PLAY", "33:wait:PLAY SOLO", "34:click:PLAY SOLO", "35:wait:!PLAY SOLO", "36:wait:Tutorial",
                "55:wait:!CHARACTER STORE", "55:click:Main Menu", "56:wait:CHARACTER STORE", "57:click:PLAY", "58:wait:TUTORIAL", "59:click:TUTORIAL", "60:wait:!TUTORIAL", "61:wait:Tutorial",
                "80:wait:!CHARACTER STORE", "80:click:Main Menu", "81:wait:CHARACTER STORE", "82:click:PLAY", "83:wait:PLAY COOP", "120:click:PLAY COOP",
                "121:wait:ALL SESSIONS", "160:click:CREATE", "161:wait:Cooperative Play Browser", "162:wait:!CREATE",
                "180:wait:!CHARACTER STORE", "180:click:Main Menu", "181:wait:CHARACTER STORE", "182:click:DESIGN", "183:wait:PUBLISH");
            Assert.True(First(next, 0, "tester", "LOGOUT") > 0, "logged in again");
            Assert.Equal(-1, First(next, 0, "Remember Me"));
            int options = First(next, 0, "Quality settings");
            Assert.True(options > 0 && First(next, 0, "Quality settings", "Low") == options, "the option loaded");
            Shown hair = next.Find(f => f.Frame > options && Has(f, "YOU HAVE: 630 ATMOS") && Array.IndexOf(f.Texts, "EQUIPPED") >= 0
                && Array.IndexOf(f.Texts, "100") > Array.IndexOf(f.Texts, "EQUIPPED"));
            Assert.True(hair != null && !Has(hair, "CART:"), "the saved blue hair worn");
            int solo = Browsing(next, First(next, options, "PLAY SOLO", "TUTORIAL"));
            Assert.True(solo > 0, "PLAY SOLO: the solo level browser");
            int tutorial = Browsing(next, First(next, solo + 1, "PLAY SOLO", "TUTORIAL"));
            Assert.True(tutorial > solo, "TUTORIAL: the solo level browser with the tutorial level");
            int coop = First(next, tutorial, "Cooperative Play Browser");
            Assert.True(coop > tutorial, "PLAY COOP, CREATE: the cooperative play browser");
            Assert.True(First(next, coop, "MAIN MENU", "SAVE", "PUBLISH", "TEST", "RULES") > 0, "DESIGN: the editor");

            // A start from the launcher's link to a session that no longer exists: the level browser.
            List<Shown> ended = Run(server.ServiceURL, server.AssetsURL, relay + " \"atmo://play?username=tester&sessionId=999\"", data, 400,
                "1:wait:!Now Loading");
            Assert.True(First(ended, 0, "LOGOUT", "Solo Play Browser") > 0, "the level browser");
        }
    }

    [Fact]
    public void LoadingScreensCancel_StopsTheLoadAndGoesBackToTheLevelBrowser()
    {
        // A guest (a developers' build, for the game's logs): Cancel (the loading screen's text-less
        // button, top left in the stand-in's layout) while the level browser's level loads, then
        // while a level from the browser's card loads.
        using (GameServerProcess server = new GameServerProcess())
        {
            List<string> logs = new List<string>();
            List<Shown> shown = Run(line => { if (line.Contains("Loading has been cancelled")) logs.Add(line); }, server.ServiceURL, server.AssetsURL,
                "--dev-build --relay 127.0.0.1:" + server.RelayPort, NewData(), 400,
                "1:wait:Level Browser", "2:clickat:10,16", "3:wait:!Now Loading", "4:wait:PLAY AS A GUEST", "5:click:PLAY AS A GUEST",
                "6:wait:QUIT", "7:clickat:450,300", "8:wait:!QUIT", "9:type:Coin Run", "10:click:Search", "11:wait:portal_user",
                "12:clickat:75,60", "13:wait:Now Loading", "14:clickat:10,16", "15:wait:!Now Loading");
            Assert.Equal(2, logs.Count);
            Shown loading = shown.Find(f => Has(f, "Now Loading") && Has(f, "Coin Run") && !Has(f, "Solo Play Browser"));
            Assert.True(loading != null, "the level loading");
            Assert.True(First(shown, loading.Frame, "Solo Play Browser", "Coin Run", "portal_user") > 0, "back in the level browser");
        }
    }

    [Fact]
    public void StoreWheel_BringsUpASkinAndAMouthBelowTheBodyTabsView_WornAndKeptForTheNextStart()
    {
        // tester (kept logged in, as always in the editor's platform, which logs the items worn at the start):
        // the store's BODY tab, the wheel turned down over its tiles brings up the last rows (the title of
        // the tile under the mouse shows), Skin 8 and Mouth 7 worn on a click, SAVE; the next start wears them.
        using (GameServerProcess server = new GameServerProcess())
        {
            string data = NewData(), options = "--platform WindowsEditor --relay 127.0.0.1:" + server.RelayPort;
            Run(server.ServiceURL, server.AssetsURL, options, data, 300,
                "1:wait:!Now Loading", "2:click:LOGIN", "3:wait:Username", "4:type:Username=tester", "5:type:Password=secret1",
                "6:click:LOGIN", "7:wait:PROFILE", "8:wait:!Now Loading", "30:click:Main Menu", "31:wait:CHARACTER STORE",
                "32:click:CHARACTER STORE", "33:wait:EQUIPPED", "34:click:BODY", "35:move:150,250", "36:wheel:-10", "37:wait:Skin 8",
                "38:clickat:150,250", "39:move:60,200", "40:wait:Mouth 7", "41:clickat:60,200", "42:click:SAVE", "43:wait:!EQUIPPED");
            List<string> worn = new List<string>();
            Run(line => { if (line.Contains("Player items ready")) worn.Add(line); }, server.ServiceURL, server.AssetsURL, options, data, 100,
                "1:wait:Now Loading", "2:wait:!Now Loading");
            Assert.Single(worn);
            Assert.Contains("ci_skin_b_08", worn[0]);
            Assert.Contains("ci_face_mouth_7", worn[0]);
        }
    }

    [Fact]
    public void OptionsKeysTab_AKeyChangedAndSavedAtItsPlaceIsKept_AndTheDeveloperPanelsWheelBringsUpLogOut()
    {
        // tester, remembered: OPTIONS' Keys tab, whose list is no taller than the dialog leaves it above its buttons:
        // each key on its action's row; Jump's key (Space) clicked and J pressed; the wheel over the list brings up
        // Camera Control Sensitivity; SAVE clicked at its place. The next start: Jump's key is J; the developers' panel
        // (a developers' build, the key sequence, its errors button): its settings column ends within the screen, and
        // the wheel over it brings up LogOut, which logs the player out.
        using (GameServerProcess server = new GameServerProcess())
        {
            string data = NewData(), options = "--dev-build --relay 127.0.0.1:" + server.RelayPort;
            List<string> printed = new List<string>();
            Action<string> print = line => { if (line.StartsWith("[screen] ")) printed.Add(line); };
            List<Shown> first = Run(print, server.ServiceURL, server.AssetsURL, options, data, 400,
                "1:wait:LOG IN", "1:click:LOG IN", "2:wait:Remember Me", "3:type:Username=tester", "4:type:Password=secret1",
                "5:clickat:283,312", "6:click:LOGIN", "7:wait:LOGOUT", "8:wait:!Now Loading", "9:click:Main Menu", "10:wait:OPTIONS",
                "11:click:OPTIONS", "12:wait:Quality settings", "13:click:Keys", "14:wait:Go Forward", "15:print",
                "16:clickat:300,155", "18:key:J", "19:move:300,300", "20:wheel:-20", "21:wait:Camera Control Sensitivity", "22:print",
                "23:clickat:330,545", "24:wait:!Go Forward");
            Assert.Equal(2, printed.Count);
            foreach (string[] row in new[] { new[] { "Jump", "Space" }, new[] { "Go Forward", "W" }, new[] { "Toggle FPS", "V" } })
                Assert.Equal(Place(printed[0], row[0]).y, Place(printed[0], row[1]).y);
            Vector2 save = Place(printed[0], "SAVE");
            Assert.InRange(save.y, 545f - 30f, 545f);
            Assert.DoesNotContain("Camera Control Sensitivity", printed[0]);
            Assert.InRange(Place(printed[1], "Camera Control Sensitivity").y, Place(printed[1], "Misc").y, save.y);
            Assert.True(first.Exists(f => f.Frame > First(first, 0, "Camera Control") && !Has(f, "Go Forward")), "SAVE closes the dialog");

            printed.Clear();
            List<string> script = new List<string> { "1:wait:OPTIONS", "2:click:OPTIONS", "3:wait:Quality settings", "4:click:Keys",
                "5:wait:Go Forward", "6:print", "7:click:CANCEL", "8:wait:!Go Forward", "9:move:0,0" };
            int frame = 10;
            foreach (char c in "QWEPOIZXCMNB") script.Add((frame += 2) + ":key:" + c);
            script.AddRange(new[] { "40:click:Dev OFF", "41:wait:Dev ON", "42:click:errors", "43:wait:OfflineMode", "44:print",
                "45:move:100,300", "46:wheel:-100", "47:wait:LogOut", "48:click:LogOut", "49:wait:You are playing as a guest." });
            List<Shown> next = Run(print, server.ServiceURL, server.AssetsURL, options, data, 400, script.ToArray());
            Assert.Equal(2, printed.Count);
            Assert.Equal(Place(printed[0], "Jump").y, Place(printed[0], "J").y);
            Assert.DoesNotContain("LogOut", printed[1]);
            Assert.InRange(Place(printed[1], "OfflineMode").y, 0f, 600f);
            Assert.True(First(next, 0, "You are playing as a guest.") > First(next, 0, "LogOut"), "LogOut");
        }
    }

    /// The point "X,Y" at which a `print` step's line shows the text (the whole text of a control).
    internal static Vector2 Place(string printed, string text)
    {
        Match m = Regex.Match(printed, @"(?:^\[screen\] | \| )" + Regex.Escape(text) + @" @([-\d.]+),([-\d.]+)");
        Assert.True(m.Success, text + " in " + printed);
        return new Vector2(float.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture),
            float.Parse(m.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture));
    }

    /// From `from` on: the first frame of the solo level browser, its menu closed, listing the tutorial level.
    static int Browsing(List<Shown> shown, int from)
    {
        if (from < 0) return -1;
        Shown s = shown.Find(f => f.Frame > from && Has(f, "Solo Play Browser") && Has(f, "Welcome") && Has(f, "Tutorial") && !Has(f, "PLAY SOLO"));
        return s == null ? -1 : s.Frame;
    }

    /// One screen the Player printed: its frame and its texts.
    internal class Shown { public int Frame; public string[] Texts; }

    internal static string NewData()
    {
        return Path.Combine(Path.GetTempPath(), "game-tests-" + Guid.NewGuid().ToString("N"));
    }

    /// Runs the Player with the launcher's argument for the given frames and scripted input; returns the screens it printed.
    internal static List<Shown> Run(string service, string assets, string options, string data, int frames, params string[] script)
    {
        return Run(line => { }, service, assets, options, data, frames, script);
    }

    /// The same, handing each line the Player prints to `onLine` as it comes.
    internal static List<Shown> Run(Action<string> onLine, string service, string assets, string options, string data, int frames, params string[] script)
    {
        string args = "\"" + Path.Combine(AppContext.BaseDirectory, "Player.dll") + "\" --service " + service + " --assets " + assets
            + " " + options + " --data \"" + data + "\" --frames " + frames + " --print";
        foreach (string step in script) args += " --at \"" + step + "\"";
        ProcessStartInfo psi = new ProcessStartInfo("dotnet", args + " standalone") { RedirectStandardOutput = true, UseShellExecute = false };
        List<Shown> shown = new List<Shown>();
        using (Process player = Process.Start(psi))
        {
            string line;
            while ((line = player.StandardOutput.ReadLine()) != null)
            {
                onLine(line);
                Match m = Regex.Match(line, @"^\[frame (\d+)\] (.*)$");
                if (m.Success) shown.Add(new Shown { Frame = int.Parse(m.Groups[1].Value), Texts = m.Groups[2].Value.Split(" | ") });
                // a text with a line break goes on in the next line
                else if (shown.Count > 0 && !line.StartsWith("[")) shown[shown.Count - 1].Texts = (string.Join(" | ", shown[shown.Count - 1].Texts) + "\n" + line).Split(" | ");
            }
            player.WaitForExit();
        }
        return shown;
    }

    /// The first frame from `from` on whose screen shows every one of the texts (within a control's text), or -1.
    internal static int First(List<Shown> shown, int from, params string[] texts)
    {
        foreach (Shown s in shown)
            if (s.Frame >= from && Array.TrueForAll(texts, t => Has(s, t))) return s.Frame;
        return -1;
    }

    static bool Has(Shown s, string text)
    {
        return Array.Exists(s.Texts, t => t.Contains(text));
    }
}
