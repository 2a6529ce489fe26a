using System.Collections.Generic;
using ZData;


public class ItemInfoExtension
{
    public bool isDish = false;
    public bool isMixture = false;
}

[System.Serializable]
public class ItemInfoItem
{
    public int id;
    public string name;
    public float generateCount; // количество получаемых предметов
    public string plant;  // id растения который вырощен из семян
    public int biom; // биом в котором растёт семечка

    public int stack;
    public string sprite;

    public bool isFreeBuild = false; // свободное строительство (версия обмануть проверку на наличие рядом ядра) для буров
    public int buildPlace = 1; // сколько можно тут поставить построек

    public string build; // если является строительным блоком
    public string tool; // если это инструмент

    public float durability; // прочность инструмента
    public int countMining = 1; // одновременное количество добытых блоков инструментом
    public float accelerationMining; // ускорение добычи

    public float energy; // объекты выделяющий энергию
    public float eat; // еда
    public float health; // на сколко восстанавливает здоровье
    public float energyUnit; // отдача в виртуальную экосистему
    public int nutrition; // отдача в виртуальную экосистему

    public float life; // время жизни 

    public float damage; // урон оружием
    public int countAttack = 1; // количество атак одновременно пистолетом
    public float speedAttack; // скорость атаки оружием
    public int rangeAttack; // дистанция атаки оружием
    public bool isMachineWeapon = false; // пулемёт
    public bool isPiercing = false; // скользящий урон

    public float shield; // одежда щит от урона
    public int clothes; // слот который использует одежда
    public bool isClothes = false;

    public bool isBreak = false; // при ударе ломается
    public bool isUse = false; // можно активировать

    public float botEat = 0.0f; // еда боту
    public List<string> shells; // на какие слоты одевается
    [Newtonsoft.Json.JsonIgnore]
    public List<int> shellsId; // на какие слоты одевается

    public bool isProduct = false;// является результатом переработки
    public bool isPlant = false;// растение

    public bool isBuff = false; // бафф
    public bool isOxygen = false; // производит кислород
    public bool isExtraProduct = false; // производит экстра продукты

    public bool isNotStrong = false; // жрёт но пациент не выживает
    public int robotType = 0; // тип робота (0 - бот армии, 1 - бот сельского работника (фермер))

    public float processorTime = 0.0f; // обработка модулей
    public string progModule = string.Empty; // программный модуль
    public int quantumCount = 0; // для квантового сервера дополнительные бустеры от видеокарт
    public int quantumProduct = 0; // для квантового сервера дополнительные бустеры от видеокарт

	public float rangeSpace = 0.0f; //дальность прыжка в световых годах

    public float rocketBooster = 0.0f; // ракетный ускоритель, дополнительная скорость
    public float rocketBoosterTime = 0.0f; // ракетный ускоритель, время действия

    public List<TransportSlotInfo> transportSlot; // для транспорта

    public RocketEngineInfo rocketEngine;

    public EngineFuel engineFuel;

    public CarEngine carEngine;

    // наземные и подземные роботы
    public TransportInfo robot;

    public List<string> landTypes = new List<string>();
    [Newtonsoft.Json.JsonIgnore]
    public List<LandType> landTypesId = new List<LandType>();

    /// <summary>
    /// Matches against landTypesId, which only ItemInfo.Init fills, so before Init this returns
    /// false for every land type.
    /// </summary>
    public bool IsLandType(LandType landType)
    {
        for(int i = 0;i < landTypesId.Count;i++)
        {
            if(landTypesId[i] == landType)
              return true;
        }
        return false;
    }
    
    public ItemFuel itemFuel;
    public ItemInfoExtension ext;

    [Newtonsoft.Json.JsonIgnore]
    public Tool ToolType;//тип инструмента

    public bool IsBuild()
    {
        return !string.IsNullOrEmpty(build);
    }

    /// <summary>
    /// Life is stored in months and scaled by GameConst.month; for example, life 2 gives twice
    /// GameConst.month. Map adds serverTime to this to get an expiry time.
    /// </summary>
    public float Life()
    {
        return this.life*(float)GameConst.month;
    }

    #region BotOnly
    /// <summary>
    /// Bots get eat plus the botEat bonus; for example, eat 10 and botEat 5 give 15.
    /// </summary>
    public float BotEat()
    {
        return eat + botEat;
    }
    #endregion
}

[System.Serializable]
public class ItemFuel
{
    public List<string> items = new List<string>();

    [Newtonsoft.Json.JsonIgnore]
    public List<int> itemsId = new List<int>();

    /// <summary>
    /// Checks itemsId, which Init resolves from the names in items, so this is false for everything
    /// until Init has run.
    /// </summary>
    public bool IsFuel(int itemId)
    {
        if (itemsId.IndexOf(itemId) == -1)
            return false;
        return true;

    }
}


public class ItemInfo
{
    /// <summary>
    /// Two passes are needed: the first fills both indexes, so the second can resolve names in
    /// shells and fuel lists whatever their order in items. A duplicate id or name makes
    /// Dictionary.Add throw, which also happens if Init runs twice.
    /// </summary>
    public void Init()
    {
        foreach (ItemInfoItem item in items)
        {
            dicItems.Add(item.id, item);
            dicItemsStr.Add(item.name, item);
            item.ToolType = Util.StringToTool(item.tool);
        }

        foreach (ItemInfoItem item in items)
        {
            if (item.shells != null && item.shells.Count > 0)
            {
                // shellsId stays null when shells is null or empty.
                item.shellsId = new List<int>();
                for (int i = 0; i < item.shells.Count; i++)
                {
                    // A referenced name missing from items throws KeyNotFoundException here, and
                    // the same holds for the fuel lists below.
                    item.shellsId.Add(this[item.shells[i]].id);
                }
            }

            if (item.landTypes.Count > 0)
            {
                for(int i = 0;i < item.landTypes.Count;i++)
                {
                    item.landTypesId.Add(Util.StringToLandType(item.landTypes[i]));
                }
            }

            if (item.engineFuel != null)
            {
                for (int i = 0; i < item.engineFuel.items.Count; i++)
                {
                    item.engineFuel.itemsId.Add(this[item.engineFuel.items[i]].id);
                }                
            }

            if (item.itemFuel != null)
            {
                for (int i = 0; i < item.itemFuel.items.Count; i++)
                {
                    item.itemFuel.itemsId.Add(this[item.itemFuel.items[i]].id);
                }
            }
        }
    }

    public List<ItemInfoItem> items = new List<ItemInfoItem>();

    [Newtonsoft.Json.JsonIgnore]
    public Dictionary<int, ItemInfoItem> dicItems = new Dictionary<int, ItemInfoItem>();

    [Newtonsoft.Json.JsonIgnore]
    public Dictionary<string, ItemInfoItem> dicItemsStr = new Dictionary<string, ItemInfoItem>();

    /// <summary>
    /// Both indexers throw KeyNotFoundException for an unknown key and are empty until Init.
    /// </summary>
    public ItemInfoItem this[int id]
    {
        get
        {
            return dicItems[id];
        }
    }
    public ItemInfoItem this[string id]
    {
        get
        {
            return dicItemsStr[id];
        }
    }
    /// <summary>
    /// Returns the first item whose plant equals blockId, or -1 if none grows into it.
    /// </summary>
    public int GetSeed(string blockId)
    {
        ItemInfoItem item = items.Find(f => f.plant == blockId);
        if (item != null)
            return item.id;
        return -1;
    }
}
