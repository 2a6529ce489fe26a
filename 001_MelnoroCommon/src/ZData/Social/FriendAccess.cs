/*
 * Whether a friend is granted or refused one kind of access.
 */
namespace ZData
{
    public class FriendAccess
    {
        public FriendAccessType type;
        public bool isAccess;
    }
}
