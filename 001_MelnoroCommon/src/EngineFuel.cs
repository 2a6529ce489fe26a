/*
 * Lists the names of items that can fuel an engine; IsFuel checks the id list, which ItemInfo.Init
 * fills from those names.
 */
using System.Collections.Generic;

[System.Serializable]
public class EngineFuel
{

    public List<string> items = new List<string>();

    [Newtonsoft.Json.JsonIgnore]
    public List<int> itemsId = new List<int>();

    public bool IsFuel(int itemId)
    {
        return itemsId.IndexOf(itemId) != -1;
    }
}
