using System;
using System.IO;

namespace PriveTro.Pro.Core.Services
{
    /// <summary>
    /// Per-user application data directory (%AppData%\PriveTro_Pro) for configuration and
    /// logs.
    /// </summary>
    public static class AppPaths
    {
        private static readonly object ResolveLock = new();

        /// <summary>Suffix of the temporary file a save writes before it replaces the target.</summary>
        public const string TempFileSuffix = ".tmp";

        public static string DataDir
        {
            get
            {
                // Reading this property creates the folder as a side effect, so every path built
                // from it can be written to at once.
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PriveTro_Pro");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        /// <summary>
        /// Full path of a user data file. An existing installation keeps working: if the file
        /// does not exist in AppData yet, a copy sitting in the working directory (old layout)
        /// is migrated once.
        /// </summary>
        public static string ResolveDataFile(string fileName)
        {
            var target = Path.Combine(DataDir, fileName);
            // The lock ensures two threads resolving the same file cannot both copy it; the second
            // sees the target already present.
            lock (ResolveLock)
            {
                if (!File.Exists(target))
                {
                    // The working directory is searched before the executable directory, and the
                    // first copy found wins.
                    foreach (var legacyDir in new[] { Environment.CurrentDirectory, AppContext.BaseDirectory })
                    {
                        // A failing copy is logged and the next location is tried; the target path
                        // is returned even if nothing was migrated.
                        try
                        {
                            var legacy = Path.Combine(legacyDir, fileName);
                            if (File.Exists(legacy))
                            {
                                // The legacy file is copied, not moved, so the old location keeps
                                // its copy; PurgeDataFile removes these.
                                File.Copy(legacy, target);
                                LogService.LogInfo($"Migrated {fileName} from {legacyDir} to {DataDir}");
                                break;
                            }
                        }
                        catch (Exception ex)
                        {
                            LogService.LogError("Profile migration failed for " + fileName + ": " + ex.Message);
                        }
                    }
                }
            }

            return target;
        }

        /// <summary>
        /// Removes a stale user data file from every location where it may be read from
        /// (AppData and the working/executable directory), so no leftover copy can shadow
        /// the defaults.
        /// </summary>
        public static void PurgeDataFile(string fileName)
        {
            // Shares the resolve lock so a purge cannot run during a migration copy of the same
            // file.
            lock (ResolveLock)
            {
                // Each directory is handled on its own, so one failed delete does not stop the
                // others.
                foreach (var dir in new[] { DataDir, Environment.CurrentDirectory, AppContext.BaseDirectory })
                {
                    try
                    {
                        var path = Path.Combine(dir, fileName);
                        if (File.Exists(path))
                            File.Delete(path);
                    }
                    catch (Exception ex)
                    {
                        LogService.LogError("Could not purge stale file " + fileName + " from " + dir + ": " + ex.Message);
                    }
                }
            }
        }
    }
}
