/*
 * The callback signature with only the migration, used by IMigrator's OnMigrationStarted event.
 */
using Server.Entities;

namespace Server.BusinessLogic
{
    public delegate void MigrationStartDelegate(DeviceMigration deviceMigration);
}
