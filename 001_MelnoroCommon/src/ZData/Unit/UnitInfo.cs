/*
 * The species, gender, damage, child flag and health of a unit.
 */
namespace ZData
{
    public class UnitInfo
    {
        public uint speciesId;
        public int gender;
        public float damage;
        public bool isChild;
        public float health;
        public float healthMax;
    }
}
