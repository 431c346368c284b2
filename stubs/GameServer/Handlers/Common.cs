// Stand-in of the game's server: what every handler shares — the request context (body, header,
// the caller found by its token), the error answer (`mferror` with an errcode of RENSADEXErrorCode),
// JSON helpers that take numbers, numeric strings and "true"/"True" alike, and the paged list
// answer `fres{total, results}` for a `freq{start, blockSize}`.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text.Json.Nodes;
using GameServer.State;

namespace GameServer
{
    /// <summary>The errcodes the client knows (src/RENSADEXErrorCode.cs), and 53 that LevelBrowser reads as "already reported".</summary>
    public static class Err
    {
        public const int Internal = 1, NoHandler = 3, Malformed = 4, Already = 6, NotFound = 7, Invalid = 8;
        public const int AuthRequired = 100, AuthFailed = 101, NotPermitted = 102, Unverified = 103;
        public const int UserNotFound = 201, LevelNotFound = 202, AccountNotFound = 204, ItemNotFound = 205,
            LevelSessionNotFound = 206, MpSessionNotFound = 207, MessageNotFound = 208, ItemSetNotFound = 209, LevelConfigNotFound = 210;
        public const int InvalidPurchase = 305, ThingNotFound = 400, Duplicate = 500, AlreadyReported = 53;
        public const int EmailInvalid = 600, EmailUsed = 601, UserInvalid = 602, UserProfanity = 603, UserUsed = 604,
            PasswordInvalid = 605, UserInvalidChars = 606, UserNotExternal = 607, UserHasRedCarpet = 609;
    }

    public class ApiError : Exception
    {
        public readonly int Code;
        public ApiError(int code, string message) : base(message) { Code = code; }
    }

    public class Ctx
    {
        public readonly Store S;
        public readonly JsonObject Body, Header;
        public readonly User Caller;          // from the token in the header; null for a guest
        public readonly string Token, BaseUrl;
        public readonly IPEndPoint Remote;

        public Ctx(Store store, JsonObject body, JsonObject header, string baseUrl, IPEndPoint remote)
        {
            S = store; Body = body; Header = header; BaseUrl = baseUrl; Remote = remote;
            // The header's shape is the client's (RequestRoutine.CreateRequestHeader): any string in
            // it that is a token this server gave out names the caller.
            foreach (string value in J.Strings(header))
            {
                long uid;
                if (store.Tokens.TryGetValue(value, out uid) && store.Users.ContainsKey(uid))
                {
                    Token = value;
                    Caller = store.Users[uid];
                    break;
                }
            }
        }

        public JsonNode this[string key] { get { return Body[key]; } }

        public User RequireCaller()
        {
            if (Caller == null) throw new ApiError(Err.AuthRequired, "log in first");
            return Caller;
        }

        /// <summary>The caller must be the user the request names.</summary>
        public User RequireSelf(long userId)
        {
            User u = RequireCaller();
            if (u.Id != userId) throw new ApiError(Err.NotPermitted, "not your account");
            return u;
        }

        public User UserById(long id)
        {
            User u;
            if (!S.Users.TryGetValue(id, out u)) throw new ApiError(Err.UserNotFound, "no user " + id);
            return u;
        }

        /// <summary>A level that is not deleted (a new level stays deleted until its upload's updateLevelReq).</summary>
        public Level LevelById(long id)
        {
            Level l;
            if (!S.Levels.TryGetValue(id, out l) || l.Deleted)
                throw new ApiError(Err.LevelNotFound, "no level " + id);
            return l;
        }
    }

    public static class J
    {
        public static long L(JsonNode n, long def = 0)
        {
            double d;
            return TryNum(n, out d) ? (long)d : def;
        }

        public static double D(JsonNode n, double def = 0)
        {
            double d;
            return TryNum(n, out d) ? d : def;
        }

        static bool TryNum(JsonNode n, out double d)
        {
            d = 0;
            JsonValue v = n as JsonValue;
            if (v == null) return false;
            if (v.TryGetValue(out d)) return true;
            string s;
            return v.TryGetValue(out s) && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d);
        }

        public static string S(JsonNode n)
        {
            JsonValue v = n as JsonValue;
            if (v == null) return null;
            string s;
            if (v.TryGetValue(out s)) return s;
            return v.ToJsonString();
        }

        public static bool B(JsonNode n, bool def = false)
        {
            JsonValue v = n as JsonValue;
            if (v == null) return def;
            bool b;
            if (v.TryGetValue(out b)) return b;
            string s;
            if (v.TryGetValue(out s)) return bool.TryParse(s, out b) ? b : s == "1";
            return L(n) != 0;
        }

        public static Dictionary<string, string> StrDict(JsonNode n)
        {
            Dictionary<string, string> d = new Dictionary<string, string>();
            JsonObject o = n as JsonObject;
            if (o != null)
                foreach (KeyValuePair<string, JsonNode> kv in o)
                    if (kv.Value != null) d[kv.Key] = S(kv.Value);
            return d;
        }

        public static JsonObject Obj(Dictionary<string, string> d)
        {
            JsonObject o = new JsonObject();
            foreach (KeyValuePair<string, string> kv in d) o[kv.Key] = kv.Value;
            return o;
        }

        public static List<long> Longs(JsonNode n)
        {
            List<long> list = new List<long>();
            foreach (JsonNode x in (n as JsonArray) ?? new JsonArray()) list.Add(L(x));
            return list;
        }

        public static JsonArray Arr(IEnumerable<long> values)
        {
            JsonArray a = new JsonArray();
            foreach (long v in values) a.Add(v);
            return a;
        }

        public static IEnumerable<string> Strings(JsonNode n)
        {
            if (n is JsonObject o)
            {
                foreach (KeyValuePair<string, JsonNode> kv in o)
                    foreach (string s in Strings(kv.Value)) yield return s;
            }
            else if (n is JsonArray a)
            {
                foreach (JsonNode x in a)
                    foreach (string s in Strings(x)) yield return s;
            }
            else if (n is JsonValue v && v.TryGetValue(out string str))
                yield return str;
        }

        public static string Num(double d) { return d.ToString("0.###", CultureInfo.InvariantCulture); }

        /// <summary>The list answer: {"fres": {"total": n, "results": [the freq's page]}}.</summary>
        public static JsonObject Page(IEnumerable<JsonObject> all, JsonNode freq)
        {
            List<JsonObject> list = all.ToList();
            int start = (int)Math.Max(0, L(freq?["start"]));
            int size = (int)L(freq?["blockSize"]);
            IEnumerable<JsonObject> page = list.Skip(start);
            if (size > 0) page = page.Take(size);
            JsonArray results = new JsonArray();
            foreach (JsonObject o in page) results.Add(o);
            return new JsonObject { ["fres"] = new JsonObject { ["_t"] = "fres", ["total"] = list.Count, ["results"] = results } };
        }
    }
}
