using Newtonsoft.Json;

namespace ZData
{
    /// <summary>
    /// Сообщение об удалении блока.
    /// </summary>
    public class MsgServerDeleteBlock : MsgNetServer
    {
        public Vector2w pos;
        public int mapLevel;

        public MsgServerDeleteBlock() { }

        /// <param name="mapLevel">-1 не удалять топ, 0 и 1 - удалять блоки/растения</param>
        public MsgServerDeleteBlock(uint userId, Vector2w pos, int mapLevel) : base(EMsgNetServer.deleteBlock)
        {
            id = userId;
            this.pos = pos;
            this.mapLevel = mapLevel;
            // Serialized once here, so every field must be set above; later changes to this object
            // are not sent.
            json = JsonConvert.SerializeObject(this);
        }
    }
}
