namespace ZData
{
    // Block ids the code names.
    public static class BlockType
    {
        /// <summary>
        /// A fixed block id that code compares against; changing it changes which block counts as
        /// the portal.
        /// </summary>
        public const int Portal = 179; // the portal
    }
}
