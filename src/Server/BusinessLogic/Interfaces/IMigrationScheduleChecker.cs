/*
 * A disposable runner that is started by calling Run with a username and password.
 */
using System;

namespace Server.BusinessLogic.Interfaces
{
    public interface IMigrationScheduleChecker : IDisposable
    {
        void Run(string username, string password);
    }
}
