/*
 * Payload pairing a user id with the UserRole to set for them.
 */
namespace ZData
{
    public class MsgClientSetRole
    {
        public uint userId;
        public UserRole role;
    }
}
