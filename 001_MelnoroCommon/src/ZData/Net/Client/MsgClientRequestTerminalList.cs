/*
 * Has no fields, so the request carries no data beyond its type.
 */
namespace ZData
{
    public class MsgClientRequestTerminalList
    {
    }
}
