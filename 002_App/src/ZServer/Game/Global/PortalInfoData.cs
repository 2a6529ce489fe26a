using System.Collections.Generic;

namespace ZServer.Game.Global
{
    // The portals (kept by PortalInfo in data/game/portal.json).
    public class PortalInfoData
    {
        /// <summary>
        /// AddPortal keeps at most one unfinished pair per user here.
        /// </summary>
        public List<PortalInfoDataItem> items = new List<PortalInfoDataItem>();
    }
}
