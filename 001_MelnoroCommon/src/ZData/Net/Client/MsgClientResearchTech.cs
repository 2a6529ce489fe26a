/*
 * Payload with a tech name string and an isBrain flag.
 */
namespace ZData
{
    public class MsgClientResearchTech
    {
        public string tech;
        public bool isBrain;
    }
}
