// Stand-in of the game's server: ping, game context, login and registration, users, profiles,
// the red-carpet flag, and the small lookups (ip address, profanities, loading tips, events).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using GameServer.State;

namespace GameServer.Handlers
{
    public static class AccountHandlers
    {
        public static void Register(Dictionary<string, Func<Ctx, JsonObject>> ops)
        {
            ops["pingReq"] = c => new JsonObject { ["timestamp"] = Store.Now() };
            ops["getGameContextReq"] = GameContext;
            ops["loginReq"] = Login;
            ops["registerUserReq"] = RegisterUser;
            ops["changeUsernameReq"] = ChangeUsername;
            ops["getUserByIdReq"] = GetUser;
            ops["updateUserByIdReq"] = UpdateUser;
            ops["getClubMemberReq"] = c => new JsonObject { ["status"] = c.UserById(J.L(c["uid"])).ClubMember };
            ops["a_getUserBadgesReq"] = Badges;
            ops["getQuickStatsReq"] = QuickStats;
            ops["getProfilesReq"] = GetProfiles;
            ops["addProfileReq"] = AddProfile;
            ops["updateProfReq"] = UpdateProfile;
            ops["getRedCarpetReq"] = c => new JsonObject { ["finished"] = c.UserById(J.L(c["userId"])).RedCarpetDone };
            ops["setRedCarpetReq"] = SetRedCarpet;
            ops["getUserIpAddressReq"] = c => new JsonObject { ["ipAddress"] = c.Remote.Address.ToString() };
            ops["getProfanityListReq"] = c => J.Page(c.S.Profanities.Select(p => new JsonObject { ["pattern"] = p }), null);
            ops["getLoadingTipReq"] = LoadingTip;
            ops["postEventReq"] = PostEvent;
        }

        static JsonObject GameContext(Ctx c)
        {
            long ctx(string key) { long v; return c.S.Context.TryGetValue(key, out v) ? v : 0; }
            return new JsonObject
            {
                ["assetEndpoint"] = c.BaseUrl + "/asset/stream",
                ["staticImagesUrl"] = c.BaseUrl + "/image",
                ["staticMapUrl"] = c.BaseUrl + "/map",
                ["staticAvatarUrl"] = c.BaseUrl + "/avatar",
                ["mailboxEndpoint"] = c.BaseUrl + "/mailbox",
                ["friendsUrl"] = c.BaseUrl + "/friends",
                ["unityBundleUrl"] = c.BaseUrl + "/bundles/",
                // Unity's legacy networking (master server, NAT facilitator) is off in the code; these
                // only fill the fields the client requires.
                ["masterServerHost"] = "127.0.0.1",
                ["masterServerPort"] = 25000,
                ["natFacilitatorPort"] = 50000,
                ["redCarpetTutorialLevelId"] = ctx("redCarpetTutorialLevelId"),
                ["charCustLevelId"] = ctx("charCustLevelId"),
                ["levelBrowserLevelId"] = ctx("levelBrowserLevelId"),
                ["tutorialUserId"] = ctx("tutorialUserId"),
            };
        }

        static JsonObject Login(Ctx c)
        {
            User u = c.S.UserByName(J.S(c["username"]) ?? string.Empty);
            if (u == null) throw new ApiError(Err.UserNotFound, "unknown user");
            if (u.Password == null || u.Password != J.S(c["password"])) throw new ApiError(Err.AuthFailed, "wrong password");
            return new JsonObject { ["token"] = c.S.NewToken(u), ["userId"] = u.Id };
        }

        /// <summary>The checks behind the registration/rename form errors (Response.RegisterUserError).</summary>
        static void CheckNewName(Ctx c, string name, User self)
        {
            if (string.IsNullOrWhiteSpace(name) || name.Length > 32) throw new ApiError(Err.UserInvalid, "invalid user name");
            if (!Regex.IsMatch(name, "^[A-Za-z0-9_.-]+$")) throw new ApiError(Err.UserInvalidChars, "user name has invalid characters");
            foreach (string p in c.S.Profanities)
                if (Regex.IsMatch(name, p.Replace("]", "]+"), RegexOptions.IgnoreCase)) throw new ApiError(Err.UserProfanity, "user name not allowed");
            User other = c.S.UserByName(name);
            if (other != null && other != self) throw new ApiError(Err.UserUsed, "user name taken");
        }

        static JsonObject RegisterUser(Ctx c)
        {
            string name = J.S(c["username"]), password = J.S(c["password"]), email = J.S(c["email"]) ?? string.Empty;
            CheckNewName(c, name, null);
            if (string.IsNullOrEmpty(password)) throw new ApiError(Err.PasswordInvalid, "invalid password");
            if (!Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$")) throw new ApiError(Err.EmailInvalid, "invalid email");
            if (c.S.Users.Values.Any(u => string.Equals(u.Email, email, StringComparison.OrdinalIgnoreCase))) throw new ApiError(Err.EmailUsed, "email already used");

            User user = new User { Id = c.S.NewId(), Name = name, Password = password, Email = email, Created = Store.Now() };
            user.Props["development"] = "false";
            user.Props["external"] = "false";
            c.S.SetUpUser(user, c.S.NewUser["balances"] as JsonObject);
            foreach (long itemId in J.Longs(c.S.NewUser["items"]))
                c.S.GiveItem(user.Id, itemId, Store.Now());
            return new JsonObject { ["token"] = c.S.NewToken(user), ["userId"] = user.Id };
        }

        static JsonObject ChangeUsername(Ctx c)
        {
            User u = c.UserById(J.L(c["userId"]));
            c.RequireSelf(u.Id);
            if (u.Props.GetValueOrDefault("external") != "true") throw new ApiError(Err.UserNotExternal, "only a portal user picks a new name");
            if (u.RedCarpetDone) throw new ApiError(Err.UserHasRedCarpet, "name already chosen on the red carpet");
            string name = J.S(c["newUsername"]);
            CheckNewName(c, name, u);
            InstanceSet es = c.S.EquippedSet(u);
            u.Name = name;
            if (es != null) es.Name = "es_" + name;
            return new JsonObject { ["newUsername"] = name, ["token"] = c.Token };
        }

        static JsonObject GetUser(Ctx c)
        {
            User u = c.UserById(J.L(c["uid"]));
            return new JsonObject
            {
                ["user"] = new JsonObject
                {
                    ["_t"] = "user", ["id"] = u.Id, ["username"] = u.Name, ["created"] = u.Created, ["flags"] = u.Flags, ["locale"] = u.Locale,
                    ["props"] = J.Obj(u.Props),
                },
                ["verified"] = u.Verified,
                ["xpp"] = u.Xp,
                ["isClubMember"] = u.ClubMember,
                ["paidBy"] = u.PaidBy,
            };
        }

        static JsonObject UpdateUser(Ctx c)
        {
            User u = c.RequireSelf(J.L(c["userId"]));
            foreach (KeyValuePair<string, string> kv in J.StrDict(c["props"]))
                u.Props[kv.Key] = kv.Value;
            return new JsonObject();
        }

        /// <summary>Won/lost/abandoned level sessions of a user.</summary>
        static int[] Results(Ctx c, long uid)
        {
            IEnumerable<LevelSession> mine = c.S.LevelSessions.Values.Where(s => s.UserId == uid);
            return new[] { mine.Count(s => s.State == "WON"), mine.Count(s => s.State == "LOST"), mine.Count(s => s.State == "ABANDONED") };
        }

        static JsonObject Badges(Ctx c)
        {
            int[] r = Results(c, c.UserById(J.L(c["uid"])).Id);
            return new JsonObject { ["won"] = r[0], ["lost"] = r[1], ["abandoned"] = r[2] };
        }

        static JsonObject QuickStats(Ctx c)
        {
            User u = c.UserById(J.L(c["userId"]));
            int[] r = Results(c, u.Id);
            List<Level> designed = c.S.Levels.Values.Where(l => l.OwnerId == u.Id && !l.Deleted).ToList();
            double designSeconds = 0;
            foreach (Level l in designed)
            {
                double t;
                if (l.Config != null && double.TryParse(l.Config.GetValueOrDefault("ddtm"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out t))
                    designSeconds += t;
            }
            return new JsonObject
            {
                ["wins"] = r[0], ["losses"] = r[1], ["abandons"] = r[2],
                ["memberSince"] = u.Created,
                ["levelDesigned"] = designed.Count,
                ["forumPost"] = 0,                    // no forum behind the stand-in
                ["levelComments"] = c.S.Comments.Values.Count(m => m.UserId == u.Id),
                ["designModeTime"] = (long)(designSeconds * 1000),
            };
        }

        public static JsonObject ProfileJson(Profile p)
        {
            return new JsonObject { ["_t"] = "profile", ["id"] = p.Id, ["uid"] = p.UserId, ["aid"] = 31, ["created"] = p.Created, ["props"] = J.Obj(p.Props) };
        }

        static JsonObject GetProfiles(Ctx c)
        {
            User u = c.UserById(J.L(c["uid"]));
            return J.Page(c.S.Profiles.Values.Where(p => p.UserId == u.Id).Select(ProfileJson), null);
        }

        static JsonObject AddProfile(Ctx c)
        {
            JsonNode sent = c["profile"];
            User u = c.RequireSelf(J.L(sent?["uid"]));
            // One profile per user: the client may ask twice at once (each of its profile reads that
            // finds none adds one), and both get the same profile.
            Profile existing = c.S.Profiles.Values.FirstOrDefault(p => p.UserId == u.Id);
            if (existing != null) return new JsonObject { ["profile"] = ProfileJson(existing) };
            Profile profile = new Profile { Id = c.S.NewId(), UserId = u.Id, Created = Store.Now(), Props = J.StrDict(sent["props"]) };
            c.S.Profiles[profile.Id] = profile;
            return new JsonObject { ["profile"] = ProfileJson(profile) };
        }

        static JsonObject UpdateProfile(Ctx c)
        {
            Profile p;
            if (!c.S.Profiles.TryGetValue(J.L(c["profId"]), out p)) throw new ApiError(Err.NotFound, "no profile " + J.S(c["profId"]));
            c.RequireSelf(p.UserId);
            foreach (KeyValuePair<string, string> kv in J.StrDict(c["props"]))
                p.Props[kv.Key] = kv.Value;
            return new JsonObject { ["profile"] = ProfileJson(p) };
        }

        static JsonObject SetRedCarpet(Ctx c)
        {
            User u = c.RequireSelf(J.L(c["userId"]));
            u.RedCarpetDone = true;
            return new JsonObject { ["finished"] = true };
        }

        static JsonObject LoadingTip(Ctx c)
        {
            if (c.S.Tips.Count == 0) throw new ApiError(Err.NotFound, "no loading tips");
            Tip tip = c.S.Tips[c.S.NextTip++ % c.S.Tips.Count];
            return new JsonObject { ["categoryName"] = tip.Category, ["tip"] = tip.Text };
        }

        static JsonObject PostEvent(Ctx c)
        {
            JsonObject ev = c["event"] as JsonObject;
            if (ev == null || J.S(ev["type"]) == null) throw new ApiError(Err.Invalid, "no event");
            c.S.Events.Add((JsonObject)ev.DeepClone());
            if (c.S.Events.Count > 1000) c.S.Events.RemoveAt(0);
            return new JsonObject();
        }
    }
}
