/*
 * A clan member's entry: role, own rating and clan points.
 */
namespace ZData
{
    public class ClanUser
    {
        public uint userId;
        public ClanRole role;
        public long rating;
        public int clanPoint;
    }
}
