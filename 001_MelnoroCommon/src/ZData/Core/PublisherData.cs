namespace ZData
{
    // The data an event channel hands to its subscribers (base of event payloads).
    public class PublisherData
    {
    }
}
