using System.Collections.Generic;

namespace ZData
{
    // A lot put up on a trading terminal: the items, sold together for the cost.
    public class TradingTerminalItem
    {
        public int id;
        public List<Item> item = new List<Item>();
        public List<ShopCost> cost = new List<ShopCost>();
    }
}
