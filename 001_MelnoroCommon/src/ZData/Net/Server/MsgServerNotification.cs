/*
 * Delivers a notification text to a user. The constructor stores the text and serializes the whole
 * message into json at once.
 */
using Newtonsoft.Json;

namespace ZData
{
    /// <summary>
    /// Сообщение отдающее Notification.
    /// </summary>
    public class MsgServerNotification : MsgNetServer
    {
        public string notification;

        public MsgServerNotification() { }

        public MsgServerNotification(uint userId, string notification) : base(EMsgNetServer.notification)
        {
            id = userId;
            this.notification = notification;
            json = JsonConvert.SerializeObject(this);
        }
    }
}
