/*
 * A star's id, name and space position, built by StarCluster.GetStarsPos.
 */
namespace ZData
{
    public class StarInfo
    {
        public uint id;
        public string name;
        public Vector2d pos;
    }
}
