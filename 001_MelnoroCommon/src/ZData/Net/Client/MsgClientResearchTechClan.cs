/*
 * Payload carrying only the tech name string for clan research.
 */
namespace ZData
{
    public class MsgClientResearchTechClan
    {
        public string tech;
    }
}
