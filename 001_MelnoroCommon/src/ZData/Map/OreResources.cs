/*
 * Builds a weighted random picker over ore blocks. Init keeps every ore allowed on the land type
 * that has a positive resource value, and stores running cumulative shares of oreRnd times that
 * value. GetRandomOre then maps a number to the first ore whose share reaches it.
 */
using System.Collections.Generic;

namespace ZData
{
    public class OreResources
    {
        List<int> oreList = new List<int>();
        List<double> oreRnd = new List<double>();

        /// <summary>
        /// Init appends to both lists, so oreList[i] and oreRnd[i] describe the same ore at the
        /// same index.
        /// </summary>
        public void Init(List<SpaceObjectResource> resources, LandType landType)
        {
            double sum = 0;
            foreach (var it in GameData.blockInfo.items)
            {
                if (it.isOre && it.IsLandType(landType))
                {
                    float val = resources.Find(f => f.type == it.id).val;
                    if (val > 0)
                    {
                        oreList.Add(it.id);
                        sum += it.oreRnd * val;
                    }
                }
            }

            // Example: ore A with oreRnd 2 and value 1, ore B with oreRnd 1 and value 2, give sum
            // 4 and thresholds 0.5 then 1.0.
            double curr = 0;

            for (int i = 0; i < oreList.Count; i++)
            {
                float val = resources.Find(f => f.type == oreList[i]).val;
                curr += GameData.blockInfo[oreList[i]].oreRnd * val / sum;
                oreRnd.Add(curr);
            }
        }

        /// <summary>
        /// With thresholds 0.5 and 1.0, an input of 0.3 gives A and 0.7 gives B. Any input above
        /// the last threshold, or any input when no ore qualified, falls through to -1.
        /// </summary>
        public int GetRandomOre(double val)
        {
            for (int i = 0; i < oreList.Count; i++)
            {
                if (val <= oreRnd[i])
                {
                    return oreList[i];
                }
            }
            return -1;
        }
    }
}
