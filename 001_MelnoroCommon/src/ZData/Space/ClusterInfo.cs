/*
 * A cluster's id and centre in space coordinates, built by ZWorld.GetClustersInfo.
 */
namespace ZData
{
    public class ClusterInfo
    {
        public uint id;
        public Vector2d pos;
    }
}
