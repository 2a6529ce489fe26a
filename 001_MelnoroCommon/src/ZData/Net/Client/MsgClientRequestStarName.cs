/*
 * Payload carrying only the uint id of the star whose name is requested.
 */
namespace ZData
{
    public class MsgClientRequestStarName
    {
        public uint starId;
    }
}
