/*
 * Base listener for an event channel: the constructor registers the new instance under a type
 * string, Notify is an empty hook for subclasses, and Remove unregisters under that same type.
 */
namespace ZData
{
    public class Subscriber : ISubscriber
    {
        private readonly string type;
        private readonly IEventChannel eventChannel;

        public Subscriber(string type, IEventChannel eventChannel)
        {
            this.type = type;
            this.eventChannel = eventChannel;
            // Registration happens inside the constructor, so the channel can reach this object
            // before a subclass constructor body has run.
            eventChannel.Subscribe(this, type);
        }

        public virtual void Notify(PublisherData data)
        {
           
        }

        public void Remove()
        {
            eventChannel.UnSubscribe(this, type);
        }
    }
}
