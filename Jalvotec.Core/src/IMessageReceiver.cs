/*
 * A receiver of unicast messages, whose ReceiveMessage returns a boolean result.
 */
namespace Jalvotec.Core
{
    internal interface IMessageReceiver
    {
        bool ReceiveMessage(UnicastMessageData message);
    }
}
