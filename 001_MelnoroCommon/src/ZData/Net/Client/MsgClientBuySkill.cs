/*
 * Payload naming the unit parameter to buy, as a UnitParamType.
 */
namespace ZData
{
    public class MsgClientBuySkill
    {
        public UnitParamType paramType;
    }
}
