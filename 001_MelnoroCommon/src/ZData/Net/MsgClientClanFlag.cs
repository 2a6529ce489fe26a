namespace ZData
{
    // EMsgNetClient.clanFlag: the flag image bytes follow the JSON on the wire.
    public class MsgClientClanFlag : MsgNetClient
    {
        public byte[] flag;
    }
}
