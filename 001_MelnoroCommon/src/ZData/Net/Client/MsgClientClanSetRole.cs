/*
 * Payload pairing a user id with the ClanRole to assign them.
 */
namespace ZData
{
    public class MsgClientClanSetRole
    {
        public uint userRoleId;
        public ClanRole role;
    }
}
