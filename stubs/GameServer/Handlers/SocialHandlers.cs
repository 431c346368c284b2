// Stand-in of the game's server: friends, the mailbox and presence.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using GameServer.State;

namespace GameServer.Handlers
{
    public static class SocialHandlers
    {
        public static void Register(Dictionary<string, Func<Ctx, JsonObject>> ops)
        {
            ops["getFriendsByIdReq"] = GetFriends;
            ops["addFriendByIdReq"] = AddFriend;
            ops["removeFriendByIdReq"] = RemoveFriend;
            ops["getMailboxReq"] = GetMailbox;
            ops["getPresenceReq"] = GetPresence;
            ops["updatePresenceReq"] = UpdatePresence;
        }

        static JsonObject GetFriends(Ctx c)
        {
            User u = c.UserById(J.L(c["userId"]));
            return J.Page(u.Friends.Select(f => new JsonObject { ["_t"] = "association", ["atype"] = "FRIEND", ["suid"] = u.Id, ["tuid"] = f }), c["freq"]);
        }

        static JsonObject AddFriend(Ctx c)
        {
            User u = c.RequireSelf(J.L(c["source_uid"]));
            User friend = c.UserById(J.L(c["target_uid"]));
            if (friend == u) throw new ApiError(Err.Invalid, "cannot befriend yourself");
            if (u.Friends.Contains(friend.Id)) throw new ApiError(Err.Already, "already a friend");
            u.Friends.Add(friend.Id);
            return new JsonObject();
        }

        static JsonObject RemoveFriend(Ctx c)
        {
            User u = c.RequireSelf(J.L(c["source_uid"]));
            long target = J.L(c["target_uid"]);
            if (!u.Friends.Remove(target)) throw new ApiError(Err.NotFound, "not a friend");
            return new JsonObject();
        }

        static JsonObject GetMailbox(Ctx c)
        {
            User u = c.RequireSelf(J.L(c["userId"]));
            return J.Page(c.S.Mailbox.Where(m => m.Uid == u.Id).OrderByDescending(m => m.Id)
                .Select(m => new JsonObject { ["_t"] = "message", ["id"] = m.Id, ["uid"] = m.FromUid, ["body"] = LevelHandlers.EscapeHtml(m.Body) }), c["freq"]);
        }

        static JsonObject GetPresence(Ctx c)
        {
            long uid = J.L(c["presenceKey"]?["uid"]);
            c.UserById(uid);
            Dictionary<string, string> props;
            // Someone who never sent updatePresenceReq has no entry; the client logs that and goes on.
            if (!c.S.Presence.TryGetValue(uid, out props))
                return new JsonObject();
            return new JsonObject
            {
                ["presenceEntry"] = new JsonObject
                {
                    ["_t"] = "presenceEntry",
                    ["key"] = new JsonObject { ["_t"] = "presenceKey", ["uid"] = uid, ["aid"] = 31 },
                    ["props"] = J.Obj(props),
                },
            };
        }

        static JsonObject UpdatePresence(Ctx c)
        {
            User u = c.RequireSelf(J.L(c["presenceKey"]?["uid"]));
            c.S.Presence[u.Id] = J.StrDict(c["properties"]);
            return new JsonObject();
        }
    }
}
