/*
 * Payload carrying only the map id whose planet name is requested.
 */
namespace ZData
{
    public class MsgClientRequestPlanetName
    {
        public uint mapId;
    }
}
