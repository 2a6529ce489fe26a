/*
 * Pushes updated parameters for one unit, found by its 64-bit id, to a user. The constructor
 * captures the current unitParam state as json when the message is built.
 */
using Newtonsoft.Json;

namespace ZData
{
    /// <summary>
    /// Сообщение обновления параметров юнита.
    /// </summary>
    public class MsgServerUnitParam : MsgNetServer
    {
        public ulong unitId;
        public UnitParam unitParam;

        public MsgServerUnitParam() { }

        public MsgServerUnitParam(uint userId, ulong unitId, UnitParam unitParam) : base(EMsgNetServer.unitParam)
        {
            id = userId;
            this.unitId = unitId;
            this.unitParam = unitParam;
            json = JsonConvert.SerializeObject(this);
        }
    }
}
