[System.Serializable]
public class CarEngine
{
    /// <summary>
    /// Every field defaults to zero, so an unset engine has no reserve and no consumption.
    /// </summary>
    public float energyReserve = 0.0f; // запас энергии 
    public float speed = 0.0f;
    public float kEnergyMove = 0.0f; // потребление энергии на перемещение по метру
}
