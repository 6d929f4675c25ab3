using System;

namespace Server.Configuration
{
    public static class Globals
    {
        public const int DefaultTerminalServerPort = 5022;

        /// <summary>
        /// Path to application data folder in user profile.
        /// </summary>
        public static string AppDataFolder
        {
            get
            {
                // Recomputed on each read; the folder is not created here, so callers must ensure
                // it exists.
                return System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "SafeQMigrationTool");
            }
        }
    }
}
