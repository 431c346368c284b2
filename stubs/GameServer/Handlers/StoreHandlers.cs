// Stand-in of the game's server: the item catalogue and item sets, owned item instances and the
// equipped set, offers and their values, currency accounts and purchases. A purchase with in-game
// currency (ATMO 12, STRATO 13) takes the price from the balance and adds the items; real money
// (the Atmos subscription) is never paid here, so it answers unpaid.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using GameServer.State;

namespace GameServer.Handlers
{
    public static class StoreHandlers
    {
        public static void Register(Dictionary<string, Func<Ctx, JsonObject>> ops)
        {
            ops["findItemsReq"] = c => J.Page(c.S.Items.Values.OrderBy(i => i.Id).Select(i => new JsonObject
            {
                ["_t"] = "item", ["id"] = i.Id, ["name"] = i.Name, ["itypeId"] = i.TypeId, ["created"] = i.Created, ["props"] = J.Obj(i.Props),
            }), null);
            ops["findItemSetsReq"] = c => J.Page(c.S.ItemSets.Values.OrderBy(s => s.Id).Select(s => new JsonObject
            {
                ["_t"] = "itemSet", ["id"] = s.Id, ["name"] = s.Name, ["created"] = s.Created, ["items"] = J.Arr(s.Items), ["props"] = J.Obj(s.Props),
            }), null);
            ops["findItemisReq"] = FindInstances;
            ops["findItemInstanceSetsReq"] = FindInstanceSets;
            ops["updateItemiSetReq"] = UpdateInstanceSet;
            ops["findOffersReq"] = FindOffers;
            ops["findValueByIdReq"] = FindValue;
            ops["findAccountsReq"] = FindAccounts;
            ops["purchaseReq"] = Purchase;
            ops["purchaseAtmosSubscriptionReq"] = c =>
            {
                c.RequireCaller();
                throw new ApiError(Err.InvalidPurchase, "unpaid: real-money purchases are not available in the stand-in");
            };
        }

        /// <summary>A timed item (props "duration" in seconds) runs out that long after its purchase.</summary>
        static bool Expired(Item item, ItemInstance inst, long now)
        {
            long seconds;
            return item != null && long.TryParse(item.Props.GetValueOrDefault("duration"), out seconds) && seconds > 0 && inst.Created + seconds * 1000 < now;
        }

        static JsonObject FindInstances(Ctx c)
        {
            User owner = c.UserById(J.L(c["ownerId"]));
            long type = J.L(c["itypeId"], -1);
            long now = Store.Now();
            List<JsonObject> list = new List<JsonObject>();
            foreach (ItemInstance inst in c.S.Instances.Values.Where(x => x.OwnerId == owner.Id).OrderBy(x => x.Id))
            {
                Item item;
                c.S.Items.TryGetValue(inst.ItemId, out item);
                if (type >= 0 && (item == null || item.TypeId != type)) continue;
                JsonObject props = new JsonObject();
                if (Expired(item, inst, now)) props["expired"] = "true";
                list.Add(new JsonObject { ["_t"] = "itemi", ["id"] = inst.Id, ["itemId"] = inst.ItemId, ["ownerId"] = inst.OwnerId, ["created"] = inst.Created, ["props"] = props });
            }
            return J.Page(list, null);
        }

        static JsonObject FindInstanceSets(Ctx c)
        {
            long owner = J.L(c["oid"]);
            string name = J.S(c["name"]);
            return J.Page(c.S.InstanceSets.Values.Where(s => s.OwnerId == owner && (name == null || s.Name == name)).OrderBy(s => s.Id)
                .Select(s => new JsonObject { ["_t"] = "itemiSet", ["id"] = s.Id, ["name"] = s.Name, ["ownerId"] = s.OwnerId, ["itemis"] = J.Arr(s.Instances) }), null);
        }

        static JsonObject UpdateInstanceSet(Ctx c)
        {
            User u = c.RequireSelf(J.L(c["ownerId"]));
            InstanceSet set;
            if (!c.S.InstanceSets.TryGetValue(J.L(c["iisid"]), out set) || set.OwnerId != u.Id)
                throw new ApiError(Err.ItemSetNotFound, "no item set " + J.S(c["iisid"]));
            List<long> additions = J.Longs(c["additions"]), removals = J.Longs(c["removals"]);
            foreach (long id in additions)
            {
                ItemInstance inst;
                if (!c.S.Instances.TryGetValue(id, out inst) || inst.OwnerId != u.Id) throw new ApiError(Err.ItemNotFound, "no owned item " + id);
            }
            set.Instances.RemoveAll(removals.Contains);
            foreach (long id in additions)
                if (!set.Instances.Contains(id)) set.Instances.Add(id);
            return new JsonObject { ["itemis"] = J.Arr(set.Instances) };
        }

        static JsonObject FindOffers(Ctx c)
        {
            string state = J.S(c["state"]);
            return J.Page(c.S.Offers.Values.Where(o => state == null || o.State == state).OrderBy(o => o.Id).Select(o =>
            {
                JsonObject effective = new JsonObject { ["_t"] = "effective", ["from"] = o.From };
                if (o.Until > 0) effective["until"] = o.Until;
                JsonObject json = new JsonObject { ["_t"] = "offer", ["id"] = o.Id, ["name"] = o.Name, ["state"] = o.State, ["bvid"] = o.BuyValueId, ["svid"] = o.SellValueId, ["effective"] = effective };
                if (o.CounterId > 0) json["cid"] = o.CounterId;
                return json;
            }), null);
        }

        static Value ValueById(Ctx c, long id)
        {
            Value v;
            if (!c.S.Values.TryGetValue(id, out v)) throw new ApiError(Err.ThingNotFound, "no value " + id);
            return v;
        }

        static JsonObject FindValue(Ctx c)
        {
            Value v = ValueById(c, J.L(c["vid"]));
            JsonObject json = new JsonObject { ["_t"] = v.Kind, ["id"] = v.Id };
            if (v.Kind == "moneyValue") json["money"] = new JsonObject { ["_t"] = "money", ["cid"] = v.CurrencyId, ["amt"] = v.Amount };
            else if (v.Kind == "itemValue") json["iid"] = v.ItemId;
            else json["isid"] = v.ItemSetId;
            return new JsonObject { ["value"] = json };
        }

        static JsonObject FindAccounts(Ctx c)
        {
            User u = c.RequireSelf(J.L(c["oid"]));
            string state = J.S(c["state"]);
            return J.Page(c.S.Accounts.Values.Where(a => a.OwnerId == u.Id && (state == null || a.State == state)).OrderBy(a => a.Id)
                .Select(a => new JsonObject
                {
                    ["_t"] = "account", ["id"] = a.Id, ["name"] = a.Name, ["ownerId"] = a.OwnerId, ["state"] = a.State,
                    ["balance"] = new JsonObject { ["_t"] = "money", ["cid"] = a.CurrencyId, ["amt"] = a.Amount },
                }), null);
        }

        /// <summary>All offers or none: every price is checked against the balances before anything is taken.</summary>
        static JsonObject Purchase(Ctx c)
        {
            User u = c.RequireCaller();
            List<long> offerIds = J.Longs(c["oids"]);
            if (offerIds.Count == 0) throw new ApiError(Err.Invalid, "no offers");
            long now = Store.Now();
            Dictionary<long, long> cost = new Dictionary<long, long>();
            List<Value> things = new List<Value>();
            foreach (long id in offerIds)
            {
                Offer o;
                if (!c.S.Offers.TryGetValue(id, out o)) throw new ApiError(Err.ThingNotFound, "no offer " + id);
                if (o.State != "ACTIVE" || o.From > now || o.Until > 0 && o.Until < now) throw new ApiError(Err.InvalidPurchase, "offer " + id + " is not on sale");
                Value price = ValueById(c, o.SellValueId);
                cost[price.CurrencyId] = cost.GetValueOrDefault(price.CurrencyId) + price.Amount;
                things.Add(ValueById(c, o.BuyValueId));
            }
            foreach (KeyValuePair<long, long> kv in cost)
            {
                Account acc = c.S.AccountOf(u.Id, kv.Key);
                if (acc == null) throw new ApiError(Err.AccountNotFound, "no account in currency " + kv.Key);
                if (acc.Amount < kv.Value) throw new ApiError(Err.InvalidPurchase, "not enough " + acc.Name + ": " + acc.Amount + " of " + kv.Value);
            }
            foreach (KeyValuePair<long, long> kv in cost)
                c.S.AccountOf(u.Id, kv.Key).Amount -= kv.Value;
            JsonArray bought = new JsonArray();
            foreach (Value v in things)
            {
                IEnumerable<long> items = v.Kind == "itemSetValue" && c.S.ItemSets.ContainsKey(v.ItemSetId) ? c.S.ItemSets[v.ItemSetId].Items : new List<long> { v.ItemId };
                foreach (long itemId in items)
                    bought.Add(c.S.GiveItem(u.Id, itemId, now).Id);
            }
            return new JsonObject { ["itemis"] = bought };
        }
    }
}
