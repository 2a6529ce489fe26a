/*
 * All terminals sit in one dictionary keyed by user id under lockData. GetTerminal creates an
 * empty terminal on first use, so even a storage request adds one. Placing, listing, removing and
 * paying write the whole file at once. UpdateLastTimeGame and new terminals from lookups stay in
 * memory until the next Save. The Request methods send the current state to the asking user.
 */
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using ZData;
using ZServer.Game.Global;

namespace ZServer.Game
{
    // The users' trading terminals (data/game/terminals.json). A bought trading place gives listings (countUse);
    // a buyer's payment goes to the seller's terminal storage.
    public static class TerminalManager
    {
        const string dataPath = "data/game/terminals.json";
        const int placeCountUse = 10;
        static Dictionary<uint, TradingTerminal> terminals = new Dictionary<uint, TradingTerminal>();
        static readonly object lockData = new object();

        public static void Init()
        {
            if (File.Exists(dataPath))
                terminals = JsonConvert.DeserializeObject<Dictionary<uint, TradingTerminal>>(File.ReadAllText(dataPath));
        }

        public static void Save()
        {
            lock (lockData)
            {
                File.WriteAllText(dataPath, JsonConvert.SerializeObject(terminals));
            }
        }

        public static TradingTerminal GetTerminal(uint userId)
        {
            lock (lockData)
            {
                // A new terminal counts the seller as seen at the current server time.
                if (!terminals.TryGetValue(userId, out TradingTerminal t))
                    terminals.Add(userId, t = new TradingTerminal { userId = userId, lastTimeGame = Data.serverTime });
                return t;
            }
        }

        public static void SetTradingPlace(uint userId)
        {
            lock (lockData)
            {
                // Each trading place bought adds 10 listings, so two purchases give 20.
                GetTerminal(userId).countUse += placeCountUse;
                Save();
            }
        }

        public static void AddItem(uint userId, List<Item> items, List<ShopCost> costs)
        {
            lock (lockData)
            {
                TradingTerminal t = GetTerminal(userId);
                // Lot ids rise from 1 per terminal and are not reused after removal, so
                // RemoveItem's id names a single lot.
                t.items.Add(new TradingTerminalItem { id = ++t.lastItemId, item = items, cost = costs });
                // Each lot uses one listing; this method does not test countUse first.
                t.countUse--;
                Save();
            }
        }

        public static void RemoveItem(uint userId, int itemId)
        {
            lock (lockData)
            {
                // An unknown lot id removes nothing but still saves.
                GetTerminal(userId).items.RemoveAll(f => f.id == itemId);
                Save();
            }
        }

        // The buyer pays the costs into the terminal's storage.
        public static void MoveItem(uint userTerminalId, Unit unit, List<ShopCost> costs)
        {
            lock (lockData)
            {
                TradingTerminal t = GetTerminal(userTerminalId);
                foreach (ShopCost cost in costs)
                {
                    unit.Inventory.DeleteItem(cost.itemId, cost.count);
                    // Each payment item is removed from the buyer and stored as a new item whose
                    // lifetime starts now. The lot itself is not handed over here.
                    t.storage.AddItem(new Item(cost.itemId, cost.count, Data.serverTime + GameData.itemInfo[cost.itemId].Life()));
                }
                Save();
            }
        }

        public static void UpdateLastTimeGame(uint userId)
        {
            lock (lockData)
            {
                // Unlike GetTerminal, a user without a terminal gets none.
                if (terminals.TryGetValue(userId, out TradingTerminal t))
                    t.lastTimeGame = Data.serverTime;
            }
        }

        // The terminals with lots, the sellers seen last first.
        public static void RequestTerminalList(User user)
        {
            List<uint> list = new List<uint>();
            lock (lockData)
            {
                List<TradingTerminal> sorted = new List<TradingTerminal>();
                foreach (TradingTerminal t in terminals.Values)
                {
                    if (t.items.Count == 0) continue;
                    int i = sorted.Count;
                    while (i > 0 && sorted[i - 1].lastTimeGame < t.lastTimeGame) i--;
                    sorted.Insert(i, t);
                }
                foreach (TradingTerminal t in sorted) list.Add(t.userId);
            }
            // Sent after the lock is released.
            user.SendMsg(new MsgServerTerminalList(user.id, list));
        }

        public static void RequestTerminal(User user, uint userTerminalId)
        {
            lock (lockData)
            {
                terminals.TryGetValue(userTerminalId, out TradingTerminal t);
                List<TradingTerminalItem> items = new List<TradingTerminalItem>();
                // An unknown terminal is sent as an empty list.
                if (t != null && t.items != null) items = t.items;
                user.SendMsg(new MsgServerTerminal(user.id, userTerminalId, items));
            }
        }

        public static void RequestTerminalStorage(User user)
        {
            lock (lockData)
            {
                user.SendMsg(new MsgServerInventory(user.id, GetTerminal(user.id).storage, InventoryType.terminal, new Vector2w()));
            }
        }
    }
}
