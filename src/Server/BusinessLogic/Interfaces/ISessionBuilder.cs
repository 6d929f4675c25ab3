/*
 * Build creates a Session synchronously from a management host and credentials.
 * UpdateFromServerAsync refreshes an existing session and reports progress through
 * SessionUpdateProgress, and a separate asynchronous call checks authorization.
 */
using Server.Entities;
using System;
using System.Threading.Tasks;

namespace Server.BusinessLogic
{
    public interface ISessionBuilder
    {
        event EventHandler<SessionUpdateProgressEventArgs> SessionUpdateProgress;

        Session Build(string managementHostname, string username, string password);
        Task UpdateFromServerAsync(Session session, string managementHostname, string username, string password);
        Task<bool> CanSuccessfullyAuthorizeAsync(Session session, string managementHostname, string username, string password);
    }
}
