namespace ZData
{
    // Damage a unit took from another one (shares the experience of a kill).
    public class UnitDamageInfo
    {
        public ulong unitId;
        public float damage;
    }
}
