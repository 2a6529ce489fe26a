using System.Collections.Generic;

namespace ZData
{
    // What a map keeps beside its cells (data/map_info/map<id>.json).
    public class MapInfo
    {
        public double lastTimeUpdateMap = -1;
        public float pollution;
        public List<MapUserZoneInfo> zone = new List<MapUserZoneInfo>();
    }
}
