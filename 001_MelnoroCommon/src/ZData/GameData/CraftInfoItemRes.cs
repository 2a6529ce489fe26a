/*
 * One ingredient of a craft recipe: item name and how many.
 */
namespace ZData
{
    public class CraftInfoItemRes
    {
        public string id; // item name
        public int count;
    }
}
