[System.Serializable]
public class RocketEngineInfo
{
    public float energyReserve = 0.0f; // запас энергии 
    /// <summary>
    /// Only these two fields default to 1; every other field here starts at zero.
    /// </summary>
    public float kMoveSpeed = 1.0f; // дефолт
    public float kRotateSpeed = 1.0f; // дефолт
    public float maxSpeed = 0.0f; // энергетика
    public float kEnergyBoost = 0.0f; // оверклок увеличение скорости но расход резко увеличивается с увеличением скорости
    public float kEnergyLaunching= 0.0f; // взлёт
    public float kEnergyLanding = 0.0f; // посадка
    public float kEnergyRotation = 0.0f; // разворот
}
