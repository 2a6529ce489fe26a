namespace ZData
{
    // Block ids the code names.
    public static class BlockType
    {
        public const int Doom = 179; // the portal
    }
}
