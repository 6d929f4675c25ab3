/*
 * Bound to a single TerminalServer, it offers online, authentication and ownership-claim calls
 * that each return a bool. The factory builds one per server and set of credentials.
 */
using Server.Entities;

namespace Server.BusinessLogic
{
    public interface ISqtsApiCommunicator
    {
        TerminalServer TerminalServer { get; }
        bool IsTerminalServerOnline();
        bool AuthenticateToSqtsApi();
        bool ClaimOwnership(string deviceGuid);
    }

    public interface ISqtsApiCommunicatorFactory
    {
        ISqtsApiCommunicator Create(TerminalServer terminalServer, string username, string password);
    }
}
