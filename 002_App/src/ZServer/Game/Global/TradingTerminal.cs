using System.Collections.Generic;
using ZData;

namespace ZServer.Game.Global
{
    // A user's trading terminal: the lots for sale, the payments received (storage), the listings left (countUse).
    public class TradingTerminal
    {
        public uint userId;
        public int countUse;
        public int lastItemId;
        public double lastTimeGame;
        /// <summary>
        /// A new terminal starts with an empty lot list and empty storage, never null.
        /// </summary>
        public List<TradingTerminalItem> items = new List<TradingTerminalItem>();
        public Inventory storage = new Inventory();
    }
}
