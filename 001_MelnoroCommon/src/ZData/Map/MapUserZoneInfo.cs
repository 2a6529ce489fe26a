using System.Collections.Generic;

namespace ZData
{
    // A user's zones on a map.
    public class MapUserZoneInfo
    {
        public uint userId;
        public List<MapUserZone> zones = new List<MapUserZone>();

        // returns the new zone's id
        public int AddZone(WRect rect)
        {
            int id = 1;
            foreach (MapUserZone zone in zones)
                if (zone.id >= id) id = zone.id + 1;
            zones.Add(new MapUserZone { id = id, rect = new WRect(rect) });
            return id;
        }
    }
}
