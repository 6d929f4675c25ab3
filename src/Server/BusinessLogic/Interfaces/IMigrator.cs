/*
 * A migration worker bound to one TerminalServer. EnqueueMigration queues a DeviceMigration
 * together with a cancellation token, and the three events report start, failure and success, the
 * last two with a message. The worker is disposable, and IMigratorFactory builds one for a
 * terminal server and credentials.
 */
using Server.Entities;
using System;
using System.Threading;

namespace Server.BusinessLogic
{
    public interface IMigrator : IDisposable
    {
        event MigrationResultDelegate OnMigrationFailed;
        event MigrationStartDelegate OnMigrationStarted;
        event MigrationResultDelegate OnMigrationSucceed;

        TerminalServer TerminalServer { get; }

        /// <summary>
        /// Adds migration to internal queue of actual worker
        /// </summary>
        /// <param name="deviceMigration">Migration</param>
        void EnqueueMigration(DeviceMigration deviceMigration, CancellationToken cancellationToken);
    }

    public interface IMigratorFactory
    {
        IMigrator Create(TerminalServer terminalServer, string username, string password);
    }
}
