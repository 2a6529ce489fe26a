namespace ZData
{
    // A cell of the clan grid: the member who took it gets the positive factor and suffers the negative one.
    public class ClanSlot
    {
        public ClanSlotType positive;
        public ClanSlotType negative;
        public bool isBlock;
        public uint userId;
    }
}
