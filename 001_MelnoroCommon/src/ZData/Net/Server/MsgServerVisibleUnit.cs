using Newtonsoft.Json;

namespace ZData
{
    /// <summary>
    /// Сообщение, мгновенно передающее смену видимости юнита на клиенте.
    /// </summary>
    public class MsgServerVisibleUnit : MsgNetServer
    {
        public ulong unitId;//id юнита, только для действий
        public Vector2w pos;//позиция, куда юнит прыгнул
        public bool isVisible;//true - показать, false - скрыть
        public UnitViewInfo unitViewInfo;//Описание юнита
        public bool isGrown;//Фильтр роста растения
        public int box;//Номер ячейки из коробки, которую выбросил
        public uint user;//id игрока для которого применить эффекты
        public bool isUp;//Сущности сверх поверхности
        public bool isPet;//Надо ли запихать юнита в петомца

        public MsgServerVisibleUnit() { }

        public MsgServerVisibleUnit(uint userId, ulong unitId, Vector2w pos, bool isVisible,
            UnitViewInfo unitViewInfo, bool isGrown, int box, uint user, bool isUp, bool isPet) : base(EMsgNetServer.visibleUnit)
        {
            // userId fills the base id. The user field is a separate argument.
            id = userId;
            this.unitId = unitId;
            this.pos = pos;
            this.isVisible = isVisible;
            this.unitViewInfo = unitViewInfo;
            this.isGrown = isGrown;
            this.box = box;
            this.user = user;
            this.isUp = isUp;
            this.isPet = isPet;
            // This must follow every assignment, because json is a snapshot of the fields at this
            // moment. Fields set later are not sent.
            json = JsonConvert.SerializeObject(this);
        }
    }
}
