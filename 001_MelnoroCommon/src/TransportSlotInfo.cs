/// <summary>
/// Describes one transport slot by its type name and its size.
/// </summary>
[System.Serializable]
public class TransportSlotInfo
{
    public string type;
    public int size;
}
