/*
 * One ability row: numeric uid, string id, parent id and cost.
 */
namespace ZData
{
    public class AbilityInfoItem
    {
        public int uid;
        public string id;
        public string parent;
        public float cost;
    }
}
