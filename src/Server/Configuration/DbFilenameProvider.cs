/*
 * Builds the database file path as data.db inside the application data folder.
 */
using System.IO;

namespace Server.Configuration
{
    public class DbFilenameProvider : IDbFilenameProvider
    {
        public string GetPath()
        {
            return Path.Combine(Globals.AppDataFolder, "data.db");
        }
    }
}
