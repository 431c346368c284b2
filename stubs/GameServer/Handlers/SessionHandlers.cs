// Stand-in of the game's server: level sessions (a player's play state on a level, and the
// level's won/lost/abandoned counters per mode) and the multiplayer lobby's sessions (the Photon
// room of a session is "game"+sessionId on the room relay).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using GameServer.State;

namespace GameServer.Handlers
{
    public static class SessionHandlers
    {
        static readonly string[] Modes = { "solo", "coop", "comp" };
        static readonly string[] Ends = { "won", "lost", "abandoned" };

        public static void Register(Dictionary<string, Func<Ctx, JsonObject>> ops)
        {
            ops["getLevelSessionReq"] = GetLevelSession;
            ops["getLevelSessionBatchReq"] = BatchLevelSessions;
            ops["findLevelSessionReq"] = FindLevelSessions;
            ops["updateLevelSessionReq"] = UpdateLevelSession;
            ops["addSessionReq"] = AddSession;
            ops["updateSessionReq"] = UpdateSession;
            ops["findSessionsReq"] = FindSessions;
        }

        // -------------------------------
        // Level sessions: one per player and level, made on the first getLevelSessionReq

        static JsonObject LevelSessionJson(LevelSession s)
        {
            return new JsonObject
            {
                ["_t"] = "levelSession", ["id"] = s.Id, ["levelId"] = s.LevelId, ["userId"] = s.UserId,
                ["state"] = s.State, ["mode"] = s.Mode, ["lastUpdate"] = s.LastUpdate,
            };
        }

        static JsonObject GetLevelSession(Ctx c)
        {
            User u = c.RequireSelf(J.L(c["userId"]));
            Level l = c.LevelById(J.L(c["levelId"]));
            string mode = J.S(c["levelSessionMode"]);
            LevelSession s = c.S.LevelSessions.Values.FirstOrDefault(x => x.UserId == u.Id && x.LevelId == l.Id);
            if (s == null)
            {
                s = new LevelSession { Id = c.S.NewId(), LevelId = l.Id, UserId = u.Id, State = "STARTED", Mode = mode ?? "SOLO", LastUpdate = Store.Now() };
                c.S.LevelSessions[s.Id] = s;
            }
            else if (mode != null)
                s.Mode = mode;
            JsonObject json = LevelSessionJson(s);
            JsonObject props = new JsonObject();
            foreach (string m in Modes)
                foreach (string e in Ends)
                    props[m + "_" + e] = l.Stats.GetValueOrDefault(m + "_" + e).ToString();
            json["props"] = props;
            return new JsonObject { ["levelSession"] = json };
        }

        static JsonObject BatchLevelSessions(Ctx c)
        {
            List<long> levels = J.Longs(c["levels"]);
            IEnumerable<LevelSession> mine = c.Caller == null ? Enumerable.Empty<LevelSession>()
                : c.S.LevelSessions.Values.Where(s => s.UserId == c.Caller.Id && levels.Contains(s.LevelId));
            return J.Page(mine.Select(LevelSessionJson), null);
        }

        static JsonObject FindLevelSessions(Ctx c)
        {
            User u = c.UserById(J.L(c["userId"]));
            string state = J.S(c["levelSessionState"]);
            return J.Page(c.S.LevelSessions.Values.Where(s => s.UserId == u.Id && (state == null || s.State == state))
                .OrderByDescending(s => s.LastUpdate).Select(LevelSessionJson), c["freq"]);
        }

        static JsonObject UpdateLevelSession(Ctx c)
        {
            User u = c.RequireCaller();
            LevelSession s;
            if (!c.S.LevelSessions.TryGetValue(J.L(c["sessionId"]), out s)) throw new ApiError(Err.LevelSessionNotFound, "no level session " + J.S(c["sessionId"]));
            if (s.UserId != u.Id) throw new ApiError(Err.NotPermitted, "not your level session");
            string state = J.S(c["state"]);
            if (string.IsNullOrEmpty(state)) throw new ApiError(Err.Invalid, "no state");
            if (c["levelSessionMode"] != null) s.Mode = J.S(c["levelSessionMode"]);
            s.State = state;
            s.UsedPerc = J.B(c["usedPerc"]);
            s.LastUpdate = Store.Now();
            Level l;
            string key = (s.Mode ?? "SOLO").ToLowerInvariant() + "_" + state.ToLowerInvariant();
            if (c.S.Levels.TryGetValue(s.LevelId, out l) && Array.IndexOf(Ends, state.ToLowerInvariant()) >= 0)
                l.Stats[key] = l.Stats.GetValueOrDefault(key) + 1;
            return new JsonObject();
        }

        // -------------------------------
        // Multiplayer sessions

        static JsonObject MpSessionJson(MpSession s)
        {
            return new JsonObject
            {
                ["_t"] = "mpSession", ["id"] = s.Id, ["created"] = s.Created, ["lastUpdated"] = s.LastUpdated, ["ownerId"] = s.OwnerId,
                ["levelId"] = s.LevelId, ["ipAddress_local"] = s.IpLocal, ["ipAddress_external"] = s.IpExternal, ["ipAddress_nat"] = s.IpNat,
                ["port"] = s.Port, ["natPort"] = s.NatPort, ["name"] = s.Name, ["status"] = s.Status, ["maxUsers"] = s.MaxUsers,
                ["props"] = J.Obj(s.Props),
            };
        }

        static JsonObject AddSession(Ctx c)
        {
            User u = c.RequireCaller();
            JsonNode m = c["mpSession"];
            if (m == null) throw new ApiError(Err.Invalid, "no mpSession");
            long owner = J.L(m["ownerId"]);
            if (owner != 0 && owner != u.Id) throw new ApiError(Err.NotPermitted, "a session is added by its host");
            long now = Store.Now();
            MpSession s = new MpSession
            {
                Id = c.S.NewId(), OwnerId = u.Id, LevelId = J.L(m["levelId"]), Created = now, LastUpdated = now,
                IpLocal = J.D(m["ipAddress_local"]), IpExternal = J.D(m["ipAddress_external"]), IpNat = J.D(m["ipAddress_nat"]),
                Port = (int)J.L(m["port"]), NatPort = (int)J.L(m["natPort"]), Name = J.S(m["name"]) ?? string.Empty,
                Status = J.S(m["status"]) ?? "ACTIVE", MaxUsers = (int)J.L(m["maxUsers"]), Props = J.StrDict(m["props"]),
            };
            c.S.MpSessions[s.Id] = s;
            return new JsonObject { ["sessionId"] = s.Id };
        }

        static JsonObject UpdateSession(Ctx c)
        {
            User u = c.RequireCaller();
            MpSession s;
            if (!c.S.MpSessions.TryGetValue(J.L(c["sessionId"]), out s)) throw new ApiError(Err.MpSessionNotFound, "no session " + J.S(c["sessionId"]));
            if (s.OwnerId != u.Id) throw new ApiError(Err.NotPermitted, "only the host updates a session");
            if (c["levelId"] != null) s.LevelId = J.L(c["levelId"]);
            if (c["maxUsers"] != null) s.MaxUsers = (int)J.L(c["maxUsers"]);
            if (c["state"] != null) s.Status = J.S(c["state"]);
            if (c["props"] != null) s.Props = J.StrDict(c["props"]);
            s.LastUpdated = Store.Now();
            return new JsonObject();
        }

        static JsonObject FindSessions(Ctx c)
        {
            long id = J.L(c["sessionId"]), owner = J.L(c["ownerId"]), level = J.L(c["levelId"]);
            string state = J.S(c["state"]);
            return J.Page(c.S.MpSessions.Values
                .Where(s => (id <= 0 || s.Id == id) && (owner <= 0 || s.OwnerId == owner) && (level <= 0 || s.LevelId == level) && (string.IsNullOrEmpty(state) || s.Status == state))
                .OrderByDescending(s => s.LastUpdated).Select(MpSessionJson), c["freq"]);
        }
    }
}
