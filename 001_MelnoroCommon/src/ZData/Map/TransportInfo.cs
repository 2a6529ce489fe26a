using System.Collections.Generic;

namespace ZData
{
    // Content data of a vehicle (BlockInfoItem.transport) or robot (ItemInfoItem.robot).
    [System.Serializable]
    public class TransportInfo
    {
        public float health;
        public int cargoSize;        // cargo slots
        public float cargoSpeed;     // speed lost with a full cargo
        public float bodySpeed;      // speed lost to the body
        public int cargoTransport;   // vehicles it carries
        public int cargoUnits;       // units it carries
        public List<TransportSlotInfo> equipment = new List<TransportSlotInfo>();
    }
}
