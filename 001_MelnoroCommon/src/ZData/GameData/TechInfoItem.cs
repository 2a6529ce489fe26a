/*
 * One technology: id, parent, level, cost and a clan flag.
 */
namespace ZData
{
    public class TechInfoItem
    {
        public string id;
        public string parent;
        public int level;
        public int cost;
        public bool isClan;
    }
}
