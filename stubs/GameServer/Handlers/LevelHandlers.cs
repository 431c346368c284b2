// Stand-in of the game's server: levels (maps) and what hangs on them — uploaded assets (map
// data, screenshots, avatars), listings and the Lucene search, level configs, tags, reports,
// ratings, comments, game configs and leaderboards.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using GameServer.State;

namespace GameServer.Handlers
{
    public static class LevelHandlers
    {
        public static void Register(Dictionary<string, Func<Ctx, JsonObject>> ops)
        {
            ops["getLevelByIdReq"] = c => new JsonObject { ["level"] = LevelJson(c.LevelById(J.L(c["levelId"]))) };
            ops["getLevelsByAuthorReq"] = ByAuthor;
            ops["searchLevelsByTagReq"] = ByTag;
            ops["getFirstUserExperienceReq"] = c => Listing(c, l => l.Featured);
            ops["a_llsReq"] = Search;
            ops["addLevelReq"] = AddLevel;
            ops["createAssetReq"] = CreateAsset;
            ops["updateAssetReq"] = UpdateAsset;
            ops["updateLevelReq"] = UpdateLevel;
            ops["updatePlaycountReq"] = c => { c.LevelById(J.L(c["levelId"])).Downloads++; return new JsonObject(); };
            ops["addLevelReportReq"] = Report;
            ops["getLevelTagsReq"] = c => new JsonObject { ["tags"] = string.Join(",", c.LevelById(J.L(c["levelId"])).Tags) };
            ops["setLevelTagsReq"] = SetTags;
            ops["a_getLcReq"] = GetConfig;
            ops["a_setLcReq"] = SetConfig;
            ops["getRatingReq"] = GetRating;
            ops["getRatingEntryReq"] = GetRatingEntry;
            ops["setRatingEntryReq"] = SetRatingEntry;
            ops["getLevelCommentsReq"] = GetComments;
            ops["addLevelCommentReq"] = AddComment;
            ops["deleteLevelCommentReq"] = DeleteComment;
            ops["createGameConfigForLevelReq"] = CreateGameConfig;
            ops["setGameScoreReq"] = SetScore;
            ops["getLeaderboardReq"] = GetLeaderboard;
            ops["removeLeaderboardReq"] = RemoveLeaderboard;
        }

        // -------------------------------
        // Levels

        static JsonObject LevelProps(Level l)
        {
            JsonObject props = J.Obj(l.Props);
            if (l.GameConfigId > 0) props["gcid"] = l.GameConfigId.ToString();
            return props;
        }

        /// <summary>A level as getLevelByIdReq and the listings answer it (Response.SetMap / SetMapList).</summary>
        public static JsonObject LevelJson(Level l)
        {
            JsonObject o = new JsonObject
            {
                ["_t"] = "level", ["id"] = l.Id, ["name"] = l.Name, ["description"] = l.Description, ["ownerId"] = l.OwnerId,
                ["downloads"] = l.Downloads, ["packId"] = l.PackId, ["nextLevelId"] = l.NextLevelId, ["version"] = l.Version,
                ["clientVersion"] = l.ClientVersion, ["draft"] = l.Draft, ["editable"] = l.Editable, ["deleted"] = l.Deleted,
                ["created"] = l.Created, ["props"] = LevelProps(l),
            };
            if (l.DataId > 0) o["dataId"] = l.DataId;
            if (l.ScreenshotId > 0) o["screenshotId"] = l.ScreenshotId;
            return o;
        }

        static bool VersionMatches(Ctx c, Level l)
        {
            JsonNode v = c["version"];
            return v == null || v["p1"] == null || l.Version == J.L(v["p1"]);
        }

        static JsonObject Listing(Ctx c, Func<Level, bool> pick)
        {
            bool withDeleted = J.B(c["retDeleted"]), withDrafts = J.B(c["retDrafts"]);
            IEnumerable<Level> levels = c.S.Levels.Values
                .Where(l => pick(l) && VersionMatches(c, l) && (withDeleted || !l.Deleted) && (withDrafts || !l.Draft))
                .OrderByDescending(l => l.Created).ThenByDescending(l => l.Id);
            return J.Page(levels.Select(LevelJson), c["freq"]);
        }

        static JsonObject ByAuthor(Ctx c)
        {
            long author = c.UserById(J.L(c["authorId"])).Id;
            return Listing(c, l => l.OwnerId == author);
        }

        static JsonObject ByTag(Ctx c)
        {
            string tag = (J.S(c["query"]) ?? string.Empty).Trim();
            return Listing(c, l => l.Tags.Any(t => string.Equals(t, tag, StringComparison.OrdinalIgnoreCase)));
        }

        static double? Average(Store s, long levelId, int type)
        {
            Dictionary<long, double> r;
            if (!s.Ratings.TryGetValue((levelId, type), out r) || r.Count == 0) return null;
            return r.Values.Average(OnFiveScale);
        }

        /// <summary>An entry on the 1..5 scale that the browser and the card read a level's rating on: the end
        /// screen's rows (StarRating, DifficultyRating) send 20..100, and their entry is kept as sent.</summary>
        static double OnFiveScale(double rating) { return rating > 5 ? rating / 20 : rating; }

        /// <summary>The fields a level is found by in a_llsReq (all text, as the search index holds them).</summary>
        static Dictionary<string, List<string>> SearchFields(Store s, Level l)
        {
            Dictionary<string, List<string>> d = new Dictionary<string, List<string>>();
            void put(string k, string v) { if (v != null) d[k] = new List<string> { v }; }
            User owner;
            s.Users.TryGetValue(l.OwnerId, out owner);
            put("id", l.Id.ToString());
            put("name", l.Name);
            put("description", l.Description);
            put("author", owner != null ? owner.Name : string.Empty);
            put("ownerId", l.OwnerId.ToString());
            put("ct", l.Created.ToString());
            put("dc", l.Downloads.ToString());
            put("version", l.Version.ToString());
            put("draft", l.Draft ? "true" : "false");
            put("deleted", l.Deleted ? "true" : "false");
            put("editable", l.Editable ? "true" : "false");
            double? star = Average(s, l.Id, 3101), diff = Average(s, l.Id, 3102);
            if (star.HasValue) put("rating", Math.Round(star.Value).ToString(CultureInfo.InvariantCulture));
            if (diff.HasValue) put("difficulty", Math.Round(diff.Value).ToString(CultureInfo.InvariantCulture));
            d["playedBy"] = s.LevelSessions.Values.Where(x => x.LevelId == l.Id).Select(x => x.UserId.ToString()).Distinct().ToList();
            d["tag"] = l.Tags.ToList();
            if (l.Config != null)
            {
                foreach (KeyValuePair<string, string> kv in l.Config) put("x" + kv.Key, kv.Value);
                put("is.lotd", l.Config.GetValueOrDefault("is.lotd") == "1" ? "true" : "false");
                int xp;
                put("xp.level", int.TryParse(l.Config.GetValueOrDefault("xp.reward"), out xp) && xp > 0 ? "true" : "false");
            }
            return d;
        }

        /// <summary>A search hit: every value is a string (SearchMapsRequest.SetMapResults).</summary>
        static JsonObject SearchJson(Store s, Level l)
        {
            User owner;
            s.Users.TryGetValue(l.OwnerId, out owner);
            JsonObject o = new JsonObject
            {
                ["id"] = l.Id.ToString(), ["name"] = l.Name, ["description"] = l.Description, ["ownerId"] = l.OwnerId.ToString(),
                ["author"] = owner != null ? owner.Name : string.Empty, ["dc"] = l.Downloads.ToString(), ["version"] = l.Version.ToString(),
                ["draft"] = l.Draft ? "true" : "false", ["editable"] = l.Editable ? "true" : "false", ["ct"] = l.Created.ToString(),
                ["props"] = LevelProps(l),
            };
            if (l.DataId > 0) o["dataId"] = l.DataId.ToString();
            if (l.ScreenshotId > 0) o["screenshotId"] = l.ScreenshotId.ToString();
            double? star = Average(s, l.Id, 3101), diff = Average(s, l.Id, 3102);
            if (star.HasValue) o["rating"] = star.Value.ToString(CultureInfo.InvariantCulture);
            if (diff.HasValue) o["difficulty"] = diff.Value.ToString(CultureInfo.InvariantCulture);
            if (l.Config != null)
                foreach (KeyValuePair<string, string> kv in l.Config) o["x" + kv.Key] = kv.Value;
            return o;
        }

        static JsonObject Search(Ctx c)
        {
            LuceneQuery q = LuceneQuery.Parse(J.S(c["query"]));
            string sortBy = J.S(c["sortBy"]);
            List<(Level level, Dictionary<string, List<string>> fields)> hits = c.S.Levels.Values
                .Where(l => !l.Deleted)
                .Select(l => (l, SearchFields(c.S, l)))
                .Where(h => q.Match(h.Item2))
                .ToList();
            string key = string.IsNullOrEmpty(sortBy) ? "ct" : sortBy;
            double SortNum(Dictionary<string, List<string>> f)
            {
                List<string> v;
                double d;
                return f.TryGetValue(key, out v) && v.Count > 0 && double.TryParse(v[0], NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : double.MinValue;
            }
            IEnumerable<Level> sorted = hits.OrderByDescending(h => SortNum(h.fields)).ThenByDescending(h => h.level.Id).Select(h => h.level);
            return J.Page(sorted.Select(l => SearchJson(c.S, l)), c["freq"]);
        }

        /// <summary>Who may change a level: its owner, or anyone its edit mode lets in.</summary>
        static bool CanEdit(Store s, User u, Level l)
        {
            if (u.Id == l.OwnerId) return true;
            if (!l.Editable) return false;
            string mode = l.Props.GetValueOrDefault("editMode");
            User owner;
            return mode == "Everyone" || mode == "FriendsOnly" && s.Users.TryGetValue(l.OwnerId, out owner) && owner.Friends.Contains(u.Id);
        }

        static Level AnyLevel(Ctx c, long id)
        {
            Level l;
            if (!c.S.Levels.TryGetValue(id, out l)) throw new ApiError(Err.LevelNotFound, "no level " + id);
            return l;
        }

        static JsonObject AddLevel(Ctx c)
        {
            User u = c.RequireCaller();
            JsonNode sent = c["level"];
            if (sent == null) throw new ApiError(Err.Invalid, "no level");
            long owner = J.L(sent["ownerId"]);
            if (owner != 0 && owner != u.Id) throw new ApiError(Err.NotPermitted, "a level is added by its owner");
            Level l = new Level
            {
                Id = c.S.NewId(), OwnerId = u.Id, Name = J.S(sent["name"]) ?? string.Empty, Description = J.S(sent["description"]) ?? string.Empty,
                Editable = J.B(sent["editable"]), Deleted = J.B(sent["deleted"]), Draft = J.B(sent["draft"]),
                Version = (int)J.L(sent["version"]), ClientVersion = (int)J.L(sent["clientVersion"]), Created = Store.Now(),
                Props = J.StrDict(sent["props"]),
            };
            c.S.Levels[l.Id] = l;
            return new JsonObject { ["levelId"] = l.Id };
        }

        static JsonObject UpdateLevel(Ctx c)
        {
            User u = c.RequireCaller();
            Level l = AnyLevel(c, J.L(c["levelId"]));
            bool deleting = J.B(c["deleted"]);
            if (deleting ? u.Id != l.OwnerId : !CanEdit(c.S, u, l))
                throw new ApiError(Err.NotPermitted, "not allowed to change level " + l.Id);
            JsonObject b = c.Body;
            if (b["name"] != null) l.Name = J.S(b["name"]);
            if (b["description"] != null) l.Description = J.S(b["description"]);
            if (b["dataId"] != null) l.DataId = J.L(b["dataId"]);
            if (b["screenshotId"] != null) l.ScreenshotId = J.L(b["screenshotId"]);
            if (b["version"] != null) l.Version = (int)J.L(b["version"]);
            if (b["clientVersion"] != null) l.ClientVersion = (int)J.L(b["clientVersion"]);
            if (b["draft"] != null) l.Draft = J.B(b["draft"]);
            if (b["editable"] != null) l.Editable = J.B(b["editable"]);
            if (b["deleted"] != null) l.Deleted = deleting;
            foreach (KeyValuePair<string, string> kv in J.StrDict(b["props"])) l.Props[kv.Key] = kv.Value;
            return new JsonObject();
        }

        // -------------------------------
        // Assets: `data` is the upper-case hex of the bytes; the GET streams serve them back

        static JsonObject CreateAsset(Ctx c)
        {
            User u = c.RequireCaller();
            JsonNode sent = c["asset"];
            string hex = J.S(c["data"]) ?? string.Empty;
            byte[] data;
            try { data = Convert.FromHexString(hex); }
            catch (FormatException) { throw new ApiError(Err.Malformed, "asset data is not hex"); }
            Asset a = new Asset
            {
                Id = c.S.NewId(), OwnerId = u.Id, Kind = J.S(sent?["_t"]) ?? "asset", Name = J.S(sent?["name"]), Filename = J.S(sent?["filename"]),
                MimeType = J.S(sent?["mimeType"]), Width = (int)J.L(sent?["width"]), Height = (int)J.L(sent?["height"]), Created = Store.Now(), Data = data,
            };
            c.S.Assets[a.Id] = a;
            return new JsonObject { ["asset"] = new JsonObject { ["_t"] = a.Kind, ["id"] = a.Id, ["size"] = data.Length, ["name"] = a.Name } };
        }

        static JsonObject UpdateAsset(Ctx c)
        {
            c.RequireCaller();
            Asset a, by;
            if (!c.S.Assets.TryGetValue(J.L(c["assetId"]), out a)) throw new ApiError(Err.ThingNotFound, "no asset " + J.S(c["assetId"]));
            if (!c.S.Assets.TryGetValue(J.L(c["replacedBy"]), out by) || by == a) throw new ApiError(Err.ThingNotFound, "no asset " + J.S(c["replacedBy"]));
            a.ReplacedBy = by.Id;
            return new JsonObject();
        }

        // -------------------------------
        // Reports and tags

        static JsonObject Report(Ctx c)
        {
            User u = c.RequireSelf(J.L(c["userId"]));
            Level l = c.LevelById(J.L(c["levelId"]));
            if (!l.Reporters.Add(u.Id)) throw new ApiError(Err.AlreadyReported, "already reported");
            return new JsonObject();
        }

        /// <summary>Adds comma-separated tags (trimmed, up to 32 characters, 20 per level) and answers all of the level's tags.</summary>
        static JsonObject SetTags(Ctx c)
        {
            c.RequireSelf(J.L(c["userId"]));
            Level l = c.LevelById(J.L(c["levelId"]));
            foreach (string raw in (J.S(c["tags"]) ?? string.Empty).Split(','))
            {
                string tag = raw.Trim();
                if (tag.Length > 32) tag = tag.Substring(0, 32);
                if (tag.Length == 0 || l.Tags.Count >= 20 || l.Tags.Any(t => string.Equals(t, tag, StringComparison.OrdinalIgnoreCase))) continue;
                l.Tags.Add(tag);
            }
            return new JsonObject { ["tags"] = string.Join(",", l.Tags) };
        }

        // -------------------------------
        // Level config (a_lc)

        static JsonObject GetConfig(Ctx c)
        {
            Level l = c.LevelById(J.L(c["lid"]));
            if (l.Config == null) throw new ApiError(Err.LevelConfigNotFound, "level " + l.Id + " has no config");
            return new JsonObject { ["lc"] = new JsonObject { ["_t"] = "a_lc", ["id"] = l.Id, ["props"] = J.Obj(l.Config) } };
        }

        static JsonObject SetConfig(Ctx c)
        {
            User u = c.RequireCaller();
            JsonNode lc = c["lc"];
            Level l = AnyLevel(c, J.L(lc?["id"]));
            if (!CanEdit(c.S, u, l) && u.Props.GetValueOrDefault("development") != "true")
                throw new ApiError(Err.NotPermitted, "not allowed to configure level " + l.Id);
            l.Config = J.StrDict(lc["props"]);
            return new JsonObject();
        }

        // -------------------------------
        // Ratings: thingKey{id, type 3101 star / 3102 difficulty}

        static (long, int) ThingKey(JsonNode thing) { return (J.L(thing?["id"]), (int)J.L(thing?["type"])); }

        static JsonObject GetRating(Ctx c)
        {
            (long, int) key = ThingKey(c["thingKey"]);
            Dictionary<long, double> r;
            // No votes yet: the client reads a missing body as "no rating" (MapRatingRequest).
            if (!c.S.Ratings.TryGetValue(key, out r) || r.Count == 0) return null;
            return new JsonObject { ["rating"] = new JsonObject { ["_t"] = "rating", ["rating"] = r.Values.Sum(OnFiveScale), ["count"] = r.Count } };
        }

        static JsonObject GetRatingEntry(Ctx c)
        {
            JsonNode rk = c["ratingKey"];
            Dictionary<long, double> r;
            double value;
            if (!c.S.Ratings.TryGetValue(ThingKey(rk?["thingKey"]), out r) || !r.TryGetValue(J.L(rk?["raterId"]), out value)) return null;
            return new JsonObject { ["ratingEntry"] = new JsonObject { ["_t"] = "ratingEntry", ["rating"] = value } };
        }

        static JsonObject SetRatingEntry(Ctx c)
        {
            JsonNode rk = c["ratingKey"];
            User u = c.RequireSelf(J.L(rk?["raterId"]));
            if (!u.Verified) throw new ApiError(Err.Unverified, "only verified users rate levels");
            (long, int) key = ThingKey(rk["thingKey"]);
            c.LevelById(key.Item1);
            double rating = J.D(c["rating"]);
            // the end screen's rows (StarRating, DifficultyRating) send 20..100
            if (rating <= 0 || rating > 100) throw new ApiError(Err.Invalid, "a rating is 1 to 100");
            Dictionary<long, double> r;
            if (!c.S.Ratings.TryGetValue(key, out r)) c.S.Ratings[key] = r = new Dictionary<long, double>();
            r[u.Id] = rating;
            return new JsonObject();
        }

        // -------------------------------
        // Comments (the body comes back HTML-escaped; the client turns "<br />" and "&quot;" back)

        public static string EscapeHtml(string s)
        {
            return (s ?? string.Empty).Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("\r\n", "\n").Replace("\n", "<br />");
        }

        static JsonObject GetComments(Ctx c)
        {
            Level l = c.LevelById(J.L(c["levelId"]));
            return J.Page(c.S.Comments.Values.Where(m => m.LevelId == l.Id).OrderByDescending(m => m.Id)
                .Select(m => new JsonObject { ["_t"] = "message", ["id"] = m.Id, ["uid"] = m.UserId, ["levelId"] = m.LevelId, ["created"] = m.Created, ["body"] = EscapeHtml(m.Body) }), c["freq"]);
        }

        static JsonObject AddComment(Ctx c)
        {
            User u = c.RequireSelf(J.L(c["userId"]));
            Level l = c.LevelById(J.L(c["levelId"]));
            string text = J.S(c["comment"]);
            if (string.IsNullOrWhiteSpace(text)) throw new ApiError(Err.Invalid, "empty comment");
            Comment m = new Comment { Id = c.S.NewId(), LevelId = l.Id, UserId = u.Id, Created = Store.Now(), Body = text };
            c.S.Comments[m.Id] = m;
            return new JsonObject { ["id"] = m.Id };
        }

        static JsonObject DeleteComment(Ctx c)
        {
            User u = c.RequireCaller();
            Comment m;
            if (!c.S.Comments.TryGetValue(J.L(c["messageId"]), out m)) throw new ApiError(Err.MessageNotFound, "no comment " + J.S(c["messageId"]));
            Level l;
            bool levelOwner = c.S.Levels.TryGetValue(m.LevelId, out l) && l.OwnerId == u.Id;
            if (m.UserId != u.Id && !levelOwner) throw new ApiError(Err.NotPermitted, "not your comment");
            c.S.Comments.Remove(m.Id);
            return new JsonObject();
        }

        // -------------------------------
        // Game config and leaderboard (one best score per player, highest s1 first)

        static JsonObject CreateGameConfig(Ctx c)
        {
            c.RequireCaller();
            Level l = c.LevelById(J.L(c["levelId"]));
            if (l.GameConfigId == 0)
            {
                GameConfig gc = new GameConfig { Id = c.S.NewId(), LevelId = l.Id };
                c.S.GameConfigs[gc.Id] = gc;
                l.GameConfigId = gc.Id;
            }
            return new JsonObject { ["gameConfig"] = new JsonObject { ["_t"] = "gameConfig", ["id"] = l.GameConfigId, ["levelId"] = l.Id } };
        }

        static GameConfig ConfigById(Ctx c, long id)
        {
            GameConfig gc;
            if (!c.S.GameConfigs.TryGetValue(id, out gc)) throw new ApiError(Err.ThingNotFound, "no game config " + id);
            return gc;
        }

        static JsonObject SetScore(Ctx c)
        {
            JsonNode gs = c["gameScore"];
            User u = c.RequireSelf(J.L(gs?["uid"]));
            GameConfig gc = ConfigById(c, J.L(gs["configId"]));
            Score old;
            long s1 = J.L(gs["s1"]);
            if (!gc.Scores.TryGetValue(u.Id, out old) || s1 > old.S1)
                gc.Scores[u.Id] = new Score { Uid = u.Id, S1 = s1, S2 = J.L(gs["s2"]), S3 = J.L(gs["s3"]), Timestamp = Store.Now() };
            return new JsonObject();
        }

        static JsonObject GetLeaderboard(Ctx c)
        {
            GameConfig gc = ConfigById(c, J.L(c["cid"]));
            IEnumerable<Score> scores = gc.Scores.Values;
            if (J.B(c["jf"]))
            {
                User u = c.RequireCaller();
                scores = scores.Where(s => s.Uid == u.Id || u.Friends.Contains(s.Uid));
            }
            return J.Page(scores.OrderByDescending(s => s.S1).ThenBy(s => s.Timestamp)
                .Select(s => new JsonObject { ["_t"] = "gameScore", ["uid"] = s.Uid, ["s1"] = s.S1, ["s2"] = s.S2, ["s3"] = s.S3, ["configId"] = gc.Id, ["timestamp"] = s.Timestamp }), c["freq"]);
        }

        static JsonObject RemoveLeaderboard(Ctx c)
        {
            User u = c.RequireCaller();
            Level l = c.LevelById(J.L(c["levelId"]));
            if (u.Id != l.OwnerId && u.Props.GetValueOrDefault("development") != "true")
                throw new ApiError(Err.NotPermitted, "only the owner resets the leaderboard");
            GameConfig gc;
            if (l.GameConfigId > 0 && c.S.GameConfigs.TryGetValue(l.GameConfigId, out gc)) gc.Scores.Clear();
            return new JsonObject();
        }
    }
}
