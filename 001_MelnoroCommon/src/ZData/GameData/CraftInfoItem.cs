using System.Collections.Generic;
using Newtonsoft.Json;

namespace ZData
{
    // recipe of the item named `id`: `count` of it from `res`, in `time` seconds
    public class CraftInfoItem
    {
        public string id;
        [JsonIgnore]
        public int uid;
        public int count = 1;
        public float time;
        public string workbench;
        public string tech;
        public List<CraftInfoItemRes> res = new List<CraftInfoItemRes>();
    }
}
