using Server.Entities;
using System.Collections.Generic;

namespace Server.BusinessLogic
{
    public interface IMigrationManager
    {
        /// <summary>
        /// Takes a List, so callers must materialize the migrations first.
        /// </summary>
        void EnqueueMigrations(List<DeviceMigration> deviceMigrations, string username, string password);
        
        /// <summary>
        /// Start background service on "queue" to handle migration tasks.
        /// </summary>
        void StartMonitor(string username, string password);
    }
}
