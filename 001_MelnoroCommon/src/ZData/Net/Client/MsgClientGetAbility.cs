/*
 * Payload carrying only the integer id of the ability being requested.
 */
namespace ZData
{
    public class MsgClientGetAbility
    {
        public int abilityId;
    }
}
