// Stand-in of the game's server: the data it holds (in memory only), seeded from its data file.
// What a write operation puts here is what later reads return.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;

namespace GameServer.State
{
    public class User
    {
        public long Id;
        public string Name, Password, Email = string.Empty, Locale = "en_US", PaidBy = string.Empty;
        public long Created, Xp;
        public int Flags;
        public bool Verified, ClubMember, RedCarpetDone;
        public Dictionary<string, string> Props = new Dictionary<string, string>();
        public List<long> Friends = new List<long>();
    }

    public class Profile
    {
        public long Id, UserId, Created;
        public Dictionary<string, string> Props = new Dictionary<string, string>();
    }

    public class Level
    {
        public long Id, OwnerId, Downloads, PackId, NextLevelId, DataId, ScreenshotId, Created, GameConfigId;
        public string Name = string.Empty, Description = string.Empty;
        public bool Editable, Deleted, Draft, Featured;
        public int Version, ClientVersion;
        public Dictionary<string, string> Props = new Dictionary<string, string>();
        public Dictionary<string, string> Config;                       // a_setLcReq props; null until set
        public List<string> Tags = new List<string>();
        public HashSet<long> Reporters = new HashSet<long>();
        public Dictionary<string, int> Stats = new Dictionary<string, int>();   // "solo_won", ... per level
    }

    public class Asset
    {
        public long Id, OwnerId, ReplacedBy, Created;
        public string Kind, Name, Filename, MimeType;
        public int Width, Height;
        public byte[] Data;
    }

    public class Comment { public long Id, LevelId, UserId, Created; public string Body; }

    public class Score { public long Uid, S1, S2, S3, Timestamp; }

    public class GameConfig { public long Id, LevelId; public Dictionary<long, Score> Scores = new Dictionary<long, Score>(); }

    public class LevelSession { public long Id, LevelId, UserId, LastUpdate; public string State, Mode; public bool UsedPerc; }

    public class MpSession
    {
        public long Id, OwnerId, LevelId, Created, LastUpdated;
        public double IpLocal, IpExternal, IpNat;
        public int Port, NatPort, MaxUsers;
        public string Name = string.Empty, Status = string.Empty;
        public Dictionary<string, string> Props = new Dictionary<string, string>();
    }

    public class Item { public long Id, TypeId, Created; public string Name; public Dictionary<string, string> Props = new Dictionary<string, string>(); }

    public class ItemSet { public long Id, Created; public string Name; public List<long> Items = new List<long>(); public Dictionary<string, string> Props = new Dictionary<string, string>(); }

    public class ItemInstance { public long Id, ItemId, OwnerId, Created; }

    public class InstanceSet { public long Id, OwnerId; public string Name; public List<long> Instances = new List<long>(); }

    /// <summary>BuyValueId (bvid) is the item or item set sold, SellValueId (svid) its price.</summary>
    public class Offer { public long Id, BuyValueId, SellValueId, CounterId, From, Until; public string Name, State = "ACTIVE"; }

    /// <summary>"moneyValue" (CurrencyId, Amount), "itemValue" (ItemId) or "itemSetValue" (ItemSetId).</summary>
    public class Value { public long Id, CurrencyId, Amount, ItemId, ItemSetId; public string Kind; }

    public class Account { public long Id, OwnerId, CurrencyId, Amount; public string Name, State = "ACTIVE"; }

    public class MailMessage { public long Id, Uid, FromUid; public string Body; }

    public class Tip { public string Category, Text; }

    public class Store
    {
        public const long ATMO = 12, STRATO = 13;     // currency ids (Request.ATMO_CURRENCY_ID / STRATO_CURRENCY_ID)

        public readonly Dictionary<long, User> Users = new Dictionary<long, User>();
        public readonly Dictionary<string, long> Tokens = new Dictionary<string, long>();
        public readonly Dictionary<long, Profile> Profiles = new Dictionary<long, Profile>();
        public readonly Dictionary<long, Level> Levels = new Dictionary<long, Level>();
        public readonly Dictionary<long, Asset> Assets = new Dictionary<long, Asset>();
        public readonly Dictionary<long, Comment> Comments = new Dictionary<long, Comment>();
        public readonly Dictionary<long, GameConfig> GameConfigs = new Dictionary<long, GameConfig>();
        public readonly Dictionary<long, LevelSession> LevelSessions = new Dictionary<long, LevelSession>();
        public readonly Dictionary<long, MpSession> MpSessions = new Dictionary<long, MpSession>();
        /// <summary>(thing id, rating type 3101/3102) → rater id → rating.</summary>
        public readonly Dictionary<(long, int), Dictionary<long, double>> Ratings = new Dictionary<(long, int), Dictionary<long, double>>();
        public readonly Dictionary<long, Dictionary<string, string>> Presence = new Dictionary<long, Dictionary<string, string>>();
        public readonly Dictionary<long, Item> Items = new Dictionary<long, Item>();
        public readonly Dictionary<long, ItemSet> ItemSets = new Dictionary<long, ItemSet>();
        public readonly Dictionary<long, ItemInstance> Instances = new Dictionary<long, ItemInstance>();
        public readonly Dictionary<long, InstanceSet> InstanceSets = new Dictionary<long, InstanceSet>();
        public readonly Dictionary<long, Offer> Offers = new Dictionary<long, Offer>();
        public readonly Dictionary<long, Value> Values = new Dictionary<long, Value>();
        public readonly Dictionary<long, Account> Accounts = new Dictionary<long, Account>();
        public readonly List<MailMessage> Mailbox = new List<MailMessage>();
        public readonly List<Tip> Tips = new List<Tip>();
        public readonly List<string> Profanities = new List<string>();
        public readonly List<JsonObject> Events = new List<JsonObject>();
        public readonly Dictionary<string, long> Context = new Dictionary<string, long>();
        /// <summary>What a newly registered user starts with: "balances" {ATMO, STRATO} and "items" [item ids].</summary>
        public JsonObject NewUser = new JsonObject();
        public int NextTip;

        long nextId = 1;

        public static long Now() { return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); }

        /// <summary>One id sequence for every kind of record, starting above the seeded ids.</summary>
        public long NewId() { return nextId++; }

        void SeenId(long id) { if (id >= nextId) nextId = id + 1; }

        // -------------------------------
        // Lookups shared by the handlers

        public User UserByName(string name)
        {
            return Users.Values.FirstOrDefault(u => string.Equals(u.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        public string NewToken(User user)
        {
            string token = "u=" + user.Id + ",k=" + Guid.NewGuid().ToString("N");
            Tokens[token] = user.Id;
            return token;
        }

        /// <summary>Follows updateAssetReq's replacedBy links to the newest data.</summary>
        public Asset CurrentAsset(long id)
        {
            Asset asset;
            if (!Assets.TryGetValue(id, out asset)) return null;
            for (int hops = 0; asset.ReplacedBy > 0 && hops < 100; hops++)
            {
                Asset next;
                if (!Assets.TryGetValue(asset.ReplacedBy, out next)) break;
                asset = next;
            }
            return asset;
        }

        public Account AccountOf(long userId, long currencyId)
        {
            return Accounts.Values.FirstOrDefault(a => a.OwnerId == userId && a.CurrencyId == currencyId);
        }

        public ItemInstance GiveItem(long userId, long itemId, long created)
        {
            ItemInstance inst = new ItemInstance { Id = NewId(), ItemId = itemId, OwnerId = userId, Created = created };
            Instances[inst.Id] = inst;
            return inst;
        }

        /// <summary>A user's accounts and equipped set ("es_"+name, which the client requires).</summary>
        public void SetUpUser(User user, JsonObject balances)
        {
            Users[user.Id] = user;
            foreach (KeyValuePair<string, long> cur in new[] { new KeyValuePair<string, long>("ATMO", ATMO), new KeyValuePair<string, long>("STRATO", STRATO) })
            {
                Account acc = new Account { Id = NewId(), OwnerId = user.Id, CurrencyId = cur.Value, Name = cur.Key, Amount = balances != null ? J.L(balances[cur.Key]) : 0 };
                Accounts[acc.Id] = acc;
            }
            InstanceSet es = new InstanceSet { Id = NewId(), OwnerId = user.Id, Name = "es_" + user.Name };
            InstanceSets[es.Id] = es;
        }

        public InstanceSet EquippedSet(User user)
        {
            return InstanceSets.Values.FirstOrDefault(s => s.OwnerId == user.Id && s.Name == "es_" + user.Name);
        }

        // -------------------------------
        // Seeding

        public static Store Load(string path)
        {
            Store s = new Store();
            JsonObject root = (JsonObject)JsonNode.Parse(File.ReadAllText(path), null, new System.Text.Json.JsonDocumentOptions { CommentHandling = System.Text.Json.JsonCommentHandling.Skip, AllowTrailingCommas = true });
            long now = Now();

            // Seeded ids first, so that new ids never collide with them.
            foreach (string list in new[] { "users", "items", "itemSets", "offers", "levels" })
                foreach (JsonNode n in (root[list] as JsonArray) ?? new JsonArray())
                    s.SeenId(J.L(n["id"]));

            foreach (KeyValuePair<string, JsonNode> kv in (root["context"] as JsonObject) ?? new JsonObject())
                s.Context[kv.Key] = J.L(kv.Value);
            s.NewUser = (root["newUser"] as JsonObject) ?? new JsonObject();

            foreach (JsonNode n in (root["items"] as JsonArray) ?? new JsonArray())
                s.Items[J.L(n["id"])] = new Item { Id = J.L(n["id"]), Name = J.S(n["name"]), TypeId = J.L(n["itypeId"]), Created = now, Props = J.StrDict(n["props"]) };
            foreach (JsonNode n in (root["itemSets"] as JsonArray) ?? new JsonArray())
                s.ItemSets[J.L(n["id"])] = new ItemSet { Id = J.L(n["id"]), Name = J.S(n["name"]), Created = now, Items = J.Longs(n["items"]), Props = J.StrDict(n["props"]) };

            foreach (JsonNode n in (root["offers"] as JsonArray) ?? new JsonArray())
            {
                JsonNode price = n["price"];
                Value money = new Value { Id = s.NewId(), Kind = "moneyValue", CurrencyId = J.S(price["currency"]) == "STRATO" ? STRATO : ATMO, Amount = J.L(price["amount"]) };
                Value thing = n["itemSet"] != null
                    ? new Value { Id = s.NewId(), Kind = "itemSetValue", ItemSetId = J.L(n["itemSet"]) }
                    : new Value { Id = s.NewId(), Kind = "itemValue", ItemId = J.L(n["item"]) };
                s.Values[money.Id] = money;
                s.Values[thing.Id] = thing;
                // bvid is the thing sold and svid its price (tools/ENVELOPE.md, Response.SetValue).
                Offer offer = new Offer { Id = J.L(n["id"]), Name = J.S(n["name"]), BuyValueId = thing.Id, SellValueId = money.Id, From = now - 86400000L, Until = 0 };
                s.Offers[offer.Id] = offer;
            }

            foreach (JsonNode n in (root["users"] as JsonArray) ?? new JsonArray())
            {
                User u = new User
                {
                    Id = J.L(n["id"]), Name = J.S(n["username"]), Password = J.S(n["password"]), Email = J.S(n["email"]) ?? string.Empty,
                    Created = now - 86400000L * 30, Verified = J.B(n["verified"]), RedCarpetDone = J.B(n["redCarpetDone"]), Xp = J.L(n["xp"]),
                };
                u.Props["development"] = J.B(n["development"]) ? "true" : "false";
                u.Props["external"] = J.B(n["external"]) ? "true" : "false";
                s.SetUpUser(u, n["balances"] as JsonObject);
                InstanceSet es = s.EquippedSet(u);
                foreach (JsonNode it in (n["items"] as JsonArray) ?? new JsonArray())
                {
                    // An owned item is an item id, or {"item": id, "boughtSecondsAgo": n, "equipped": bool}.
                    bool plain = it is JsonValue;
                    ItemInstance inst = s.GiveItem(u.Id, plain ? J.L(it) : J.L(it["item"]), now - (plain ? 0 : J.L(it["boughtSecondsAgo"]) * 1000));
                    if (plain || J.B(it["equipped"], true))
                        es.Instances.Add(inst.Id);
                }
            }
            foreach (JsonNode n in (root["friends"] as JsonArray) ?? new JsonArray())
                s.Users[J.L(n[0])].Friends.Add(J.L(n[1]));

            foreach (JsonNode n in (root["levels"] as JsonArray) ?? new JsonArray())
            {
                Level l = new Level
                {
                    Id = J.L(n["id"]), OwnerId = J.L(n["ownerId"]), Name = J.S(n["name"]), Description = J.S(n["description"]) ?? string.Empty,
                    Editable = J.B(n["editable"]), Featured = J.B(n["featured"]), Version = (int)J.L(n["version"], 2), ClientVersion = 1,
                    Created = now - 86400000L * J.L(n["daysOld"], 1), Config = n["config"] != null ? J.StrDict(n["config"]) : null,
                };
                l.Props["editMode"] = J.S(n["editMode"]) ?? "JustMe";
                foreach (JsonNode t in (n["tags"] as JsonArray) ?? new JsonArray()) l.Tags.Add(J.S(t));
                // "ratings": [rater id, star, difficulty] entries, on the scale the rater sent them
                foreach (JsonNode r in (n["ratings"] as JsonArray) ?? new JsonArray())
                    for (int type = 3101; type <= 3102; type++)
                    {
                        if (!s.Ratings.ContainsKey((l.Id, type))) s.Ratings[(l.Id, type)] = new Dictionary<long, double>();
                        s.Ratings[(l.Id, type)][J.L(r[0])] = J.D(r[type - 3100]);
                    }
                // "data": "empty" (an empty map) or the name of a map file in the client's format beside the seed file
                string data = J.S(n["data"]);
                if (data != null)
                {
                    byte[] bytes = data == "empty" ? EmptyMap() : File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path)), data));
                    Asset a = new Asset { Id = s.NewId(), OwnerId = l.OwnerId, Kind = "asset", Name = "MapData_" + l.Id, Filename = "MapData_" + l.Id + ".atmo", MimeType = "text/plain", Created = now, Data = bytes };
                    s.Assets[a.Id] = a;
                    l.DataId = a.Id;
                }
                s.Levels[l.Id] = l;
            }

            foreach (JsonNode n in (root["mailbox"] as JsonArray) ?? new JsonArray())
                s.Mailbox.Add(new MailMessage { Id = s.NewId(), Uid = J.L(n["uid"]), FromUid = J.L(n["from"]), Body = J.S(n["body"]) });
            foreach (JsonNode n in (root["loadingTips"] as JsonArray) ?? new JsonArray())
                s.Tips.Add(new Tip { Category = J.S(n["category"]), Text = J.S(n["tip"]) });
            foreach (JsonNode n in (root["profanities"] as JsonArray) ?? new JsonArray())
                s.Profanities.Add(J.S(n));
            return s;
        }

        /// <summary>
        /// A level with no items in the client's map format (MapSerializer): header "AtmoMap", version
        /// "4", not compressed, no resources, an empty rulebook, "EOF", 0. The client refuses streams
        /// under 32 bytes, so zero bytes follow the end mark (they are never read).
        /// </summary>
        public static byte[] EmptyMap()
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            w.Write("AtmoMap");
            w.Write("4");
            w.Write(false);
            w.Write(0);
            w.Write("Rulebook");
            w.Write((byte)0);
            w.Write("EOF");
            w.Write((byte)0);
            while (ms.Length < 32) w.Write((byte)0);
            w.Flush();
            return ms.ToArray();
        }
    }
}
