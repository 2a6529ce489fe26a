using System.Net;

namespace ZServer.Game
{
    // State of a statistics post (ZGameManager.FinishSendSiteStatistic reads the request back).
    public class SiteResult
    {
        /// <summary>
        /// Kept so the finishing call can read this request back.
        /// </summary>
        public WebRequest request;
    }
}
