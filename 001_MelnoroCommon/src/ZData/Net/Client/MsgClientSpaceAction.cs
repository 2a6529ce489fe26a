/*
 * Payload pairing a SpaceAction with the uint id of its target.
 */
namespace ZData
{
    public class MsgClientSpaceAction
    {
        public uint targetId;
        public SpaceAction action;
    }
}
