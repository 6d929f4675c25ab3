/*
 * Four migration types with implicit values 0 to 3; NotSelected, the default, is 0.
 */
namespace Server.Entities
{
    public enum MigrationTypeEnum
    {
        NotSelected,
        Upgrade,
        New,
        Import
    }
}
