/*
 * Tells whether a change came from the client, the server, or an unknown source.
 */
namespace Jalvotec.Core
{
    public enum ChangedBy
    {
        Unknown,
        Client,
        Server
    }
}
