/*
 * Works out the per-user locations the client uses: a data folder under local application data
 * holding the config, state and log files and a temp folder, plus a default sync folder under the
 * user profile.
 */
using System;
using System.IO;

namespace DralaVik
{
    /// <summary>Per-user locations of the client's own files.</summary>
    static class AppPaths
    {
        /// <summary>%LOCALAPPDATA%\DralaVik, created on first use.</summary>
        public static string DataDir
        {
            get
            {
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DralaVik");
                // Called on every read. CreateDirectory does nothing when the folder already
                // exists, so callers can write into the returned path straight away.
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        public static string ConfigFile { get { return Path.Combine(DataDir, "config.json"); } }
        public static string StateFile { get { return Path.Combine(DataDir, "state.json"); } }
        public static string LogFile { get { return Path.Combine(DataDir, "dralavik.log"); } }

        /// <summary>Downloads land here before they are moved into the sync folder.</summary>
        public static string TempDir
        {
            get
            {
                var dir = Path.Combine(DataDir, "temp");
                // Created on each read, like DataDir, so download code can write here without
                // checking first.
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        public static string DefaultSyncFolder
        {
            // Only a path is computed here; this folder is not created.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Telrafen"); }
        }
    }
}
