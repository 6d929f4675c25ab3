/*
 * The callback signature with a migration and a message, used by IMigrator's failure and success
 * events.
 */
using Server.Entities;

namespace Server.BusinessLogic
{
    public delegate void MigrationResultDelegate(DeviceMigration deviceMigration, string message);
}
