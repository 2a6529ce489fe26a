using Newtonsoft.Json;

namespace ZData
{
    /// <summary>
    /// Сообщение отдающее данные юнита игрока с данным id на клиенте.
    /// </summary>
    public class MsgServerUnit : MsgNetServer
    {
        public Unit unit;

        public MsgServerUnit() { }

        public MsgServerUnit(uint userId, Unit unit) : base(EMsgNetServer.unit)
        {
            id = userId;
            this.unit = unit;
            // Snapshot of the unit as it is now; later unit changes need a new message.
            json = JsonConvert.SerializeObject(this);
        }
    }
}
