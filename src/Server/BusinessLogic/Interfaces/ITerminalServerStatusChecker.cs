/*
 * Returns whether a host and port are online, checked within a given session.
 */
using Server.Entities;

namespace Server.BusinessLogic
{
    public interface ITerminalServerStatusChecker
    {
        bool IsTerminalServerOnline(Session session, string host, int port);
    }
}
