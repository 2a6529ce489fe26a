/*
 * Payload carrying only the clan name string for the purchase.
 */
namespace ZData
{
    public class MsgClientBuyClan
    {
        public string name;
    }
}
